/*
 * Keeps the most recent two-axis movement input for other code to read.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInputController : MonoBehaviour
{
    public Vector2 MovementInputVector { get; private set; }

    private void OnMove(InputValue inputValue)
    {
        // Replaces the previous value rather than adding to it.
        MovementInputVector = inputValue.Get<Vector2>();
    }
}
