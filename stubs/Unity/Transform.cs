// Stand-in of Unity's Transform and RectTransform: a parent/child hierarchy with local and world
// pose.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform _parent;    // the hierarchy is rebuilt, not copied, by Instantiate
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Subtree() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.Subtree()) yield return d; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        /// <summary>
        /// Points are mapped using only the world rotation and lossyScale. Unity uses the full
        /// local-to-world matrix, so under a rotated parent with non-uniform scale Unity's result
        /// can be sheared where this one is not. localToWorldMatrix is built the same way.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(l.x / NZ(s.x), l.y / NZ(s.y), l.z / NZ(s.z));
        }
        static float NZ(float f) => System.Math.Abs(f) < 1e-9f ? 1e-9f : f;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ws.x / NZ(ps.x), ws.y / NZ(ps.y), ws.z / NZ(ps.z));
            }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            var q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    /// <summary>Anchored UI rectangle; its screen rect is laid out from the parent's (the screen
    /// at the root, as on an overlay canvas).</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        /// <summary>The rectangle in screen pixels.</summary>
        public Rect ScreenRect
        {
            get
            {
                Rect p = _parent is RectTransform pr ? pr.ScreenRect : new Rect(0, 0, Screen.width, Screen.height);
                float x0 = p.x + p.width * anchorMin.x + offsetMin.x, y0 = p.y + p.height * anchorMin.y + offsetMin.y;
                float x1 = p.x + p.width * anchorMax.x + offsetMax.x, y1 = p.y + p.height * anchorMax.y + offsetMax.y;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }
        public Rect rect { get { var s = ScreenRect; return new Rect(-pivot.x * s.width, -pivot.y * s.height, s.width, s.height); } }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored, the result is always true, and the offset from the pivot
        /// ignores scale and rotation. Unity projects the point through the camera when one is
        /// given and returns false when the ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Rect s = rect.ScreenRect;
            localPoint = screenPoint - new Vector2(s.x + s.width * rect.pivot.x, s.y + s.height * rect.pivot.y);
            return true;
        }
    }
}
