// Stand-in of Unity's rendering, animation and audio types: plain holders of the values the code
// sets (a renderer and a device cannot run here). Renderer bounds and mesh data are real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        Bounds? _bounds;
        public Bounds bounds { get => _bounds ?? Calc(); set => _bounds = value; }
        Bounds Calc() { if (vertices.Length == 0) return default; var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); return b; }
        public void RecalculateBounds() => _bounds = Calc();
        internal Mesh Copy() => new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), triangles = (int[])triangles.Clone(), colors = (Color[])colors.Clone(), tangents = (Vector4[])tangents.Clone(), _bounds = _bounds };
    }

    public class MeshFilter : Component
    {
        Mesh _mesh; bool copied;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; copied = false; } }
        public Mesh mesh
        {
            get { if (_mesh != null && !copied) { _mesh = _mesh.Copy(); copied = true; } return _mesh; }
            set { _mesh = value; copied = true; }
        }
    }

    public class Shader : Object
    {
        static readonly List<string> ids = new List<string>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        public static int PropertyToID(string n) { int i = ids.IndexOf(n); if (i < 0) { ids.Add(n); i = ids.Count - 1; } return i; }
        public static void SetGlobalVector(int id, Vector4 v) => globalVectors[id] = v;
        public static void SetGlobalVector(string n, Vector4 v) => SetGlobalVector(PropertyToID(n), v);
        public static Vector4 GetGlobalVector(int id) => globalVectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public static Vector4 GetGlobalVector(string n) => GetGlobalVector(PropertyToID(n));
        /// <summary>
        /// Unlike Unity, which returns null when no shader has that name, this stub always returns
        /// a new shader.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public bool doubleSidedGI { get; set; }
        public Material(Shader s) { shader = s; props["_Color"] = Color.white; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.props) props[kv.Key] = kv.Value; doubleSidedGI = m.doubleSidedGI; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// A material here knows only the properties that have been set, beginning with _Color.
        /// Unity reports whatever properties its shader declares.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
    }

    /// <summary>
    /// In this stub, bounds come only from a MeshFilter on the same object. A SkinnedMeshRenderer's
    /// sharedMesh is ignored, so it gives a point, while Unity uses the skinned mesh's bounds.
    /// </summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        Material[] _shared = new Material[0]; bool instanced;
        public Material sharedMaterial { get => _shared.FirstOrDefault(); set { _shared = new[] { value }; instanced = false; } }
        public Material material { get => materials.FirstOrDefault(); set { _shared = new[] { value }; instanced = false; } }
        public Material[] materials
        {
            get { if (!instanced) { _shared = _shared.Select(m => m == null ? null : new Material(m)).ToArray(); instanced = true; } return _shared; }
            set { _shared = value; instanced = true; }
        }
        /// <summary>World-space bounds of the object's mesh (a point at its position without one).</summary>
        public virtual Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var lb = m.bounds; Bounds? w = null;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = transform.TransformPoint(c);
                    if (w == null) w = new Bounds(p, Vector3.zero); else { var b = w.Value; b.Encapsulate(p); w = b; }
                }
                return w.Value;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class ParticleSystemRenderer : Renderer { }
    public class Sprite : Object { }
    public class Texture : Object { }
    public class RenderTexture : Texture { }
    public class AudioClip : Object { }
    public static class Graphics
    {
        /// <summary>
        /// Does nothing, unlike Unity, which copies the source into the destination texture.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dest) { }
        public static void Blit(Texture src, RenderTexture dest, Material mat) { }
    }
    public static class RenderSettings { public static float ambientIntensity { get; set; } = 1f; }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(0.5f + l.x / (l.z * t * aspect) * 0.5f, 0.5f + l.y / (l.z * t) * 0.5f, l.z);
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public AudioClip lastPlayed { get; private set; }
        /// <summary>
        /// Nothing is heard here: Play and PlayOneShot only record the clip in lastPlayed, and the
        /// volume is ignored.
        /// </summary>
        public void Play() => lastPlayed = clip;
        public void PlayOneShot(AudioClip c, float v = 1f) => lastPlayed = c;
        public static void PlayClipAtPoint(AudioClip c, Vector3 p) { }
    }

    public enum HumanBodyBones { LeftFoot = 5, RightFoot = 6 }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<AvatarIKGoal, Vector3> ikPos = new Dictionary<AvatarIKGoal, Vector3>();
        readonly Dictionary<AvatarIKGoal, Quaternion> ikRot = new Dictionary<AvatarIKGoal, Quaternion>();
        readonly Dictionary<AvatarIKGoal, float> ikWeight = new Dictionary<AvatarIKGoal, float>();
        public Vector3 bodyPosition { get; set; }
        /// <summary>
        /// A plain string hash whose values need not match Unity's ids.
        /// </summary>
        public static int StringToHash(string s) { unchecked { int h = 23; foreach (char c in s) h = h * 31 + c; return h; } }
        public void Rebind() { }
        public void Update(float dt) { }
        public void SetBool(int id, bool v) => parameters[id] = v;
        public void SetFloat(int id, float v) => parameters[id] = v;
        /// <summary>
        /// Sets the value at once, while Unity moves it toward the target over the damping time.
        /// </summary>
        public void SetFloat(int id, float v, float damp, float dt) => parameters[id] = v;
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        /// <summary>
        /// Here a trigger stays true until ResetTrigger is called, whereas Unity clears it when a
        /// transition consumes it.
        /// </summary>
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(int id) => parameters[id] = false;
        public void Play(string state, int layer, float t) { }
        public void CrossFadeInFixedTime(int state, float d, int layer, float t) { }
        /// <summary>
        /// Always null here, while Unity returns the mapped bone of a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones b) => null;
        public Vector3 GetIKPosition(AvatarIKGoal g) => ikPos.TryGetValue(g, out var p) ? p : transform.position;
        public Quaternion GetIKRotation(AvatarIKGoal g) => ikRot.TryGetValue(g, out var q) ? q : transform.rotation;
        public void SetIKPosition(AvatarIKGoal g, Vector3 p) => ikPos[g] = p;
        public void SetIKRotation(AvatarIKGoal g, Quaternion q) => ikRot[g] = q;
        public void SetIKPositionWeight(AvatarIKGoal g, float w) => ikWeight[g] = w;
        /// <summary>
        /// The weight is dropped, unlike Unity, which applies it to the IK pass.
        /// </summary>
        public void SetIKRotationWeight(AvatarIKGoal g, float w) { }
        public float GetIKPositionWeight(AvatarIKGoal g) => ikWeight.TryGetValue(g, out var w) ? w : 0f;
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static void DrawWireCube(Vector3 c, Vector3 s) { }
        public static void DrawCube(Vector3 c, Vector3 s) { }
        public static void DrawWireSphere(Vector3 c, float r) { }
        public static void DrawSphere(Vector3 c, float r) { }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawIcon(Vector3 c, string n, bool s) { }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax; public AnimationCurve curve;
            public MinMaxCurve(float c) { constantMin = constantMax = c; curve = null; }
            public MinMaxCurve(float a, float b) { constantMin = a; constantMax = b; curve = null; }
            public MinMaxCurve(float m, AnimationCurve c) { constantMin = constantMax = m; curve = c; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve gravityModifier { get; set; }
            public bool playOnAwake { get; set; } = true;
        }
        public class EmissionModule { public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime { get; set; } }
        public class ShapeModule { public ParticleSystemShapeType shapeType { get; set; } public Vector3 scale { get; set; } public Vector3 boxThickness { get; set; } }
        public class VelocityOverLifetimeModule { public bool enabled { get; set; } public ParticleSystemSimulationSpace space { get; set; } public MinMaxCurve radial { get; set; } }
        public class NoiseModule { public bool enabled { get; set; } public MinMaxCurve strength { get; set; } public float frequency { get; set; } public MinMaxCurve scrollSpeed { get; set; } }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        /// <summary>
        /// Unlike Unity, playOnAwake does not start the system here, so isPlaying stays false until
        /// Play is called. No particles are simulated, Emit only adds to a count, and Stop clears
        /// nothing whatever stop behaviour is chosen.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int emitted { get; private set; }
        void Awake() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior b = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        public void Emit(int n) => emitted += n;
    }
}
