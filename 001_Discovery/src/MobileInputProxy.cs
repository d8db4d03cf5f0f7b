using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Forwards Unity UI pointer events to MobileInputHandler.
/// Put this on each mobile screen button that has a Button component.
/// </summary>
public class MobileInputProxy : MonoBehaviour,
    IPointerDownHandler, IPointerUpHandler, IDragHandler
{
    /// <summary>
    /// With no target set, pointer events are dropped silently.
    /// </summary>
    public MobileInputHandler target;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (target != null) target.OnPointerDown(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (target != null) target.OnPointerUp(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (target != null) target.OnDrag(eventData);
    }
}
