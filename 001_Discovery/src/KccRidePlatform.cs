using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// Makes a <see cref="PhysicsMover"/> deck carry an object riding on it, using KCC itself
/// instead of rigid-body contact.
///
/// This script registers itself as the deck's mover controller and supplies the pose KCC
/// moves it to each tick, so the character rides it like any other KCC mover.
///
/// Keep the deck's Rigidbody kinematic. Do not destroy it.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class KccRidePlatform : MonoBehaviour, IMoverController
{
    [Tooltip("The moving rig this deck belongs to. The deck mirrors this transform's position and yaw.")]
    public Transform followRig;

    [Tooltip("Apply only the rig's yaw so the deck stays perfectly level. Off = copy the rig's full rotation.")]
    public bool levelOnly = true;

    PhysicsMover _mover;
    Vector3 _localPos;
    Quaternion _localRot;
    bool _captured;

    void Start()
    {
        _mover = GetComponent<PhysicsMover>();
        // Registering as the mover controller makes KCC ask this script for the deck's pose every
        // tick.
        if (_mover != null) _mover.MoverController = this;
        Capture();
    }

    // How the deck sits relative to its rig's yaw, captured once at start.
    void Capture()
    {
        // With no rig there is no offset to record. The deck keeps its own rotation, and
        // UpdateMovement holds it at its transient pose.
        if (followRig == null) { _localPos = Vector3.zero; _localRot = transform.rotation; _captured = true; return; }
        var rest = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        // The offset is stored in the rig's yaw-only frame, so later yaw changes swing the deck
        // around the rig instead of leaving it behind.
        _localPos = Quaternion.Inverse(rest) * (transform.position - followRig.position);
        _localRot = Quaternion.Inverse(rest) * transform.rotation;
        _captured = true;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        if (followRig == null || !_captured)
        {
            // Returning the current transient pose keeps the deck still instead of sending it to a
            // default position.
            goalPosition = _mover != null ? _mover.TransientPosition : transform.position;
            goalRotation = _mover != null ? _mover.TransientRotation : transform.rotation;
            return;
        }

        // Apply the rig's current yaw to the captured offset so the deck follows the rig.
        var rest = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        goalPosition = followRig.position + rest * _localPos;
        // With levelOnly off, the rig's pitch and roll also tilt the deck. The position still uses
        // only yaw.
        goalRotation = levelOnly ? rest * _localRot : followRig.rotation * _localRot;
    }
}
