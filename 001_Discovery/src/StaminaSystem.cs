/*
 * Updates one player's sprint stamina every frame. It drains while the sibling
 * PlayerTraversalController is in the Sprinting state and regenerates otherwise. An exhausted flag
 * adds hysteresis: once stamina hits zero, sprint stays refused until stamina climbs back to
 * recoverThreshold. The first instance to wake becomes Instance unless BindLocalInstance claims
 * it. RefillFull restores full stamina and clears the flag.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sprint stamina for the player it sits on: drains while that player sprints, recovers
/// otherwise, forbids sprint when empty and draws its bar.
/// </summary>
public class StaminaSystem : MonoBehaviour
{
    public static StaminaSystem Instance { get; private set; }

    public float maxStamina = 100f;
    [Tooltip("Stamina used per second of sprinting.")]
    public float drainPerSecond = 20f;
    [Tooltip("Stamina recovered per second when not sprinting.")]
    public float regenPerSecond = 15f;

    [Tooltip("Once emptied, sprint stays refused until stamina is back to this share.")]
    [Range(0f, 1f)] public float recoverThreshold = 0.25f;

    [Header("Bar (optional)")]
    public Image staminaImage;
    [Tooltip("Shown while stamina is below full.")]
    public CanvasGroup staminaBarGroup;

    private float _current;
    private PlayerTraversalController _player;
    private bool _exhausted;

    /// <summary>
    /// Sprint needs both no exhaustion and stamina above zero.
    /// </summary>
    public bool CanSprint => !_exhausted && _current > 0f;
    public float StaminaNormalized => maxStamina > 0f ? _current / maxStamina : 0f;

    private void Awake()
    {
        _current = maxStamina;
        _player = GetComponent<PlayerTraversalController>();
        // The first instance to wake wins here; the local player's copy takes over through
        // BindLocalInstance.
        if (Instance == null) Instance = this;
    }

    /// <summary>Makes this component the static Instance (the local player's).</summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    public void RefillFull()
    {
        _current = maxStamina;
        _exhausted = false;
    }

    private void Update()
    {
        bool sprinting = _player != null && _player.currentState == PlayerTraversalController.TraversalState.Sprinting;
        // With the defaults, a full 100 empties after 5 s of sprinting at 20 per second.
        // Recovering to 25 then takes 25 / 15, about 1.7 s.
        _current = sprinting
            ? Mathf.Max(0f, _current - drainPerSecond * Time.deltaTime)
            : Mathf.Min(maxStamina, _current + regenPerSecond * Time.deltaTime);
        // Between zero and the threshold the flag keeps its last value. So stamina falling from
        // full to 10% still allows sprint, while stamina rising from empty to 10% does not.
        if (_current <= 0f) _exhausted = true;
        else if (StaminaNormalized >= recoverThreshold) _exhausted = false;

        if (staminaImage != null) staminaImage.fillAmount = StaminaNormalized;
        // The bar is fully visible below full stamina and hidden at exactly full.
        if (staminaBarGroup != null) staminaBarGroup.alpha = StaminaNormalized < 1f ? 1f : 0f;
    }
}
