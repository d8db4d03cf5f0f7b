using UnityEngine;

/// <summary>
/// Rope swing for the player it sits on: a pendulum about the rope's anchor, in the vertical
/// plane the player hung from. Sideways input pumps the swing; release hands the swing's velocity
/// back to the controller.
/// </summary>
public class RopeSwingHandler : MonoBehaviour
{
    public float gravity = 9.81f;
    [Tooltip("Tangential acceleration from full input, in m/s^2.")]
    public float pumpAcceleration = 4f;
    public float damping = 0.1f;
    public float maxAngle = 75f;
    public float minLength = 0.5f;

    private Transform _rope;
    private Vector3 _pivot;
    private Vector3 _swingDir;
    private float _length;
    private float _angle;          // radians from straight down
    private float _angularVelocity;

    public bool IsAttached => _rope != null;

    public void AttachToRope(Transform rope)
    {
        _rope = rope;
        _pivot = rope.position;
        Vector3 offset = transform.position - _pivot;
        Vector3 flat = new Vector3(offset.x, 0f, offset.z);
        _swingDir = flat.sqrMagnitude > 0.0001f ? flat.normalized : new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
        _length = Mathf.Max(minLength, offset.magnitude);
        _angle = Mathf.Atan2(Vector3.Dot(offset, _swingDir), -offset.y);
        _angularVelocity = 0f;
    }

    /// <summary>Advances the pendulum one frame, moves the player onto it and returns the swing
    /// angle in degrees.</summary>
    public float UpdateSwing(float input, Transform player)
    {
        if (_rope == null) return 0f;
        float dt = Time.deltaTime;
        float accel = -(gravity / _length) * Mathf.Sin(_angle) + input * pumpAcceleration / _length;
        _angularVelocity += accel * dt;
        _angularVelocity *= Mathf.Max(0f, 1f - damping * dt);
        _angle = Mathf.Clamp(_angle + _angularVelocity * dt, -maxAngle * Mathf.Deg2Rad, maxAngle * Mathf.Deg2Rad);
        player.position = _pivot + (_swingDir * Mathf.Sin(_angle) - Vector3.up * Mathf.Cos(_angle)) * _length;
        return _angle * Mathf.Rad2Deg;
    }

    public void Release()
    {
        _rope = null;
    }

    /// <summary>The swing's tangential velocity at the current angle.</summary>
    public Vector3 GetReleaseVelocity()
    {
        Vector3 tangent = _swingDir * Mathf.Cos(_angle) + Vector3.up * Mathf.Sin(_angle);
        return tangent * (_angularVelocity * _length);
    }
}
