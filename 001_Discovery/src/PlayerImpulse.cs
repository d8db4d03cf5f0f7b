using UnityEngine;

/// <summary>
/// Helpers for reading and pushing the PlayerTraversalController behind a collider,
/// so collision code can read the player's velocity or give it an impulse.
/// </summary>
public static class PlayerImpulse
{
    /// <summary>
    /// The PlayerTraversalController owning a collider. Walks up the hierarchy: the
    /// component can sit on the root or on a child mesh.
    /// </summary>
    public static bool TryGet(Collider collider, out PlayerTraversalController player)
    {
        // A null collider gives no player rather than throwing.
        player = collider != null ? collider.GetComponentInParent<PlayerTraversalController>() : null;
        return player != null;
    }

    public static bool IsPlayer(Collider collider)
    {
        return TryGet(collider, out _);
    }

    public static bool TryGetVelocity(Collider collider, out Vector3 velocity)
    {
        if (TryGet(collider, out PlayerTraversalController player))
        {
            velocity = player.velocity;
            return true;
        }

        // Callers get zero velocity when no PlayerTraversalController sits behind the collider.
        velocity = Vector3.zero;
        return false;
    }

    /// <summary>Adds an instant velocity change to the player, optionally ungrounding them.</summary>
    public static bool AddImpulse(Collider collider, Vector3 impulse, bool unground = true)
    {
        // Returns false and applies nothing when no PlayerTraversalController is found.
        if (!TryGet(collider, out PlayerTraversalController player))
        {
            return false;
        }

        player.ApplyExternalImpulse(impulse, unground);
        return true;
    }
}
