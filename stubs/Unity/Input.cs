// Stand-in of Unity's legacy Input and of the Input System package (devices, controls, actions,
// bindings, PlayerInput, InputUser, EnhancedTouch). Devices hold a state that the host (a device
// stand-in) sets; actions read it through their bindings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None, Space, C, LeftShift, LeftControl, Escape, Return, W, A, S, D }
    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static readonly HashSet<string> buttonsDown = new HashSet<string>();
        /// <summary>Stand-in only: the host sets a virtual axis ("Horizontal", "Vertical").</summary>
        public static void SetAxis(string name, float v) => axes[name] = v;
        /// <summary>Stand-in only: the host holds or releases a key.</summary>
        public static void SetKey(KeyCode k, bool down) { if (down) keys.Add(k); else keys.Remove(k); }
        /// <summary>Stand-in only: the host presses a virtual button for the next frame.</summary>
        public static void PressButton(string name) => buttonsDown.Add(name);
        internal static void EndFrame() => buttonsDown.Clear();
        internal static void ResetState() { axes.Clear(); keys.Clear(); buttonsDown.Clear(); InputSystem.InputSystem.devices.Clear(); InputSystem.InputSystem.enabledActions.Clear(); }
        /// <summary>
        /// An axis the host never set reads 0 here. Unity throws an ArgumentException for an axis
        /// not set up in the Input Manager.
        /// </summary>
        public static float GetAxisRaw(string n) => axes.TryGetValue(n, out var v) ? v : 0f;
        public static bool GetKey(KeyCode k) => keys.Contains(k);
        public static bool GetButtonDown(string n) => buttonsDown.Contains(n);
    }
}

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public class InputControl
    {
        public string name { get; internal set; }
        public string path => "<" + device?.layout + ">/" + name;
        public InputDevice device { get; internal set; }
        internal object value;
        public T ReadValue<T>() => value is T t ? t : default;
    }
    public class InputControl<T> : InputControl { public T ReadValue() => ReadValue<T>(); }
    public class StickControl : InputControl<Vector2> { }
    public class Vector2Control : InputControl<Vector2> { }
    public class AxisControl : InputControl<float> { }

    public class InputDevice
    {
        public string name { get; internal set; }
        internal string layout;
        internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>();
        protected T Control<T>(string n) where T : InputControl, new()
        {
            var c = new T { name = n, device = this }; controls[n] = c;
            c.value = typeof(T) == typeof(AxisControl) ? (object)0f : Vector2.zero;
            return c;
        }
        /// <summary>Stand-in only: the host sets a control's state ("leftStick", "scroll", "dpad/y").</summary>
        public void Set(string control, object v) => controls[control].value = v;
        internal InputControl Find(string path) => controls.TryGetValue(path, out var c) ? c : null;
    }
    public class Gamepad : InputDevice
    {
        public StickControl leftStick, rightStick;
        public Gamepad() { layout = "Gamepad"; leftStick = Control<StickControl>("leftStick"); rightStick = Control<StickControl>("rightStick"); Control<AxisControl>("dpad/y"); Control<AxisControl>("leftTrigger"); Control<AxisControl>("rightTrigger"); }
        public static Gamepad current => InputSystem.devices.OfType<Gamepad>().LastOrDefault();
    }
    public class Mouse : InputDevice
    {
        public Vector2Control scroll, delta;
        public Mouse() { layout = "Mouse"; scroll = Control<Vector2Control>("scroll"); delta = Control<Vector2Control>("delta"); }
        public static Mouse current => InputSystem.devices.OfType<Mouse>().LastOrDefault();
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        public static T AddDevice<T>(string name = null) where T : InputDevice, new() { var d = new T { name = name ?? typeof(T).Name }; devices.Add(d); return d; }
        public static void RemoveDevice(InputDevice d) => devices.Remove(d);
        /// <summary>
        /// The value is written at once. Unity only queues the event and applies it at the next
        /// input update.
        /// </summary>
        public static void QueueDeltaStateEvent<T>(InputControl control, T value) => control.value = value;
        /// <summary>Reads every enabled action and raises performed when its value changes to a non-zero one.</summary>
        internal static void Update()
        {
            foreach (var a in enabledActions.ToList()) a.Poll();
            foreach (var pi in Object.FindObjectsByType<PlayerInput>(FindObjectsSortMode.None)) pi.Poll();
        }
    }

    public class InputAction
    {
        public string name { get; }
        public string expectedControlType { get; }
        internal readonly List<string> bindings = new List<string>();
        object last;
        public event Action<CallbackContext> performed;
        public bool enabled { get; private set; }
        InputControl _active;
        public InputControl activeControl { get { Read(); return _active; } }
        internal IEnumerable<InputDevice> deviceFilter;
        public InputAction(string name = null, string type = "Value", string binding = null, string expectedControlType = "Vector2")
        {
            this.name = name; this.expectedControlType = expectedControlType;
            if (binding != null) bindings.Add(binding);
        }
        public InputAction AddBinding(string path) { bindings.Add(path); return this; }
        public void Enable() { if (!enabled) { enabled = true; InputSystem.enabledActions.Add(this); } }
        public void Disable() { enabled = false; InputSystem.enabledActions.Remove(this); }
        public void Dispose() => Disable();
        object Read()
        {
            _active = null;
            foreach (var b in bindings)
            {
                // Only paths of the form "<Layout>/control" are understood. A path without '/'
                // throws here, and wildcards or usages are not matched.
                int i = b.IndexOf('/'); string layout = b.Substring(1, i - 2), ctrl = b.Substring(i + 1);
                foreach (var d in deviceFilter ?? InputSystem.devices)
                {
                    if (d.layout != layout) continue;
                    var c = d.Find(ctrl);
                    if (c != null && !IsZero(c.value)) { _active = c; return c.value; }
                }
            }
            return expectedControlType == "Axis" ? (object)0f : Vector2.zero;
        }
        static bool IsZero(object v) => v is float f ? f == 0f : v is Vector2 v2 ? v2 == Vector2.zero : v == null;
        public T ReadValue<T>() => Read() is T t ? t : default;
        internal object Poll()
        {
            var v = Read();
            if (!IsZero(v) && !Equals(v, last)) performed?.Invoke(new CallbackContext(this, v));
            var prev = last; last = v;
            return prev;
        }
        public struct CallbackContext
        {
            readonly object value;
            public InputAction action { get; }
            internal CallbackContext(InputAction a, object v) { action = a; value = v; }
            public T ReadValue<T>() => value is T t ? t : default;
        }
    }

    public class InputActionReference : Object { public InputAction action { get; set; } }
    public class InputValue { readonly object v; public InputValue(object v) { this.v = v; } public T Get<T>() => v is T t ? t : default; }

    public struct InputControlScheme
    {
        public string name { get; set; }
        public string[] deviceLayouts { get; set; }
        public bool SupportsDevice(InputDevice d) => deviceLayouts != null && deviceLayouts.Contains(d.layout);
    }
    public class InputActionAsset : Object
    {
        public List<InputAction> actions { get; } = new List<InputAction>();
        public List<InputControlScheme> controlSchemes { get; } = new List<InputControlScheme>();
    }

    /// <summary>Sends "On" + action name messages to its object (the message behaviour) when an
    /// action's value read from the paired devices changes.</summary>
    public class PlayerInput : Behaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
        public Users.InputUser user { get; } = new Users.InputUser();
        public string currentControlScheme { get; set; }
        /// <summary>
        /// Devices paired earlier stay paired, and new ones are added to them. Unity's
        /// SwitchCurrentControlScheme unpairs the user's current devices before pairing the given
        /// ones.
        /// </summary>
        public void SwitchCurrentControlScheme(string scheme, params InputDevice[] devices) { currentControlScheme = scheme; foreach (var d in devices) user.Pair(d); }
        internal void Poll()
        {
            if (!isActiveAndEnabled) return;
            foreach (var a in actions.actions)
            {
                a.deviceFilter = user.pairedDevices.Count > 0 ? user.pairedDevices : null;
                var before = a.Poll(); var now = a.ReadValue<object>();
                if (!Equals(before, now)) gameObject.SendMessage("On" + a.name, new InputValue(now));
            }
        }
    }
}

namespace UnityEngine.InputSystem.Users
{
    public class InputUser
    {
        internal readonly List<InputDevice> pairedDevices = new List<InputDevice>();
        internal void Pair(InputDevice d) { if (!pairedDevices.Contains(d)) pairedDevices.Add(d); }
        public static InputUser PerformPairingWithDevice(InputDevice d, InputUser user = null) { user = user ?? new InputUser(); user.Pair(d); return user; }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }
    public class Finger { public int index { get; } public Finger(int i) { index = i; } }
    public struct Touch
    {
        public TouchPhase phase { get; }
        public Finger finger { get; }
        public Vector2 screenPosition { get; }
        public Vector2 delta { get; }
        public Touch(int finger, TouchPhase phase, Vector2 position, Vector2 delta) { this.finger = new Finger(finger); this.phase = phase; screenPosition = position; this.delta = delta; }
        static Touch[] current = new Touch[0];
        /// <summary>Stand-in only: the host sets this frame's touches.</summary>
        public static void SetActiveTouches(params Touch[] touches) => current = touches;
        /// <summary>
        /// When EnhancedTouch is not enabled, this returns an empty list. Unity throws an
        /// InvalidOperationException instead.
        /// </summary>
        public static IReadOnlyList<Touch> activeTouches => EnhancedTouchSupport.enabled ? current : new Touch[0];
    }
}
