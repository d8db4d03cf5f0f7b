// Stand-in of UI Toolkit: UIDocument builds its tree from a UXML view file; elements are laid out
// from their absolute style (left, top, width, height in px); events trickle down and bubble up,
// with pointer capture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public delegate void EventCallback<T>(T evt);

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float v, LengthUnit u = LengthUnit.Pixel) { value = v; unit = u; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
    }
    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword; internal bool set;
        public StyleLength(Length l) { value = l; keyword = StyleKeyword.Undefined; set = true; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length l) => new StyleLength(l);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k, set = true };
    }
    public struct StyleFloat { public float value; public static implicit operator StyleFloat(float v) => new StyleFloat { value = v }; }
    public struct Translate { public Length x, y; public Translate(float x, float y) { this.x = new Length(x); this.y = new Length(y); } }
    public struct StyleTranslate { public Translate value; public static implicit operator StyleTranslate(Translate t) => new StyleTranslate { value = t }; }
    public struct StyleEnum<T> { public T value; public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v }; }

    public class IStyle
    {
        public StyleLength left, top, right, bottom, width, height;
        public StyleFloat opacity = 1f;
        public StyleTranslate translate;
        public StyleEnum<DisplayStyle> display;
    }
    public class IResolvedStyle
    {
        readonly VisualElement e;
        internal IResolvedStyle(VisualElement e) { this.e = e; }
        public float width => e.worldBound.width;
        public float height => e.worldBound.height;
        public DisplayStyle display => e.style.display.value;
        public float opacity => e.style.opacity.value;
    }

    public class VisualElement
    {
        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public VisualElement parent { get; private set; }
        readonly List<VisualElement> kids = new List<VisualElement>();
        public IEnumerable<VisualElement> Children() => kids;
        public IStyle style { get; } = new IStyle();
        public IResolvedStyle resolvedStyle { get; }
        internal readonly List<(Type, Delegate, bool)> callbacks = new List<(Type, Delegate, bool)>();
        public VisualElement() { resolvedStyle = new IResolvedStyle(this); }
        public void Add(VisualElement c) { c.parent = this; kids.Add(c); }
        static float? Px(StyleLength l, float of) => !l.set || l.keyword != StyleKeyword.Undefined ? (float?)null : l.value.unit == LengthUnit.Percent ? of * l.value.value / 100f : l.value.value;
        static void Axis(StyleLength lo, StyleLength hi, StyleLength size, float extent, out float start, out float length)
        {
            float? a = Px(lo, extent), b = Px(hi, extent), w = Px(size, extent);
            length = w ?? extent - (a ?? 0f) - (b ?? 0f);
            start = a ?? (b.HasValue && w.HasValue ? extent - b.Value - w.Value : 0f);
        }
        /// <summary>The layout box in panel pixels, from the absolute style: left/top offsets and
        /// width/height, stretched between the opposite offsets when no size is set.</summary>
        public Rect worldBound
        {
            get
            {
                // Layout here is absolute only: an element with no offsets or size fills its
                // parent, and siblings overlap instead of stacking as Unity's flex layout would
                // place them.
                Rect p = parent == null ? new Rect(0, 0, Screen.width, Screen.height) : parent.worldBound;
                Axis(style.left, style.right, style.width, p.width, out float x, out float w);
                Axis(style.top, style.bottom, style.height, p.height, out float y, out float h);
                // Translate values are added as pixels whatever their unit, whereas Unity resolves
                // a percent translate against the element's own size.
                return new Rect(p.x + x + style.translate.value.x.value, p.y + y + style.translate.value.y.value, w, h);
            }
        }
        public VisualElement Q(string name = null) => Q<VisualElement>(name);
        public T Q<T>(string name = null) where T : VisualElement => Descendants().OfType<T>().FirstOrDefault(e => name == null || e.name == name);
        internal IEnumerable<VisualElement> Descendants() { yield return this; foreach (var k in kids) foreach (var d in k.Descendants()) yield return d; }
        public void RegisterCallback<T>(EventCallback<T> cb, TrickleDown t = TrickleDown.NoTrickleDown) where T : EventBase => callbacks.Add((typeof(T), cb, t == TrickleDown.TrickleDown));
        public void UnregisterCallback<T>(EventCallback<T> cb, TrickleDown t = TrickleDown.NoTrickleDown) where T : EventBase => callbacks.RemoveAll(c => c.Item1 == typeof(T) && Equals(c.Item2, cb));
        static readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        public void CapturePointer(int id) => captures[id] = this;
        public bool HasPointerCapture(int id) => captures.TryGetValue(id, out var e) && e == this;
        public void ReleasePointer(int id) { if (HasPointerCapture(id)) captures.Remove(id); }
        /// <summary>Dispatches an event to this element: trickle-down from the root, then bubble up.</summary>
        public void SendEvent(EventBase evt)
        {
            evt.target = this;
            var path = new List<VisualElement>();
            for (var e = this; e != null; e = e.parent) path.Add(e);
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--) path[i].Handle(evt, true);
            foreach (var e in path) { if (evt.stopped) break; e.Handle(evt, false); }
        }
        void Handle(EventBase evt, bool trickle)
        {
            foreach (var (t, d, tr) in callbacks.ToList())
            {
                if (evt.immediateStopped) return;
                if (tr == trickle && t.IsInstanceOfType(evt)) d.DynamicInvoke(evt);
            }
        }
        /// <summary>Stand-in only: what the panel does with a pointer event at a panel position — it
        /// goes to the capturing element, else to the deepest pickable element under it.</summary>
        public void SendPointer(PointerEventBase evt)
        {
            if (captures.TryGetValue(evt.pointerId, out var cap)) { cap.SendEvent(evt); return; }
            // Only the element's own display is checked, so children of a hidden parent can still
            // be hit. In Unity, a display-none element and its whole subtree are not picked.
            var hit = Descendants().LastOrDefault(e => e.pickingMode == PickingMode.Position && e.style.display.value != DisplayStyle.None && e.worldBound.Contains(evt.position)) ?? this;
            hit.SendEvent(evt);
            // The click goes to the element under the release even if the press began elsewhere.
            // Unity sends a ClickEvent only when the press and the release land on the same
            // element.
            if (evt is PointerUpEvent) hit.SendEvent(new ClickEvent { position = evt.position, pointerId = evt.pointerId });
        }
        internal static void ClearCaptures() => captures.Clear();
    }
    public class TextElement : VisualElement { public string text { get; set; } = ""; }
    public class Label : TextElement { }
    public class Button : TextElement { }

    public abstract class EventBase
    {
        public object target { get; internal set; }
        internal bool stopped, immediateStopped;
        public void StopPropagation() => stopped = true;
        public void StopImmediatePropagation() { stopped = true; immediateStopped = true; }
    }
    public abstract class PointerEventBase : EventBase
    {
        public Vector3 position { get; set; }
        public int pointerId { get; set; }
    }
    public class PointerDownEvent : PointerEventBase { }
    public class PointerMoveEvent : PointerEventBase { }
    public class PointerUpEvent : PointerEventBase { }
    public class PointerCancelEvent : PointerEventBase { }
    public class ClickEvent : PointerEventBase { }

    /// <summary>A UXML view file; CloneTree builds its elements (VisualElement, Label, Button)
    /// with their names, picking mode and absolute style.</summary>
    public class VisualTreeAsset : Object
    {
        readonly XElement root;
        public VisualTreeAsset(string uxmlPath) { root = XDocument.Load(uxmlPath).Root; name = System.IO.Path.GetFileNameWithoutExtension(uxmlPath); }
        public VisualElement CloneTree() { var top = new VisualElement { name = name + "-container" }; foreach (var x in root.Elements()) top.Add(Build(x)); return top; }
        static VisualElement Build(XElement x)
        {
            VisualElement e = x.Name.LocalName == "Label" ? new Label() : x.Name.LocalName == "Button" ? new Button() : new VisualElement();
            e.name = (string)x.Attribute("name") ?? "";
            if (e is TextElement te) te.text = (string)x.Attribute("text") ?? "";
            if ((string)x.Attribute("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            foreach (var decl in ((string)x.Attribute("style") ?? "").Split(';'))
            {
                var kv = decl.Split(':'); if (kv.Length != 2) continue;
                string k = kv[0].Trim(), v = kv[1].Trim();
                if (k == "display") { e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; continue; }
                // Every property except display is parsed as a length before its key is checked. A
                // non-numeric value such as a color or auto therefore throws a FormatException,
                // while Unity accepts any USS property in inline styles.
                var len = v.EndsWith("%") ? Length.Percent(float.Parse(v.TrimEnd('%'), CultureInfo.InvariantCulture)) : new Length(float.Parse(v.Replace("px", ""), CultureInfo.InvariantCulture));
                switch (k)
                {
                    case "left": e.style.left = len; break; case "top": e.style.top = len; break;
                    case "right": e.style.right = len; break; case "bottom": e.style.bottom = len; break;
                    case "width": e.style.width = len; break; case "height": e.style.height = len; break;
                }
            }
            foreach (var c in x.Elements()) e.Add(Build(c));
            return e;
        }
    }

    public class UIDocument : Behaviour
    {
        public VisualTreeAsset visualTreeAsset { get; set; }
        VisualElement _root;
        public VisualElement rootVisualElement => _root ?? (_root = visualTreeAsset?.CloneTree() ?? new VisualElement());
    }
}
