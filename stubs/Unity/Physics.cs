// Stand-in of Unity's physics: plain geometry of its own, no solver. Colliders are shapes (a point
// or segment core with a radius, or an oriented box); queries, CharacterController.Move, dynamic
// rigidbodies and trigger messages are computed from them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    internal struct Shape
    {
        public int kind; // 0 point, 1 segment, 2 box
        public Vector3 a, b; public float r;
        public Quaternion rot; public Vector3 half;
        public static Shape Point(Vector3 p, float r) => new Shape { kind = 0, a = p, b = p, r = r };
        public static Shape Segment(Vector3 a, Vector3 b, float r) => new Shape { kind = 1, a = a, b = b, r = r };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 half) => new Shape { kind = 2, a = c, rot = q, half = half };

        public Vector3 Local(Vector3 p) => Quaternion.Inverse(rot) * (p - a);
        /// <summary>Signed distance from p to the core (inside a box: minus the distance to its nearest face).</summary>
        public float CoreDistance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            if (kind == 2)
            {
                Vector3 l = Local(p), c = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                closest = a + rot * c;
                Vector3 d = l - c;
                if (d.sqrMagnitude > 1e-10f) { normal = rot * d.normalized; return d.magnitude; }
                int ax = 0; float best = float.MaxValue;
                for (int i = 0; i < 3; i++) { float g = half[i] - Math.Abs(l[i]); if (g < best) { best = g; ax = i; } }
                Vector3 n = Vector3.zero; n[ax] = l[ax] >= 0 ? 1 : -1;
                normal = rot * n;
                return -best;
            }
            Vector3 ab = b - a; float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            closest = a + ab * t;
            Vector3 dd = p - closest; float m = dd.magnitude;
            normal = m > 1e-6f ? dd / m : Vector3.up;
            return m;
        }
        public float Distance(Vector3 p) => CoreDistance(p, out _, out _) - r;
        public Bounds Bounds
        {
            get
            {
                if (kind != 2) { var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return bb; }
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++) { Vector3 ax = Vector3.zero; ax[i] = half[i]; Vector3 w = rot * ax; e += new Vector3(Math.Abs(w.x), Math.Abs(w.y), Math.Abs(w.z)); }
                return new Bounds(a, e * 2f);
            }
        }

        /// <summary>Depth and direction to push shape s out of shape o; false when apart.</summary>
        public static bool Penetration(Shape s, Shape o, out Vector3 normal, out float depth)
        {
            if (s.kind == 2 && o.kind == 2) return BoxBox(s, o, out normal, out depth);
            if (s.kind == 2) { bool hit = Penetration(o, s, out normal, out depth); normal = -normal; return hit; }
            float sd; Vector3 n;
            if (o.kind == 2)
            {
                // the signed distance to a box is convex along the segment: ternary search
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40 && s.kind == 1; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (o.CoreDistance(Vector3.LerpUnclamped(s.a, s.b, m1), out _, out _) < o.CoreDistance(Vector3.LerpUnclamped(s.a, s.b, m2), out _, out _)) hi = m2; else lo = m1;
                }
                sd = o.CoreDistance(Vector3.LerpUnclamped(s.a, s.b, (lo + hi) * 0.5f), out _, out n);
            }
            else
            {
                SegmentClosest(s.a, s.b, o.a, o.b, out Vector3 ps, out Vector3 po);
                Vector3 d = ps - po; sd = d.magnitude;
                n = sd > 1e-6f ? d / sd : Vector3.up;
            }
            depth = s.r + o.r - sd; normal = n;
            return depth > 0f;
        }

        static void SegmentClosest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-9f && e < 1e-9f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-9f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-9f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-9f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        static bool BoxBox(Shape s, Shape o, out Vector3 normal, out float depth)
        {
            normal = Vector3.up; depth = float.MaxValue;
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { Vector3 e = Vector3.zero; e[i] = 1; axes.Add(s.rot * e); axes.Add(o.rot * e); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                { Vector3 ei = Vector3.zero, ej = Vector3.zero; ei[i] = 1; ej[j] = 1; Vector3 c = Vector3.Cross(s.rot * ei, o.rot * ej); if (c.sqrMagnitude > 1e-6f) axes.Add(c.normalized); }
            Vector3 between = s.a - o.a;
            foreach (var ax in axes)
            {
                float overlap = Radius(s, ax) + Radius(o, ax) - Math.Abs(Vector3.Dot(between, ax));
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; normal = Vector3.Dot(between, ax) >= 0 ? ax : -ax; }
            }
            return true;
        }
        static float Radius(Shape b, Vector3 ax)
        {
            float r = 0; for (int i = 0; i < 3; i++) { Vector3 e = Vector3.zero; e[i] = b.half[i]; r += Math.Abs(Vector3.Dot(b.rot * e, ax)); }
            return r;
        }

        /// <summary>Casts a sphere of radius R along the ray; false on a miss or when it starts inside.</summary>
        public bool Cast(Vector3 origin, Vector3 dir, float R, float max, out float dist, out bool startInside)
        {
            dist = 0f; startInside = Distance(origin) - R < 0f;
            if (startInside) return true;
            if (kind == 2) return Slab(origin, dir, R, max, out dist);
            float t = 0f;
            for (int i = 0; i < 256 && t <= max; i++)
            {
                float d = Distance(origin + dir * t) - R;
                if (d < 1e-4f) { dist = t; return true; }
                t += d;
            }
            return false;
        }
        bool Slab(Vector3 origin, Vector3 dir, float R, float max, out float dist)
        {
            Vector3 o = Local(origin), d = Quaternion.Inverse(rot) * dir;
            float tmin = 0f, tmax = max; dist = 0f;
            for (int i = 0; i < 3; i++)
            {
                float h = half[i] + R;
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -h - 1e-4f || o[i] > h + 1e-4f) return false; continue; }
                float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }
    }

    /// <summary>
    /// In this stub, colliders touch only through the simple shapes below. Only trigger messages
    /// are sent, never OnCollisionEnter, Stay or Exit as in Unity.
    /// </summary>
    public abstract class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal abstract Shape Shape { get; }
        public Bounds bounds => Shape.Bounds;
        internal bool Live => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape Shape { get { var s = transform.lossyScale; return Shape.Box(transform.TransformPoint(center), transform.rotation, Abs(Vector3.Scale(size, s)) * 0.5f); } }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape Shape { get { var s = BoxCollider.Abs(transform.lossyScale); return Shape.Point(transform.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z))); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape Shape => Capsule(transform, center, radius, height, direction);
        internal static Shape Capsule(Transform t, Vector3 center, float radius, float height, int dir)
        {
            var s = BoxCollider.Abs(t.lossyScale);
            float r = radius * (dir == 1 ? Math.Max(s.x, s.z) : dir == 0 ? Math.Max(s.y, s.z) : Math.Max(s.x, s.y));
            float h = height * s[dir];
            Vector3 axis = Vector3.zero; axis[dir] = 1f;
            Vector3 c = t.TransformPoint(center), w = t.rotation * axis;
            float half = Math.Max(0f, h * 0.5f - r);
            return Shape.Segment(c - w * half, c + w * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unlike Unity, which collides with the mesh's triangles, this stub gives a mesh collider
        /// the oriented box of its mesh bounds, or of a unit cube when no mesh is found.
        /// </summary>
        internal override Shape Shape
        {
            get
            {
                var mesh = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                return Shape.Box(transform.TransformPoint(b.center), transform.rotation, BoxCollider.Abs(Vector3.Scale(b.size, transform.lossyScale)) * 0.5f);
            }
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        public Vector3 velocity { get; private set; }
        internal override Shape Shape => CapsuleCollider.Capsule(transform, center, radius, height, 1);

        /// <summary>Moves by the motion in small steps, pushing out of every solid collider it
        /// enters; the push direction sets the collision flags.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Vector3 start = transform.position;
            var flags = CollisionFlags.None;
            var blockers = Physics.Blockers(this, transform);
            int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / Math.Max(0.05f, radius * 0.5f)), 1, 200);
            for (int i = 0; i < steps; i++)
            {
                transform.position += motion / steps;
                flags |= Physics.PushOut(this, transform, null, blockers);
            }
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            if (Time.deltaTime > 0) velocity = (transform.position - start) / Time.deltaTime;
            return flags;
        }
    }

    /// <summary>
    /// This stub uses only mass, drag and gravity settings for storage. Simulate never applies
    /// angularVelocity or rotates the body, ignores mass, and does nothing with interpolation,
    /// collision detection mode or constraints. Unity applies all of these.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Empty because this stub has no sleeping, unlike Unity, where WakeUp wakes a sleeping
        /// body.
        /// </summary>
        public void WakeUp() { }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void ResetSettings() { ignoredLayers.Clear(); ignoredPairs.Clear(); touching.Clear(); gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true; }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) { ignoredLayers.Add((a, b)); ignoredLayers.Add((b, a)); } else { ignoredLayers.Remove((a, b)); ignoredLayers.Remove((b, a)); } }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers.Contains((a, b));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) { ignoredPairs.Add((a, b)); ignoredPairs.Add((b, a)); } else { ignoredPairs.Remove((a, b)); ignoredPairs.Remove((b, a)); } }

        static List<Collider> Live() => Host.objects.ToList().SelectMany(g => g.GetComponents<Collider>()).Where(c => c.Live).ToList();

        static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q) =>
            Live().Where(c => (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(o, d, out _, max, mask, q);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(o, 0f, d, out hit, max, mask, q);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(o, 0f, d, max, mask, q, false).OrderBy(h => h.distance).Take(results.Length).ToArray();
            Array.Copy(hits, results, hits.Length);
            return hits.Length;
        }
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(o, r, d, max, mask, q, false);
            hit = hits.Count > 0 ? hits.OrderBy(h => h.distance).First() : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 o, float r, Vector3 d, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, r, d, max, mask, q, true).ToArray();

        static List<RaycastHit> Cast(Vector3 o, float r, Vector3 d, float max, int mask, QueryTriggerInteraction q, bool keepStartInside)
        {
            d = d.normalized; var list = new List<RaycastHit>();
            // Infinite distances become 1e5 here, so colliders beyond that are missed, while Unity
            // has no such limit.
            if (float.IsInfinity(max)) max = 1e5f;
            foreach (var c in All(mask, q))
            {
                var s = c.Shape;
                if (!s.Cast(o, d, r, max, out float t, out bool inside)) continue;
                // Unity also reports a sweep that starts overlapping with distance zero and a
                // normal opposite the sweep, but it gives the zero vector as the point, where this
                // stub gives the origin.
                if (inside) { if (keepStartInside && r > 0f) list.Add(new RaycastHit { collider = c, distance = 0f, point = o, normal = -d }); continue; }
                Vector3 p = o + d * t;
                s.CoreDistance(p, out Vector3 cp, out Vector3 n);
                list.Add(new RaycastHit { collider = c, distance = t, normal = n, point = p - n * r });
            }
            return list;
        }

        static Collider[] Overlap(Shape s, int mask, QueryTriggerInteraction q) => All(mask, q).Where(c => Shape.Penetration(s, c.Shape, out _, out _)).ToArray();
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Point(p, r), mask, q);
        public static bool CheckSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, r, mask, q).Length > 0;
        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Box(c, rot, half), mask, q);
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Segment(a, b, r), mask, q);

        /// <summary>
        /// The given positions and rotations are ignored and the colliders' current transforms are
        /// used. Unity computes the penetration at the poses passed in.
        /// </summary>
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            bool hit = Shape.Penetration(a.Shape, b.Shape, out direction, out distance);
            if (!hit) { direction = Vector3.zero; distance = 0f; }
            return hit;
        }

        /// <summary>The colliders that block a collider of this owner.</summary>
        internal static List<Collider> Blockers(Collider self, Transform owner) => Live().Where(c => Solid(self, c, owner)).ToList();

        static bool Solid(Collider self, Collider c, Transform owner) =>
            c != self && !c.isTrigger && !c.transform.IsChildOf(owner) && !ignoredPairs.Contains((self, c))
            && !GetIgnoreLayerCollision(self.gameObject.layer, c.gameObject.layer);

        /// <summary>Pushes a collider's owner out of every solid collider it overlaps.</summary>
        internal static CollisionFlags PushOut(Collider self, Transform owner, Rigidbody body, List<Collider> others)
        {
            var flags = CollisionFlags.None;
            for (int pass = 0; pass < 3; pass++)
                foreach (var c in others)
                {
                    if (!Shape.Penetration(self.Shape, c.Shape, out Vector3 n, out float depth)) continue;
                    owner.position += n * depth;
                    flags |= n.y > 0.4f ? CollisionFlags.Below : n.y < -0.4f ? CollisionFlags.Above : CollisionFlags.Sides;
                    if (body != null) { float into = Vector3.Dot(body.linearVelocity, n); if (into < 0f) body.linearVelocity -= n * into; }
                }
            return flags;
        }

        /// <summary>
        /// Unlike Unity's solver, this stub applies no friction or bounce from physics materials. A
        /// body that hits another body pushes only itself out, and the other body is not moved.
        /// </summary>
        public static void Simulate(float dt)
        {
            foreach (var rb in Host.objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()).ToList())
            {
                if (rb.isKinematic || rb.destroyed) continue;
                if (rb.useGravity) rb.linearVelocity += gravity * dt;
                if (rb.linearDamping > 0f) rb.linearVelocity *= Math.Max(0f, 1f - rb.linearDamping * dt);
                rb.transform.position += rb.linearVelocity * dt;
                foreach (var col in rb.GetComponentsInChildren<Collider>()) if (col.Live && !col.isTrigger) PushOut(col, rb.transform, rb, Blockers(col, rb.transform));
            }
            SendTriggers();
        }

        static bool Body(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        static void SendTriggers()
        {
            var cols = Live();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in cols.Where(c => c.isTrigger))
                foreach (var o in cols)
                {
                    if (o == t || o.gameObject == t.gameObject || (o.isTrigger && now.Contains((o, t))) || ignoredPairs.Contains((t, o))) continue;
                    if (!Body(t) && !Body(o)) continue;
                    if (Shape.Penetration(t.Shape, o.Shape, out _, out _)) now.Add((t, o));
                }
            foreach (var p in now)
            {
                string msg = touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter";
                Notify(p.Item1, p.Item2, msg);
            }
            foreach (var p in touching.Where(p => !now.Contains(p) && p.Item1.Live && p.Item2.Live).ToList()) Notify(p.Item1, p.Item2, "OnTriggerExit");
            touching = now;
        }

        static void Notify(Collider a, Collider b, string msg)
        {
            foreach (var mb in a.gameObject.GetComponents<MonoBehaviour>()) Host.Send(mb, msg, b);
            foreach (var mb in b.gameObject.GetComponents<MonoBehaviour>()) Host.Send(mb, msg, a);
        }
    }
}
