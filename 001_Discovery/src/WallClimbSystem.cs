using UnityEngine;

/// <summary>
/// Time-limited power-up that lets the player climb ANY surface, not just
/// surfaces on PlayerTraversalController's climbableLayer list. Purely
/// additive: it widens the climbable layer mask for as long as it is active and
/// restores the original mask afterwards.
/// </summary>
[RequireComponent(typeof(PlayerTraversalController))]
public class WallClimbSystem : MonoBehaviour
{
    public static WallClimbSystem Instance;

    [Tooltip("Layers that become climbable while the power-up is active. Everything (the default) lets the player climb any surface. This is OR-ed with the controller's normal climbable layers.")]
    public LayerMask climbableWhileActive = ~0;

    private PlayerTraversalController _ptc;
    private float _remaining;
    private bool _widened;
    private LayerMask _originalMask;

    public bool IsActive
    {
        get { return _remaining > 0f; }
    }

    public float Remaining
    {
        // _remaining drops below zero on the last tick, so the getter clamps it.
        get { return Mathf.Max(0f, _remaining); }
    }

    private void Awake()
    {
        _ptc = GetComponent<PlayerTraversalController>();
        // Awake and OnEnable only fill an empty Instance, so a player spawned later never takes it
        // from the local one that BindLocalInstance set.
        if (Instance == null) Instance = this;
    }

    private void OnEnable()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    /// <summary>Makes this component the static Instance.</summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    /// <summary>Activate (or extend) the power-up. Call this from a pickup trigger.</summary>
    public void Activate(float duration)
    {
        // Max, not sum: 4 s left plus a 10 s pickup leaves 10 s, and a shorter pickup never cuts
        // the time.
        _remaining = Mathf.Max(_remaining, duration);

        // The original mask is captured only on the first widening, so a repeat pickup never saves
        // the widened mask as the original.
        if (!_widened && _ptc != null)
        {
            _originalMask = _ptc.climbableLayer;
            _ptc.climbableLayer = _originalMask | climbableWhileActive;
            _widened = true;
        }
    }

    private void Update()
    {
        if (_remaining <= 0f)
        {
            return;
        }

        _remaining -= Time.deltaTime;

        if (_remaining <= 0f && _widened && _ptc != null)
        {
            _ptc.climbableLayer = _originalMask;
            _widened = false;
        }
    }

    private void OnDisable()
    {
        // Safety: never leave climb widened if this component is disabled mid-power-up.
        if (_widened && _ptc != null)
        {
            _ptc.climbableLayer = _originalMask;
        }

        _widened = false;
        // Zeroing the timer means re-enabling does not resume a half-used power-up.
        _remaining = 0f;
    }
}
