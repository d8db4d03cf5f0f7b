// Stand-in of the Cinemachine 3 and Kinematic Character Controller packages: cameras and axes are
// plain holders; a PhysicsMover asks its MoverController for the goal pose each fixed step and
// moves there.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings { public float FieldOfView; }
    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
        public int Priority { get; set; }
        public LensSettings Lens = new LensSettings { FieldOfView = 60f };
    }
    public struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public bool Wrap;
        public float ClampValue(float v) => Wrap ? Mathf.Repeat(v - Range.x, Range.y - Range.x) + Range.x : Mathf.Clamp(v, Range.x, Range.y);
    }
    public class CinemachineOrbitalFollow : MonoBehaviour
    {
        public float Radius = 10f;
        public TargetTracking.TrackerSettings TrackerSettings = new TargetTracking.TrackerSettings { PositionDamping = Vector3.one };
        public InputAxis HorizontalAxis = new InputAxis { Range = new Vector2(-180, 180), Wrap = true };
        public InputAxis VerticalAxis = new InputAxis { Range = new Vector2(-10, 45), Value = 17.5f };
    }
    public class CinemachineInputAxisController : MonoBehaviour
    {
        public class Reader { public UnityEngine.InputSystem.InputActionReference InputAction; public float Gain = 1f; }
        public class Controller { public string Name; public Reader Input = new Reader(); }
        public List<Controller> Controllers = new List<Controller>();
    }
}

namespace Unity.Cinemachine.TargetTracking
{
    public struct TrackerSettings { public Vector3 PositionDamping; }
}

namespace KinematicCharacterController
{
    public interface IMoverController { void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime); }

    [RequireComponent(typeof(Rigidbody))]
    public class PhysicsMover : MonoBehaviour
    {
        public IMoverController MoverController;
        public Vector3 TransientPosition { get; private set; }
        public Quaternion TransientRotation { get; private set; }
        void Awake() { TransientPosition = transform.position; TransientRotation = transform.rotation; var rb = GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = true; }
        void FixedUpdate()
        {
            if (MoverController == null) return;
            MoverController.UpdateMovement(out Vector3 p, out Quaternion r, Time.fixedDeltaTime);
            TransientPosition = p; TransientRotation = r;
            // Unlike the package, where KinematicCharacterSystem drives every mover and moves its
            // Rigidbody with interpolation, this stub has the mover call its controller in its own
            // FixedUpdate and set the transform directly.
            transform.SetPositionAndRotation(p, r);
        }
    }
}
