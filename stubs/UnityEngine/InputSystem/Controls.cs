// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls): buttons, axes, sticks and d-pads holding their state by frame.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        // A child control by name ("up" of a d-pad); the host presses buttons by path through it.
        internal virtual InputControl Child(string childName) => null;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float value;
        readonly Func<float> reader;
        internal AxisControl(Func<float> reader = null) { this.reader = reader; }
        public override float ReadValue() { Gamepad.Sync(); return reader != null ? reader() : value; }
    }

    // A button's value is 1 while held; presses and releases are stamped with the frame they came in (Time.frameCount).
    public class ButtonControl : AxisControl
    {
        int pressFrame = -1, releaseFrame = -1;
        internal ButtonControl(Func<float> reader = null) : base(reader) { }
        public virtual bool isPressed => ReadValue() >= 0.5f;
        public virtual bool wasPressedThisFrame { get { Gamepad.Sync(); return pressFrame == Time.frameCount; } }
        public virtual bool wasReleasedThisFrame { get { Gamepad.Sync(); return releaseFrame == Time.frameCount; } }

        internal void Set(bool down)
        {
            if (down == value >= 0.5f) return;
            value = down ? 1 : 0;
            if (down) pressFrame = Time.frameCount; else releaseFrame = Time.frameCount;
        }
    }

    // A mouse button: reads the core engine's key state, which the host sets.
    internal sealed class KeyButtonControl : ButtonControl
    {
        readonly KeyCode key;
        internal KeyButtonControl(KeyCode key) : base(() => Input.GetKey(key) ? 1 : 0) { this.key = key; }
        public override bool isPressed => Input.GetKey(key);
        public override bool wasPressedThisFrame => Input.GetKeyDown(key);
        public override bool wasReleasedThisFrame => Input.GetKeyUp(key);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }
        internal Vector2Control()
        {
            x = new AxisControl(() => ReadValue().x);
            y = new AxisControl(() => ReadValue().y);
        }
        public override Vector2 ReadValue() => Vector2.zero;
    }

    // Four direction buttons; the value is (right - left, up - down), kept inside the unit circle.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public override Vector2 ReadValue()
        {
            var v = new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
            return v.magnitude > 1 ? v.normalized : v;
        }
        internal override InputControl Child(string n) => n switch { "up" => up, "down" => down, "left" => left, "right" => right, _ => null };
    }

    // A stick, pushed fully in a direction by its direction buttons.
    public class StickControl : DpadControl { }
}
