/*
 * Counts the player's remaining air jumps: every grounded frame refills them to maxAirJumps, and
 * ConsumeAirJump spends one or refuses at zero.
 */
using UnityEngine;

/// <summary>Air jumps: used in the air, refilled on landing.</summary>
public class DoubleJumpSystem : MonoBehaviour
{
    public static DoubleJumpSystem Instance { get; private set; }

    public int maxAirJumps = 1;
    public int AirJumpsLeft { get; private set; }

    private PlayerTraversalController _ptc;

    private void Awake()
    {
        Instance = this;
        _ptc = GetComponent<PlayerTraversalController>();
        AirJumpsLeft = maxAirJumps;
    }

    private void Update()
    {
        // The refill runs on every grounded Update, so a jump spent while still grounded is given
        // back on the next frame.
        if (_ptc != null && _ptc.IsGrounded) AirJumpsLeft = maxAirJumps;
    }

    public bool ConsumeAirJump()
    {
        if (AirJumpsLeft <= 0) return false;
        AirJumpsLeft--;
        return true;
    }
}
