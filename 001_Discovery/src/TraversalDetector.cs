using UnityEngine;

/// <summary>
/// TraversalDetector — attach to every player prefab that has a CharacterController.
///
/// Probes obstacle geometry ahead and classifies it as
/// auto step-up / vault / ladder climb.
/// </summary>
public class TraversalDetector : MonoBehaviour
{
    [Header("Heights (relative to player feet)")]
    [Tooltip("Obstacles at or below this → auto step-up, no animation")]
    public float stepUpThreshold = 0.55f;

    [Tooltip("Obstacles between step-up and this → vault")]
    public float vaultThreshold = 1.4f;

    [Tooltip("Player chest height – ledge grabs need object above this")]
    public float chestHeight = 1.2f;

    [Tooltip("How far forward to probe")]
    public float probeDistance = 0.7f;

    [Header("Probe Settings")]
    public LayerMask groundLayer;
    public LayerMask climbableLayer;
    public LayerMask vaultableLayer;

    // ── Results ───────────────────────────────────────────────────────────

    [HideInInspector] public bool hasObstacleAhead;
    [HideInInspector] public float obstacleTopHeight;     // above player feet
    [HideInInspector] public bool obstacleIsStep;
    [HideInInspector] public bool obstacleIsVaultable;
    [HideInInspector] public bool obstacleIsClimbable;

    // Ledge on top of a climbable obstacle
    [HideInInspector] public bool hasLedgeAhead;
    [HideInInspector] public Vector3 ledgeSurfacePoint;
    [HideInInspector] public Vector3 ledgeWallNormal;

    [HideInInspector] public bool isOnNarrowSurface;

    CharacterController cc;

    void Awake() => cc = GetComponent<CharacterController>();

    // ─────────────────────────────────────────────────────────────────────

    void Update()
    {
        ProbeObstacleAhead();
        ProbeNarrowSurface();
    }

    // ── Forward probe ─────────────────────────────────────────────────────

    void ProbeObstacleAhead()
    {
        // Every result is cleared each frame so that the early returns leave no flags from the
        // last frame.
        hasObstacleAhead = false;
        obstacleTopHeight = 0;
        obstacleIsStep = obstacleIsVaultable = obstacleIsClimbable = false;
        hasLedgeAhead = false;

        // Obstacles lower than 0.25 above the pivot are never hit by the forward ray.
        Vector3 chestOrigin = transform.position + Vector3.up * 0.25f;

        // Step 1: Ray forward
        if (!Physics.Raycast(
                chestOrigin,
                transform.forward,
                out RaycastHit fwdHit,
                probeDistance,
                groundLayer | vaultableLayer | climbableLayer,
                QueryTriggerInteraction.Ignore))
            return;

        // If the down ray then misses, an obstacle stays reported with a top height of 0 and no
        // class.
        hasObstacleAhead = true;

        // Step 2: From just inside fwdHit.point, probe DOWN to find the obstacle's top surface. The
        // 0.05 step past the face keeps the ray from grazing down the face plane to the ground.
        Vector3 rayOrigin = fwdHit.point - fwdHit.normal * 0.05f + Vector3.up * 2.5f;
        // The down ray starts 2.5 above the forward hit and runs 3, so it only finds tops between
        // 0.5 below and 2.5 above that point; the forward hit is about 0.25 above the pivot, so
        // that is roughly -0.25 to 2.75 above it.
        if (!Physics.Raycast(
                rayOrigin,
                Vector3.down,
                out RaycastHit topHit,
                3f,
                groundLayer | vaultableLayer | climbableLayer,
                QueryTriggerInteraction.Ignore))
            return;

        obstacleTopHeight = topHit.point.y - transform.position.y;

        // ── Classify ───────────────────────────────────────────

        if (obstacleTopHeight <= stepUpThreshold)
        {
            obstacleIsStep = true;
            return;   // step-up is handled automatically
        }

        if (obstacleTopHeight <= vaultThreshold)
        {
            obstacleIsVaultable = true;
            return;
        }

        // step 3: treat as climbable wall
        obstacleIsClimbable = true;

        // step 4: check if there's a standable ledge near the top of the controller
        float ledgeCheckY = transform.position.y + cc.height;

        // If the top surface is around that level or somewhat below, we grab the ledge
        if (topHit.point.y <= ledgeCheckY + 0.2f && topHit.point.y >= ledgeCheckY - 0.6f)
        {
            // The top must lie from 0.6 below to 0.2 above pivot plus controller height; with a
            // height of 2 that is 1.4 to 2.2 above the pivot.
            hasLedgeAhead = true;
            ledgeSurfacePoint = topHit.point;
            // This normal comes from the forward hit on the wall face, not from the top surface.
            ledgeWallNormal = fwdHit.normal;
        }
    }

    // ── Narrow surface probe (for tightrope) ──────────────────────────────

    void ProbeNarrowSurface()
    {
        isOnNarrowSurface = false;
        LayerMask walkable = groundLayer | vaultableLayer | climbableLayer;

        float probeRadius = 0.08f;   // small radius to detect width of beam
        float lateralOffset = 0.20f;  // probe points on left and right of player

        Vector3 origin = transform.position + Vector3.up * 0.05f;
        Vector3 leftPoint = origin + transform.right * -lateralOffset;
        Vector3 rightPoint = origin + transform.right * lateralOffset;

        bool leftSupported = Physics.CheckSphere(leftPoint, probeRadius, walkable, QueryTriggerInteraction.Ignore);
        bool rightSupported = Physics.CheckSphere(rightPoint, probeRadius, walkable, QueryTriggerInteraction.Ignore);
        bool centerSupported = Physics.CheckSphere(origin, 0.15f, walkable, QueryTriggerInteraction.Ignore);

        // True narrow support: the center is supported, but both sides are missing support
        if (centerSupported)
        {
            // One missing side alone is the edge of wide ground, not a narrow surface.
            if (!leftSupported && !rightSupported)
                isOnNarrowSurface = true;
        }
    }

    // ── Debug ─────────────────────────────────────────────────────────────

    void OnDrawGizmosSelected()
    {
        // Forward probe
        Gizmos.color = Color.yellow;
        // This must match the forward ray origin in ProbeObstacleAhead.
        Vector3 origin = transform.position + Vector3.up * 0.25f;
        Gizmos.DrawLine(origin, origin + transform.forward * probeDistance);

        // Top surface
        if (hasObstacleAhead)
        {
            // Red covers both climbable walls and obstacles whose top was not found.
            Gizmos.color = obstacleIsStep ? Color.green
                         : obstacleIsVaultable ? Color.blue
                         : Color.red;
            Gizmos.DrawWireSphere(
                transform.position + Vector3.up * obstacleTopHeight,
                0.12f);
        }

        // Ledge
        if (hasLedgeAhead)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(ledgeSurfacePoint, 0.15f);
        }

        // Narrow surface support points
        if (cc)
        {
            Gizmos.color = Color.magenta;
            // These offsets and radii repeat the values in ProbeNarrowSurface and must be kept
            // equal to them.
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.05f + transform.right * -0.2f, 0.08f);
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.05f + transform.right * 0.2f, 0.08f);
        }
    }
}
