/*
 * A simpler HUD controller that keeps coin, gem, currency and rank-point counts and repaints every
 * text and the XP bar through one RefreshAll after any change. The countdown starts only when
 * SetPlayer hands over a player. Until then, Update keeps calling AutoBind, which takes the
 * StaminaSystem from the player and lends it this HUD's stamina image and bar group where the
 * system has none. Awake sets Instance without checking, so the last controller to wake is the one
 * other scripts reach.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class CanvasHUDController : MonoBehaviour
{
    [Header("Player Refs (optional auto-bind)")]
    public PlayerTraversalController player;
    public StaminaSystem staminaSystem;

    [Header("HUD Text")]
    public TMP_Text timerText;
    public TMP_Text levelText;
    public TMP_Text xpText;
    public TMP_Text rankText;
    public TMP_Text currencyText;
    public TMP_Text coinsProgressText;
    public TMP_Text coinsCollectText;
    public TMP_Text gemsCollectText;
    public TMP_Text timeRemainText;

    [Header("Bars")]
    public Image xpFill;
    public Image staminaImage;
    public CanvasGroup staminaBarGroup;

    [Header("Game Settings")]
    public float levelDuration = 300f;
    /// <summary>
    /// Fixed Inspector totals; this class does not count pickups in the scene.
    /// </summary>
    public int totalCoins = 50;
    public int totalGems = 3;
    public int startingCurrency = 1000;

    // ── Private State ──────────────────────────────────
    private int _coins;
    private int _gems;
    private int _currency;
    private int _points;
    private float _timeLeft;
    /// <summary>
    /// False until SetPlayer, so the timer stays at levelDuration and its texts stay unset before a
    /// player arrives.
    /// </summary>
    private bool _timerGoing;

    // ── Rank thresholds (must be ascending) ─────────────
    private static readonly (int, string)[] Ranks = new[]
    {
        (0, "ROOKIE"),
        (500, "RUNNER"),
        (1500, "CLIMBER"),
        (3000, "VAULTER"),
        (6000, "ACROBAT"),
        (10000, "LEGEND")
    };

    // ── Singleton ──────────────────────────────────────
    public static CanvasHUDController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        _timeLeft = levelDuration;
        _currency = startingCurrency;
    }

    // ── Called via SetPlayer when player spawns ───────
    private void EnablePlayer()
    {
        AutoBind();   // make sure references are wired
        RefreshAll();
        // The timer starts only after the first full paint.
        _timerGoing = true;
    }

    // ── Called every frame ─────────────────────────────
    private void Update()
    {
        AutoBind();   // late-bind if arrived after Awake

        // Timer tick
        if (_timerGoing)
        {
            _timeLeft -= Time.deltaTime;
            // The timer is clamped and stopped, and this class takes no further action when time
            // runs out.
            if (_timeLeft < 0f) { _timeLeft = 0f; _timerGoing = false; }

            int m = Mathf.FloorToInt(_timeLeft / 60f);
            int s = Mathf.FloorToInt(_timeLeft % 60f);

            string timeStr = $"{m:00}:{s:00}";
            
            if (timerText != null)
                timerText.text = timeStr;
            if (timeRemainText != null)
                timeRemainText.text = timeStr;
        }
    }

    // ── Wire up player refs ────────────────────────────
    private void AutoBind()
    {
        // Runs every frame but assigns only fields that are still null, so Inspector wiring and
        // earlier binds are kept.
        if (staminaSystem == null && player != null)
            staminaSystem = player.GetComponent<StaminaSystem>();

        if (staminaSystem != null)
        {
            if (staminaSystem.staminaImage == null && staminaImage != null)
                staminaSystem.staminaImage = staminaImage;
            if (staminaSystem.staminaBarGroup == null && staminaBarGroup != null)
                staminaSystem.staminaBarGroup = staminaBarGroup;
        }
    }

    // ── Public API for any gameplay script ─────────────
    public void SetPlayer(PlayerTraversalController player)
    {
        this.player = player;
        EnablePlayer();
    }

    public void StopTimer()
    {
        _timerGoing = false;
    }

    public void AddCoin(int n = 1)
    {
        _coins = Mathf.Min(_coins + n, totalCoins);
        RefreshAll();
    }

    public void AddGem(int n = 1)
    {
        _gems = Mathf.Min(_gems + n, totalGems);
        RefreshAll();
    }

    
    /// <summary>Add or subtract currency (e.g. a shop / vending machine).</summary>
    public void AddCurrency(int amount)
    {
        _currency = Mathf.Max(0, _currency + amount);
        RefreshAll();
    }

    public void AddRankPoints(int points)
    {
        // Points are floored at 0: 100 plus -300 gives 0.
        _points = Mathf.Max(0, _points + points);
        RefreshAll();
    }

    public void SetLevel(int level)
    {
        // The level is shown but not stored, so RefreshAll never rewrites this text.
        if (levelText != null)
            levelText.text = $"Lv. {level}";
    }

    // ── Internal refresh ───────────────────────────────
    private void RefreshAll()
    {
        // Coins / Gems
        string coinStr = $"{_coins}/{totalCoins}";
        string gemStr = $"{_gems}/{totalGems}";

        if (coinsProgressText != null) coinsProgressText.text = coinStr;
        if (coinsCollectText != null) coinsCollectText.text = coinStr;
        if (gemsCollectText != null) gemsCollectText.text = gemStr;

        // Currency
        if (currencyText != null)
            currencyText.text = _currency.ToString("N0");

        // Rank
        string rank = "ROOKIE";
        // The last threshold at or below the points wins; 3000 points gives VAULTER.
        foreach (var (threshold, name) in Ranks)
        {
            if (_points >= threshold)
            {
                rank = name;
            }
        }

        if (rankText != null)
            rankText.text = $"RANK: {rank}";

        // XP bar
        int nextTarget = 0;
        // The target is the first threshold above the points; past the top threshold it becomes
        // the points themselves, so the bar reads full.
        for (int i = 0; i < Ranks.Length; i++) {
            if (Ranks[i].Item1 > _points) {
                nextTarget = Ranks[i].Item1;
                break;
            }
        }
        if (nextTarget <= 0) {
            nextTarget = Mathf.Max(_points, 1);
        }

        if (xpText != null)
            xpText.text = $"{_points:N0}/{nextTarget:N0} XP";

        if (xpFill != null)
        {
            // The fill is measured from zero, not from the previous rank: 700 points against a
            // target of 1500 gives about 0.47.
            float fill = Mathf.Clamp01(nextTarget > 0 ? (float)_points / nextTarget : 1f);
            xpFill.fillAmount = fill;
        }
    }
}
