/*
 * Builds two zoom actions in code: mouse scroll read as a Vector2 and the gamepad d-pad's vertical
 * axis. Enable and Disable always switch both actions together, and Dispose only disables them.
 */
using System;
using UnityEngine.InputSystem;

/// <summary>The project's input actions: the camera's zoom controls.</summary>
public class PlayerInputActions : IDisposable
{
    public CameraControlsActions CameraControls { get; } = new CameraControlsActions();

    public void Enable() => CameraControls.Enable();
    public void Disable() => CameraControls.Disable();
    public void Dispose() => Disable();

    public class CameraControlsActions
    {
        public InputAction MouseZoom { get; } = new InputAction("MouseZoom", binding: "<Mouse>/scroll", expectedControlType: "Vector2");
        public InputAction GamepadZoom { get; } = new InputAction("GamepadZoom", binding: "<Gamepad>/dpad/y", expectedControlType: "Axis");

        public void Enable() { MouseZoom.Enable(); GamepadZoom.Enable(); }
        public void Disable() { MouseZoom.Disable(); GamepadZoom.Disable(); }
    }
}
