using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Speech balloon above an NPC / mascot.
/// A world-space panel with an optional animated outline, shown only within
/// showDistance, with a quick scale/fade in and a small idle float so it
/// feels alive. It always turns to face the main camera.
/// </summary>
public class NpcSpeechBubble : MonoBehaviour
{
    [Header("What they say")]
    [Tooltip("The balloon text. Keep it short and punchy - 1-2 lines reads best.")]
    [TextArea(2, 4)]
    public string message = "You can do it!";

    [Header("Look")]
    [Tooltip("Panel background sprite.")]
    public Sprite bubbleSprite;
    [Tooltip("Thin ring sprite for the animated gradient outline.")]
    public Sprite outlineSprite;
    [Tooltip("Material with the rotating-gradient ring shader.")]
    public Material outlineMaterial;
    public Color bubbleColor = Color.white;
    public Color textColor = Color.white;
    [Tooltip("TMP font for the balloon text. Leave empty for the project default.")]
    public TMP_FontAsset font;

    [Header("Trigger")]
    [Tooltip("Balloon opens when the player is closer than this (meters).")]
    public float showDistance = 8f;
    [Tooltip("Balloon closes when the player is farther than this. Slightly larger than Show Distance so it doesn't flicker at the boundary.")]
    public float hideDistance = 10f;
    [Tooltip("Extra height above the NPC's head, in meters.")]
    public float headClearance = 0.55f;
    public string playerTag = "Player";

    [Header("Animation")]
    [Tooltip("Balloon width in meters.")]
    public float bubbleWidth = 2.6f;
    [Tooltip("Panel open time in seconds (snappy HUD style).")]
    public float popDuration = 0.14f;
    [Tooltip("Idle float amplitude in meters. Small = techy stillness, larger = cartoon bob.")]
    public float idleFloat = 0.015f;

    Transform _player;
    Transform _bubble;
    TextMeshProUGUI _label;
    CanvasGroup _group;
    float _shownT;       // 0..1
    bool _wantShown;
    float _topY;         // local Y of the balloon above the origin

    void Awake()
    {
        // Find the top of the NPC's geometry (all renderers), plus clearance. With no renderer the
        // head is taken to be 2 above the origin.
        float top = float.NegativeInfinity;
        foreach (var r in GetComponentsInChildren<Renderer>())
            top = Mathf.Max(top, r.bounds.max.y);
        if (float.IsNegativeInfinity(top)) top = transform.position.y + 2f;
        // Stored relative to the origin, since the canvas is a child and positioned in local
        // space.
        _topY = (top - transform.position.y) + headClearance;

        BuildBubble();
        _bubble.localScale = Vector3.zero;
    }

    // World-space canvas; sizes are authored in canvas UNITS - 650 wide,
    // 300 high - scaled so that the width equals bubbleWidth meters.
    const float Units = 650f;
    const float Tall = 300f;

    void BuildBubble()
    {
        var canvasObj = new GameObject("SpeechBubble",
            typeof(RectTransform), typeof(Canvas));
        canvasObj.transform.SetParent(transform, false);
        var canvas = canvasObj.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;

        var rect = canvasObj.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(Units, Tall);
        // Canvas units to metres: 2.6 m over 650 units gives 0.004 per unit, so the 300-unit
        // height is 1.2 m.
        float s = bubbleWidth / Units;
        rect.localScale = new Vector3(s, s, s);
        rect.localPosition =
            new Vector3(0f, _topY + (Tall * s) * 0.5f, 0f); // anchored bottom-center

        // The card itself, stretched over the full canvas.
        var bgObj = new GameObject("BG", typeof(RectTransform), typeof(Image));
        bgObj.transform.SetParent(canvasObj.transform, false);
        var bgRect = bgObj.GetComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;
        var bg = bgObj.GetComponent<Image>();
        bg.sprite = bubbleSprite;
        bg.type = Image.Type.Simple;
        bg.color = bubbleColor;

        // The rotating-gradient outline, stretched over the full card.
        if (outlineSprite != null)
        {
            var ringObj = new GameObject("Ring", typeof(RectTransform), typeof(Image));
            ringObj.transform.SetParent(canvasObj.transform, false);
            var ringRect = ringObj.GetComponent<RectTransform>();
            ringRect.anchorMin = Vector2.zero;
            ringRect.anchorMax = Vector2.one;
            ringRect.offsetMin = Vector2.zero;
            ringRect.offsetMax = Vector2.zero;
            var ringImg = ringObj.GetComponent<Image>();
            ringImg.sprite = outlineSprite;
            ringImg.type = Image.Type.Simple;
            if (outlineMaterial != null) ringImg.material = outlineMaterial;
            // The outline takes no raycasts; it is drawn over the card.
            ringImg.raycastTarget = false;
        }

        // The balloon text, inset from the card edges.
        var textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(canvasObj.transform, false);
        var textRect = textObj.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(48f, 40f);
        textRect.offsetMax = new Vector2(-48f, -40f);
        _label = textObj.AddComponent<TextMeshProUGUI>();
        _label.text = message;
        _label.color = textColor;
        if (font != null) _label.font = font;   // else: project default TMP
        _label.fontStyle = FontStyles.Normal;   // upright
        // Centered in the text band.
        _label.alignment = TextAlignmentOptions.Center;
        _label.enableAutoSizing = true;
        _label.fontSizeMin = 44;
        _label.fontSizeMax = 92;

        _group = canvasObj.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _bubble = canvasObj.transform;
    }

    void LateUpdate()
    {
        // The player is found by tag on every frame until one exists; with no player the balloon
        // stays as it is.
        if (_player == null)
        {
            var go = GameObject.FindGameObjectWithTag(playerTag);
            if (go != null) _player = go.transform;
            else return;
        }

        float dist = Vector3.Distance(_player.position, transform.position);

        // Hysteresis so the balloon doesn't flicker at the boundary.
        if (!_wantShown && dist < showDistance)
        {
            _wantShown = true;
            _label.text = message; // sync if edited at runtime
        }
        else if (_wantShown && dist > hideDistance)
        {
            _wantShown = false;
        }

        // Opening: ease-out cubic. Closing: quadratic fade-out.
        float target = _wantShown ? 1f : 0f;
        // _shownT moves by 1 / popDuration per second, so a full open or close takes popDuration.
        _shownT = Mathf.MoveTowards(_shownT, target, Time.deltaTime / Mathf.Max(0.01f, popDuration));

        float t = _shownT;
        float ease = 1f - Mathf.Pow(1f - t, 3f);
        // Closing uses t squared instead, so the fade speeds up toward the end.
        if (!_wantShown) ease = t * t;

        if (_group != null) _group.alpha = ease;

        float s = bubbleWidth / Units;
        // Grows from 94% to full size while it fades in.
        _bubble.localScale = new Vector3(s, s, s) * Mathf.Lerp(0.94f, 1f, ease);

        // Idle float - only while visible.
        if (_shownT > 0.001f)
        {
            // Bottom-anchored: lift by the float on top of the height.
            float bob = Mathf.Sin(Time.time * 0.8f) * idleFloat;
            var lp = _bubble.localPosition;
            // Rebuilt from _topY each frame so the bob never builds up over time.
            lp.y = _topY + Tall * s * 0.5f + bob;
            _bubble.localPosition = lp;

            // Face the camera so it always reads.
            var cam = Camera.main;
            if (cam != null)
                _bubble.rotation = Quaternion.LookRotation(_bubble.position - cam.transform.position);
        }
    }
}
