using UnityEngine;

/// <summary>
/// Ensures the UI is drawn within the safe area of the screen (avoids notches
/// and corner cutouts while letting gameplay/background render edge-to-edge).
/// Attach to each full-canvas panel (timer, profile, bars, background...).
/// </summary>
[DisallowMultipleComponent]
public class SafeAreaFitter : MonoBehaviour
{
    [Tooltip("Optional extra padding inside the safe area (pixels).")]
    public Vector4 extraPadding = Vector4.zero; // x=left, y=top, z=right, w=bottom

    private Rect _lastSafe;
    private Vector2Int _lastScreen;
    private RectTransform _rt;

    private void Awake()
    {
        // Awake caches the RectTransform; without one, Apply does nothing.
        _rt = transform as RectTransform;
        if (_rt == null) _rt = GetComponent<RectTransform>();
    }

    private void OnEnable() => Apply();

    private void Update()
    {
        // Polled every frame because rotation or resizing can change the safe area without
        // disabling the object.
        if (_lastScreen.x != Screen.width || _lastScreen.y != Screen.height
            || _lastSafe != Screen.safeArea)
        {
            Apply();
        }
    }

    private void Apply()
    {
        if (_rt == null) return;
        Rect safe = Screen.safeArea;
        _lastSafe = safe;
        _lastScreen = new Vector2Int(Screen.width, Screen.height);

        // Padding is in pixels: y trims the top and w the bottom, since Screen y runs upward from
        // the bottom edge.
        safe.xMin += extraPadding.x;
        safe.yMin += extraPadding.w;
        safe.xMax -= extraPadding.z;
        safe.yMax -= extraPadding.y;

        // Clamping keeps anchors within 0..1 even when padding exceeds the safe area.
        safe.xMin = Mathf.Clamp(safe.xMin, 0f, Screen.width);
        safe.yMin = Mathf.Clamp(safe.yMin, 0f, Screen.height);
        safe.xMax = Mathf.Clamp(safe.xMax, 0f, Screen.width);
        safe.yMax = Mathf.Clamp(safe.yMax, 0f, Screen.height);

        // Example: a 2400 px wide screen with safe xMin 132 gives anchorMin.x = 0.055.
        Vector2 anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
        Vector2 anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);

        _rt.anchorMin = anchorMin;
        _rt.anchorMax = anchorMax;
        // Zero offsets make the panel match the anchors exactly, so its size comes only from the
        // safe area.
        _rt.offsetMin = Vector2.zero;
        _rt.offsetMax = Vector2.zero;
    }
}
