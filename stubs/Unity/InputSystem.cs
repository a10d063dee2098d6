// Stand-in for the engine's Input System package: one gamepad whose buttons and sticks the host
// sets by control path ("leftStickButton", "dpad.up", "leftStick").
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Button states are plain settable flags, not the package's read-only values taken from device
    /// input: SetHeld resolves each dot-separated path by reflection over property names, throws
    /// ArgumentException on an unknown path before changing any button, then presses the listed
    /// ones and releases the rest.
    /// </summary>
    public sealed class ButtonControl
    {
        public bool isPressed { get; set; }
    }

    public sealed class StickControl
    {
        public Vector2 value { get; set; }
    }

    public sealed class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public sealed class Gamepad
    {
        public static Gamepad current { get; set; }
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();

        /// <summary>Finds a button by its control path, e.g. "buttonNorth" or "dpad.up".</summary>
        public ButtonControl Button(string path)
        {
            object node = this;
            foreach (string part in path.Split('.'))
                node = node?.GetType().GetProperty(part)?.GetValue(node);
            return node as ButtonControl ?? throw new ArgumentException("No gamepad button " + path);
        }

        /// <summary>Host side: the buttons held in the next frame; the rest are released.</summary>
        public void SetHeld(IEnumerable<string> paths)
        {
            var held = new HashSet<ButtonControl>();
            foreach (string path in paths) held.Add(Button(path));
            foreach (string path in AllButtons)
            {
                ButtonControl button = Button(path);
                button.isPressed = held.Contains(button);
            }
        }

        public bool AnyPressed()
        {
            foreach (string path in AllButtons) if (Button(path).isPressed) return true;
            return leftStick.value != Vector2.zero || rightStick.value != Vector2.zero;
        }

        private static readonly string[] AllButtons =
        {
            "leftStickButton", "rightStickButton", "leftShoulder", "rightShoulder", "buttonNorth", "buttonSouth",
            "buttonEast", "buttonWest", "leftTrigger", "rightTrigger",
            "dpad.up", "dpad.down", "dpad.left", "dpad.right"
        };
    }
}
