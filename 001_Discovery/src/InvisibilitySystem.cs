using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Local-only invisibility. Hides this player's own renderers (turning the whole mesh
/// invisible) for a timed window. Only the cloaking client is affected -- the change is
/// never synced, so other players still see you normally.
///
/// Attach this to the player prefab. It is keyed on the local player, so add only one
/// instance per client. Usage: InvisibilitySystem.Instance.Activate(durationSeconds);
/// </summary>
public class InvisibilitySystem : MonoBehaviour
{
    public static InvisibilitySystem Instance;

    [Tooltip("Root whose renderers get hidden. Leave empty to use this object (the whole player).")]
    public Transform meshRoot;

    readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
    float _remaining;
    bool _hidden;

    public bool IsActive => _remaining > 0f;
    public float Remaining => Mathf.Max(0f, _remaining);

    void Awake()
    {
        // Only an empty Instance is claimed, so a player spawned later never takes it from the
        // local one that BindLocalInstance set.
        if (Instance == null) Instance = this;
        if (meshRoot == null) meshRoot = transform;
    }

    void OnEnable()
    {
        // Registration normally happens through BindLocalInstance so that, when a
        // player prefab carries several instances, only the LOCAL client's one keeps Instance.
        // Fall back to claiming it on enable in case nothing has claimed it yet.
        if (Instance == null) Instance = this;
    }

    /// <summary>Call for the local player so each client's local invisibility system owns
    /// the static reference (and no other instance's OnEnable can clobber it afterwards).</summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    /// <summary>Hides this player for <paramref name="duration"/> seconds. Re-activating while
    /// already invisible just extends the window rather than stacking hide/show calls.</summary>
    public void Activate(float duration)
    {
        // Taking the larger of the remaining time and the new duration means a shorter call never
        // cuts an active cloak short. With 4s left, Activate(2) keeps 4s and Activate(6) raises it
        // to 6s.
        _remaining = Mathf.Max(_remaining, duration);
        // Renderers are already recorded while hidden, so collecting again would find them
        // disabled and skip them, leaving nothing to restore.
        if (_hidden) return;

        _hiddenRenderers.Clear();
        Transform root = meshRoot != null ? meshRoot : transform;
        // The true argument includes inactive children, so renderers under objects switched off
        // right now are still collected.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only touch renderers that are currently visible, and remember them so we can
            // restore exactly (and never re-enable a renderer the level had hidden on purpose).
            if (r == null || !r.enabled) continue;
            r.enabled = false;
            _hiddenRenderers.Add(r);
        }
        _hidden = true;
    }

    void Update()
    {
        // While nothing is active the timer is never counted down, so it never goes negative and
        // never calls Reveal again.
        if (_remaining <= 0f) return;
        _remaining -= Time.deltaTime;
        if (_remaining <= 0f) Reveal();
    }

    void OnDisable()
    {
        // Restoring on disable stops a player that is disabled mid-cloak from staying invisible,
        // because Update will not run to end the timer.
        if (_hidden) Reveal();
        _remaining = 0f;
    }

    void Reveal()
    {
        // Only renderers this script turned off are turned back on. Entries destroyed in the
        // meantime read as null and are skipped.
        for (int i = 0; i < _hiddenRenderers.Count; i++)
            if (_hiddenRenderers[i] != null) _hiddenRenderers[i].enabled = true;
        _hiddenRenderers.Clear();
        _hidden = false;
    }
}
