// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the device list, a gamepad the host can plug in
// and press, and the mouse over the core Input state.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice { }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> deviceList = new List<InputDevice> { Mouse.current };
        public static IReadOnlyList<InputDevice> devices => deviceList;
    }

    public class Gamepad : InputDevice
    {
        // Null until the host plugs one in.
        public static Gamepad current { get; private set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();

        // Rumble: the motor speeds asked for and whether haptics are paused (nothing shakes here).
        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }
        public bool hapticsPaused { get; private set; }

        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowFrequencyMotorSpeed = lowFrequency; highFrequencyMotorSpeed = highFrequency; }
        public void PauseHaptics() => hapticsPaused = true;
        public void ResumeHaptics() => hapticsPaused = false;

        // ---- The host's side ----
        static readonly List<(ButtonControl button, bool down)> pending = new List<(ButtonControl, bool)>();
        static int syncedFrame = -1;
        static Gamepad() { EngineLoop.FrameUpdate += Sync; }

        /// <summary>Plugs in a gamepad (once) and makes it current.</summary>
        public static Gamepad PlugIn()
        {
            if (current == null) { current = new Gamepad(); InputSystem.deviceList.Add(current); }
            return current;
        }

        /// <summary>Unplugs the gamepad: Gamepad.current is null again.</summary>
        public static void Unplug()
        {
            if (current != null) InputSystem.deviceList.Remove(current);
            current = null; pending.Clear();
        }

        /// <summary>Holds a button down from the next frame on: wasPressedThisFrame in that frame only, isPressed until
        /// Release. A name is a control's: buttonSouth/East/West/North, leftShoulder, rightShoulder, leftTrigger,
        /// rightTrigger, startButton, selectButton, leftStickButton, rightStickButton, or a direction of a d-pad or
        /// stick: dpad/up, leftStick/left, rightStick/down...</summary>
        public void Press(string button) => pending.Add((Button(button), true));
        /// <summary>Lets the button go from the frame after its press on.</summary>
        public void Release(string button) => pending.Add((Button(button), false));

        ButtonControl Button(string path)
        {
            var parts = path.Split('/');
            InputControl c = parts[0] switch
            {
                "buttonSouth" => buttonSouth, "buttonEast" => buttonEast, "buttonWest" => buttonWest, "buttonNorth" => buttonNorth,
                "leftShoulder" => leftShoulder, "rightShoulder" => rightShoulder, "leftTrigger" => leftTrigger, "rightTrigger" => rightTrigger,
                "start" or "startButton" => startButton, "select" or "selectButton" => selectButton,
                "leftStickPress" or "leftStickButton" => leftStickButton, "rightStickPress" or "rightStickButton" => rightStickButton,
                "dpad" => dpad, "leftStick" => leftStick, "rightStick" => rightStick, _ => null
            };
            for (int i = 1; i < parts.Length && c != null; i++) c = c.Child(parts[i]);
            return c as ButtonControl ?? throw new System.ArgumentException($"A gamepad has no button '{path}'");
        }

        // Brings queued presses and releases in at the first look in a frame (or at its end): one change a button a frame,
        // as the core Input does with keys.
        internal static void Sync()
        {
            if (syncedFrame == Time.frameCount) return;
            syncedFrame = Time.frameCount;
            var seen = new HashSet<ButtonControl>();
            for (int i = 0; i < pending.Count; i++)
            {
                var (b, down) = pending[i];
                if (!seen.Add(b)) continue;
                b.Set(down);
                pending.RemoveAt(i--);
            }
        }
    }

    // The mouse: its buttons read the core UnityEngine.Input state.
    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new KeyButtonControl(KeyCode.Mouse0);
    }
}
