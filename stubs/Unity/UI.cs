// Stand-in of uGUI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and TextMesh Pro:
// graphics hold their values; UnityEvent invokes its listeners; EventSystem.RaycastAll hit-tests
// the graphics' screen rectangles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    [Serializable]
    public abstract class UnityEventBase { }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToArray()) c(v); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode { get; set; } }
    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { public BaseEventData(EventSystem es) { } }
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem es) : base(es) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int pointerId { get; set; }
        public Camera pressEventCamera { get; set; }
    }
    public struct RaycastResult { public GameObject gameObject; public float distance; }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }

    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }
        /// <summary>Every raycast-target graphic on an active object whose screen rect holds the pointer.</summary>
        public void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            // Unity's RaycastAll clears the list, asks each raycaster, and sorts the hits front to
            // back. Here the list is only appended to, the graphics are added in search order, and
            // distance stays zero.
            foreach (var g in Object.FindObjectsByType<UI.Graphic>(FindObjectsSortMode.None))
                if (g.raycastTarget && g.isActiveAndEnabled && g.transform is RectTransform rt && rt.ScreenRect.Contains(data.position))
                    results.Add(new RaycastResult { gameObject = g.gameObject });
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
    public class Text : Graphic { public string text { get; set; } = ""; }
    public class Button : Behaviour
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// Nothing in this stub invokes onClick on a pointer click, unlike Unity's Button, which
        /// invokes it when clicked. Only an explicit onClick.Invoke runs its listeners.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Left, Center, Right }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
