using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bounding-box volume that launches the player ballistically when they walk into it.
/// Stick this on the volume's GameObject with a trigger Collider covering the launch
/// region. When the player enters, it waits <see cref="delay"/>, disables their movement
/// control, and fires them up/out along the arc so the peak reaches
/// <see cref="peakHeight"/>, then hands control back when they land.
///
/// Requires a Collider set to Is Trigger on the same object.
/// </summary>
[RequireComponent(typeof(Collider))]
public class BoundingBoxLauncher : MonoBehaviour
{
    [Header("Launch shape")]
    [Tooltip("Apex height of the arc, in metres. The peak always reaches this regardless of angle/gravity.")]
    public float peakHeight = 100f;
    [Tooltip("Launch angle measured from the horizontal, in degrees. Lower = flatter & farther, higher = steeper.")]
    [Range(20f, 89f)] public float launchAngle = 60f;
    [Tooltip("Gravity applied during flight (m/s^2, positive). Higher = snappier, faster arc; the apex still reaches Peak Height.")]
    public float flightGravity = 30f;

    [Tooltip("World-space horizontal direction to launch toward. Default is -Z; the player's facing is ignored.")]
    public Vector3 launchDirection = new Vector3(0f, 0f, -1f);

    [Header("Trigger")]
    [Tooltip("Seconds to wait after the player enters before launching.")]
    public float delay = 1.5f;
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Header("Player control")]
    [Tooltip("Names of MonoBehaviours on the player to disable during flight so they don't fight the launch. They are re-enabled on landing.")]
    public string[] movementScriptsToDisable = { "PlayerTraversalController" };

    [Tooltip("Safety cap on airtime (seconds) before control is handed back, in case the player gets wedged against geometry.")]
    public float maxAirTime = 12f;

    /// <summary>
    /// Only one launch runs at a time, counting the delay. Other entries are ignored until landing
    /// or timeout.
    /// </summary>
    private bool _busy;

    private void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_busy) return;
        if (!other.CompareTag(playerTag)) return;

        CharacterController cc = other.GetComponentInParent<CharacterController>();
        Rigidbody rb = other.GetComponentInParent<Rigidbody>();
        Transform player = cc != null ? cc.transform
                         : rb != null ? rb.transform
                         : other.transform;

        StartCoroutine(LaunchSequence(player, cc, rb));
    }

    private IEnumerator LaunchSequence(Transform player, CharacterController cc, Rigidbody rb)
    {
        _busy = true;

        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        // The player may be destroyed during the delay.
        if (player == null) { _busy = false; yield break; }

        // Solve the launch vector: v_y = sqrt(2*g*Peak) gives the requested apex,
        // and tan(angle) splits height-rate vs horizontal-rate to hit that angle.
        float g = Mathf.Max(0.01f, flightGravity);
        // peakHeight is measured above the launch point. With g 30 and peak 100, vy ≈ 77.5 m/s and
        // the apex comes after about 2.6 s.
        float vy = Mathf.Sqrt(2f * g * Mathf.Max(0.01f, peakHeight));
        float thetaRad = launchAngle * Mathf.Deg2Rad;
        // The angle range keeps tan positive. At 60 degrees, vh ≈ 77.5 / 1.732 ≈ 44.7 m/s.
        float vh = vy / Mathf.Max(0.001f, Mathf.Tan(thetaRad));

        Vector3 dir = launchDirection;
        dir.y = 0f;
        // A vertical or zero direction falls back to -Z.
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.back;
        dir.Normalize();

        Vector3 velocity = dir * vh + Vector3.up * vy;

        // Only scripts that were enabled are switched off, so ones that were already off stay off
        // afterwards.
        List<MonoBehaviour> disabled = DisableScripts(player);

        // A disabled CharacterController falls through to the rigidbody or transform path.
        if (cc != null && cc.enabled)
        {
            yield return DriveCharacterController(cc, velocity, g);
        }
        else if (rb != null)
        {
            yield return DriveRigidbody(rb, velocity, g);
        }
        else
        {
            // Kinematic fallback: hand-integrate position.
            yield return DriveTransform(player, velocity, g);
        }

        ReEnableScripts(disabled);
        _busy = false;
    }

    /// <summary>Drive a CharacterController along the arc until landing (down-moving + grounded).</summary>
    private IEnumerator DriveCharacterController(CharacterController cc, Vector3 velocity, float g)
    {
        float t = 0f;
        bool rising = true;
        while (t < maxAirTime)
        {
            float dt = Time.deltaTime;
            // Gravity is applied before the move, so the first frame already curves.
            velocity.y -= g * dt;
            cc.Move(velocity * dt);

            if (velocity.y <= 0f) rising = false;

            // Land only once moving down and touching something beneath.
            if (!rising && t > 0.15f && cc.isGrounded)
                break;

            t += dt;
            yield return null;
        }
    }

    /// <summary>Launch a dynamic Rigidbody: set velocity and wait out the flight, falling under
    /// flightGravity (which the velocity was solved for) instead of the engine's gravity.</summary>
    private IEnumerator DriveRigidbody(Rigidbody rb, Vector3 velocity, float g)
    {
        bool usedGravity = rb.useGravity;
        // Engine gravity is off because the velocity was solved for flightGravity. It is restored
        // after landing or timeout.
        rb.useGravity = false;
        rb.linearVelocity = velocity;
        float t = 0f;
        bool rising = true;

        // Wait one physics step so velocity is consumed before checking landing.
        yield return new WaitForFixedUpdate();

        while (t < maxAirTime)
        {
            rb.linearVelocity += Vector3.down * (g * Time.deltaTime);
            if (rb.linearVelocity.y <= 0f) rising = false;
            // The ray starts 0.1 above the pivot and is 0.4 long, so ground counts within 0.3
            // below.
            if (!rising && t > 0.15f && Physics.Raycast(rb.position + Vector3.up * 0.1f, Vector3.down, 0.4f))
                break;

            t += Time.deltaTime;
            yield return null;
        }
        rb.useGravity = usedGravity;
    }

    /// <summary>Fallback: integrate arc position when there's no CC/Rigidbody.</summary>
    private IEnumerator DriveTransform(Transform player, Vector3 velocity, float g)
    {
        float t = 0f;
        bool rising = true;

        while (t < maxAirTime)
        {
            float dt = Time.deltaTime;
            velocity.y -= g * dt;
            player.position += velocity * dt;

            if (velocity.y <= 0f) rising = false;
            // The ray reaches back up over this frame's drop, so a fast fall lands on the ground
            // it passed through, and the player is set on it.
            if (!rising && t > 0.15f && Physics.Raycast(player.position + Vector3.up * (0.1f - velocity.y * dt), Vector3.down, out RaycastHit ground, 0.2f - velocity.y * dt))
            {
                player.position = new Vector3(player.position.x, ground.point.y, player.position.z);
                break;
            }

            t += dt;
            yield return null;
        }
    }

    private List<MonoBehaviour> DisableScripts(Transform player)
    {
        List<MonoBehaviour> disabled = new List<MonoBehaviour>();
        if (movementScriptsToDisable == null || movementScriptsToDisable.Length == 0) return disabled;

        MonoBehaviour[] all = player.GetComponents<MonoBehaviour>();
        for (int i = 0; i < all.Length; i++)
        {
            MonoBehaviour mb = all[i];
            if (mb == null || !mb.enabled) continue;
            // Matching uses the short type name, so namespaces are ignored.
            string typeName = mb.GetType().Name;
            for (int j = 0; j < movementScriptsToDisable.Length; j++)
            {
                if (typeName == movementScriptsToDisable[j])
                {
                    mb.enabled = false;
                    disabled.Add(mb);
                    break;
                }
            }
        }
        return disabled;
    }

    private void ReEnableScripts(List<MonoBehaviour> disabled)
    {
        for (int i = 0; i < disabled.Count; i++)
        {
            if (disabled[i] != null) disabled[i].enabled = true;
        }
    }
}
