/*
 * Launches a main boulder, plus any extra boulders, when the tagged player enters this trigger
 * volume while walking toward the main boulder. Update turns the player's frame-to-frame movement
 * into a smoothed horizontal velocity. OnTriggerEnter checks that velocity against a minimum
 * speed, a cooldown and the flat direction to the boulder that Awake stores. The player is looked
 * up by tag in Awake, and Update keeps retrying until one is found.
 */
using UnityEngine;

/// <summary>
/// Place this (with a trigger collider) at the start of a path to launch a parked
/// <see cref="BoulderRoller"/> the instant the player WALKS THROUGH it moving TOWARD the
/// boulder. A direction gate keeps a stray fall/clip from firing it: only a clean
/// forward crossing counts.
///
/// Reusable for any future path that needs to spoil its own ambush.
/// </summary>
[RequireComponent(typeof(Collider))]
public class BoulderTriggerRelay : MonoBehaviour
{
    [Tooltip("The boulder to launch. Auto-found by name 'Boulder' if left empty.")]
    public BoulderRoller boulder;
    [Tooltip("Additional boulders launched by the SAME crossing at the same moment. The direction gate still keys off the main 'boulder'.")]
    public BoulderRoller[] alsoTrigger;

    [Tooltip("Only this tag fires the trigger.")]
    public string playerTag = "Player";
    [Tooltip("Ignore repeat crossings within this many seconds (debounce).")]
    public float retriggerCooldown = 0.4f;
    [Tooltip("How strongly the player must be heading toward the boulder to count. 0 = any forward component; higher = must be more directly toward it.")]
    [Range(0f, 1f)] public float towardDotThreshold = 0.15f;
    [Tooltip("Minimum crossing speed (units/sec) to count as 'walking through'. Filters out standing jitter.")]
    public float minCrossSpeed = 0.4f;

    /// <summary>
    /// Flat unit direction from this relay to the main boulder, computed once in Awake. It stays
    /// zero if no boulder was found, and then the dot test rejects every crossing unless the
    /// threshold is 0.
    /// </summary>
    private Vector3 _toBoulder;
    private Transform _player;
    private Vector3 _prevPos;
    private Vector3 _smoothVel;
    private bool _haveSample;

    /// <summary>
    /// Starts far in the past so the very first crossing is never blocked by the cooldown.
    /// </summary>
    private float _lastFire = -999f;

    private void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    private void Awake()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;

        // A kinematic body so trigger events fire against the player.
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;

        if (boulder == null)
        {
            GameObject found = GameObject.Find("Boulder");
            if (found != null) boulder = found.GetComponent<BoulderRoller>();
        }

        if (boulder != null)
        {
            _toBoulder = boulder.transform.position - transform.position;
            _toBoulder.y = 0f;
            // Skipped when the boulder is directly above or below, leaving a zero vector rather
            // than normalizing a near-zero one.
            if (_toBoulder.sqrMagnitude > 0.0001f) _toBoulder.Normalize();
        }

        GameObject go = GameObject.FindGameObjectWithTag(playerTag);
        if (go != null)
        {
            _player = go.transform;
            _prevPos = go.transform.position;
            _haveSample = true;
        }
    }

    private void Update()
    {
        if (_player == null)
        {
            GameObject go = GameObject.FindGameObjectWithTag(playerTag);
            if (go != null)
            {
                _player = go.transform;
                _prevPos = go.transform.position;
                _haveSample = true;
            }
            // Returning here keeps the first velocity sample from using the position that was only
            // just cached.
            return;
        }

        // Sample the player's horizontal velocity, smoothed.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 vel = (_player.position - _prevPos) / dt;
        vel.y = 0f;
        // Keeps 65% of the old estimate per frame, so a steady 4 units/sec reads 1.4 after one
        // frame and 2.31 after two.
        _smoothVel = _haveSample ? Vector3.Lerp(_smoothVel, vel, 0.35f) : vel;
        _prevPos = _player.position;
        _haveSample = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!IsPlayer(other)) return;
        if (Time.time - _lastFire < retriggerCooldown) return;
        if (boulder == null) return;

        Vector3 vel = _smoothVel;
        float speed = vel.magnitude;
        if (!_haveSample || speed < minCrossSpeed) return;
        // Example: moving at 60 degrees off the boulder direction gives a dot of 0.5 and passes,
        // while a sideways move gives 0 and is rejected.
        if (Vector3.Dot(vel / speed, _toBoulder) < towardDotThreshold) return;

        _lastFire = Time.time;
        boulder.Trigger();
        if (alsoTrigger != null)
        {
            for (int i = 0; i < alsoTrigger.Length; i++)
                if (alsoTrigger[i] != null) alsoTrigger[i].Trigger();
        }
    }

    private bool IsPlayer(Collider other)
    {
        if (other.CompareTag(playerTag)) return true;
        // Also accepts a collider whose root object carries the tag, such as a child collider on
        // the player.
        return other.transform.root != null && other.transform.root.CompareTag(playerTag);
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 dir = _toBoulder;
        // Outside play mode Awake has not run, so the direction is worked out here for the gizmo.
        if (dir.sqrMagnitude < 0.0001f && boulder != null)
        {
            dir = boulder.transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) dir.Normalize();
        }
        Gizmos.color = Color.green;
        Gizmos.DrawLine(transform.position, transform.position + dir * 6f);
        Gizmos.DrawWireSphere(transform.position + dir * 6f, 0.5f);
    }
}
