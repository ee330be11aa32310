// Stand-in for Unity's render and audio data: meshes, renderers with world bounds, materials with the
// properties of their shader, textures with real PNG encoding, sprites, cameras, lights, line and
// particle renderers, audio clips and sources, and an IMGUI that draws nothing. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Components keep their settings in plain properties, and the few computed results come from
    /// local data. Renderer bounds come from mesh bounds or line points taken through the
    /// transform. Textures are colour arrays that PNG encoding reads back. Particle and audio state
    /// are counters set by the calls themselves.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public void SetVertices(List<Vector3> values) => vertexArray = values.ToArray();
        public void SetUVs(int channel, List<Vector2> values) { if (channel == 0) uv = values.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, so each call replaces the whole triangle list. Bounds
        /// are not recalculated here, whereas Unity's SetTriangles recalculates them by default.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) => triangles = values.ToArray();
        public void SetTriangles(int[] values, int submesh) => triangles = (int[])values.Clone();
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                var n = Vector3.Cross(vertexArray[triangles[i + 1]] - vertexArray[triangles[i]], vertexArray[triangles[i + 2]] - vertexArray[triangles[i]]);
                sum[triangles[i]] += n; sum[triangles[i + 1]] += n; sum[triangles[i + 2]] += n;
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }
        internal static Mesh Primitive(PrimitiveType type)
        {
            var corners = new List<Vector3>();
            // Every PrimitiveType gets this same unit cube of 8 corners and 12 triangles. Unity
            // builds a real sphere, capsule, cylinder, plane or quad for those types.
            for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f));
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(corners);
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the shared mesh itself. Unity's mesh getter makes a copy for this filter on
        /// first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>World box of the mesh's local bounds through the object's world matrix.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var matrix = transform.localToWorldMatrix;
                var world = new Bounds(matrix.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(matrix.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh?.bounds ?? default;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness", "_EmissiveColor", "_NormalMap" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor" },
        };
        internal readonly HashSet<string> properties;
        Shader(string name, IEnumerable<string> properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (loaded.TryGetValue(name, out var shader)) return shader;
            // Only the two names in the known table resolve; any other name gives null, even a
            // shader that exists in Unity.
            return known.TryGetValue(name, out var props) ? loaded[name] = new Shader(name, props) : null;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        void Set(string property, object value) { if (HasProperty(property)) values[property] = value; }
        public void SetColor(string property, Color value) => Set(property, value);
        public void SetFloat(string property, float value) => Set(property, value);
        public void SetTexture(string property, Texture value) => Set(property, value);
        /// <summary>
        /// The keyword is not recorded anywhere, unlike Unity, which turns it on for the material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string property, Color value) => values[property] = value;

    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = Enumerable.Repeat(new Color(0, 0, 0, format == TextureFormat.RGB24 ? 1 : 0), width * height).ToArray();
        }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); pixels = colors.Select(Stored).ToArray(); }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        Color Stored(Color c) => format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1) : c;
        /// <summary>
        /// Does nothing, because the pixels above are the only copy and there is no GPU texture to
        /// upload to.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Copies what was last written to the active RenderTexture; nothing renders into it here.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height && y + destY < height; y++)
                for (int x = 0; x < (int)source.width && x + destX < width; x++)
                    pixels[(y + destY) * width + x + destX] = Stored(from != null ? from.Pixel((int)source.x + x, (int)source.y + y) : Color.black);
        }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
    }

    public static class ImageConversion
    {
        /// <summary>A real PNG: 8-bit RGBA (or RGB for RGB24), zlib-deflated, rows top to bottom.</summary>
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            bool alpha = texture.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            var raw = new byte[texture.height * (1 + texture.width * channels)];
            var pixels = texture.GetPixels32();
            int o = 0;
            for (int y = texture.height - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < texture.width; x++)
                {
                    var p = pixels[y * texture.width + x];
                    raw[o++] = p.r; raw[o++] = p.g; raw[o++] = p.b;
                    if (alpha) raw[o++] = p.a;
                }
            }
            var file = new MemoryStream();
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteInt(header, texture.width); WriteInt(header, texture.height);
            header.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(file, "IHDR", header.ToArray());
            Chunk(file, "IDAT", Zlib(raw));
            Chunk(file, "IEND", Array.Empty<byte>());
            return file.ToArray();
        }
        static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78); output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            WriteInt(output, (int)(b << 16 | a));
            return output.ToArray();
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body, 0, body.Length);
            WriteInt(s, (int)Crc(body));
        }
        static uint Crc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }
        static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit are dropped, while Unity keeps both on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class RenderTexture : Texture
    {
        Color[] written;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth and format arguments are ignored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() { written = new Color[width * height]; return true; }
        public void Release() => written = null;
        internal Color Pixel(int x, int y) => written == null || x < 0 || y < 0 || x >= width || y >= height ? Color.black : written[y * width + x];
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public float aspect { get; set; } = 16f / 9f;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public static int allCamerasCount => Object.FindObjectsOfType<Camera>().Count(c => c.isActiveAndEnabled);
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public float spotAngle { get; set; } = 30f;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public LightShadows shadows { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        /// <summary>
        /// useWorldSpace is never read. Because the base bounds pass the points through the
        /// object's transform, points meant as world positions are still offset by it.
        /// </summary>
        internal override Bounds LocalBounds
        {
            get
            {
                var b = new Bounds(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
                foreach (var p in points) b.Encapsulate(p);
                return b;
            }
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public sealed class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public int maxParticles = 1000;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
        }
        public sealed class ShapeModule { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25f, radius = 1f; }
        public sealed class EmissionModule
        {
            public bool enabled = true;
            public float rateOverTime = 10f;
            internal Burst[] bursts = Array.Empty<Burst>();
            public void SetBursts(Burst[] values) => bursts = (Burst[])values.Clone();
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        [SerializeField] MainModule mainModule = new MainModule();
        [SerializeField] ShapeModule shapeModule = new ShapeModule();
        [SerializeField] EmissionModule emissionModule = new EmissionModule();
        public MainModule main => mainModule;
        public ShapeModule shape => shapeModule;
        public EmissionModule emission => emissionModule;
        public int particleCount { get; private set; }
        /// <summary>
        /// Does nothing. Particles appear only through Emit, and nothing ages them, so the count
        /// falls only on a Stop with StopEmittingAndClear.
        /// </summary>
        public void Play() { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        /// <summary>Adds particles up to main.maxParticles.</summary>
        public void Emit(int count) => particleCount = Math.Min(main.maxParticles, particleCount + Math.Max(0, count));
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public Mesh mesh { get; set; }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] values, int offsetSamples) { Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing advances playback, so isPlaying stays true once it is set. PlayOneShot neither
        /// plays nor changes isPlaying.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip shot, float volumeScale = 1f) { }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This reads the real-time clock, while Unity's dspTime counts the samples processed by
        /// the audio system.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartup;
    }

    public sealed class Canvas : Behaviour { }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920×1080, whereas Unity reports the actual window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
