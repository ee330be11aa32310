/*
 * Builds every procedural visual for the chaos items, summoned creatures and their effects out of
 * four generated meshes and a name-keyed material cache, with no imported assets. Callers use
 * Item, Creature, Flash, Cork, Confetti, ConfettiSalvo and StinkCloud. Each of these creates a
 * root GameObject and hangs scaled, offset children built by Ball, Box, Cone or MeshObject beneath
 * it. Materials come from Mat, which builds each name once and returns the same instance
 * afterwards. The meshes live in static fields and are generated on first use, so every visual
 * shares one copy of each. Item tries ExtraItem, which first tries NovelSummonItem, before its own
 * branches; Creature tries NovelCreature the same way.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VideoChaos;

internal static class ChaosVisuals
{
    /// <summary>
    /// Keyed only by the short name given to Mat, never by color, so all callers that pass the same
    /// name share one material.
    /// </summary>
    private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
    /// <summary>
    /// Generated lazily, on first use, through the ??= call sites or DiscoMesh's own check. Nothing
    /// in this class frees them afterwards.
    /// </summary>
    private static Mesh sphere, box, tube, cone, discoMesh;

    /// <summary>
    /// Returns the cached material for the name when one exists. Otherwise it builds a lit
    /// material, sets its color, metal and smoothness on whichever property names the shader
    /// exposes, and for some names adds a generated 64×64 grayscale texture that modulates the base
    /// color.
    /// </summary>
    private static Material Mat(string name, Color color, float metal = 0f, float smooth = 0.25f)
    {
        // On a cache hit the color, metal and smoothness arguments are ignored. The first call for
        // a name fixes its look for the rest of the run.
        if (materials.TryGetValue(name, out Material cached)) return cached;
        // Picks the first shader that exists: HDRP Lit, then Standard, then Unlit/Color. The
        // material therefore works under either render pipeline.
        Material material = new Material(Shader.Find("HDRP/Lit") ??
            Shader.Find("Standard") ?? Shader.Find("Unlit/Color")) {
            name = $"VideoChaos_{name}"
        };
        // Only the properties that the chosen shader has are set. HDRP Lit uses _BaseColor and
        // _Smoothness, Standard uses _Color and _Glossiness, and both have _Metallic.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smooth);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smooth);
        // Only these names get the wear texture. Every other material is a flat color.
        if (name is "Iron" or "Copper" or "Leather" or "Potato" or "Cork" or
            "Wood" or "Fur" or "HatCloth" or "SackCloth" or "GoblinSkin" or "RagCloth" or "Porcelain")
        {
            // The texture is created with mipmaps and set to repeat, so it tiles across the UVs of
            // the generated meshes.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true) {
                name = $"ChaosWear_{name}", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // weave and fine are each products of a sine and a cosine, so each stays within
                // -1..1. weave is a slow wavy pattern and fine a high-frequency grain.
                float weave = Mathf.Sin(x * 0.31f + Mathf.Sin(y * 0.13f) * 2f) * Mathf.Cos(y * 0.27f - x * 0.09f);
                float fine = Mathf.Sin(x * 2.37f + y * 1.93f) * Mathf.Cos(y * 1.13f - x * 2.11f);
                // Default brightness is 0.87 plus up to ±0.085 and ±0.035, which keeps it within
                // 0.75..0.99. The base color is therefore only slightly darkened.
                float value = 0.87f + weave * 0.085f + fine * 0.035f;
                // A sine raised to the 18th power is near zero except at its peaks, which gives
                // thin diagonal creases up to 0.1 darker.
                if (name == "Leather") value -= Mathf.Pow(Mathf.Max(0f, Mathf.Sin(y * 0.8f + x * 0.17f)), 18f) * 0.1f;
                // Wherever weave is positive, its 12th power cuts up to 0.18 of brightness in
                // small pits. Negative weave is clamped to 0, so it leaves no mark.
                if (name == "Cork" || name == "Potato") value -= Mathf.Pow(Mathf.Max(0f, weave), 12f) * 0.18f;
                // Replaces the shared formula with grain bands: 0.78 ± 0.14 ± 0.045, which spans
                // about 0.595..0.965.
                if (name == "Wood") value = 0.78f + 0.14f * Mathf.Sin(x * 0.6f + Mathf.Sin(y * 0.12f) * 1.8f) + fine * 0.045f;
                // Replaces the shared formula with a bright, fine-grained value, 0.9 ± 0.07 ±
                // 0.03, which stays within 0.8..1.0.
                if (name == "Fur") value = 0.9f + fine * 0.07f + Mathf.Sin(x * 1.9f + y * 0.1f) * 0.03f;
                pixels[y * 64 + x] = new Color(value, value, value);
            }
            texture.SetPixels(pixels);
            // Uploads the pixels and regenerates the mip chain, because the texture was created
            // with mipmaps.
            texture.Apply(true, false);
            // The map is assigned under both the HDRP and the Standard property name, as with the
            // color.
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        }
        // Cached only after the texture is attached, so later callers get the finished material.
        materials[name] = material;
        return material;
    }

    /// <summary>
    /// Creates a named child with the given local position and scale and attaches the mesh and
    /// material. No collider is added, so the result is purely visual.
    /// </summary>
    internal static GameObject MeshObject(string name, Transform parent, Mesh mesh,
        Material material, Vector3 pos, Vector3 scale)
    {
        GameObject obj = new GameObject(name);
        // With worldPositionStays false the following local values are taken relative to the
        // parent. A null parent puts the object at the scene root.
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = pos;
        obj.transform.localScale = scale;
        // sharedMesh and sharedMaterial reference the cached assets directly instead of creating
        // per-object copies.
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        obj.AddComponent<MeshRenderer>().sharedMaterial = material;
        return obj;
    }

    /// <summary>
    /// Builds a unit-radius UV sphere from 15 latitude rows of 21 vertices each. The last column
    /// repeats the first position so the UVs can run 0..1 across the seam. A scale passed to Ball
    /// is therefore the radius on each axis.
    /// </summary>
    private static Mesh Sphere()
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        for (int lat = 0; lat <= 14; lat++) for (int lon = 0; lon <= 20; lon++)
        {
            // phi runs from π at lat 0, the bottom pole at y = -1, to 0 at lat 14, the top pole.
            float theta = lon / 20f * Mathf.PI * 2f, phi = (1f - lat / 14f) * Mathf.PI;
            vertices.Add(new Vector3(Mathf.Cos(theta) * Mathf.Sin(phi), Mathf.Cos(phi),
                Mathf.Sin(theta) * Mathf.Sin(phi)));
            uv.Add(new Vector2(lon / 20f, lat / 14f));
        }
        var triangles = new List<int>();
        for (int lat = 0; lat < 14; lat++) for (int lon = 0; lon < 20; lon++)
        {
            // Rows hold 21 vertices, so v + 21 is the same column one row up. Each quad becomes
            // two triangles, giving 14 × 20 × 2 = 560 triangles.
            int v = lat * 21 + lon;
            triangles.AddRange(new[] { v, v + 21, v + 1, v + 1, v + 21, v + 22 });
        }
        var mesh = new Mesh { name = "ChaosRounded" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh BoxMesh()
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        var normals = new List<Vector3>();
        // Grid positions along each face. The ±0.9 entries mark where the flat face ends and the
        // bevel begins, and ±1 is the outer edge.
        float[] coordinate = { -1f, -0.9f, -0.5f, 0f, 0.5f, 0.9f, 1f };
        foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down,
            Vector3.forward, Vector3.back })
        {
            // Builds two in-face axes for each face normal. For the ±Y faces the cross product
            // uses Vector3.right instead of up, because up crossed with a parallel normal would be
            // zero.
            Vector3 outAxis = normal, right = Vector3.Cross(Mathf.Abs(outAxis.y) > .5f ? Vector3.right : Vector3.up, outAxis),
                up = Vector3.Cross(outAxis, right);
            // Each face adds 49 vertices, so the triangle indices are offset from this face's
            // first vertex.
            int start = vertices.Count;
            for (int row = 0; row < 7; row++) for (int col = 0; col < 7; col++)
            {
                Vector3 point = outAxis + right * coordinate[col] + up * coordinate[row];
                // Clamping the face point into the inner ±0.9 cube gives the nearest core point.
                // Pushing 0.1 out from it rounds the edges. For example, (1, 0.5, 0) clamps to
                // (0.9, 0.5, 0) and ends back at (1, 0.5, 0). The corner (1, 1, 1) ends at about
                // 0.958 on each axis.
                Vector3 cube = new Vector3(Mathf.Max(-.9f, Mathf.Min(.9f, point.x)),
                    Mathf.Max(-.9f, Mathf.Min(.9f, point.y)), Mathf.Max(-.9f, Mathf.Min(.9f, point.z)));
                // point - cube is never zero, because the face axis always contributes 1 - 0.9 =
                // 0.1. normalized therefore always has a direction.
                Vector3 radial = (point - cube).normalized;
                vertices.Add(cube + radial * .1f);
                normals.Add(radial);
                uv.Add(new Vector2((coordinate[col] + 1f) * .5f, (coordinate[row] + 1f) * .5f));
            }
            for (int row = 0; row < 6; row++) for (int col = 0; col < 6; col++)
            {
                int i = start + row * 7 + col;
                // Two triangles per grid cell: 36 cells per face and 6 faces.
                triangles.AddRange(new[] { i, i + 1, i + 7, i + 1, i + 8, i + 7 });
            }
        }
        var mesh = new Mesh { name = "ChaosBeveledBox" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
        // Explicit radial normals keep the faces flat-shaded and the rounded edges smooth.
        // RecalculateNormals is not used here. The box spans ±1, so a scale passed to Box is half
        // the box's size.
        mesh.normals = normals.ToArray(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a hollow ring whose outer radius is 1, inner radius 0.75 and axis along Z from -1 to
    /// 1. With a small Z scale it becomes a band or rim; rotated 90° about X it lies flat.
    /// </summary>
    private static Mesh TubeMesh()
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        // radius and z together trace a closed cross-section in four segments: outer wall z 1 →
        // -1, back face r 1 → 0.75, inner wall z -1 → 1, front face r 0.75 → 1. Segment ring reads
        // entries ring and ring + 1.
        float[] radius = { 1f, 1f, .75f, .75f, 1f };
        float[] z = { 1f, -1f, -1f, 1f, 1f };
        for (int ring = 0; ring < 4; ring++)
        {
            int start = vertices.Count;
            // Each segment gets its own two rows of 25 vertices, 50 per segment and 200 in total.
            // The segments share no vertices, so RecalculateNormals leaves sharp edges between
            // walls and faces.
            for (int section = 0; section < 2; section++) for (int side = 0; side <= 24; side++)
            {
                float theta = side / 24f * Mathf.PI * 2f;
                vertices.Add(new Vector3(Mathf.Cos(theta) * radius[ring + section],
                    Mathf.Sin(theta) * radius[ring + section], z[ring + section]));
                uv.Add(new Vector2(side / 24f, section));
            }
            for (int side = 0; side < 24; side++)
            {
                int i = start + side;
                // i + 25 is the same side on the segment's second row, which yields 24 quads per
                // segment.
                triangles.AddRange(new[] { i, i + 25, i + 1, i + 1, i + 25, i + 26 });
            }
        }
        var mesh = new Mesh { name = "HollowMachinedBarrel" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a tapered cone on the Y axis from y = -1 to y = 1, with six rings of 25 vertices and
    /// a fan-filled bottom. The top is left open, not closed to a point.
    /// </summary>
    private static Mesh ConeMesh()
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        for (int ring = 0; ring < 6; ring++) for (int side = 0; side <= 24; side++)
        {
            float height = ring / 5f, theta = side / 24f * Mathf.PI * 2f;
            // Radius shrinks linearly from 1 at the base to 1 - 0.97 = 0.03 at the top ring.
            float radius = 1f - height * .97f;
            vertices.Add(new Vector3(Mathf.Cos(theta) * radius, height * 2f - 1f, Mathf.Sin(theta) * radius));
            uv.Add(new Vector2(side / 24f, height));
        }
        for (int ring = 0; ring < 5; ring++) for (int side = 0; side < 24; side++)
        {
            int i = ring * 25 + side;
            triangles.AddRange(new[] { i, i + 25, i + 1, i + 1, i + 25, i + 26 });
        }
        // One centre vertex at (0, -1, 0) is fanned to vertices 0..24 of the bottom ring to close
        // the base.
        int cap = vertices.Count; vertices.Add(Vector3.down); uv.Add(new Vector2(.5f, .5f));
        for (int side = 0; side < 24; side++) triangles.AddRange(new[] { cap, side, side + 1 });
        var mesh = new Mesh { name = "ChaosTapered" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// These three helpers create their mesh on the first call and reuse it afterwards. All callers
    /// then share one sphere, one box and one cone.
    /// </summary>
    private static GameObject Ball(string name, Transform p, Vector3 pos, Vector3 scale, Material mat) =>
        MeshObject(name, p, sphere ??= Sphere(), mat, pos, scale);
    private static GameObject Box(string name, Transform p, Vector3 pos, Vector3 scale, Material mat) =>
        MeshObject(name, p, box ??= BoxMesh(), mat, pos, scale);
    private static GameObject Cone(string name, Transform p, Vector3 pos, Vector3 scale, Material mat) =>
        MeshObject(name, p, cone ??= ConeMesh(), mat, pos, scale);
    /// <summary>
    /// Creates an empty, named transform at a local position. Parts built under it move and rotate
    /// with it, which is how lids, heads, arms, legs, ears and needles are grouped here.
    /// </summary>
    private static Transform Joint(string name, Transform parent, Vector3 position)
    {
        GameObject joint = new GameObject(name);
        joint.transform.SetParent(parent, false);
        joint.transform.localPosition = position;
        return joint.transform;
    }

    /// <summary>
    /// Builds a porcelain mask under a joint at the given position and returns the joint so callers
    /// can orient it. It is used both as an item and as the head of one creature.
    /// </summary>
    private static Transform MaskFace(Transform parent, Vector3 position)
    {
        Transform face = Joint("MaskFace", parent, position);
        Material porcelain = Mat("Porcelain", new Color(.73f, .72f, .65f));
        Material black = Mat("Mouth", new Color(.07f, .035f, .025f));
        Ball("porcelainFace", face, Vector3.zero, new Vector3(.095f, .145f, .035f), porcelain);
        // side takes only -1 and 1, which mirrors each part across the X axis. The same pattern
        // recurs throughout this class.
        for (int side = -1; side <= 1; side += 2) Ball("emptySocket", face,
            new Vector3(side * .035f, .025f, .033f), new Vector3(.021f, .026f, .007f), black);
        // Rotating 90° about X turns the cone's Y axis toward +Z, so the nose points out of the
        // face.
        Cone("narrowNose", face, new Vector3(0f, -.015f, .035f),
            new Vector3(.012f, .026f, .008f), porcelain).transform.localRotation = Quaternion.Euler(90f, 0, 0);
        Ball("mouthSlit", face, new Vector3(0f, -.078f, .031f), new Vector3(.012f, .023f, .006f), black);
        // Three thin boxes stepped right and down, at angles of -35°, -10° and 15°.
        for (int i = 0; i < 3; i++) Box("hairlineCrack", face, new Vector3(.035f + i * .012f, .1f - i * .018f, .027f),
            new Vector3(.0015f, .015f, .001f), black).transform.localRotation = Quaternion.Euler(0, 0, -35 + i * 25);
        return face;
    }

    /// <summary>
    /// Creates a "ChaosVisual" root under the parent and fills it for the given kind. A kind
    /// handled by none of the branches, nor by ExtraItem, gets an empty root.
    /// </summary>
    internal static GameObject Item(ChaosKind kind, Transform parent)
    {
        var root = new GameObject("ChaosVisual");
        root.transform.SetParent(parent, false);
        var t = root.transform;
        Material iron = Mat("Iron", new Color(.24f, .26f, .28f), .8f);
        Material copper = Mat("Copper", new Color(.46f, .31f, .18f), .75f);
        Material leather = Mat("Leather", new Color(.16f, .10f, .065f));
        Material ivory = Mat("Ivory", new Color(.65f, .61f, .46f));
        // ExtraItem and NovelSummonItem are tried first. When they build the kind, the branches
        // below are skipped.
        if (ExtraItem(kind, t)) return root;
        if (kind == ChaosKind.Donnerhammer)
        {
            Box("wrappedHandle", t, new Vector3(0f, .02f, 0f), new Vector3(.032f, .27f, .032f), leather);
            // Box scales are half-extents because the box mesh spans ±1. This head is 0.38 wide,
            // 0.21 tall and 0.19 deep.
            Box("hammerHead", t, new Vector3(0f, .32f, 0f), new Vector3(.19f, .105f, .095f), iron);
            for (int side = -1; side <= 1; side += 2) Box("copperCap", t,
                new Vector3(side * .19f, .32f, 0f), new Vector3(.012f, .11f, .10f), copper);
            for (int i = 0; i < 5; i++) Box("gripBand", t, new Vector3(0f, -.17f + i * .065f, 0f),
                new Vector3(.034f, .008f, .034f), copper).transform.localRotation = Quaternion.Euler(0f, 0f, 12f);
            // Four points form a three-segment zigzag at z = 0.097, just in front of the head's
            // face at 0.095.
            var bolt = new[] { new Vector3(.032f, .389f, .097f), new Vector3(-.025f, .331f, .097f),
                new Vector3(.020f, .331f, .097f), new Vector3(-.031f, .273f, .097f) };
            for (int i = 0; i < 3; i++)
            {
                // Each segment is a box centred on the segment's midpoint, with half-height equal
                // to half its length, rotated so its Y axis follows the segment. The first
                // segment, for example, has delta (-0.057, -0.058, 0), length about 0.081 and Y
                // scale about 0.041.
                Vector3 delta = bolt[i + 1] - bolt[i];
                Box("lightningMark", t, (bolt[i] + bolt[i + 1]) * .5f,
                    new Vector3(.008f, delta.magnitude * .5f, .002f), copper).transform.localRotation =
                    Quaternion.FromToRotation(Vector3.up, delta.normalized);
            }
            Box("pommel", t, new Vector3(0f, -.27f, 0f), Vector3.one * .043f, iron);
        }
        else if (kind == ChaosKind.Korkenkanone)
        {
            // Assigns tube here if needed. The band loop below reads the field directly and relies
            // on this line running first.
            MeshObject("barrel", t, tube ??= TubeMesh(), copper, new Vector3(0f, .1f, .1f), new Vector3(.065f, .065f, .19f));
            Box("breech", t, new Vector3(0f, .1f, -.09f), new Vector3(.077f, .08f, .055f), iron);
            Box("grip", t, new Vector3(0f, -.04f, -.04f), new Vector3(.04f, .13f, .045f), leather).transform.localRotation = Quaternion.Euler(-15, 0, 0);
            Ball("loadedCork", t, new Vector3(0f, .1f, .29f), new Vector3(.046f, .046f, .055f), Mat("Cork", new Color(.53f, .38f, .21f)));
            Box("sight", t, new Vector3(0f, .18f, .17f), new Vector3(.01f, .025f, .02f), iron);
            for (int i = 0; i < 3; i++) MeshObject("barrelBand", t, tube, iron,
                new Vector3(0f, .1f, -.01f + i * .11f), new Vector3(.073f, .073f, .009f));
        }
        else if (kind == ChaosKind.Kartoffel)
        {
            Ball("potato", t, Vector3.zero, new Vector3(.085f, .085f, .11f), Mat("Potato", new Color(.46f, .34f, .19f)));
            for (int side = -1; side <= 1; side += 2)
            {
                Ball("eye", t, new Vector3(side * .027f, .029f, .09f), new Vector3(.015f, .018f, .006f), ivory);
                Ball("pupil", t, new Vector3(side * .027f, .028f, .096f), new Vector3(.006f, .008f, .002f), iron);
            }
            Ball("screamingMouth", t, new Vector3(0f, -.024f, .108f), new Vector3(.025f, .03f, .007f), Mat("Mouth", new Color(.07f, .035f, .025f)));
            // Angles step by 2.4 radians (0, 2.4, 4.8, …), which scatters the seven spots around
            // the back of the potato on a 0.07 × 0.06 ellipse instead of lining them up.
            for (int i = 0; i < 7; i++) { float angle = i * 2.4f;
                Ball("skinEye", t, new Vector3(Mathf.Cos(angle) * .07f, Mathf.Sin(angle) * .06f, -.02f), Vector3.one * .008f, leather); }
        }
        else if (kind == ChaosKind.Polterkiste)
        {
            Material wood = Mat("Wood", new Color(.3f, .17f, .075f));
            Box("closedCrate", t, Vector3.zero, new Vector3(.2f, .15f, .17f), wood);
            for (int side = -1; side <= 1; side += 2) Box("crateStrap", t, new Vector3(side * .13f, 0f, 0f), new Vector3(.014f, .156f, .175f), iron);
            Box("lidSeam", t, new Vector3(0f, .08f, .171f), new Vector3(.2f, .004f, .002f), leather);
            Box("latch", t, new Vector3(0f, .06f, .178f), new Vector3(.025f, .045f, .012f), copper);
        }
        else if (kind == ChaosKind.Zauberhut)
        {
            Material cloth = Mat("HatCloth", new Color(.075f, .065f, .12f));
            // The brim is a very flat tube rotated to lie horizontally. The hat band just after it
            // reuses the tube field that this line set.
            MeshObject("brim", t, tube ??= TubeMesh(), cloth, new Vector3(0, -.1f, 0), new Vector3(.23f, .23f, .015f)).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Cone("wizardCrown", t, new Vector3(0, .065f, 0), new Vector3(.155f, .165f, .155f), cloth);
            MeshObject("hatBand", t, tube, copper, new Vector3(0, -.075f, 0), new Vector3(.157f, .157f, .012f)).transform.localRotation = Quaternion.Euler(90, 0, 0);
            for (int i = 0; i < 4; i++) Ball("starStud", t, new Vector3(Mathf.Sin(i * 2f) * .04f, .01f + i * .042f, .13f - i * .033f), new Vector3(.008f, .008f, .003f), ivory);
        }
        else if (kind == ChaosKind.AlteMaske)
        {
            // Tilts the face 90° back so it lies face-up.
            MaskFace(t, Vector3.zero).localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }
        else if (kind == ChaosKind.Blitzknipse)
        {
            Box("cameraBody", t, new Vector3(0f, .025f, -.035f), new Vector3(.135f, .10f, .065f), leather);
            Box("topPlate", t, new Vector3(0f, .125f, -.035f), new Vector3(.14f, .016f, .07f), iron);
            MeshObject("lensRing", t, tube ??= TubeMesh(), copper, new Vector3(0f, .025f, .08f), new Vector3(.065f, .065f, .075f));
            Ball("lensGlass", t, new Vector3(0f, .025f, .147f), new Vector3(.048f, .048f, .007f), Mat("LensGlass", new Color(.08f, .15f, .19f), .5f, .9f));
            Box("grip", t, new Vector3(.085f, -.125f, -.035f), new Vector3(.036f, .065f, .045f), leather);
            Box("flashMount", t, new Vector3(.09f, .16f, -.035f), new Vector3(.025f, .035f, .020f), iron);
            Ball("flashBulb", t, new Vector3(.09f, .2f, -.025f), new Vector3(.05f, .035f, .033f), ivory);
            Box("shutterButton", t, new Vector3(-.085f, .15f, -.035f), new Vector3(.020f, .015f, .020f), copper);
            Box("backPanel", t, new Vector3(0f, .025f, -.105f), new Vector3(.080f, .055f, .006f), iron);
        }
        else if (kind == ChaosKind.Wichtelsack)
        {
            Material sackCloth = Mat("SackCloth", new Color(.30f, .27f, .17f));
            Ball("bulgingSack", t, new Vector3(0f, -.025f, 0f), new Vector3(.155f, .17f, .13f), sackCloth);
            Cone("gatheredTop", t, new Vector3(0f, .13f, 0f), new Vector3(.090f, .075f, .070f), sackCloth).transform.localRotation = Quaternion.Euler(180, 0, 0);
            MeshObject("ropeKnot", t, tube ??= TubeMesh(), leather, new Vector3(0f, .12f, 0f), new Vector3(.056f, .05f, .010f)).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Box("warningPatch", t, new Vector3(0f, -.020f, .125f), new Vector3(.055f, .060f, .008f), ivory);
            Box("patchMark", t, new Vector3(0f, -.005f, .135f), new Vector3(.009f, .032f, .003f), iron);
            Ball("patchDot", t, new Vector3(0f, -.052f, .135f), new Vector3(.011f, .011f, .003f), iron);
        }
        else if (kind == ChaosKind.Spukkompass)
        {
            MeshObject("compassCase", t, tube ??= TubeMesh(), copper, Vector3.zero, new Vector3(.13f, .13f, .025f)).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Ball("dial", t, new Vector3(0f, .009f, 0f), new Vector3(.098f, .009f, .098f), leather);
            // Twelve ticks at 30° steps on a circle of radius 0.081. Rotating each by i·30° about
            // Y turns its long Z axis radially. Ticks 0, 3, 6 and 9 have i % 3 == 0 and are twice
            // as long.
            for (int i = 0; i < 12; i++) { float angle = i * Mathf.PI / 6f;
                Box("dialTick", t, new Vector3(Mathf.Sin(angle) * .081f, .020f, Mathf.Cos(angle) * .081f),
                    new Vector3(.003f, .0015f, i % 3 == 0 ? .012f : .006f), ivory).transform.localRotation = Quaternion.Euler(0, i * 30f, 0); }
            // The shaft and tip hang under their own joint, so rotating the joint turns the whole
            // needle about the pivot.
            Transform needle = Joint("needle", t, new Vector3(0f, .029f, 0f));
            Box("shaft", needle, new Vector3(0f, 0f, -.012f), new Vector3(.006f, .003f, .062f), copper);
            Cone("needleTip", needle, new Vector3(0f, 0f, .064f), new Vector3(.018f, .025f, .004f), copper).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Ball("pivot", t, new Vector3(0f, .034f, 0f), new Vector3(.012f, .007f, .012f), iron);
        }
        return root;
    }

    /// <summary>
    /// Creates a free-standing flash at a world position facing the direction, with a glowing star
    /// of rays and a spot light. The object is returned, and its removal is left to the caller.
    /// </summary>
    internal static GameObject Flash(Vector3 position, Vector3 direction)
    {
        var obj = new GameObject("VideoChaos_CameraFlash");
        // A direction with squared length at or below 0.001 falls back to world forward instead of
        // feeding a near-zero vector to LookRotation.
        obj.transform.SetPositionAndRotation(position, Quaternion.LookRotation(
            direction.sqrMagnitude > .001f ? direction.normalized : Vector3.forward));
        Material material = Mat("FlashGlow", new Color(.98f, .94f, .81f));
        // Emission values above 1 make the glow brighter than the base color. Both the HDRP and
        // the Standard emission properties are covered.
        if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", new Color(4f, 3.5f, 2.5f));
        if (material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", new Color(4f, 3.5f, 2.5f)); }
        // Four boxes rotated 0°, 45°, 90° and 135° about Z each extend both ways, which gives an
        // eight-pointed star.
        for (int i = 0; i < 4; i++) Box("flashRay", obj.transform, Vector3.zero, new Vector3(.006f, .10f, .006f), material)
            .transform.localRotation = Quaternion.Euler(0, 0, i * 45);
        Light light = obj.AddComponent<Light>();
        light.type = LightType.Spot; light.spotAngle = 100f; light.range = 7f; light.intensity = 8f;
        light.color = new Color(1f, .94f, .82f); light.shadows = LightShadows.Hard;
        // Uses the HDRP light data already on the object or adds it, then sets its intensity
        // alongside the Light's own value of 8.
        var highDefinition = obj.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>() ??
            obj.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        highDefinition.intensity = 4000f;
        return obj;
    }

    /// <summary>
    /// Creates a "CreatureVisual" root and builds the body for the kind. Named joints such as head,
    /// lid, eye and the limbs let movable parts be grouped. Any kind not matched by NovelCreature
    /// or the first three branches falls to the final else branch.
    /// </summary>
    internal static GameObject Creature(CreatureKind kind, Transform parent)
    {
        var root = new GameObject("CreatureVisual");
        root.transform.SetParent(parent, false);
        Transform t = root.transform;
        Material iron = Mat("Iron", new Color(.24f, .26f, .28f), .8f);
        Material bone = Mat("Ivory", new Color(.65f, .61f, .46f));
        Material dark = Mat("Mouth", new Color(.07f, .035f, .025f));
        // When NovelCreature reports that it handled the kind, none of the branches below run.
        if (NovelCreature(kind, t)) return root;
        if (kind == CreatureKind.Kistenbeisser)
        {
            Material wood = Mat("Wood", new Color(.30f, .17f, .075f));
            Material gums = Mat("Gums", new Color(.22f, .060f, .055f));
            Box("crateFloor", t, new Vector3(0, .12f, 0), new Vector3(.31f, .045f, .27f), wood);
            Box("backWall", t, new Vector3(0, .31f, -.25f), new Vector3(.31f, .18f, .02f), wood);
            Box("frontWall", t, new Vector3(0, .26f, .25f), new Vector3(.31f, .13f, .02f), wood);
            for (int side = -1; side <= 1; side += 2)
            {
                Box("sideWall", t, new Vector3(side * .29f, .31f, 0), new Vector3(.02f, .18f, .27f), wood);
                for (int end = -1; end <= 1; end += 2) Box("cornerIron", t,
                    new Vector3(side * .295f, .30f, end * .25f), new Vector3(.025f, .18f, .025f), iron);
            }
            Box("mouthInterior", t, new Vector3(0, .37f, 0), new Vector3(.27f, .015f, .22f), dark);
            Ball("tongue", t, new Vector3(0, .40f, .1f), new Vector3(.10f, .03f, .17f), gums);
            // The lid joint sits on the crate's top back edge and the lid body is offset forward
            // from it, so rotating the joint hinges the lid at the back.
            Transform lid = Joint("lid", t, new Vector3(0f, .49f, -.27f));
            Box("crateLid", lid, new Vector3(0f, .045f, .27f), new Vector3(.32f, .055f, .28f), wood);
            for (int side = -1; side <= 1; side += 2) Box("lidStrap", lid,
                new Vector3(side * .21f, .048f, .27f), new Vector3(.02f, .06f, .285f), iron);
            // Nine fangs span x = -0.232..0.232. Their half-heights cycle through 0.037, 0.045 and
            // 0.053. Lower fangs stand on the body. Upper fangs hang upside-down from the lid, so
            // they follow it when it opens.
            for (int i = 0; i < 9; i++) { float x = (i - 4) * .058f, h = .037f + (i % 3) * .008f;
                Cone("lowerFang", t, new Vector3(x, .43f + h, .24f), new Vector3(.022f, h, .019f), bone);
                Cone("upperFang", lid, new Vector3(x, -h, .5f), new Vector3(.02f, h, .018f), bone)
                    .transform.localRotation = Quaternion.Euler(180, 0, 0); }
            for (int side = 0; side < 2; side++) for (int end = 0; end < 2; end++)
            {
                // The name is built from two flags. Front legs (end 0) become "leftLeg"/"rightLeg"
                // and back legs become "backLeftLeg"/"backRightLeg". side 0 is placed at x =
                // -0.25, and end 0 at z = 0.18.
                Transform leg = Joint((end == 0 ? "" : "back") + (side == 0 ? end == 0 ? "leftLeg" : "LeftLeg" : end == 0 ? "rightLeg" : "RightLeg"),
                    t, new Vector3(side == 0 ? -.25f : .25f, .13f, end == 0 ? .18f : -.18f));
                Box("bentLeg", leg, new Vector3(0, -.055f, 0), new Vector3(.035f, .055f, .035f), dark);
                Ball("clawedFoot", leg, new Vector3(0, -.105f, .02f), new Vector3(.06f, .025f, .075f), iron);
            }
            // An empty marker joint with no geometry, placed above the crate's front.
            Joint("eye", t, new Vector3(0f, .57f, .26f));
        }
        else if (kind == CreatureKind.Maskenmann)
        {
            Material rag = Mat("RagCloth", new Color(.075f, .08f, .075f));
            Material skin = Mat("DrySkin", new Color(.33f, .31f, .26f));
            Cone("tornRobe", t, new Vector3(0f, .71f, -.025f), new Vector3(.25f, .67f, .17f), rag);
            Ball("sunkenShoulders", t, new Vector3(0f, 1.21f, -.025f), new Vector3(.25f, .19f, .16f), rag);
            Ball("thinNeck", t, new Vector3(0f, 1.43f, .02f), new Vector3(.055f, .10f, .05f), skin);
            Transform head = Joint("head", t, new Vector3(0f, 1.60f, .04f));
            Ball("coveredSkull", head, new Vector3(0f, 0f, -.015f), new Vector3(.09f, .13f, .06f), rag);
            // The mask sits on the head joint, so it turns with the head. The eye marker is added
            // just in front of it.
            MaskFace(head, new Vector3(0f, 0f, .045f)); Joint("eye", head, new Vector3(0f, .025f, .085f));
            for (int side = -1; side <= 1; side += 2)
            {
                Transform arm = Joint(side == -1 ? "leftArm" : "rightArm", t, new Vector3(side * .23f, 1.24f, -.015f));
                Ball("hangingSleeve", arm, new Vector3(side * .03f, -.19f, 0f), new Vector3(.055f, .21f, .055f), rag);
                Ball("longForearm", arm, new Vector3(side * .03f, -.44f, .015f), new Vector3(.033f, .14f, .035f), skin);
                Ball("bonyHand", arm, new Vector3(side * .03f, -.59f, .025f), new Vector3(.038f, .055f, .025f), skin);
                // Four fingers spread at offsets of -0.0255, -0.0085, 0.0085 and 0.0255 from the
                // hand's centre. They are flipped 180° so each cone points down.
                for (int finger = 0; finger < 4; finger++) Cone("longFinger", arm, new Vector3(side * .03f + (finger - 1.5f) * .017f, -.675f, .030f),
                    new Vector3(.007f, .05f, .007f), skin).transform.localRotation = Quaternion.Euler(180, 0, 0);
                Transform leg = Joint(side == -1 ? "leftLeg" : "rightLeg", t, new Vector3(side * .105f, .15f, 0f));
                Ball("oldShoe", leg, new Vector3(0f, -.10f, .040f), new Vector3(.065f, .040f, .120f), dark);
                // The tatters are parented to the root, not to the leg, so they stay put when the
                // leg joint moves. Each side gets three, at x = ±0.05, ±0.115 and ±0.18.
                for (int i = 0; i < 3; i++) Cone("robeTatter", t, new Vector3(side * (.05f + i * .065f), .08f, .110f),
                    new Vector3(.03f, .07f, .03f), rag).transform.localRotation = Quaternion.Euler(180, 0, 0);
            }
        }
        else if (kind == CreatureKind.Schrottwichtel)
        {
            Material skin = Mat("GoblinSkin", new Color(.29f, .34f, .22f));
            Material leather = Mat("Leather", new Color(.16f, .10f, .065f));
            Material sack = Mat("SackCloth", new Color(.30f, .27f, .17f));
            Material copper = Mat("Copper", new Color(.46f, .31f, .18f), .75f);
            Ball("hunchedTorso", t, new Vector3(0f, .51f, -.04f), new Vector3(.18f, .22f, .14f), leather);
            Ball("backSack", t, new Vector3(0f, .52f, -.19f), new Vector3(.17f, .23f, .13f), sack);
            Box("belt", t, new Vector3(0f, .39f, 0f), new Vector3(.18f, .024f, .13f), dark);
            Box("buckle", t, new Vector3(0f, .39f, .137f), new Vector3(.030f, .027f, .011f), copper);
            Transform head = Joint("head", t, new Vector3(0f, .77f, .065f));
            Ball("goblinSkull", head, Vector3.zero, new Vector3(.14f, .16f, .12f), skin);
            Ball("longNose", head, new Vector3(0, -.02f, .14f), new Vector3(.048f, .045f, .105f), skin);
            Box("grin", head, new Vector3(0, -.08f, .10f), new Vector3(.070f, .012f, .015f), dark);
            Cone("tornCap", head, new Vector3(-.025f, .17f, -.035f), new Vector3(.13f, .13f, .11f), sack)
                .transform.localRotation = Quaternion.Euler(0, 0, 18);
            for (int side = -1; side <= 1; side += 2)
            {
                // A rotation of side × -65° about Z tips each ear's Y axis outward, toward +X for
                // the right ear and toward -X for the left.
                Cone("pointedEar", head, new Vector3(side * .18f, .025f, 0f), new Vector3(.045f, .105f, .027f), skin)
                    .transform.localRotation = Quaternion.Euler(0, 0, side * -65);
                Ball("beadyEye", head, new Vector3(side * .065f, .025f, .11f), new Vector3(.025f, .019f, .014f), bone);
                Ball("pupil", head, new Vector3(side * .065f, .024f, .123f), new Vector3(.009f, .012f, .003f), dark);
                Box("eyebrow", head, new Vector3(side * .066f, .058f, .114f), new Vector3(.035f, .009f, .010f), leather)
                    .transform.localRotation = Quaternion.Euler(0, 0, side * 12);
                Transform arm = Joint(side == -1 ? "leftArm" : "rightArm", t, new Vector3(side * .18f, .65f, .015f));
                Ball("sleeve", arm, new Vector3(side * .025f, -.090f, 0f), new Vector3(.056f, .12f, .055f), leather);
                Ball("hand", arm, new Vector3(side * .025f, -.21f, .018f), new Vector3(.043f, .058f, .042f), skin);
                Transform leg = Joint(side == -1 ? "leftLeg" : "rightLeg", t, new Vector3(side * .095f, .32f, 0f));
                Box("trousers", leg, new Vector3(0f, -.10f, 0f), new Vector3(.052f, .110f, .050f), leather);
                Ball("boot", leg, new Vector3(0f, -.265f, .045f), new Vector3(.065f, .055f, .10f), dark);
            }
            Joint("eye", head, new Vector3(0f, .025f, .12f));
            // An empty marker in front of the chest, with no geometry of its own.
            Joint("carryAnchor", t, new Vector3(0f, .60f, .29f));
        }
        else
        {
            // Reached by every creature kind not handled above.
            Material fur = Mat("Fur", new Color(.78f, .75f, .67f));
            Material inner = Mat("EarSkin", new Color(.36f, .20f, .20f));
            Material eye = Mat("RabbitEye", new Color(.018f, .012f, .010f), 0f, .9f);
            Ball("rabbitBody", t, new Vector3(0f, .24f, -.07f), new Vector3(.19f, .18f, .27f), fur);
            Ball("tail", t, new Vector3(0f, .23f, -.34f), Vector3.one * .085f, fur);
            Transform head = Joint("head", t, new Vector3(0f, .36f, .19f));
            Ball("rabbitHead", head, Vector3.zero, new Vector3(.13f, .13f, .15f), fur);
            Ball("muzzle", head, new Vector3(0, -.035f, .13f), new Vector3(.085f, .055f, .07f), fur);
            Ball("nose", head, new Vector3(0, -.005f, .194f), new Vector3(.023f, .016f, .012f), inner);
            for (int side = -1; side <= 1; side += 2)
            {
                Ball("glassEye", head, new Vector3(side * .105f, .03f, .077f), new Vector3(.024f, .025f, .018f), eye);
                Ball("eyeGlint", head, new Vector3(side * .11f, .036f, .090f), Vector3.one * .005f, bone);
                Transform ear = Joint(side == -1 ? "leftEar" : "rightEar", head, new Vector3(side * .06f, .09f, -.02f));
                Ball("longEar", ear, new Vector3(0, .15f, 0), new Vector3(.043f, .18f, .029f), fur);
                Ball("innerEar", ear, new Vector3(0, .15f, .024f), new Vector3(.022f, .14f, .008f), inner);
                Cone("smallFang", head, new Vector3(side * .039f, -.065f, .18f), new Vector3(.012f, .03f, .011f), bone)
                    .transform.localRotation = Quaternion.Euler(180, 0, 0);
                // Only the front paws sit on leg joints. The haunches and rear paws below are
                // parented straight to the root.
                Transform frontLeg = Joint(side == -1 ? "leftLeg" : "rightLeg", t, new Vector3(side * .12f, .12f, .13f));
                Ball("frontPaw", frontLeg, new Vector3(0f, -.06f, .025f), new Vector3(.044f, .06f, .08f), fur);
                Ball("haunch", t, new Vector3(side * .14f, .15f, -.18f), new Vector3(.10f, .11f, .13f), fur);
                Ball("rearPaw", t, new Vector3(side * .16f, .045f, -.1f), new Vector3(.064f, .04f, .14f), fur);
            }
            Joint("eye", head, new Vector3(0f, .035f, .09f));
        }
        return root;
    }

    internal static GameObject Cork(Vector3 position)
    {
        // Built with a null parent, so the cork sits at the scene root. The world position is then
        // set directly.
        GameObject obj = Ball("ChaosCork", null, Vector3.zero, new Vector3(.045f, .045f, .065f), Mat("Cork", new Color(.53f, .38f, .21f)));
        obj.transform.position = position;
        return obj;
    }

    internal static void Confetti(Vector3 position)
    {
        // Spawns a one-shot burst of confetti at a world position. The object destroys itself, so
        // nothing is returned.
        var obj = new GameObject("ChaosImpact"); obj.transform.position = position;
        var ps = obj.AddComponent<ParticleSystem>();
        // A newly added particle system may already be playing. It is stopped and cleared first
        // because Unity refuses some main-module changes, duration among them, while a system
        // plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop = false; main.playOnAwake = false;
        main.duration = .8f; main.startLifetime = .8f; main.startSpeed = 2.8f;
        main.startSize = .035f; main.gravityModifier = 1f; main.maxParticles = 36;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.95f, .56f, .12f), new Color(.18f, .60f, .90f));
        var emission = ps.emission; emission.rateOverTime = 0f;
        // rateOverTime is 0, so the only particles are the 24 emitted at time 0.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 24) });
        obj.GetComponent<ParticleSystemRenderer>().sharedMaterial =
            Mat("Confetti", new Color(.85f, .68f, .28f));
        ps.Play();
        // Particles live for 0.8 s, so removing the object at 1.2 s leaves a margin after the last
        // one is gone.
        Object.Destroy(obj, 1.2f);
    }

    /// <summary>
    /// Builds the items that Item does not cover. It returns true when it built something, which
    /// makes Item return at once, and false for every other kind.
    /// </summary>
    private static bool ExtraItem(ChaosKind kind, Transform p)
    {
        // NovelSummonItem gets the first chance, so its kinds never reach the branches below.
        if (NovelSummonItem(kind, p)) return true;
        Material iron = Mat("Iron", new Color(.24f, .26f, .28f), .8f);
        Material copper = Mat("Copper", new Color(.46f, .31f, .18f), .75f);
        if (kind == ChaosKind.Pupsgranate)
        {
            Material canister = Mat("GrenadeGreen", new Color(.21f, .28f, .055f));
            Material warning = Mat("WarningYellow", new Color(.80f, .57f, .03f));
            Ball("stinkCanister", p, Vector3.zero, new Vector3(.09f, .115f, .09f), canister);
            for (int i = 0; i < 3; i++) MeshObject("canisterRib", p, tube ??= TubeMesh(), iron,
                new Vector3(0, -.07f + i * .065f, 0), new Vector3(.094f, .094f, .007f)).transform.localRotation =
                Quaternion.Euler(90, 0, 0);
            Box("fuseCap", p, new Vector3(0, .13f, 0), new Vector3(.045f, .025f, .04f), iron);
            Box("safetyLever", p, new Vector3(.055f, .12f, 0), new Vector3(.012f, .09f, .02f), warning)
                .transform.localRotation = Quaternion.Euler(0, 0, 12);
            MeshObject("pullRing", p, tube ??= TubeMesh(), copper, new Vector3(0, .16f, .025f), new Vector3(.035f, .035f, .006f));
            Ball("armingLamp", p, new Vector3(0, .133f, .043f), Vector3.one * .006f, Mat("GrenadeLamp", new Color(.90f, .15f, .01f)));
            for (int i = 0; i < 3; i++) Box("stinkWarning", p, new Vector3(-.035f + i * .035f, -.015f, .086f),
                new Vector3(.007f, .025f, .003f), warning).transform.localRotation = Quaternion.Euler(0, 0, 15 - i * 15);
            return true;
        }
        if (kind == ChaosKind.Konfettikanone)
        {
            Material violet = Mat("PartyViolet", new Color(.25f, .055f, .32f), .35f);
            Material gold = Mat("PartyGold", new Color(.90f, .58f, .06f), .20f);
            MeshObject("partyBarrel", p, tube ??= TubeMesh(), violet, new Vector3(0, .09f, .10f), new Vector3(.09f, .09f, .24f));
            MeshObject("muzzleRim", p, tube, gold, new Vector3(0, .09f, .34f), new Vector3(.105f, .105f, .025f));
            Box("chamber", p, new Vector3(0, .09f, -.10f), new Vector3(.095f, .09f, .08f), iron);
            Box("triggerGrip", p, new Vector3(0, -.08f, -.07f), new Vector3(.04f, .12f, .04f), violet)
                .transform.localRotation = Quaternion.Euler(-12, 0, 0);
            for (int i = 0; i < 4; i++) Box("goldStripe", p, new Vector3(0, .181f, -.07f + i * .1f),
                new Vector3(.017f, .003f, .025f), gold).transform.localRotation = Quaternion.Euler(0, 25, 0);
            Ball("partySeal", p, new Vector3(.096f, .09f, -.08f), new Vector3(.003f, .04f, .04f), gold);
            return true;
        }
        if (kind == ChaosKind.DiscoKugel)
        {
            Box("partyBase", p, new Vector3(0, -.14f, 0), new Vector3(.13f, .02f, .13f), iron);
            Box("pedestal", p, new Vector3(0, -.08f, 0), new Vector3(.012f, .055f, .012f), copper);
            Transform assembly = Joint("mirrorAssembly", p, new Vector3(0, .08f, 0));
            Ball("darkBall", assembly, Vector3.zero, Vector3.one * .13f, iron);
            Material mirror = Mat("DiscoSilver", new Color(.72f, .76f, .77f), .6f, .8f);
            // The tile shell is scaled to 0.137 over a dark ball of 0.13, so the tiles sit just
            // outside it and the gaps between them show dark.
            MeshObject("individualMirrorTiles", assembly, DiscoMesh(), mirror, Vector3.zero, Vector3.one * .137f);
            Box("powerSwitch", p, new Vector3(.09f, -.115f, .08f), new Vector3(.020f, .007f, .012f),
                Mat("PartyRed", new Color(.7f, .025f, .03f)));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the mirror-ball shell once and caches it in discoMesh: 8 × 12 = 96 separate quads,
    /// each with its own four vertices.
    /// </summary>
    private static Mesh DiscoMesh()
    {
        if (discoMesh != null) return discoMesh;
        var points = new List<Vector3>();
        var tris = new List<int>();
        var uv = new List<Vector2>();
        Vector3 SpherePoint(float row, float col)
        {
            // Latitude runs from (0.05/8.1)π to (8.05/8.1)π. This keeps the rows just short of
            // both poles, so no quad collapses to a point.
            float lat = (row + .05f) / 8.1f * Mathf.PI, lon = col / 12f * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(lon) * Mathf.Sin(lat), Mathf.Cos(lat), Mathf.Sin(lon) * Mathf.Sin(lat));
        }
        for (int row = 0; row < 8; row++) for (int col = 0; col < 12; col++)
        {
            var q = new[] { SpherePoint(row, col), SpherePoint(row + 1, col), SpherePoint(row + 1, col + 1), SpherePoint(row, col + 1) };
            Vector3 center = (q[0] + q[1] + q[2] + q[3]) * .25f;
            int start = points.Count;
            // Each corner is pulled 10% toward the quad's centre, which leaves gaps between tiles.
            // Unshared vertices give each tile its own flat-looking normals after
            // RecalculateNormals.
            for (int i = 0; i < 4; i++) { points.Add(Vector3.Lerp(center, q[i], .9f));
                // Each tile maps the full 0..1 UV square: corner 0 → (0,0), 1 → (0,1), 2 → (1,1),
                // 3 → (1,0).
                uv.Add(new Vector2(i >= 2 ? 1 : 0, i is 0 or 3 ? 0 : 1)); }
            tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }
        discoMesh = new Mesh { name = "VideoChaos_96_IndividualDiscoMirrors" };
        discoMesh.SetVertices(points); discoMesh.SetTriangles(tris, 0); discoMesh.SetUVs(0, uv);
        discoMesh.RecalculateNormals(); discoMesh.RecalculateBounds();
        return discoMesh;
    }

    /// <summary>
    /// Fires a forward cone of small paper boxes from a world position. The object is returned, and
    /// it destroys itself after 1.1 s.
    /// </summary>
    internal static GameObject ConfettiSalvo(Vector3 position, Vector3 forward)
    {
        var obj = new GameObject("VideoChaos_ConfettiSalvo");
        obj.transform.SetPositionAndRotation(position, Quaternion.LookRotation(
            forward.sqrMagnitude > .001f ? forward.normalized : Vector3.forward));
        var ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false; main.duration = .15f; main.startLifetime = .65f; main.startSpeed = 7f;
        main.startSize = .045f; main.gravityModifier = .65f; main.maxParticles = 80;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(.9f, .08f, .55f), new Color(.05f, .75f, 1f));
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 20f; shape.radius = .03f;
        // With emission off, the only particles are those sent by the explicit Emit call below.
        var emission = ps.emission; emission.enabled = false;
        var render = ps.GetComponent<ParticleSystemRenderer>();
        render.renderMode = ParticleSystemRenderMode.Mesh;
        // Mesh render mode draws each particle as the shared beveled box, creating that mesh here
        // if nothing else has yet.
        render.mesh = box ??= BoxMesh();
        render.sharedMaterial = Mat("ConfettiPaper", new Color(.8f, .40f, .70f));
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Emit(70) releases all particles at once. maxParticles is 80, so none are dropped. The
        // Stop call above came first so that duration could be set.
        ps.Play(); ps.Emit(70);
        Object.Destroy(obj, 1.1f);
        return obj;
    }

    /// <summary>
    /// Creates a looping green cloud, raised 0.35 above the given position. Unlike the confetti it
    /// is not self-destroyed, so the caller must remove it.
    /// </summary>
    internal static GameObject StinkCloud(Vector3 position)
    {
        var obj = new GameObject("VideoChaos_StinkCloud") { transform = { position = position + Vector3.up * .35f } };
        var ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.startLifetime = 2.1f; main.startSpeed = .65f; main.startSize = .55f;
        main.maxParticles = 64; main.startColor = new Color(.28f, .45f, .055f, .30f);
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1.6f;
        // At 16 particles per second and 2.1 s of life, about 34 puffs are alive at once, under
        // the cap of 64.
        var emission = ps.emission; emission.rateOverTime = 16f;
        var render = ps.GetComponent<ParticleSystemRenderer>();
        render.renderMode = ParticleSystemRenderMode.Mesh;
        render.mesh = sphere ??= Sphere();
        render.sharedMaterial = Mat("StinkPuff", new Color(.22f, .33f, .035f));
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
        return obj;
    }

    /// <summary>
    /// Builds three summon items. It returns true when one of them was built and false otherwise,
    /// which lets ExtraItem continue.
    /// </summary>
    private static bool NovelSummonItem(ChaosKind kind, Transform p)
    {
        Material iron = Mat("Iron", new Color(.24f, .26f, .28f), .8f);
        Material black = Mat("Mouth", new Color(.07f, .035f, .025f));
        Material rubber = Mat("DuckRubber", new Color(.48f, .36f, .055f));
        if (kind == ChaosKind.Quietschei)
        {
            Ball("sealedEgg", p, Vector3.zero, new Vector3(.085f, .11f, .085f), rubber);
            // The cracks alternate between 35° and -35° about Z, giving a zigzag.
            for (int i = 0; i < 3; i++) Box("eggCrack", p, new Vector3(-.025f + i * .025f, .015f, .08f),
                new Vector3(.003f, .025f, .003f), black).transform.localRotation =
                Quaternion.Euler(0, 0, i % 2 == 0 ? 35 : -35);
            Ball("waxSeal", p, new Vector3(0, -.045f, .075f), new Vector3(.035f, .025f, .008f),
                Mat("DuckSeal", new Color(.35f, .035f, .02f)));
            return true;
        }
        if (kind == ChaosKind.Aktenkoffer)
        {
            Material leather = Mat("Leather", new Color(.16f, .10f, .065f));
            Box("briefcase", p, Vector3.zero, new Vector3(.20f, .13f, .06f), leather);
            for (int side = -1; side <= 1; side += 2)
            {
                Box("caseReinforcement", p, new Vector3(side * .17f, 0f, 0f), new Vector3(.012f, .132f, .063f), iron);
                Box("handleSide", p, new Vector3(side * .06f, .17f, 0f), new Vector3(.012f, .04f, .015f), iron);
                Box("latch", p, new Vector3(side * .09f, .075f, .064f), new Vector3(.025f, .025f, .008f), iron);
            }
            // The top bar and the two side posts above together form the carrying handle.
            Box("handleTop", p, new Vector3(0, .21f, 0), new Vector3(.072f, .012f, .015f), iron);
            Box("unpaidLabel", p, new Vector3(0, -.025f, .064f), new Vector3(.065f, .035f, .003f),
                Mat("ReceiptPaper", new Color(.68f, .65f, .48f)));
            return true;
        }
        if (kind == ChaosKind.MiniFernseher)
        {
            Box("oldMiniTelevision", p, Vector3.zero, new Vector3(.13f, .09f, .08f), iron);
            Box("littleScreen", p, new Vector3(-.015f, 0f, .083f), new Vector3(.088f, .062f, .007f),
                Mat("DeadScreen", new Color(.08f, .16f, .12f)));
            for (int i = 0; i < 2; i++) Ball("miniDial", p, new Vector3(.1f, .035f - i * .06f, .086f),
                new Vector3(.014f, .014f, .008f), black);
            for (int side = -1; side <= 1; side += 2)
            {
                Box("littleFoot", p, new Vector3(side * .08f, -.115f, 0), new Vector3(.025f, .015f, .045f), black);
                Box("bentAntenna", p, new Vector3(side * .025f, .13f, 0), new Vector3(.003f, .035f, .003f), iron)
                    .transform.localRotation = Quaternion.Euler(0, 0, side * -25);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the creature kinds for which Summons.Novel returns true. It returns false at once for
    /// any other kind, so Creature builds those itself.
    /// </summary>
    private static bool NovelCreature(CreatureKind kind, Transform p)
    {
        if (!Summons.Novel(kind)) return false;
        Material iron = Mat("Iron", new Color(.24f, .26f, .28f), .8f);
        Material black = Mat("Mouth", new Color(.07f, .035f, .025f));
        Material receipt = Mat("ReceiptPaper", new Color(.68f, .65f, .48f));
        if (kind == CreatureKind.Entenwaechter)
        {
            Material rubber = Mat("DuckRubber", new Color(.48f, .36f, .055f));
            Material beak = Mat("DuckBeak", new Color(.43f, .16f, .035f));
            Ball("wornRubberBody", p, new Vector3(0, .34f, -.035f), new Vector3(.25f, .24f, .23f), rubber);
            Transform head = Joint("head", p, new Vector3(0f, .61f, .115f));
            Ball("duckHead", head, Vector3.zero, new Vector3(.155f, .16f, .145f), rubber);
            Box("lowerBeak", head, new Vector3(0, -.055f, .15f), new Vector3(.125f, .024f, .09f), beak);
            // The upper beak hangs from its own joint while the lower beak is fixed to the head,
            // so only the upper half can be rotated.
            Transform upper = Joint("upperBeak", head, new Vector3(0, -.010f, .095f));
            Box("upperBeakShell", upper, new Vector3(0, 0f, .06f), new Vector3(.13f, .025f, .09f), beak);
            for (int side = -1; side <= 1; side += 2)
            {
                Ball("blackDuckEye", head, new Vector3(side * .11f, .045f, .105f), new Vector3(.032f, .038f, .016f), black);
                Ball("amberPupil", head, new Vector3(side * .11f, .047f, .119f), new Vector3(.011f, .016f, .005f),
                    Mat("DuckPupil", new Color(.6f, .22f, .02f)));
                Transform leg = Joint(side == -1 ? "leftLeg" : "rightLeg", p, new Vector3(side * .13f, .14f, 0f));
                Box("rubberLeg", leg, new Vector3(0, -.04f, 0), new Vector3(.03f, .065f, .03f), beak);
                Ball("webbedFoot", leg, new Vector3(0, -.10f, .045f), new Vector3(.075f, .035f, .115f), beak);
                Box("wornWing", p, new Vector3(side * .235f, .36f, -.03f), new Vector3(.025f, .09f, .13f), rubber)
                    .transform.localRotation = Quaternion.Euler(0, 0, side * 12);
            }
            Joint("eye", head, new Vector3(0, .04f, .14f));
        }
        // These checks are separate ifs, not else-if. Each kind matches at most one of them, since
        // they compare against different values.
        if (kind == CreatureKind.Zollwaechter)
        {
            Material coat = Mat("AuditorCoat", new Color(.10f, .11f, .085f));
            Material tie = Mat("AuditorTie", new Color(.32f, .025f, .025f));
            Cone("longUniform", p, new Vector3(0, .75f, 0), new Vector3(.23f, .51f, .16f), coat);
            Box("squaredShoulders", p, new Vector3(0, 1.16f, 0), new Vector3(.245f, .11f, .16f), coat);
            Box("tie", p, new Vector3(0, 1.03f, .17f), new Vector3(.032f, .15f, .009f), tie);
            Transform head = Joint("head", p, new Vector3(0f, 1.38f, .015f));
            Box("cashRegisterSkull", head, Vector3.zero, new Vector3(.21f, .17f, .17f), iron);
            Box("receiptSlot", head, new Vector3(0, .045f, .175f), new Vector3(.13f, .024f, .007f), black);
            Box("unpaidReceipt", head, new Vector3(0, -.12f, .185f), new Vector3(.11f, .12f, .006f), receipt);
            for (int row = 0; row < 5; row++) Box("printedReceiptLine", head, new Vector3(0, -.05f - row * .035f, .193f),
                new Vector3(row % 2 == 0 ? .075f : .045f, .004f, .001f), black);
            Box("visor", head, new Vector3(0, .195f, .04f), new Vector3(.24f, .025f, .200f), coat);
            Joint("eye", head, new Vector3(0, .06f, .19f));
            for (int side = -1; side <= 1; side += 2)
            {
                Transform arm = Joint(side == -1 ? "leftArm" : "rightArm", p, new Vector3(side * .24f, 1.14f, 0f));
                Box("uniformSleeve", arm, new Vector3(side * .03f, -.19f, 0), new Vector3(.055f, .2f, .05f), coat);
                Ball("stiffHand", arm, new Vector3(side * .03f, -.43f, .02f), new Vector3(.05f, .06f, .04f), iron);
                // The right arm (side 1) carries a stamp and the left arm a clipboard. The
                // clipboard's x of -0.06 is fixed, not multiplied by side.
                if (side == 1)
                {
                    Box("stampHandle", arm, new Vector3(side * .03f, -.48f, .02f), new Vector3(.025f, .07f, .025f), tie);
                    Box("rubberStamp", arm, new Vector3(side * .03f, -.55f, .02f), new Vector3(.075f, .02f, .04f), iron);
                }
                else Box("clipboard", arm, new Vector3(-.06f, -.42f, .07f), new Vector3(.11f, .16f, .018f), receipt);
                Transform leg = Joint(side == -1 ? "leftLeg" : "rightLeg", p, new Vector3(side * .11f, .26f, 0f));
                Box("trouser", leg, new Vector3(0, -.09f, 0), new Vector3(.055f, .1f, .055f), coat);
                Ball("heavyShoe", leg, new Vector3(0, -.21f, .035f), new Vector3(.07f, .045f, .12f), black);
            }
        }
        if (kind == CreatureKind.Flimmerkasten)
        {
            Material plastic = Mat("TVPlastic", new Color(.17f, .14f, .10f));
            Material crt = Mat("CRTGreen", new Color(.12f, .38f, .24f));
            // Only the HDRP emissive property is set here. The material is cached, so this repeats
            // harmlessly on every call.
            if (crt.HasProperty("_EmissiveColor")) crt.SetColor("_EmissiveColor", new Color(.07f, .20f, .10f));
            Ball("cableTorso", p, new Vector3(0, .48f, 0), new Vector3(.17f, .15f, .12f), black);
            Transform head = Joint("head", p, new Vector3(0f, .82f, 0f));
            Box("bulkyCRT", head, Vector3.zero, new Vector3(.27f, .22f, .18f), plastic);
            Box("glassScreen", head, new Vector3(-.025f, 0f, .185f), new Vector3(.215f, .16f, .012f), crt);
            for (int row = 0; row < 7; row++) Box("screenScanLine", head, new Vector3(-.025f, -.12f + row * .04f, .20f),
                new Vector3(.205f, .003f, .002f), black);
            for (int side = -1; side <= 1; side += 2) Box("screenEye", head, new Vector3(side * .075f, .025f, .205f),
                new Vector3(.035f, .025f, .003f), receipt);
            Box("screenMouth", head, new Vector3(-.025f, -.07f, .207f), new Vector3(.08f, .011f, .003f), receipt);
            // Both antenna rods hang under one joint and tilt ±25° away from each other.
            Transform antenna = Joint("antenna", head, new Vector3(0, .23f, 0));
            for (int side = -1; side <= 1; side += 2)
                Box("crookedAntenna", antenna, new Vector3(side * .055f, .11f, 0), new Vector3(.004f, .12f, .004f), iron)
                    .transform.localRotation = Quaternion.Euler(0, 0, -side * 25);
            Joint("eye", head, new Vector3(0, 0, .21f));
            for (int side = -1; side <= 1; side += 2)
            {
                Transform arm = Joint(side == -1 ? "leftArm" : "rightArm", p, new Vector3(side * .26f, .72f, 0f));
                Box("cableArm", arm, new Vector3(side * .020f, -.16f, 0), new Vector3(.020f, .18f, .020f), black);
                Box("plugHand", arm, new Vector3(side * .020f, -.35f, .015f), new Vector3(.05f, .04f, .04f), plastic);
                for (int prong = -1; prong <= 1; prong += 2) Box("plugProng", arm,
                    new Vector3(side * .020f + prong * .022f, -.42f, .015f), new Vector3(.006f, .035f, .006f), iron);
                Transform leg = Joint(side == -1 ? "leftLeg" : "rightLeg", p, new Vector3(side * .13f, .35f, 0f));
                Box("cableLeg", leg, new Vector3(0, -.14f, 0), new Vector3(.035f, .14f, .035f), black);
                Box("plugFoot", leg, new Vector3(0, -.30f, .035f), new Vector3(.065f, .025f, .11f), plastic);
            }
        }
        // Reached for every kind that passed the Summons.Novel check, whichever branch above ran.
        return true;
    }
}
