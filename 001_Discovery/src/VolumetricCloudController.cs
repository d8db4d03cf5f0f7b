using UnityEngine;

/// <summary>
/// Drives the _CloudPlayerPos shader global (player position in xyz, fade
/// radius in w) shared by all cloud volumes in the scene, so the clouds open a
/// hole around the player. Runs in edit mode too when applyInEditMode is on.
/// </summary>
[ExecuteAlways]
public class VolumetricCloudController : MonoBehaviour
{
    [Tooltip("Player transform. Auto-found by tag if left empty.")]
    public Transform player;

    [Tooltip("Tag used to find the player.")]
    public string playerTag = "Player";

    [Tooltip("Radius (world units) of the hole the player opens in the cloud. 0 disables it.")]
    public float playerFadeRadius = 14f;

    [Tooltip("Also apply the fade in the Scene view / edit mode.")]
    public bool applyInEditMode = true;

    /// <summary>
    /// The property ID is resolved once instead of hashing the name on every call.
    /// </summary>
    static readonly int PlayerPosId = Shader.PropertyToID("_CloudPlayerPos");

    private void OnEnable()
    {
        // The global is cleared on enable and disable, so no stale hole remains while this
        // controller is off.
        Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
    }

    private void OnDisable()
    {
        Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update, so positions set in Update this frame are already
        // applied.
        if (!Application.isPlaying && !applyInEditMode)
        {
            return;
        }

        // The search repeats each frame while no player is found. An empty tag skips it.
        if (player == null && !string.IsNullOrEmpty(playerTag))
        {
            GameObject found = GameObject.FindGameObjectWithTag(playerTag);
            if (found != null)
            {
                player = found.transform;
            }
        }

        if (player == null || playerFadeRadius <= 0f)
        {
            // No player (or fade disabled): a zero radius turns the fade off.
            Shader.SetGlobalVector(PlayerPosId, Vector4.zero);
            return;
        }

        Vector3 pos = player.position;
        Shader.SetGlobalVector(PlayerPosId, new Vector4(pos.x, pos.y, pos.z, playerFadeRadius));
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawWireCube(Vector3.zero, Vector3.one);

        if (player != null && playerFadeRadius > 0f)
        {
            // The matrix is reset so the sphere is drawn in world units, not scaled by this
            // object's transform.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(1f, 0.7f, 0.2f, 0.8f);
            Gizmos.DrawWireSphere(player.position, playerFadeRadius);
        }
    }
}
