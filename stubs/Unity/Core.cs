// Stand-in of the Unity engine core: objects, hierarchy, lifecycle messages, coroutines, Invoke,
// Time, Application, Debug, PlayerPrefs, JsonUtility and the scene manager. The host (example,
// tests) drives the player loop through UnityEngine.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject adds itself to Host.objects when constructed, and components reach
    /// Host.Activate when their object is active, so lifecycle messages, destruction, cloning and
    /// coroutine stepping all run through Host. A destroyed flag makes destroyed objects compare
    /// equal to null and convert to false, as in Unity.
    /// </summary>
    public class Object
    {
        string _name = "";
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value; }
        /// <summary>
        /// This is built from the runtime hash code, which can repeat between live objects, unlike
        /// Unity's instance ids.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && this == null;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";
        public static void Destroy(Object o) => Host.Destroy(o, 0f);
        public static void Destroy(Object o, float t) => Host.Destroy(o, t);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var clone = Host.Clone(go, parent, null, null);
            // For a component original, this returns the clone's first component of that type,
            // which is not necessarily the one matching the original as Unity returns.
            return original is GameObject ? clone as T : clone.GetComponent(original.GetType()) as T;
        }
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var clone = Host.Clone(go, null, pos, rot);
            return original is GameObject ? clone as T : clone.GetComponent(original.GetType()) as T;
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        /// <summary>
        /// The sort mode is ignored, so InstanceID gives no ordering here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        static IEnumerable<T> FindAll<T>(bool inactive) where T : Object
        {
            foreach (var go in Host.objects.ToArray())
            {
                if (go.destroyed || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T t) yield return t;
                foreach (var c in go.components.ToArray()) if (c is T ct && !c.destroyed) yield return ct;
            }
        }
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, dontDestroy, isPrefab;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; transform.awoken = true;
            components.Add(transform);
            Host.objects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This is always the active scene, also for objects kept by DontDestroyOnLoad, which Unity
        /// reports in a separate scene.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (active == value) return;
            var subtree = transform.Subtree().Select(t => (t.gameObject, t.gameObject.activeInHierarchy)).ToList();
            active = value;
            foreach (var (go, was) in subtree)
            {
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in go.components.ToArray()) { if (now) Host.Activate(c); else Host.Deactivate(c); }
            }
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked, so a second copy is added where Unity refuses
        /// it.
        /// </summary>
        public Component AddComponent(Type t)
        {
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var dep in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (dep != null && !dep.IsAbstract && GetComponent(dep) == null) AddComponent(dep);
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Host.Activate(c);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Subtree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        /// <summary>
        /// The options argument is ignored and the default is DontRequireReceiver; Unity defaults
        /// to RequireReceiver and logs an error when no method receives the message.
        /// </summary>
        public void SendMessage(string method, object arg = null, SendMessageOptions o = SendMessageOptions.DontRequireReceiver)
        {
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb) Host.Send(mb, method, arg == null ? new object[0] : new[] { arg });
        }
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                var root = Host.objects.FirstOrDefault(g => g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]);
                return root?.transform.Find(parts[1])?.gameObject;
            }
            return Host.objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Host.objects.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            Vector3 size = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? new Vector3(1, 2, 1) : type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : Vector3.one;
            mesh.bounds = new Bounds(Vector3.zero, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Plane and Quad get a BoxCollider here, where Unity gives them a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>().size = size;
            return go;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public Component GetComponent(string t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) Host.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var co = new Coroutine { owner = this, methodName = null };
            co.stack.Push(routine);
            Host.coroutines.Add(co);
            Host.Advance(co);
            return co;
        }
        public Coroutine StartCoroutine(string method)
        {
            var m = Host.FindMethod(GetType(), method, 0);
            var co = StartCoroutine((IEnumerator)m.Invoke(this, null));
            if (co != null) co.methodName = method;
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var co in Host.coroutines) if (co.owner == this && co.stack.Contains(routine)) co.done = true; }
        public void StopCoroutine(string method) { foreach (var co in Host.coroutines) if (co.owner == this && co.methodName == method) co.done = true; }
        public void Invoke(string method, float delay) => Host.invokes.Add((this, method, Time.time + delay));
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal bool done, fixedPassed;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> pred;
        public WaitUntil(Func<bool> p) { pred = p; }
        public override bool keepWaiting => !pred();
    }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } public float progress => isDone ? 1f : 0f; }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static void Write(LogType t, object m)
        {
            string s = m?.ToString() ?? "Null";
            Console.WriteLine(t == LogType.Log ? s : t + ": " + s);
            Application.Raise(s, t);
        }
        public static void Log(object m) => Write(LogType.Log, m);
        public static void Log(object m, Object ctx) => Write(LogType.Log, m);
        public static void LogWarning(object m) => Write(LogType.Warning, m);
        public static void LogWarning(object m, Object ctx) => Write(LogType.Warning, m);
        public static void LogError(object m) => Write(LogType.Error, m);
        public static void LogError(object m, Object ctx) => Write(LogType.Error, m);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to listeners is always empty, while Unity supplies one.
        /// </summary>
        internal static void Raise(string s, LogType t) => logMessageReceived?.Invoke(s, "", t);
        public static bool isPlaying => true;
        public static bool isMobilePlatform { get; set; }
        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string version { get; set; } = "1.0";
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin");
        public static void Quit() => Quit(0);
        /// <summary>
        /// This only records the exit code and a request flag for the host loop; Unity ends the
        /// player.
        /// </summary>
        public static void Quit(int exitCode) { Host.ExitCode = exitCode; Host.QuitRequested = true; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> data;
        public static string FilePath => System.IO.Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Dictionary<string, string> Data
        {
            get
            {
                if (data != null) return data;
                data = System.IO.File.Exists(FilePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(FilePath))
                    : new Dictionary<string, string>();
                return data;
            }
        }
        internal static void Unload() => data = null;
        public static int GetInt(string k, int d = 0) => Data.TryGetValue(k, out var v) && int.TryParse(v, out int i) ? i : d;
        public static void SetInt(string k, int v) => Data[k] = v.ToString();
        /// <summary>
        /// Values reach disk only through Save, while Unity also writes preferences when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(Data));
        }
    }

    public static class JsonUtility
    {
        static readonly System.Text.Json.JsonSerializerOptions opts = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : System.Text.Json.JsonSerializer.Deserialize<T>(json, opts);
        /// <summary>
        /// System.Text.Json writes public properties and public fields and skips private
        /// [SerializeField] fields, while Unity's JsonUtility serializes public and
        /// [SerializeField] fields but no properties.
        /// </summary>
        public static string ToJson(object o) => System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), opts);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        static Rect? _safe;
        public static Rect safeArea { get => _safe ?? new Rect(0, 0, width, height); set => _safe = value; }
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState { get; set; } }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string h) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    public sealed class SerializeField : Attribute { }
    public sealed class HideInInspector : Attribute { }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
    public sealed class MinAttribute : Attribute { public MinAttribute(float a) { } }
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int a, int b) { } }
    public sealed class DisallowMultipleComponent : Attribute { }
    public sealed class ExecuteAlways : Attribute { }
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string m) { } }
    public sealed class ContextMenu : Attribute { public ContextMenu(string m) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } public bool IsValid() => name != null; }
    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static string active = "";
        internal static (string, AsyncOperation)? pending;
        /// <summary>Stand-in only: the host registers a builder that creates a scene's objects.</summary>
        public static void Register(string name, Action builder) => builders[name] = builder;
        public static Scene GetActiveScene() => new Scene { name = active };
        public static void LoadScene(string name) => LoadSceneAsync(name);
        public static AsyncOperation LoadSceneAsync(string name)
        {
            if (!builders.ContainsKey(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings"); return null; }
            var op = new AsyncOperation();
            pending = (name, op);
            return op;
        }
        internal static void LoadNow(string name)
        {
            foreach (var go in Host.objects.ToArray())
                if (go.transform.parent == null && !go.transform.root.gameObject.dontDestroy) Host.DestroyNow(go);
            active = name;
            builders[name]();
        }
    }
}
