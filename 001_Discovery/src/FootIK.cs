using UnityEngine;

/// <summary>
/// Foot IK for the player character. Plants feet on the ground with per-foot rotation matching
/// the ground normal. Handles slanted surfaces by feeding the forward-facing IK positions to solver.
/// </summary>
[RequireComponent(typeof(Animator))]
public class FootIK : MonoBehaviour
{
    [Header("Detection")]
    public LayerMask groundLayer;
    public float raycastHeight = 0.6f;
    public float raycastDistance = 0.8f;
    public float footOffset = 0.02f;

    [Header("Pelvis")]
    [Tooltip("Lowers hips when one foot is higher than the other")]
    public float pelvisAdjustSpeed = 4f;
    public float maxPelvisOffset = 0.08f;

    [Header("Blend")]
    [Range(0f, 1f)] public float positionWeight = 0.75f;
    [Range(0f, 1f)] public float rotationWeight = 0f;

    private Animator anim;
    private PlayerTraversalController ptc;

    private Vector3 leftFootPos, rightFootPos;
    private Quaternion leftFootRot = Quaternion.identity, rightFootRot = Quaternion.identity;
    private float leftWeight, rightWeight, ikWeight, currentPelvisOffset;
    private bool initialized;
    private float landingTimer;
    private bool wasGrounded;
    private const float LandingBlend = 0.5f;

    void Awake()
    {
        anim = GetComponent<Animator>();
        ptc = GetComponent<PlayerTraversalController>();
        if (ptc != null)
        {
            // Feet also stand on climbable and vaultable surfaces, not just ground.
            groundLayer |= ptc.climbableLayer | ptc.vaultableLayer;
        }
    }

    void OnAnimatorIK(int layerIndex)
    {
        if (anim == null) return;

        // Init feet positions from bones on the first frame
        if (!initialized)
        {
            Transform leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            leftFootPos = leftFoot != null ? leftFoot.position : anim.GetIKPosition(AvatarIKGoal.LeftFoot);
            rightFootPos = rightFoot != null ? rightFoot.position : anim.GetIKPosition(AvatarIKGoal.RightFoot);
            leftFootRot = leftFoot != null ? leftFoot.rotation : anim.GetIKRotation(AvatarIKGoal.LeftFoot);
            rightFootRot = rightFoot != null ? rightFoot.rotation : anim.GetIKRotation(AvatarIKGoal.RightFoot);
            initialized = true;
            // No IK weights are set on this frame, leaving the animated pose untouched.
            return;
        }

        bool isGrounded = false;
        bool isLanding = false;

        if (ptc != null)
        {
            var state = ptc.currentState;
            isLanding = state == PlayerTraversalController.TraversalState.Landing;
            isGrounded = state == PlayerTraversalController.TraversalState.Idle ||
                         state == PlayerTraversalController.TraversalState.Walking ||
                         state == PlayerTraversalController.TraversalState.Running ||
                         state == PlayerTraversalController.TraversalState.Crouching;
        }

        // Track grounded transition to capture landing moment
        if (isGrounded && !wasGrounded)
        {
            landingTimer = 0f;
        }
        wasGrounded = isGrounded;

        if (isGrounded)
        {
            landingTimer += Time.deltaTime;
            // Blend overall IK weight in at landing, full on when settled
            ikWeight = Mathf.Lerp(0f, 1f, Mathf.SmoothStep(0f, 1f, landingTimer / LandingBlend));
        }
        else
        {
            // Leaving the ground into Landing drops IK within about 0.04 s; other airborne states
            // fade over about 0.17 s.
            float weightSpeed = isLanding ? 25f : 6f;
            ikWeight = Mathf.MoveTowards(ikWeight, 0f, weightSpeed * Time.deltaTime);
        }

        // Below this weight, IK is switched fully off and raycasts are skipped, while the pelvis
        // eases back to zero.
        if (ikWeight < 0.01f)
        {
            anim.SetIKPositionWeight(AvatarIKGoal.LeftFoot, 0f);
            anim.SetIKPositionWeight(AvatarIKGoal.RightFoot, 0f);
            anim.SetIKRotationWeight(AvatarIKGoal.LeftFoot, 0f);
            anim.SetIKRotationWeight(AvatarIKGoal.RightFoot, 0f);
            currentPelvisOffset = Mathf.Lerp(currentPelvisOffset, 0f, pelvisAdjustSpeed * Time.deltaTime);
            return;
        }

        // Rebuilt every frame so layers changed on the traversal controller after Awake are still
        // hit.
        LayerMask mask = groundLayer;
        if (ptc != null)
        {
            mask |= ptc.climbableLayer | ptc.vaultableLayer;
        }

        float leftY = SolveFoot(AvatarIKGoal.LeftFoot, ref leftFootPos, ref leftFootRot, ref leftWeight, mask);
        float rightY = SolveFoot(AvatarIKGoal.RightFoot, ref rightFootPos, ref rightFootRot, ref rightWeight, mask);

        // Pelvis: track the delta between animated foot and IK foot height on Y axis
        if (isGrounded && ikWeight > 0.05f)
        {
            Vector3 animLeft = anim.GetIKPosition(AvatarIKGoal.LeftFoot);
            Vector3 animRight = anim.GetIKPosition(AvatarIKGoal.RightFoot);

            float leftDelta = leftFootPos.y - (animLeft.y + footOffset);
            float rightDelta = rightFootPos.y - (animRight.y + footOffset);
            // The lower foot sets the target, since hips must drop enough for the lower foot to
            // reach; e.g. deltas -0.06 and 0.02 give -0.06.
            float targetPelvis = Mathf.Min(leftDelta, rightDelta);
            // Hips may drop up to maxPelvisOffset but rise at most 0.05 above the animated pose.
            targetPelvis = Mathf.Clamp(targetPelvis, -maxPelvisOffset, 0.05f);

            currentPelvisOffset = Mathf.Lerp(
                currentPelvisOffset, targetPelvis, pelvisAdjustSpeed * Time.deltaTime);

            Vector3 bodyPos = anim.bodyPosition;
            // Scaled by ikWeight so the hip shift fades in and out with the feet, e.g. -0.06 at
            // half weight moves the body 0.03 down.
            bodyPos.y += currentPelvisOffset * ikWeight;
            anim.bodyPosition = bodyPos;
        }
        else
        {
            currentPelvisOffset = Mathf.Lerp(currentPelvisOffset, 0f, pelvisAdjustSpeed * Time.deltaTime);
        }
    }

    /// <summary>
    /// Snaps the stored feet to the current animated bone positions and rotations
    /// and resets the IK blend so it fades back in from zero.
    /// </summary>
    public void SnapIK()
    {
        if (anim == null) return;
        Transform leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
        Transform rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
        if (leftFoot != null) { leftFootPos = leftFoot.position; leftFootRot = leftFoot.rotation; }
        if (rightFoot != null) { rightFootPos = rightFoot.position; rightFootRot = rightFoot.rotation; }
        // Zeroing all weights with the timer makes IK fade back in instead of pulling feet from
        // stale targets.
        leftWeight = 0f;
        rightWeight = 0f;
        ikWeight = 0f;
        landingTimer = 0f;
    }

    /// <summary>
    /// Returns the ground Y (or the animated foot Y if no ground was hit).
    /// Ground normal ray approximates slope — used for natural rotation.
    /// </summary>
    float SolveFoot(AvatarIKGoal goal, ref Vector3 footPos, ref Quaternion footRot, ref float weight, LayerMask mask)
    {
        Vector3 animPos = anim.GetIKPosition(goal);
        Vector3 forward = transform.forward;
        float toeLength = 0.12f;
        
        // Fire two downward rays: one from heel position, one from toe position.
        // This allows us to calculate the true slope (forward incline) of the surface and 
        // smoothly interpolate the height between them for natural slope adaptation.
        Vector3 coreRayP1 = animPos - forward * toeLength + Vector3.up * raycastHeight;
        Vector3 coreRayP2 = animPos + forward * toeLength + Vector3.up * raycastHeight;
        
        // Rays start raycastHeight above the animated foot so steps up to that height are found,
        // and reach raycastDistance below it.
        float maxRayDist = raycastHeight + raycastDistance;
        bool hitHeel = Physics.Raycast(coreRayP1, Vector3.down, out RaycastHit heelHit, maxRayDist, mask, QueryTriggerInteraction.Ignore);
        bool hitToe = Physics.Raycast(coreRayP2, Vector3.down, out RaycastHit toeHit, maxRayDist, mask, QueryTriggerInteraction.Ignore);

        float targetWeight = 0f;
        float targetY_bodyCenter = animPos.y;
        
        if (hitHeel || hitToe)
        {
            // Project hit points onto the sagittal forward axis
            Vector3 pHeel = hitHeel ? heelHit.point : (toeHit.point - forward * (toeLength * 2f));
            Vector3 pToe = hitToe ? toeHit.point : (heelHit.point + forward * (toeLength * 2f));
            
            // Center position is exactly between heel and toe hits
            Vector3 centerPoint = (pHeel + pToe) * 0.5f;
            // Returned ground centre Y; OnAnimatorIK currently ignores it.
            targetY_bodyCenter = centerPoint.y;
            
            // Apply footOffset to the center point
            Vector3 snappedPos = new Vector3(animPos.x, centerPoint.y + footOffset, animPos.z);
            // Rate of 15 per second approaches the target in about 0.07 s and can overshoot if
            // deltaTime exceeds 1/15 s.
            footPos = Vector3.Lerp(footPos, snappedPos, 15f * Time.deltaTime);

            // Compute rotation aligned to the slanted floor shape
            Vector3 slantDir = (pToe - pHeel).normalized;
            Vector3 surfaceNormal = Vector3.up;
            
            if (hitHeel && hitToe)
            {
                surfaceNormal = ((heelHit.normal + toeHit.normal) * 0.5f).normalized;
            }
            else if (hitHeel)
            {
                surfaceNormal = heelHit.normal;
            }
            else
            {
                surfaceNormal = toeHit.normal;
            }
            
            // Forward follows the heel-to-toe slope while up follows the averaged normal, matching
            // both pitch and roll to the floor.
            Quaternion targetRot = Quaternion.LookRotation(slantDir, surfaceNormal);
            footRot = Quaternion.Slerp(footRot, targetRot, 12f * Time.deltaTime);
            
            targetWeight = 1f;
        }
        else
        {
            // No ground found at all: keep foot relative to body and return to baseline orientation
            footPos = Vector3.Lerp(footPos, animPos, 8f * Time.deltaTime);
            footRot = Quaternion.Slerp(footRot, anim.GetIKRotation(goal), 8f * Time.deltaTime);
            targetWeight = 0f;
        }

        // Per-foot weight changes at most 6 per second, so a foot losing ground fades over about
        // 0.17 s.
        weight = Mathf.MoveTowards(weight, targetWeight, 6f * Time.deltaTime);

        float finalWeight = weight * ikWeight * positionWeight;
        anim.SetIKPositionWeight(goal, finalWeight);
        // Rotation weight multiplies the position weight; at the default of zero only height is
        // applied.
        anim.SetIKRotationWeight(goal, finalWeight * rotationWeight);
        anim.SetIKPosition(goal, footPos);
        anim.SetIKRotation(goal, footRot);

        return targetY_bodyCenter;
    }
}

/// <summary>
/// Disables back-face culling on the shared materials of the given limb renderers
/// so both sides of the meshes are drawn.
/// </summary>
public class LimbVisualFixer : MonoBehaviour
{
    [Header("Limb Renderers")]
    public SkinnedMeshRenderer[] targetRenderers;

    private void Awake()
    {
        FixMaterials();
    }

    private void OnValidate()
    {
        // Running on validate applies the setting in the editor whenever the inspector changes.
        FixMaterials();
    }

    [ContextMenu("Force Fix Materials")]
    public void FixMaterials()
    {
        if (targetRenderers == null) return;
        foreach (var smr in targetRenderers)
        {
            if (smr != null && smr.sharedMaterial != null)
            {
                // Changes the shared material asset, so every renderer using it, and in the editor
                // the asset itself, becomes double-sided.
                smr.sharedMaterial.SetFloat("_Cull", 0f);
                smr.sharedMaterial.doubleSidedGI = true;
            }
        }
    }
}
