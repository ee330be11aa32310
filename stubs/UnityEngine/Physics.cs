// Stand-in for Unity's physics queries. Colliders are world boxes built from their center and size
// (or radius and height), the object's position and scale; rotation is not applied, as the first
// commit's colliders are unrotated. Casts sweep a point against boxes grown by the cast shape, and
// report hits as PhysX does: nearest first for the single casts, initial overlaps at distance 0 for
// the buffered ones. Each scene with LocalPhysicsMode.Physics3D queries only its own colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each query gets the live colliders that pass the layer mask and the trigger rule for one
    /// physics scene, tests them as boxes, and returns a list sorted by distance. The single-hit
    /// calls keep the first entry of that list, and the buffered calls copy as many entries as the
    /// caller's array holds. CreateScene and UnloadSceneAsync register and drop the scene handles
    /// that give a scene its own colliders.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public Bounds bounds => WorldBox();
        internal abstract Bounds WorldBox();
        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;
        protected Bounds Box(Vector3 center, Vector3 size)
        {
            var s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
        }
    }

    public sealed class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBox() => Box(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Non-uniform scale stretches this box on each axis, so a radius of 0.5 under scale
        /// (2,1,1) gives a 2×1×1 box. Unity instead scales a sphere collider's radius by the
        /// largest axis of the scale, so there the sphere is 2 units across in every direction.
        /// </summary>
        internal override Bounds WorldBox() => Box(center, Vector3.one * radius * 2f);
    }

    public sealed class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule always stands along local Y. Unity's CapsuleCollider also has a direction
        /// property that picks the X, Y or Z axis, and this stub has none.
        /// </summary>
        internal override Bounds WorldBox() => Box(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class Rigidbody : Component
    {
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public bool useGravity { get; set; } = true;
    }

    public struct PhysicsScene
    {
        internal int handle;
        internal PhysicsScene(int handle) { this.handle = handle; }
        public bool IsValid() => handle == 0 || Physics.scenes.Contains(handle);
        /// <summary>
        /// Steps nothing. Unity advances its simulation here, but nothing in this file moves bodies
        /// or reads Rigidbody's isKinematic or useGravity.
        /// </summary>
        public void Simulate(float step) { }

        internal IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
            int own = handle;
            return Engine.Live.Where(g => (mask & (1 << g.layer)) != 0 && g.activeInHierarchy && Physics.SceneOf(g) == own)
                .SelectMany(g => g.components).OfType<Collider>().Where(c => c.Live && (hitTriggers || !c.isTrigger));
        }

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Physics.Nearest(Physics.Sweep(this, origin, Vector3.zero, 0f, direction, maxDistance, layerMask, triggers, false), out hit);

        public bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Physics.Nearest(Physics.Sweep(this, origin, Vector3.zero, radius, direction, maxDistance, layerMask, triggers, false), out hit);

        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Physics.Fill(Physics.Sweep(this, origin, Vector3.zero, radius, direction, maxDistance, layerMask, triggers, true), results);

        public int CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Physics.Fill(Physics.Sweep(this, point1, point2 - point1, radius, direction, maxDistance, layerMask, triggers, true), results);

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = Colliders(layerMask, triggers).Where(c => c.WorldBox().SqrDistance(position) <= radius * radius).Take(results.Length).ToArray();
            Array.Copy(found, results, found.Length);
            return found.Length;
        }
    }

    public static class Physics
    {
        internal static bool queriesHitTriggers = true;
        // Scenes created with LocalPhysicsMode.Physics3D; every other scene queries the default one (0).
        internal static readonly HashSet<int> scenes = new HashSet<int>();
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene(0);
        internal static void Restart() => scenes.Clear();
        internal static void Own(Scene scene) => scenes.Add(scene.handle);
        internal static void Drop(Scene scene) => scenes.Remove(scene.handle);
        internal static int SceneOf(GameObject g) => scenes.Contains(g.scene.handle) ? g.scene.handle : 0;
        internal static PhysicsScene Of(Scene scene) => new PhysicsScene(scenes.Contains(scene.handle) ? scene.handle : 0);
        /// <summary>
        /// Does nothing, because every query here reads transforms at the moment it runs.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => defaultPhysicsScene.Raycast(origin, direction, out _, maxDistance, layerMask, triggers);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => defaultPhysicsScene.Raycast(origin, direction, out hit, maxDistance, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            defaultPhysicsScene.Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, triggers);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => defaultPhysicsScene.SphereCast(origin, radius, direction, out hit, maxDistance, layerMask, triggers);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => defaultPhysicsScene.SphereCast(origin, radius, direction, results, maxDistance, layerMask, triggers);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => defaultPhysicsScene.OverlapSphere(position, radius, results, layerMask, triggers);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is tested as the axis-aligned box spanning start and end, grown by the
            // radius, where Unity tests the capsule itself. With start (0,0,0), end (2,2,0) and
            // radius 0.1, a small box at (2,0,0) gives d = 0 and counts here, though it lies √2
            // from the segment.
            var lo = Vector3.Min(start, end); var hi = Vector3.Max(start, end);
            return defaultPhysicsScene.Colliders(layerMask, triggers).Any(c =>
            {
                var b = c.WorldBox();
                var d = Vector3.Max(Vector3.zero, Vector3.Max(b.min - hi, lo - b.max));
                return d.sqrMagnitude <= radius * radius;
            });
        }

        internal static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        internal static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Sweeps the segment origin..origin+span, grown by radius, along direction: a point cast against each
        // box stretched by the segment and rounded by the radius. Single casts skip shapes the cast starts
        // in; buffered casts report them at distance 0 with the normal against the sweep.
        internal static List<RaycastHit> Sweep(PhysicsScene scene, Vector3 origin, Vector3 span, float radius, Vector3 direction,
            float maxDistance, int mask, QueryTriggerInteraction triggers, bool overlaps)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-8f || float.IsNaN(length) || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            var dir = direction / length;
            foreach (var collider in scene.Colliders(mask, triggers))
            {
                var box = collider.WorldBox();
                var lo = box.min - Vector3.Max(Vector3.zero, span);
                var hi = box.max - Vector3.Min(Vector3.zero, span);
                var stretched = new Bounds((lo + hi) * 0.5f, hi - lo);
                if (radius > 0f ? stretched.SqrDistance(origin) < radius * radius : Inside(origin, lo, hi))
                {
                    if (overlaps) hits.Add(new RaycastHit { collider = collider, distance = 0f, normal = -dir, point = Vector3.zero });
                    continue;
                }
                if (!Rounded(origin, dir, lo, hi, radius, maxDistance, out float t, out Vector3 normal)) continue;
                var at = origin + dir * t;
                var contact = box.ClosestPoint(at + Vector3.Max(Vector3.zero, Vector3.Min(span, box.center - at)));
                hits.Add(new RaycastHit { collider = collider, distance = t, normal = normal, point = contact });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool Inside(Vector3 p, Vector3 min, Vector3 max) =>
            p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && p.z > min.z && p.z < max.z;

        // First entry of a ray into the box [lo, hi] rounded by r: its three face slabs, twelve edge
        // cylinders and eight corner spheres.
        static bool Rounded(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float r, float maxDistance, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                var grow = Vector3.zero; grow[a] = r;
                if (Enter(o, d, lo - grow, hi + grow, maxDistance, out float ta, out var na) && ta < t) { t = ta; normal = na; }
            }
            if (r > 0f)
                for (int a = 0; a < 3; a++)
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int b = (a + 1) % 3, c = (a + 2) % 3;
                        var p = Vector3.zero;
                        p[b] = (corner & 1) == 0 ? lo[b] : hi[b];
                        p[c] = (corner & 2) == 0 ? lo[c] : hi[c];
                        // The edge along axis a, then its two end spheres.
                        var q = o - p; q[a] = 0; var e = d; e[a] = 0;
                        if (Root(Vector3.Dot(e, e), Vector3.Dot(q, e), Vector3.Dot(q, q) - r * r, out float te) && te < t && te <= maxDistance)
                        {
                            float along = o[a] + d[a] * te;
                            if (along >= lo[a] && along <= hi[a]) { t = te; var hit = o + d * te - p; hit[a] = 0; normal = hit.normalized; }
                        }
                        foreach (float end in new[] { lo[a], hi[a] })
                        {
                            p[a] = end;
                            var s = o - p;
                            if (Root(1f, Vector3.Dot(s, d), Vector3.Dot(s, s) - r * r, out float ts) && ts < t && ts <= maxDistance) { t = ts; normal = (o + d * ts - p).normalized; }
                        }
                    }
            return !float.IsPositiveInfinity(t);
        }

        // The smaller non-negative root of a t^2 + 2 b t + c = 0.
        static bool Root(float a, float b, float c, out float t)
        {
            t = 0f;
            float disc = b * b - a * c;
            if (a < 1e-12f || disc < 0f) return false;
            t = (-b - (float)Math.Sqrt(disc)) / a;
            return t >= 0f;
        }

        static bool Enter(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] <= min[axis] || o[axis] >= max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                var n = Vector3.zero; n[axis] = -Math.Sign(d[axis]);
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; normal = n; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (near < 0f || near > maxDistance) return false;
            t = near;
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode mode) { localPhysicsMode = mode; }
    }

    public struct Scene
    {
        internal int handle;
        internal static Scene DontDestroy => new Scene { handle = -1 };
        public string name => SceneManager.NameOf(handle);
        public bool isLoaded => SceneManager.IsLoaded(handle);
        public bool IsValid() => isLoaded;
        public PhysicsScene GetPhysicsScene() => Physics.Of(this);
        public GameObject[] GetRootGameObjects() { int own = handle; return Engine.Live.Where(g => g.transform.parent == null && g.scene.handle == own).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public class AsyncOperation { public bool isDone => true; }

    public static class SceneManager
    {
        static readonly Dictionary<int, string> loaded = new Dictionary<int, string>();
        static int active, next;
        static SceneManager() => Restart();
        internal static void Restart()
        {
            loaded.Clear();
            loaded[-1] = "DontDestroyOnLoad";
            next = 1; active = 0; loaded[0] = "";
        }
        internal static string NameOf(int handle) => loaded.TryGetValue(handle, out var n) ? n : "";
        internal static bool IsLoaded(int handle) => loaded.ContainsKey(handle);
        public static Scene GetActiveScene() => new Scene { handle = active };
        /// <summary>Loads a scene by name: objects of the previous scene are destroyed, as Unity's single mode does.</summary>
        public static void LoadScene(string name)
        {
            // This runs at once, while Unity loads the new scene during the next frame. Only the
            // roots of the active scene are destroyed, so scenes made by CreateScene stay loaded,
            // whereas Unity's single mode unloads every loaded scene.
            foreach (var root in GetActiveScene().GetRootGameObjects()) Object.DestroyImmediate(root);
            loaded.Remove(active);
            active = next++;
            loaded[active] = name;
        }
        public static Scene CreateScene(string name, CreateSceneParameters parameters)
        {
            var scene = new Scene { handle = next++ };
            loaded[scene.handle] = name;
            if (parameters.localPhysicsMode == LocalPhysicsMode.Physics3D) Physics.Own(scene);
            return scene;
        }
        /// <summary>
        /// A child object is detached here, keeping its world pose, and then moved. Unity moves
        /// only root GameObjects between scenes.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.transform.SetParent(null, true); go.MoveToScene(scene); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // The unload finishes before this returns, so the operation already reports done. In
            // Unity the unload continues over later frames.
            foreach (var root in scene.GetRootGameObjects()) Object.DestroyImmediate(root);
            loaded.Remove(scene.handle);
            Physics.Drop(scene);
            return new AsyncOperation();
        }
    }
}
