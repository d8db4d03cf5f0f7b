/*
 * Runs the in-level HUD as a scene singleton. It keeps a countdown ticked in Update and coin, gem,
 * currency and rank counters changed through the public methods, and it polls the stamina and
 * health bars each frame from StaminaSystem.Instance and PlayerHealth.Instance. Awake claims
 * Instance and seeds the timer and currency. Start counts the scene's pickups, fills unassigned UI
 * references by hierarchy path and paints everything once through RefreshAll. After that, each
 * counter change rewrites only its own texts and plays a short scale pop. When time runs out,
 * SoloGameManager is asked to finish the level.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CanvasGameHUDController : MonoBehaviour
{
    [Header("Input References")]
    public MobileInputHandler mobileInput;

    [Header("Status Bars")]
    public Image staminaFill;
    public Image healthFill;

    [Header("Timer")]
    public TextMeshProUGUI timerText;
    [Header("Game State")]
    public float levelDuration = 600f;

    [Header("Profile Card")]
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI rankText;
    public TextMeshProUGUI xpText;
    public Image xpFill;

    [Header("Coins HUD")]
    public TextMeshProUGUI coinsText;

    [Header("Collectibles Panel")]
    public TextMeshProUGUI coinsCollectText;
    public TextMeshProUGUI gemsCollectText;

    [Header("Objectives Panel")]
    public TextMeshProUGUI objCoinsText;
    public TextMeshProUGUI objTimerText;

    [Header("Best Scores")]
    public TextMeshProUGUI bestTime1Text;
    public TextMeshProUGUI bestTime2Text;
    public TextMeshProUGUI bestTime3Text;
    /// <summary>
    /// Written verbatim into the best-time texts by RefreshAll; nothing in this class computes or
    /// updates these strings.
    /// </summary>
    public string bestTime1 = "05:00";
    public string bestTime2 = "03:30";
    public string bestTime3 = "05:00";

    [Tooltip("Auto-filled at Start from scene CoinPickup count. Override only if needed.")]
    public int totalCoins;
    [Tooltip("Auto-filled at Start from scene GearPickup count. Override only if needed.")]
    public int totalGems;
    /// <summary>
    /// Currency value applied in Awake and again by ResetToZero.
    /// </summary>
    public int startingCurrency;

    // ── Private State ──────────────────────────────────
    private float _timeLeft;
    /// <summary>
    /// Starts true, so the countdown runs from the first frame; StopTimer or reaching zero clears
    /// it, and nothing here sets it back.
    /// </summary>
    private bool _timerGoing = true;
    private int _coins;
    private int _gems;
    private int _currency;
    /// <summary>
    /// No lower bound is applied to rank points here; a negative total leaves the rank at ROOKIE.
    /// </summary>
    private int _totalPoints;
    /// <summary>
    /// Changed only by SetLevel and not derived from rank points.
    /// </summary>
    private int _level = 1;
    private string _rank = "ROOKIE";

    // Track which elements are already animating so we don't overlap
    private Dictionary<Transform, Coroutine> _activePops = new Dictionary<Transform, Coroutine>();

    /// <summary>
    /// Thresholds must stay ascending. UpdateRank takes the last threshold at or below the points,
    /// and RefreshXP takes the first one above them.
    /// </summary>
    private static readonly System.ValueTuple<int, string>[] Ranks = new[]
    {
        (0, "ROOKIE"), (500, "RUNNER"), (1500, "CLIMBER"),
        (3000, "VAULTER"), (6000, "ACROBAT"), (10000, "LEGEND")
    };

    public static CanvasGameHUDController Instance { get; private set; }

    public int CollectedCoins => _coins;
    public int CollectedGems => _gems;
    public int Currency => _currency;
    public int TotalRankPoints => _totalPoints;

    private void Awake()
    {
        // A second controller destroys its whole GameObject, leaving Instance pointing at the
        // first.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        _timeLeft = levelDuration;
        _currency = startingCurrency;
    }

    public void SetMobileInput(MobileInputHandler mobileInputHandler)
    {
        mobileInput = mobileInputHandler;
    }

    private void Start()
    {
        // Auto-fill coin and gem targets from scene
        CoinPickup[] coins = FindObjectsByType<CoinPickup>(
            FindObjectsInactive.Exclude);
        // Inactive pickups are excluded, so coins disabled at load do not count toward the total.
        if (coins != null && coins.Length > 0) totalCoins = coins.Length;

        GearPickup[] gems = FindObjectsByType<GearPickup>(
            FindObjectsInactive.Exclude);
        if (gems != null && gems.Length > 0) totalGems = gems.Length;

        // Auto-wire references from the Canvas hierarchy if null
        AutoFindReferences();

        // Grab the mobile input handler from the scene if not wired in Inspector
        if (mobileInput == null)
            mobileInput = FindAnyObjectByType<MobileInputHandler>();

        // Grab Stamina bar dynamically if it wasn't wired in the inspector
        if (staminaFill == null)
        {
            // This path is resolved under this object's own transform, unlike AutoFindReferences,
            // which may search from a separate canvas root.
            var sTrans = transform.Find("StaminaBarSlide/StaminaBarSlider");
            if (sTrans != null) staminaFill = sTrans.GetComponent<Image>();
        }

        PlayerHealth player = PlayerHealth.Instance;
        // Falls back to a full bar when no PlayerHealth instance exists yet.
        UpdateHealth(player != null ? player.HealthNormalized : 1f);
        // Runs after the reference lookups so newly found texts receive their first values.
        RefreshAll();
    }

    private void Update()
    {
        if (_timerGoing)
        {
            _timeLeft -= Time.deltaTime;
            // Checked before formatting, so the final tick is clamped to 0 and shows 00:00 instead
            // of a negative time.
            if (_timeLeft <= 0f)
            {
                _timeLeft = 0f;
                _timerGoing = false;
                OnTimeUp();
            }

            // Update timer display
            if (timerText != null || objTimerText != null)
            {
                // With _timeLeft at 125.7, m = 2 and s = floor(5.7) = 5, shown as 02:05. Seconds
                // are floored, so the last fraction of a second already reads 00:00.
                int m = Mathf.FloorToInt(_timeLeft / 60f);
                int s = Mathf.FloorToInt(_timeLeft % 60f);
                string t = $"{m:00}:{s:00}";
                if (timerText != null) timerText.text = t;
                if (objTimerText != null) objTimerText.text = t;
            }
        }

        // Update Stamina Bar
        StaminaSystem stamina = StaminaSystem.Instance;
        // Polled every frame whether or not the timer runs, so the bars keep tracking after the
        // timer stops.
        if (staminaFill != null && stamina != null)
        {
            staminaFill.fillAmount = stamina.StaminaNormalized;
        }

        // Update Health Bar
        PlayerHealth health = PlayerHealth.Instance;
        if (healthFill != null && health != null)
        {
            healthFill.fillAmount = health.HealthNormalized;
        }
    }

    // ── Auto-Find Elements by their GameObject names ──────────────────
    private void AutoFindReferences()
    {
        // 1. Determine where the Canvas is. When attached directly to the canvas,
        // base.transform might be the inner "CanvasGameHUD". We need to find the true Canvas root.
        var rootGO = gameObject;
        // When this component is on some other object, the search root becomes the active
        // GameObject named GameHUDCanvas. If none is found, paths resolve under this object.
        if (rootGO.name != "GameHUDCanvas")
        {
            var found = GameObject.Find("GameHUDCanvas");
            if (found != null) rootGO = found;
        }

        // 2. Locate inner GameObjects dynamically by exact name instead of guessing standard indices!
        
        // Timer
        if (timerText == null) {
            // Each lookup runs only for a null field, so Inspector assignments win. A missing path
            // or component leaves the field null, and every writer below skips null fields.
            var t = rootGO.transform.Find("Timer/TimerText");
            if (t != null) timerText = t.GetComponent<TextMeshProUGUI>();
        }

        // Profile card
        if (levelText == null) {
            var t = rootGO.transform.Find("Profile/LevelText");
            if (t != null) levelText = t.GetComponent<TextMeshProUGUI>();
        }
        if (rankText == null) {
            var t = rootGO.transform.Find("Profile/RankText");
            if (t != null) rankText = t.GetComponent<TextMeshProUGUI>();
        }
        if (xpText == null) {
            var t = rootGO.transform.Find("Profile/XPText");
            if (t != null) xpText = t.GetComponent<TextMeshProUGUI>();
        }

        // Health Image (The red health center bar)
        if (healthFill == null) {
            // The health bar is taken from the XP bar fill path in the Profile hierarchy.
            var t = rootGO.transform.Find("Profile/XPBarBackground/XPBarFill");
            if (t != null) healthFill = t.GetComponent<Image>();
        }

        // Clear redundant XP bar to bypass scene placeholder setting healthFill = xpFill
        if (xpFill != null && xpFill == healthFill) xpFill = null;

        // Currency
        if (coinsText == null) {
            var t = rootGO.transform.Find("CoinsCount/CoinsText");
            if (t != null) coinsText = t.GetComponent<TextMeshProUGUI>();
        }

        // Collectibles inner texts
        if (coinsCollectText == null) {
            var t = rootGO.transform.Find("Collectibles/CoinsCollectText");
            if (t != null) coinsCollectText = t.GetComponent<TextMeshProUGUI>();
        }
        if (gemsCollectText == null) {
            var t = rootGO.transform.Find("Collectibles/GemsCollectText");
            if (t != null) gemsCollectText = t.GetComponent<TextMeshProUGUI>();
        }

        // Objectives inner texts
        if (objCoinsText == null) {
            var t = rootGO.transform.Find("Objectives/ObjCoinsText");
            if (t != null) objCoinsText = t.GetComponent<TextMeshProUGUI>();
        }
        if (objTimerText == null) {
            var t = rootGO.transform.Find("Objectives/ObjTimerText");
            if (t != null) objTimerText = t.GetComponent<TextMeshProUGUI>();
        }

        // Best Scores Texts
        if (bestTime1Text == null) {
            var t = rootGO.transform.Find("BestTimerScore/Time1Text");
            if (t != null) bestTime1Text = t.GetComponent<TextMeshProUGUI>();
        }
        if (bestTime2Text == null) {
            var t = rootGO.transform.Find("BestTimerScore/Time2Text");
            if (t != null) bestTime2Text = t.GetComponent<TextMeshProUGUI>();
        }
        if (bestTime3Text == null) {
            var t = rootGO.transform.Find("BestTimerScore/Time3Text");
            if (t != null) bestTime3Text = t.GetComponent<TextMeshProUGUI>();
        }
    }

    // ── Refresh all text displays ─────────────────────
    private void RefreshAll()
    {
        // Timer
        if (timerText != null || objTimerText != null)
        {
            // Same mm:ss formatting as Update, giving the timer its first value before any tick.
            int m = Mathf.FloorToInt(_timeLeft / 60f);
            int s = Mathf.FloorToInt(_timeLeft % 60f);
            string t = $"{m:00}:{s:00}";
            if (timerText != null) timerText.text = t;
            if (objTimerText != null) objTimerText.text = t;
        }

        // Profile
        if (levelText != null)
            levelText.text = "Lv. " + _level;

        if (rankText != null)
            rankText.text = "RANK: " + _rank;

        // RefreshXP does not recompute the rank; callers that change _totalPoints run UpdateRank
        // themselves.
        RefreshXP();

        // Currency
        if (coinsText != null)
            coinsText.text = _currency.ToString("N0");

        // Collectibles
        if (coinsCollectText != null)
            coinsCollectText.text = $"{_coins}/{totalCoins}";

        if (gemsCollectText != null)
            gemsCollectText.text = $"{_gems}/{totalGems}";

        // Objectives
        if (objCoinsText != null)
            objCoinsText.text = $"{_coins}/{totalCoins}";

        // Best Scores
        if (bestTime1Text != null) bestTime1Text.text = bestTime1;
        if (bestTime2Text != null) bestTime2Text.text = bestTime2;
        if (bestTime3Text != null) bestTime3Text.text = bestTime3;
    }

    // ── XP bar ───────────────────────────────────────
    private void RefreshXP()
    {
        // nextTarget is the first threshold above the points and prevTarget the one before it.
        // With 700 points these are 1500 and 500, so the text reads 700/1,500 XP and the fill is
        // (700-500)/(1500-500) = 0.2.
        int nextTarget = 0;
        int prevTarget = 0;
        for (int i = 0; i < Ranks.Length; i++)
        {
            if (Ranks[i].Item1 > _totalPoints)
            {
                nextTarget = Ranks[i].Item1;
                prevTarget = i > 0 ? Ranks[i - 1].Item1 : 0;
                break;
            }
        }
        // No threshold above the points means the top rank. The target becomes the points (at
        // least 1), so prev equals next and the bar is full. A negative total gives next 1 and
        // prev equal to the total, which makes an empty bar.
        if (nextTarget <= 0)
        {
            nextTarget = Mathf.Max(_totalPoints, 1);
            prevTarget = _totalPoints;
        }

        if (xpText != null)
            xpText.text = $"{_totalPoints:N0}/{nextTarget:N0} XP";

        if (xpFill != null)
        {
            // Guards the division when both bounds coincide.
            if (nextTarget == prevTarget) xpFill.fillAmount = 1f;
            else xpFill.fillAmount = (float)(_totalPoints - prevTarget) / (nextTarget - prevTarget);
        }
    }

    // ── Rank ─────────────────────────────────────────
    private void UpdateRank()
    {
        // Starts from the lowest name and lets every threshold at or below the points overwrite
        // it, so the last match wins; 1500 points gives CLIMBER.
        _rank = "ROOKIE";
        foreach (var (threshold, rankName) in Ranks)
        {
            if (_totalPoints >= threshold)
            {
                _rank = rankName;
            }
        }
    }

    // ── Public API — call these from anywhere! ────────
    /// <summary>Set the player's level display.</summary>
    public void SetLevel(int level)
    {
        _level = level;
        if (levelText != null)
            levelText.text = "Lv. " + _level;
    }

    /// <summary>Add collected coins (e.g. from pickup). Shows "2/15" format.</summary>
    public void AddCoin(int n = 1)
    {
        // Capped at totalCoins, so extra pickups beyond the scene count do not raise the display;
        // with totalCoins 0 the count stays 0.
        _coins = Mathf.Min(_coins + n, totalCoins);
        string countStr = $"{_coins}/{totalCoins}";

        if (coinsCollectText != null)
        {
            coinsCollectText.text = countStr;
            AnimatePop(coinsCollectText.transform, 1.3f);
        }

        if (objCoinsText != null)
        {
            objCoinsText.text = countStr;
            AnimatePop(objCoinsText.transform, 1.3f);
        }
    }

    /// <summary>Add collected gems ("1/3" format).</summary>
    public void AddGem(int n = 1)
    {
        _gems = Mathf.Min(_gems + n, totalGems);
        if (gemsCollectText != null)
        {
            gemsCollectText.text = $"{_gems}/{totalGems}";
            AnimatePop(gemsCollectText.transform, 1.3f);
        }
    }

    /// <summary>Add or subtract currency (e.g. spending coins for currency in-game).</summary>
    public void AddCurrency(int amount)
    {
        // Floored at 0, so a spend larger than the balance empties it: 50 plus -80 gives 0.
        _currency = Mathf.Max(0, _currency + amount);
        if (coinsText != null)
        {
            coinsText.text = _currency.ToString("N0");
            AnimatePop(coinsText.transform, 1.3f);
        }
    }

    /// <summary>Add rank points (enemies defeated, etc).</summary>
    public void AddRankPoints(int points)
    {
        _totalPoints += points;
        // Rank must be recomputed before its text is written; RefreshXP then reads the same
        // updated points.
        UpdateRank();

        if (rankText != null)
        {
            rankText.text = "RANK: " + _rank;
            AnimatePop(rankText.transform, 1.3f);
        }

        RefreshXP();
        // The XP text gets a smaller pop than the other counters.
        if (xpText != null) AnimatePop(xpText.transform, 1.15f);
    }

    // ── Animation Helper ──────────────────────────────
    private void AnimatePop(Transform target, float maxScale = 1.3f)
    {
        // Coroutines cannot start on an inactive object, so pops are skipped while the HUD is
        // hidden; the text changes still apply.
        if (target == null || !gameObject.activeInHierarchy) return;
        
        // Stop any currently-running pop on this element
        if (_activePops.TryGetValue(target, out var existing) && existing != null)
            StopCoroutine(existing);
            
        // Stopping the old coroutine and replacing its entry makes a rapid second change restart
        // the pop instead of running two pops against the same scale.
        _activePops[target] = StartCoroutine(DoScalePop(target, maxScale));
    }

    private IEnumerator DoScalePop(Transform target, float maxScale)
    {
        // The pop always returns to scale 1, not to whatever scale the target had before.
        Vector3 startScale = Vector3.one;
        Vector3 peakScale = startScale * maxScale;
        
        float duration = 0.25f;
        float elapsed = 0f;

        // Expand sine wave curve:  scaling 1 -> 1.3 -> 1
        while (elapsed < duration)
        {
            if (target == null) yield break;
            elapsed += Time.deltaTime;
            // sin(pi·t) climbs from 0 to 1 at the halfway point and falls back, so the scale peaks
            // at maxScale after 0.125 s. Past the end the value turns negative, which Lerp clamps
            // to the start scale.
            float curveVal = Mathf.Sin((elapsed / duration) * Mathf.PI);
            target.localScale = Vector3.Lerp(startScale, peakScale, curveVal);
            yield return null;
        }

        if (target != null) 
        {
            target.localScale = startScale;
            // The entry is removed only on normal completion; a stopped pop's entry is overwritten
            // by its replacement.
            _activePops.Remove(target);
        }
    }

    /// <summary>Stop the countdown timer.</summary>
    public void StopTimer()
    {
        _timerGoing = false;
    }

    /// <summary>Returns seconds remaining in the level timer.</summary>
    public float GetRemainingTime()
    {
        // After StopTimer or time-up this holds the frozen value instead of counting further.
        return _timeLeft;
    }

    /// <summary>Update the health bar fill (0‑1).</summary>
    public void UpdateHealth(float normalized)
    {
        // Input is clamped, so out-of-range values give an empty or full bar.
        if (healthFill != null)
            healthFill.fillAmount = Mathf.Clamp01(normalized);
    }

    /// <summary>Called when the player reaches the finish line.</summary>
    public void NotifyGoalReached()
    {
        // Only freezes the timer; counters and their texts are left as they are.
        StopTimer();
        Debug.Log("[HUD] Goal reached! Timer stopped.");
    }

    /// <summary>Reset collectibles, currency and rank to their starting state (0 coins, etc).</summary>
    public void ResetToZero()
    {
        _coins = 0;
        _gems = 0;
        // Currency returns to the Inspector start value rather than 0; the timer and level are not
        // touched.
        _currency = startingCurrency;
        _totalPoints = 0;
        // Set directly because zero points always map to the lowest rank.
        _rank = "ROOKIE";
        RefreshAll();
    }

    /// <summary>Restore HUD to a checkpoint's saved state.</summary>
    public void RestoreFromCheckpoint(int coins, int currency, int gems, int rankPoints)
    {
        // Values are taken as given, without the caps and floors the Add methods apply. UpdateRank
        // must run before RefreshAll so the rank text matches the restored points.
        _coins = coins;
        _currency = currency;
        _gems = gems;
        _totalPoints = rankPoints;
        UpdateRank();
        RefreshAll();
    }

    private void OnTimeUp()
    {
        Debug.Log("[HUD] Time's up!");
        if (timerText != null) timerText.text = "00:00";
        // The level is finished only if a SoloGameManager instance exists; otherwise the HUD just
        // shows 00:00.
        if (SoloGameManager.Instance != null)
            SoloGameManager.Instance.FinishLevel();
    }

    // Wired to the UI Button events
    public void OnJumpDown()
    {
        // Unity's overloaded truth test treats a destroyed handler like a missing one.
        if (mobileInput) mobileInput.OnJumpPressed();
    }

    public void OnSlideDown()
    {
        if (mobileInput) mobileInput.OnSlidePressed();
    }

    /// <summary>
    /// Crouch and sprint are held states: the down event sets the flag on the handler and the up
    /// event clears it.
    /// </summary>
    public void OnCrouchDown() { if (mobileInput) mobileInput.crouchHeld = true; }
    public void OnCrouchUp() { if (mobileInput) mobileInput.crouchHeld = false; }
    public void OnSprintDown() { if (mobileInput) mobileInput.sprintHeld = true; }
    public void OnSprintUp() { if (mobileInput) mobileInput.sprintHeld = false; }
}
