// ============================================================
// GameHUDController.cs  —  Race 3D
// Shows the HUD controls:
//   Pause, Settings, 3 Social buttons,
//   Joystick, Jump, Sprint, Slide, Crouch
// ============================================================
using UnityEngine;
using UnityEngine.UIElements;
using Unity.Cinemachine;
using System.Collections;
using System;

/// <summary>
/// Runs a UI Toolkit HUD. After layout it caches named elements, and each frame it applies the
/// safe-area inset, the stamina bar and the countdown. Coin, gem, currency, rank and XP counters
/// are pushed in through public methods. Pointer input on the HUDRoot element is split three ways:
/// a press on a visible action button fires that button, a free press on the left half starts a
/// floating joystick, and a free press on the right half starts camera look. Each finger is tracked
/// by pointer id until up or cancel. All results are written to a MobileInputHandler, which
/// AutoBindPlayerReferences finds and links to the player on demand.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class GameHUDController : MonoBehaviour
{
    /// <summary>
    /// Either may be left empty in the Inspector; AutoBindPlayerReferences fills them from the
    /// player or the scene.
    /// </summary>
    [Header("Player References")]
    public MobileInputHandler mobileInput;
    public StaminaSystem staminaSystem;

    /// <summary>
    /// Seconds, read once in Awake as the countdown's start, so later changes do not affect a
    /// running timer.
    /// </summary>
    [Header("Game Settings")]
    public float levelDuration = 300f;
    /// <summary>
    /// totalCoins and totalGems cap the collected counts in AddCoin and AddGem and are the
    /// denominators of the "x/y" labels.
    /// </summary>
    public int totalCoins = 50;
    public int totalGems = 3;
    public int startingCurrency = 1000;

    [Header("Safe Area Padding (px)")]
    [Tooltip("Extra padding inside Screen.safeArea so HUD doesn't sit on the very edge.")]
    public float safePadLeft   = 18f;
    public float safePadTop    = 14f;
    public float safePadRight  = 18f;
    public float safePadBottom = 14f;

    /// <summary>
    /// Pointer id of the finger driving the stick, -1 when none; _lookId and _sprintId follow the
    /// same rule, so each role holds at most one finger.
    /// </summary>
    int _joyId = -1;
    /// <summary>
    /// Maximum handle travel from the touch origin, and also the divisor that maps travel to a
    /// -1..1 axis.
    /// </summary>
    float _joyRadius = 55f;

    // EXP ranking (simple)
    static readonly (int minPts, string name)[] Ranks =
    {
        (0, "ROOKIE"), (500, "RUNNER"), (1500, "CLIMBER"),
        (3000, "VAULTER"), (6000, "ACROBAT"), (10000, "LEGEND")
    };
    /// <summary>
    /// Name of the highest rank reached, recomputed only by UpdateRankByPoints.
    /// </summary>
    string _rank = "ROOKIE";
    /// <summary>
    /// Set in Awake, so with several HUDs in a scene the last one awakened wins.
    /// </summary>
    public static GameHUDController Instance { get; private set; }

    UIDocument _doc;
    VisualElement _root, _safeArea;

    /// <summary>
    /// Panel position where the stick finger went down; every deflection is measured from here.
    /// </summary>
    Vector2 _joyOrigin;

    float _timeLeft;
    bool  _timerGoing;
    int   _coins, _gems, _currency;
    /// <summary>
    /// Rank points drive both the rank name and the XP bar.
    /// </summary>
    int   _totalPoints = 0;

    Label _timerLabel;
    Label _objTimeLabel;
    Label _coinsProgressLabel;
    Label _coinsCollectLabel;
    Label _coinsCurrencyLabel;
    Label _gemsCollectLabel;

    VisualElement _staminaArea, _staminaFill;
    VisualElement _xpFill;
    Label         _levelLabel, _xpLabel, _rankLabel;

    VisualElement _joystickArea, _joystickHandle;
    int _lookId = -1;
    int _sprintId = -1;

    PlayerTraversalController _player;

    /// <summary>
    /// Rebinds at once, so input and stamina links follow a player that appears after Awake.
    /// </summary>
    public void SetPlayer(PlayerTraversalController player)
    {
        _player = player;
        AutoBindPlayerReferences();
    }

    /// <summary>
    /// Fills only references that are still null and never replaces an assigned one. Because of
    /// that it can be called repeatedly, as it is from Awake, layout init and every button press,
    /// and the scene search only runs while mobileInput is missing.
    /// </summary>
    void AutoBindPlayerReferences()
    {
        if (mobileInput == null)
        {
            if (_player != null)
            {
                var playerInput = _player.GetComponent<MobileInputHandler>();
                // A handler on the player's own GameObject wins over the player's mobileInput
                // field.
                mobileInput = playerInput != null ? playerInput : _player.mobileInput;
            }

            if (mobileInput == null)
            {
                mobileInput = FindAnyObjectByType<MobileInputHandler>();
            }
        }

        if (staminaSystem == null && _player != null)
        {
            staminaSystem = _player.GetComponent<StaminaSystem>();
        }

        // Links both ways: an existing handler.player is kept, but the player's field is always
        // made to point at the handler the HUD writes to.
        if (mobileInput != null && _player != null)
        {
            if (mobileInput.player == null)
            {
                mobileInput.player = _player;
            }

            if (_player.mobileInput != mobileInput)
            {
                _player.mobileInput = mobileInput;
            }
        }
    }

    /// <summary>
    /// Previous look position; each move event sends only the change since the last one.
    /// </summary>
    Vector2 _lastLookPos;

    // ─────────────────────────────────────────────────────
    void Awake()
    {
        Instance = this;
        _doc = GetComponent<UIDocument>();
        AutoBindPlayerReferences();
        // Coins, gems and rank points keep their field values; only the countdown and currency are
        // reset here.
        _timeLeft = levelDuration; _currency = startingCurrency;
    }
    /// <summary>
    /// Each enable re-queries the elements and registers the callbacks again; OnDisable removes the
    /// pointer handlers so they are not doubled on the next enable, and releases any stick, look or
    /// sprint finger still held, since its up event can no longer arrive.
    /// </summary>
    void OnEnable()  => StartCoroutine(InitAfterLayout());
    void OnDisable() => UnregisterCallbacks();

    // ─────────────────────────────────────────────────────
    IEnumerator InitAfterLayout()
    {
        // Waits two frames before touching the visual tree built by the UIDocument.
        yield return null; yield return null;
        // The countdown starts with the first layout; a later enable leaves it as it was, so a
        // timer stopped by StopTimer stays stopped.
        bool firstLayout = _root == null;
        _root = _doc.rootVisualElement;
        AutoBindPlayerReferences();
        // Elements are cached before callbacks and labels, since both read the cached fields.
        CacheElements();
        RegisterCallbacks();
        RefreshAllLabels();
        if (firstLayout) _timerGoing = true;
    }

    /// <summary>
    /// Safe area and stamina refresh every frame even after the timer stops. Example: _timeLeft
    /// 125.7 gives m 2, s 5, "02:05"; on passing zero it shows "00:00" once and then stops
    /// updating.
    /// </summary>
    void Update()
    {
        ApplySafeArea();
        UpdateStaminaBar();
        if (!_timerGoing) return;
        _timeLeft -= Time.deltaTime;
        if (_timeLeft < 0f) { _timeLeft = 0f; _timerGoing = false; }
        int m = Mathf.FloorToInt(_timeLeft / 60f), s = Mathf.FloorToInt(_timeLeft % 60f);
        string str = $"{m:00}:{s:00}";
        if (_timerLabel    != null) _timerLabel.text    = str;
        if (_objTimeLabel  != null) _objTimeLabel.text  = str;
    }

    // ─────────────────────────────────────────────────────
    void CacheElements()
    {
        // Q returns null for a missing name, and each later use checks for null, so a layout
        // lacking an element just leaves that part of the HUD blank.
        _safeArea           = _root.Q<VisualElement>("SafeArea");
        _timerLabel         = _root.Q<Label>("TimerLabel");
        _objTimeLabel       = _root.Q<Label>("TimeRemain");
        _coinsProgressLabel = _root.Q<Label>("CoinsProgress");
        _coinsCollectLabel  = _root.Q<Label>("CoinsCollect");
        _coinsCurrencyLabel = _root.Q<Label>("CoinsLabel");
        _gemsCollectLabel   = _root.Q<Label>("GemsCollect");
        _staminaArea        = _root.Q<VisualElement>("StaminaArea");
        _staminaFill        = _root.Q<VisualElement>("StaminaFill");
        _xpFill             = _root.Q<VisualElement>("XPFill");
        _levelLabel         = _root.Q<Label>("LevelLabel");
        _xpLabel            = _root.Q<Label>("XPLabel");
        _rankLabel          = _root.Q<Label>("RankLabel");
        _joystickArea       = _root.Q<VisualElement>("JoystickArea");
        _joystickHandle     = _root.Q<VisualElement>("JoystickHandle");
    }

    void RefreshAllLabels()
    {
        string cs = $"{_coins}/{totalCoins}";
        string gs = $"{_gems}/{totalGems}";
        if (_coinsProgressLabel != null) _coinsProgressLabel.text = cs;
        if (_coinsCollectLabel  != null) _coinsCollectLabel.text  = cs;
        // N0 adds culture-dependent group separators, e.g. 1000 shows as "1,000" under an English
        // culture.
        if (_coinsCurrencyLabel != null) _coinsCurrencyLabel.text = _currency.ToString("N0");
        if (_gemsCollectLabel   != null) _gemsCollectLabel.text   = gs;
        if (_rankLabel          != null) _rankLabel.text          = $"RANK: {_rank}";
        UpdateXpTextAndFill();
    }

    // ─────────────────────────────────────────────────────
    void ApplySafeArea()
    {
        if (_safeArea == null) return;
        // Screen.safeArea is measured from the bottom-left while style offsets run from the
        // top-left. So top and right come from the gap between the safe rect's max edge and the
        // screen size. Example: height 2400, yMax 2300 gives top 100 + 14 = 114.
        Rect sa = Screen.safeArea;
        _safeArea.style.left   = sa.xMin + safePadLeft;
        _safeArea.style.top    = Screen.height - sa.yMax + safePadTop;
        _safeArea.style.right  = Screen.width  - sa.xMax + safePadRight;
        _safeArea.style.bottom = sa.yMin + safePadBottom;
    }

    void UpdateStaminaBar()
    {
        if (_staminaFill == null) return;
        // With no stamina system the bar shows full; the area dims to 0.85 opacity at or above
        // 99.5% and is fully opaque while draining.
        float pct = staminaSystem != null ? staminaSystem.StaminaNormalized : 1f;
        _staminaFill.style.width = new StyleLength(Length.Percent(Mathf.Clamp01(pct) * 100f));
        if (_staminaArea != null) _staminaArea.style.opacity = pct >= 0.995f ? 0.85f : 1f;
    }

    // ─── Public API ───────────────────────────────────────
    public void AddCoin(int n = 1) { _coins = Mathf.Min(_coins + n, totalCoins); RefreshAllLabels(); }
    public void AddCoins(int amount) => AddCoin(amount);
    public float GetRemainingTime() => _timeLeft;
    /// <summary>
    /// Floored at zero, so spending 1500 from 1000 leaves 0.
    /// </summary>
    public void AddCurrency(int amount) { _currency = Mathf.Max(0, _currency + amount); RefreshAllLabels(); }
    public void AddGem(int n = 1) { _gems = Mathf.Min(_gems + n, totalGems); RefreshAllLabels(); }
    /// <summary>
    /// Any RefreshAllLabels call rewrites this fill from rank points; SetLevel's text is not
    /// touched by a refresh.
    /// </summary>
    public void SetXP(float normalized) { if (_xpFill != null) _xpFill.style.width = new StyleLength(Length.Percent(Mathf.Clamp01(normalized) * 100f)); }
    public void SetLevel(int level) { if (_levelLabel != null) _levelLabel.text = $"Lv. {level}"; }

    public void AddRankPoints(int points)
    {
        _totalPoints += points;
        UpdateRankByPoints(_totalPoints);
    }

    /// <summary>
    /// Scans every rank in ascending order and keeps the last one reached, so Ranks must stay
    /// sorted. Example: 3200 gives VAULTER; a negative total stays ROOKIE.
    /// </summary>
    public void UpdateRankByPoints(int totalPts)
    {
        _totalPoints = totalPts;
        _rank = "ROOKIE";
        foreach (var (pts, name) in Ranks)
        {
            if (totalPts >= pts)
                _rank = name;
        }
        RefreshAllLabels();
    }

    void UpdateXpTextAndFill()
    {
        // The next threshold is the first rank minimum above the points, and the bar shows
        // absolute points over it, not progress within the current rank. Example: 3200 gives
        // "3,200/6,000 XP" at 53%. At 10000 or more no rank is higher, so the threshold becomes
        // the points themselves (at least 1) and the bar is full.
        int totalPts = Mathf.Max(0, _totalPoints);
        int nextThreshold = 0;
        for (int i = 0; i < Ranks.Length; i++)
        {
            if (Ranks[i].minPts > totalPts)
            {
                nextThreshold = Ranks[i].minPts;
                break;
            }
        }

        if (nextThreshold <= 0)
            nextThreshold = Mathf.Max(totalPts, 1);

        if (_xpLabel != null)
            _xpLabel.text = $"{totalPts:N0}/{nextThreshold:N0} XP";

        if (_xpFill != null)
        {
            float fill = Mathf.Clamp01(nextThreshold > 0 ? (float)totalPts / nextThreshold : 1f);
            _xpFill.style.width = new StyleLength(Length.Percent(fill * 100f));
        }
    }

    /// <summary>
    /// Freezes the countdown at its current value; only the first layout starts it.
    /// </summary>
    public void StopTimer() => _timerGoing = false;

    // ═══════════════════════════════════════════════════════
    // BUTTONS
    // ═══════════════════════════════════════════════════════
    void RegisterCallbacks()
    {
        // The stick, look and sprint handlers live on HUDRoot. Without that element only the
        // click-wired buttons respond.
        var hud = _root.Q("HUDRoot");
        if (hud != null)
        {
            hud.RegisterCallback<PointerDownEvent>(OnPointerDown);
            hud.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            hud.RegisterCallback<PointerUpEvent>(OnPointerUp);
            hud.RegisterCallback<PointerCancelEvent>(OnPointerCxl);
        }

        // Buttons act through two paths. Here a ClickEvent fires when the button itself receives
        // the pointer. TryHandleHudButton hit-tests bounds when a press reaches HUDRoot. Sprint
        // has only the hold path, and AddCurrencyBtn only the click path.
        WireBtn("BtnJump", () => mobileInput?.OnJumpPressed());
        WireBtn("BtnSlide", () => mobileInput?.OnSlidePressed());
        WireBtn("BtnCrouch", () => mobileInput?.OnCrouchPressed());

        // Toggles timeScale between 0 and 1; Time.deltaTime is 0 while paused, so the countdown
        // halts too.
        WireBtn("PauseBtn",    () => Time.timeScale = Time.timeScale > 0f ? 0f : 1f);
        WireBtn("SettingsBtn", () => Debug.Log("[HUD] Settings tapped"));
        WireBtn("SocialBtn1",  () => Debug.Log("[HUD] Social 1"));
        WireBtn("SocialBtn2",  () => Debug.Log("[HUD] Social 2"));
        WireBtn("SocialBtn3",  () => Debug.Log("[HUD] Social 3"));
        WireBtn("AddCurrencyBtn", () => AddCurrency(100));
    }

    void UnregisterCallbacks()
    {
        if (_root == null) return;
        var hud = _root.Q("HUDRoot");
        if (hud != null)
        {
            hud.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            hud.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            hud.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            hud.UnregisterCallback<PointerCancelEvent>(OnPointerCxl);
        }
        // No up event reaches a disabled HUD, so fingers still held are released here.
        if (_joyId != -1) ReleaseJoy(_joyId);
        if (_lookId != -1) ReleaseLook(_lookId);
        if (_sprintId != -1) ReleaseSprint(_sprintId);
    }

    void WireBtn(string elementName, Action action)
    {
        var el = _root.Q(elementName);
        // A missing element is logged and skipped, so one absent button does not stop the others
        // from being wired.
        if (el == null) { Debug.LogWarning("[HUD] Element not found: " + elementName); return; }

        // UXML può avere pickingMode=Ignore; alziamo a Position su tutti gli elementi-UI cliccabili
        el.pickingMode = PickingMode.Position;

        // Ferma la propagazione dei pointer events per evitare che arrivino al fallback joystick
        el.RegisterCallback<PointerDownEvent>(evt => { evt.StopImmediatePropagation(); }, TrickleDown.TrickleDown);
        el.RegisterCallback<PointerUpEvent>(evt => { evt.StopImmediatePropagation(); }, TrickleDown.TrickleDown);
        // Rebinds first, so a handler created after layout is found before the action runs.
        el.RegisterCallback<ClickEvent>(evt =>
        {
            AutoBindPlayerReferences();
            action?.Invoke();
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);
    }
    // ═══════════════════════════════════════════════════════
    // JOYSTICK
    // ═══════════════════════════════════════════════════════
    void OnPointerDown(PointerDownEvent evt)
    {
        // Buttons are hit-tested first, so a press on one never starts the stick or look.
        if (TryHandleHudButton(evt))
        {
            evt.StopImmediatePropagation();
            return;
        }

        // Presses on known panels are ignored; presses inside the joystick elements fall through
        // to the stick.
        if (IsHudControl(evt.target as VisualElement)) return;

        float w     = _root.resolvedStyle.width;
        // Before layout resolves, the width is 0 and Screen.width is used. Example: width 1080 and
        // x 400 counts as left.
        if (w <= 0) w = Screen.width;
        bool  isLeft = evt.position.x < w * 0.5f;

        // While the stick is held, another left-half finger is ignored rather than becoming look,
        // because the look branch requires !isLeft.
        if (isLeft && _joyId == -1)
        {
            _joyId     = evt.pointerId;
            _joyOrigin = evt.position;
            var hud = _root.Q("HUDRoot");
            // Capture keeps this finger's move and up events routed to HUDRoot after it leaves
            // that element.
            if (hud != null) hud.CapturePointer(evt.pointerId);

            // Posiziona il joystick nel punto di tocco (floating)
            if (_joystickArea != null)
            {
                // Centres the joystick area on the touch; bottom and right are set to auto so left
                // and top alone place it.
                float hw = _joystickArea.resolvedStyle.width  * 0.5f;
                float hh = _joystickArea.resolvedStyle.height * 0.5f;
                _joystickArea.style.left   = _joyOrigin.x - hw;
                _joystickArea.style.top    = _joyOrigin.y - hh;
                _joystickArea.style.bottom = StyleKeyword.Auto;
                _joystickArea.style.right  = StyleKeyword.Auto;
            }
            if (_joystickHandle != null)
                _joystickHandle.style.translate = new Translate(0, 0);

            evt.StopPropagation();
        }
        else if (!isLeft && _lookId == -1)
        {
            _lookId = evt.pointerId;
            _lastLookPos = evt.position;
            var hud = _root.Q("HUDRoot");
            if (hud != null) hud.CapturePointer(evt.pointerId);
            if (mobileInput != null) mobileInput.SetLookTouch(true);
            evt.StopPropagation();
        }
    }

    bool TryHandleHudButton(PointerDownEvent evt)
    {
        Vector2 pos = evt.position;
        // Checks run in this order and the first hit wins, so earlier buttons take priority where
        // bounds overlap. Hidden buttons are skipped.
        if (TryPressButton("BtnJump", pos, () => mobileInput?.OnJumpPressed())) return true;
        if (TryPressSprint(evt, pos)) return true;
        if (TryPressButton("BtnSlide", pos, () => mobileInput?.OnSlidePressed())) return true;
        if (TryPressButton("BtnCrouch", pos, () => mobileInput?.OnCrouchPressed())) return true;
        if (TryPressButton("PauseBtn", pos, () => Time.timeScale = Time.timeScale > 0f ? 0f : 1f)) return true;
        if (TryPressButton("SettingsBtn", pos, () => Debug.Log("[HUD] Settings tapped"))) return true;
        if (TryPressButton("SocialBtn1", pos, () => Debug.Log("[HUD] Social 1"))) return true;
        if (TryPressButton("SocialBtn2", pos, () => Debug.Log("[HUD] Social 2"))) return true;
        if (TryPressButton("SocialBtn3", pos, () => Debug.Log("[HUD] Social 3"))) return true;
        return false;
    }

    private bool TryPressSprint(PointerDownEvent evt, Vector2 panelPosition)
    {
        // Only one sprint finger at a time; a second press returns false and is handled as if
        // sprint were absent.
        if (_sprintId != -1) return false;

        var sprintButton = _root?.Q<VisualElement>("BtnSprint");
        if (sprintButton == null || sprintButton.resolvedStyle.display == DisplayStyle.None) return false;
        if (!sprintButton.worldBound.Contains(panelPosition)) return false;

        _sprintId = evt.pointerId;
        var hud = _root.Q("HUDRoot");
        if (hud != null) hud.CapturePointer(evt.pointerId);

        AutoBindPlayerReferences();
        // Stays true until the same pointer's up or cancel event, or until the HUD is disabled.
        if (mobileInput != null) mobileInput.sprintHeld = true;
        return true;
    }

    bool TryPressButton(string elementName, Vector2 panelPosition, Action action)
    {
        var button = _root?.Q<VisualElement>(elementName);
        if (button == null || button.resolvedStyle.display == DisplayStyle.None) return false;
        // Both the pointer position and worldBound are in panel coordinates.
        if (!button.worldBound.Contains(panelPosition)) return false;

        AutoBindPlayerReferences();
        action?.Invoke();
        return true;
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (evt.pointerId == _joyId)
        {
            Vector2 d = (Vector2)evt.position - _joyOrigin;
            // Deflection is clamped to the radius. Example: radius 55 and drag (30,-80), length
            // 85.4, clamp to (19.3,-51.5). That gives axis (0.35,-0.94), moveAxis (0.35,0.94), and
            // runHeld because 0.94 > 0.80.
            Vector2 c = d.magnitude > _joyRadius ? d.normalized * _joyRadius : d;
            if (_joystickHandle != null) _joystickHandle.style.translate = new Translate(c.x, c.y);
            if (mobileInput != null)
            {
                Vector2 axis = c / _joyRadius;
                // Y is negated because panel y grows downward while forward input is positive.
                mobileInput.moveAxis = new Vector2(axis.x, -axis.y);
                mobileInput.runHeld = -axis.y > 0.80f;
            }
            evt.StopPropagation();
        }
        else if (evt.pointerId == _lookId)
        {
            Vector2 cur = evt.position;
            Vector2 delta = cur - _lastLookPos;
            if (mobileInput != null)
                mobileInput.ReceiveLookDelta(new Vector2(delta.x, -delta.y));
            _lastLookPos = cur;
            evt.StopPropagation();
        }
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        // Up events from untracked pointers are left alone and keep propagating.
        if (evt.pointerId == _joyId)
        {
            ReleaseJoy(evt.pointerId);
            evt.StopPropagation();
        }
        else if (evt.pointerId == _lookId)
        {
            ReleaseLook(evt.pointerId);
            evt.StopPropagation();
        }
        else if (evt.pointerId == _sprintId)
        {
            ReleaseSprint(evt.pointerId);
            evt.StopPropagation();
        }
    }

    void OnPointerCxl(PointerCancelEvent evt)
    {
        // Same releases as pointer up, but propagation is not stopped.
        if (evt.pointerId == _joyId) ReleaseJoy(evt.pointerId);
        else if (evt.pointerId == _lookId) ReleaseLook(evt.pointerId);
        else if (evt.pointerId == _sprintId) ReleaseSprint(evt.pointerId);
    }

    bool IsHudControl(VisualElement target)
    {
        // Risale la gerarchia finché non trova un contenitore noto.
        for (var v = target; v != null && v != _root; v = v.parent)
        {
            string n = v.name;
            if (n == "JoystickArea" || n == "JoystickBase" || n == "JoystickHandle") return false;
            if (n == "ActionButtons" || n == "TopRight" || n == "SocialGroup" ||
                n == "CollectiblesBox" || n == "LeftPanel" || n == "PlayerCard" ||
                n == "TimerBlock" || n == "StaminaArea") return true;
        }
        return false;
    }

    void ReleaseJoy(int pId)
    {
        _joyId = -1;
        var hud = _root?.Q("HUDRoot");
        // Capture is released only if still held, since it may already have been lost.
        if (hud != null && hud.HasPointerCapture(pId)) hud.ReleasePointer(pId);

        // Riposiziona il handle al centro
        if (_joystickHandle != null)
            _joystickHandle.style.translate = new Translate(0, 0);

        if (mobileInput != null)
        {
            // Zeroing the axis and run flag stops the character as soon as the finger lifts.
            mobileInput.moveAxis  = Vector2.zero;
            mobileInput.runHeld   = false;
        }
    }
    void ReleaseLook(int pId)
    {
        _lookId = -1;
        var hud = _root?.Q("HUDRoot");
        if (hud != null && hud.HasPointerCapture(pId)) hud.ReleasePointer(pId);
        // Tells the handler that look input has ended.
        if (mobileInput != null) mobileInput.SetLookTouch(false);
    }

    void ReleaseSprint(int pId)
    {
        _sprintId = -1;
        var hud = _root?.Q("HUDRoot");
        if (hud != null && hud.HasPointerCapture(pId)) hud.ReleasePointer(pId);
        // Clears the hold set by TryPressSprint.
        if (mobileInput != null) mobileInput.sprintHeld = false;
    }
}
