// Stand-in of Unity's player loop. The host program (example, tests) builds objects in code, then
// steps frames: fixed steps (FixedUpdate, movers, rigidbodies, triggers), Start, Update, Invoke,
// coroutines, OnAnimatorIK, LateUpdate and end-of-frame destroys and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour, string, float)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object, float)> destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static float fixedAcc;
        public static int ExitCode { get; internal set; }
        public static bool QuitRequested { get; internal set; }
        /// <summary>Called once per frame before the scripts' Update (the network stand-in's pump).</summary>
        public static event Action EarlyUpdate;

        /// <summary>Drops every object and resets time, physics settings and input, for a fresh run.</summary>
        public static void Reset()
        {
            // Unlike Unity, which leaves parent-less objects to scene unloading and application
            // quit, Reset destroys each root object straight away, so each component that has had
            // Awake gets OnDestroy, and each one still in an active hierarchy gets OnDisable
            // first.
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); coroutines.Clear(); invokes.Clear(); destroys.Clear();
            Time.time = Time.fixedTime = Time.unscaledTime = 0f; Time.timeScale = 1f; Time.frameCount = 0; fixedAcc = 0f;
            ExitCode = 0; QuitRequested = false;
            SceneManager.builders.Clear(); SceneManager.pending = null; SceneManager.active = "";
            Physics.ResetSettings(); Input.ResetState(); PlayerPrefs.Unload();
            EarlyUpdate = null;
        }

        /// <summary>Loads the first scene, then runs the [RuntimeInitializeOnLoadMethod] methods, as
        /// every build does; a headless build (the dedicated server) runs in batch mode.</summary>
        public static void StartPlayer(string firstScene, bool batchMode, params Assembly[] assemblies)
        {
            Application.isBatchMode = batchMode;
            if (firstScene != null) SceneManager.LoadNow(firstScene);
            // Every static method with the attribute runs here, once, after the first scene has
            // loaded, whatever load type the attribute names. Unity runs BeforeSceneLoad methods
            // before that scene and the other load types at their own points.
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) m.Invoke(null, null);
        }

        /// <summary>Stand-in only: makes an object a prefab asset, out of the scene (no messages, not
        /// found, kept across loads); Instantiate makes active scene copies of it. Build it inactive.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            foreach (var t in go.transform.Subtree().ToList()) objects.Remove(t.gameObject);
            go.isPrefab = true;
            return go;
        }

        /// <summary>Steps frames in real time until Application.Quit; returns the exit code.</summary>
        public static int Run(Func<bool> keepGoing = null, float frame = 1f / 60f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew(); double last = 0;
            while (!QuitRequested && (keepGoing == null || keepGoing()))
            {
                double now = sw.Elapsed.TotalSeconds;
                Step((float)Math.Min(0.1, Math.Max(frame, now - last)));
                last = now;
                System.Threading.Thread.Sleep((int)(frame * 1000));
            }
            return ExitCode;
        }

        /// <summary>Steps frames of the given length for a span of game time.</summary>
        public static void Advance(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-5f && !QuitRequested; t += frame) Step(frame);
        }

        public static void Step(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
            float scaled = dt * Time.timeScale;
            // Unlike Unity, which clamps a frame's delta to Time.maximumDeltaTime, Step takes dt
            // as given. A long dt therefore runs as many fixed steps as fit into it, with no cap.
            fixedAcc += scaled;
            while (fixedAcc >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAcc -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                FixedStep();
            }
            Time.deltaTime = scaled; Time.time += scaled; Time.frameCount++;
            EarlyUpdate?.Invoke();
            InputSystem.InputSystem.Update();
            var live = Behaviours();
            foreach (var b in live) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var inv in invokes.Where(i => i.Item3 <= Time.time).ToList())
            {
                invokes.Remove(inv);
                if (inv.Item1 && inv.Item1.gameObject.activeInHierarchy) Send(inv.Item1, inv.Item2);
            }
            foreach (var co in coroutines.ToList()) if (Ready(co)) Advance(co);
            // Unlike Unity, which calls OnAnimatorIK only for Animator layers that have IK Pass
            // turned on, this sends it once per frame with layer 0. It goes to every enabled
            // behaviour whose object holds an enabled Animator.
            foreach (var b in live) if (b.isActiveAndEnabled && b.gameObject.GetComponent<Animator>() is Animator a && a.isActiveAndEnabled) Send(b, "OnAnimatorIK", 0);
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            coroutines.RemoveAll(c => c.done);
            EndOfFrame();
            Input.EndFrame();
        }

        static List<MonoBehaviour> Behaviours() => objects.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        static void FixedStep()
        {
            var live = Behaviours();
            foreach (var b in live) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in live) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            foreach (var co in coroutines.ToList()) if (co.wait is WaitForFixedUpdate && !co.done) Advance(co);
        }

        static bool Ready(Coroutine co)
        {
            if (co.done) return false;
            if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; return false; }
            switch (co.wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= co.resumeAt - 1e-5f;
                case WaitForFixedUpdate _: return false;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator ie && !(cur is CustomYieldInstruction)) { co.stack.Push(ie); continue; }
                co.wait = cur;
                if (cur is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
            co.done = true;
        }

        internal static MethodInfo FindMethod(Type t, string name, int argc)
        {
            if (methods.TryGetValue((t, name, argc), out var m)) return m;
            for (var x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == argc);
            return methods[(t, name, argc)] = m;
        }

        /// <summary>Sends a message by name, private methods too, as Unity does; an exception is
        /// logged and the loop goes on.</summary>
        public static void Send(Component c, string name, params object[] args)
        {
            var m = FindMethod(c.GetType(), name, args.Length);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, args);
                if (r is IEnumerator e && name == "Start" && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enabled && c.awoken) Send(b, "OnDisable");
            foreach (var co in coroutines) if (co.owner == c) co.done = true;
        }

        internal static void Destroy(Object o, float t)
        {
            if (o is null) return;
            destroys.Add((o, Time.time + t));
        }

        static void EndOfFrame()
        {
            foreach (var d in destroys.Where(d => d.Item2 <= Time.time + 1e-5f).ToList())
            {
                destroys.Remove(d);
                if (d.Item1 is GameObject go) DestroyNow(go);
                else if (d.Item1 is Component c && !c.destroyed) DestroyComponent(c);
            }
            if (SceneManager.pending is (string, AsyncOperation) p)
            {
                SceneManager.pending = null;
                SceneManager.LoadNow(p.Item1);
                p.Item2.isDone = true;
            }
        }

        internal static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var t in go.transform.Subtree().Reverse().ToList())
            {
                var g = t.gameObject;
                bool active = g.activeInHierarchy;
                foreach (var c in g.components.ToArray())
                {
                    if (active) Deactivate(c);
                    if (c.awoken) Send(c, "OnDestroy");
                    c.destroyed = true;
                }
                g.destroyed = true;
                objects.Remove(g);
            }
            go.transform.parent?.children.Remove(go.transform);
        }

        static void DestroyComponent(Component c)
        {
            if (c.gameObject.activeInHierarchy) Deactivate(c);
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        /// <summary>Instantiate: clones a hierarchy; public and [SerializeField] fields are copied,
        /// references inside the hierarchy pointing at their clones.</summary>
        internal static GameObject Clone(GameObject src, Transform parent, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject Copy(GameObject g, Transform p)
            {
                var n = new GameObject(g.name + (p == parent ? "(Clone)" : ""), g.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
                n.active = false; n.tag = g.tag; n.layer = g.layer;
                map[g] = n; map[g.transform] = n.transform;
                pairs.Add((g.transform, n.transform));
                if (p != null) n.transform.SetParent(p, false);
                foreach (var c in g.components)
                {
                    if (c is Transform || c.destroyed) continue;
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.gameObject = n; n.components.Add(nc);
                    map[c] = nc; pairs.Add((c, nc));
                }
                foreach (var ch in g.transform.children.ToList()) Copy(ch.gameObject, n.transform);
                return n;
            }
            var root = Copy(src, parent);
            foreach (var (a, b) in pairs) CopyFields(a, b, map);
            foreach (var (a, b) in pairs) if (a is Transform ta) { var tb = (Transform)b; tb.localPosition = ta.localPosition; tb.localRotation = ta.localRotation; tb.localScale = ta.localScale; }
            if (pos.HasValue) root.transform.position = pos.Value;
            if (rot.HasValue) root.transform.rotation = rot.Value;
            // Each object's flag is copied, except that a prefab root always comes out active. In
            // Unity, an instance of an inactive prefab stays inactive.
            foreach (var t in root.transform.Subtree().ToList()) { var orig = (GameObject)map.First(kv => kv.Value == t.gameObject).Key; t.gameObject.active = orig.active || orig.isPrefab; }
            foreach (var t in root.transform.Subtree().ToList())
                if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.components.ToArray()) if (!(c is Transform)) Activate(c);
            return root;
        }

        static void CopyFields(object a, object b, Dictionary<Object, Object> map)
        {
            for (var t = a.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    bool serialized = f.IsPublic || f.GetCustomAttribute<SerializeField>() != null || f.DeclaringType.Assembly == typeof(Host).Assembly;
                    if (!serialized || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    f.SetValue(b, CopyValue(f.GetValue(a), map));
                }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array arr:
                    var na = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return na;
                // A UnityEvent field gets a new empty event, so listeners on the source are not
                // carried over. Unity's Instantiate copies the event's serialized persistent
                // listeners.
                case Events.UnityEventBase ev: return Activator.CreateInstance(ev.GetType(), true);
                default:
                    var type = v.GetType();
                    // A field whose class lacks [Serializable] gets the very same object in the
                    // clone. Unity does not serialize such a field, so its clone keeps the field's
                    // own initial value.
                    if (type.IsValueType || type == typeof(string) || type.GetCustomAttribute<SerializableAttribute>() == null || typeof(Delegate).IsAssignableFrom(type)) return v;
                    if (v is IList list && type.IsGenericType)
                    {
                        var nl = (IList)Activator.CreateInstance(type);
                        foreach (var e in list) nl.Add(CopyValue(e, map));
                        return nl;
                    }
                    var copy = Activator.CreateInstance(type, true);
                    CopyFields(v, copy, map);
                    return copy;
            }
        }
    }
}
