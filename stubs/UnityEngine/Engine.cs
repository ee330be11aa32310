// Stand-in for Unity's player loop: one Engine.Step() is one frame at a fixed delta, so runs are
// repeatable. Time and Application read this simulated clock; the host's part drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> Live = new List<GameObject>();
        static readonly List<(Object Target, float Due)> doomed = new List<(Object, float)>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static bool QuitRequested { get; internal set; }
        /// <summary>Runs when Reset clears the stand-ins' global state (Netcode, the game's singletons).</summary>
        public static event Action Resetting;

        /// <summary>Advances one frame: Start, Update, coroutines, LateUpdate, OnGUI, then due Destroys.</summary>
        public static void Step()
        {
            Time.frameCount++;
            // Each frame adds a fixed 1/60 s and ignores timeScale, and realtimeSinceStartup
            // follows the same simulated clock. In Unity, deltaTime and time are scaled by
            // timeScale, and realtimeSinceStartup is wall-clock time.
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            // This stub's frame sends no FixedUpdate or physics messages, unlike Unity's player
            // loop.
            var behaviours = Running();
            foreach (var b in behaviours)
                if (!b.started && Alive(b)) { b.started = true; if (Invoke(b, "Start") is IEnumerator routine) b.StartCoroutine(routine); }
            foreach (var b in behaviours) if (b.started && Alive(b)) Invoke(b, "Update");
            foreach (var routine in routines.ToList())
                if (!routine.Done && Time.time >= routine.WaitUntil && Alive(routine.Owner)) Advance(routine);
            routines.RemoveAll(r => r.Done || r.Owner.destroyed);
            foreach (var b in behaviours) if (b.started && Alive(b)) Invoke(b, "LateUpdate");
            // OnGUI is called once per frame here. Unity calls it once per GUI event, which is
            // usually several times a frame.
            foreach (var b in behaviours) if (b.started && Alive(b)) Invoke(b, "OnGUI");
            foreach (var entry in doomed.Where(d => d.Due <= Time.time + 1e-6f).ToList())
            {
                doomed.Remove(entry);
                if (!entry.Target.destroyed) DestroyNow(entry.Target);
            }
        }

        /// <summary>Ends the player: OnApplicationQuit on every live behaviour.</summary>
        public static void ApplicationQuit()
        {
            foreach (var b in Live.SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.awoken && !b.destroyed).ToList())
                Invoke(b, "OnApplicationQuit");
        }

        /// <summary>Destroys every object and restarts the clock, as a fresh player would start.</summary>
        public static void Reset()
        {
            foreach (var g in Live.ToList()) if (!g.destroyed && g.transform.parent == null) DestroyNow(g);
            Resetting?.Invoke();
            Live.Clear(); doomed.Clear(); routines.Clear();
            Time.Restart();
            QuitRequested = false;
            SceneManager.Restart();
            Physics.Restart();
            AI.NavMesh.RemoveAllNavMeshData();
        }

        static List<MonoBehaviour> Running() => Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.awoken && !b.destroyed).ToList();
        static bool Alive(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static object Invoke(object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (!(c is Behaviour b)) return;
            Invoke(c, "Awake");
            if (b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Invoke(c, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            foreach (var t in g.transform.Walk().ToList())
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components.ToList())
                    if (!c.awoken) Wake(c);
                    else if (c is Behaviour b && b.enabled) Invoke(c, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject g)
        {
            foreach (var t in g.transform.Walk().ToList())
                foreach (var c in t.gameObject.components.ToList())
                    if (c.awoken && c is Behaviour b && b.enabled && Reaches(t, g)) Invoke(c, "OnDisable");
        }
        static bool Reaches(Transform t, GameObject top)
        {
            for (; t != null && t.gameObject != top; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }

        internal static void ScheduleDestroy(Object target, float due) => doomed.Add((target, due));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject g)
            {
                bool active = g.activeInHierarchy;
                foreach (var t in g.transform.Walk().Reverse().ToList())
                {
                    foreach (var c in t.gameObject.components.ToList()) Remove(c, active && t.gameObject.activeInHierarchy);
                    t.gameObject.destroyed = true;
                    Live.Remove(t.gameObject);
                }
                g.transform.parent?.children.Remove(g.transform);
            }
            else if (target is Transform t) DestroyNow(t.gameObject);
            else if (target is Component c) { Remove(c, c.gameObject.activeInHierarchy); c.gameObject.components.Remove(c); }
            else { Invoke(target, "OnDisable"); Invoke(target, "OnDestroy"); target.destroyed = true; }
        }

        static void Remove(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c.awoken && c is Behaviour b)
            {
                if (active && b.enabled) Invoke(c, "OnDisable");
                Invoke(c, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            routines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            while (c.Frames.Count > 0)
            {
                var top = c.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; return; }
                if (!more) { c.Frames.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: c.WaitUntil = Time.time + wait.Seconds; return;
                    case IEnumerator nested: c.Frames.Push(nested); continue;
                    // Any other yielded value resumes the routine next frame, including a
                    // Coroutine, WaitForEndOfFrame or WaitForFixedUpdate. In Unity, a yielded
                    // Coroutine makes the caller wait until that coroutine finishes, and the other
                    // two resume at their own points in the frame.
                    default: c.WaitUntil = 0f; return;
                }
            }
            c.Done = true;
        }

        // Instantiate as Unity's serialisation does it: new components (constructors run), serialised
        // fields copied, references into the copied hierarchy pointed at the copies, assets shared.
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                // The copy takes every instance field, private and non-serialised ones included,
                // and shares any object they reference. Unity's Instantiate copies only serialised
                // fields.
                foreach (var f in Fields(asset.GetType(), true)) f.SetValue(copy, f.GetValue(asset));
                copy.name = asset.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject rootCopy = null;
            foreach (var t in source.transform.Walk())
            {
                var g = t.gameObject;
                var copy = new GameObject(g.name) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
                copy.SetActiveSilently(g.activeSelf);
                map[g] = copy; map[t] = copy.transform;
                if (rootCopy == null) rootCopy = copy;
                else copy.transform.Adopt((Transform)map[t.parent]);
                foreach (var c in g.components.Where(c => !(c is Transform) && !c.destroyed))
                    map[c] = copy.Attach(c.GetType());
            }
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
            {
                foreach (var f in Fields(pair.Key.GetType(), false))
                    f.SetValue(pair.Value, Remap(f.GetValue(pair.Key), map));
                if (pair.Key is Behaviour b) ((Behaviour)pair.Value).SetEnabledSilently(b.enabled);
            }
            rootCopy.name = source.name + "(Clone)";
            rootCopy.SetActiveSilently(false);
            if (parent != null) rootCopy.transform.SetParent(parent, false);
            if (position.HasValue) rootCopy.transform.position = position.Value;
            if (rotation.HasValue) rootCopy.transform.rotation = rotation.Value;
            if (!position.HasValue && parent == null) rootCopy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            rootCopy.SetActive(source.activeSelf);
            return original is GameObject ? (Object)rootCopy : map[original];
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var result = (Array)array.Clone();
                for (int i = 0; i < result.Length; i++) result.SetValue(Remap(result.GetValue(i), map), i);
                return result;
            }
            return value is Array other ? other.Clone() : value;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> fieldCache = new Dictionary<(Type, bool), FieldInfo[]>();
        static IEnumerable<FieldInfo> Fields(Type type, bool all)
        {
            if (fieldCache.TryGetValue((type, all), out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
                 && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (all || (f.IsPublic && !f.IsInitOnly && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), false))
                        list.Add(f);
            return fieldCache[(type, all)] = list.ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        internal static void Restart() { time = deltaTime = unscaledTime = realtimeSinceStartup = 0f; frameCount = 0; timeScale = 1f; }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Quit only raises a flag in this stub. In a built player, Unity's Quit closes the
        /// application.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Warnings, errors and exceptions all go to standard error with the same prefix and no log
        /// type. Unity keeps a separate log type for each of them.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Log(message);
        public static void LogError(object message) => Log(message);
        public static void LogException(Exception e) => Log(e);
    }
}
