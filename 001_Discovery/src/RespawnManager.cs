using UnityEngine;

/// <summary>
/// Moves the player back to its spawn point: the assigned spawnPoint, or where the player stood
/// when it was registered.
/// </summary>
public class RespawnManager : MonoBehaviour
{
    public static RespawnManager Instance { get; private set; }

    [Tooltip("Optional. Leave empty to respawn where the player was first registered.")]
    public Transform spawnPoint;

    private GameObject _player;
    private Vector3 _spawnPosition;
    private Quaternion _spawnRotation = Quaternion.identity;

    private void Awake()
    {
        Instance = this;
    }

    public void SetPlayer(GameObject player)
    {
        _player = player;
        if (player == null) return;
        _spawnPosition = player.transform.position;
        _spawnRotation = player.transform.rotation;
    }

    public void Respawn()
    {
        if (_player == null) return;
        CheckpointSaveSystem.Instance?.OnRespawn();

        // The controller is switched off for the teleport, so it cannot push the player back.
        var cc = _player.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;
        if (spawnPoint != null) _player.transform.SetPositionAndRotation(spawnPoint.position, spawnPoint.rotation);
        else _player.transform.SetPositionAndRotation(_spawnPosition, _spawnRotation);
        if (cc != null) cc.enabled = true;

        var ptc = _player.GetComponent<PlayerTraversalController>();
        if (ptc != null) ptc.OnRespawn();
    }
}
