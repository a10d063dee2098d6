// Stand-in for the game's input layer: named buttons over the keyboard, mouse and gamepad, the
// device used last, stick axes, gamepad rumble, the player's control settings and the cursor.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public static ZInput instance;
    private static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
        { "AutoRun", KeyCode.Q }, { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse1 },
        { "Use", KeyCode.E }, { "GP", KeyCode.F }, { "Inventory", KeyCode.Tab }, { "Copy", KeyCode.Mouse2 },
        { "PrevPiece", KeyCode.Z }, { "NextPiece", KeyCode.X }
    };
    // The gamepad buttons behind the Joy names; several names share a button, as they do in the game.
    private static readonly Dictionary<string, string> Pad = new Dictionary<string, string>
    {
        { "JoyLStick", "leftStickButton" }, { "JoyRStick", "rightStickButton" }, { "JoyCrouch", "leftStickButton" },
        { "JoyRun", "leftStickButton" }, { "JoyLBumper", "leftShoulder" },
        { "JoyButtonY", "buttonNorth" }, { "JoyInventory", "buttonNorth" }, { "JoyButtonA", "buttonSouth" },
        { "JoyJump", "buttonSouth" }, { "JoyButtonB", "buttonEast" }, { "JoyButtonX", "buttonWest" },
        { "JoyDPadLeft", "dpad.left" }, { "JoyDPadRight", "dpad.right" }, { "JoyDPadUp", "dpad.up" }, { "JoyDPadDown", "dpad.down" },
        { "JoyHotbarLeft", "dpad.left" }, { "JoyHotbarRight", "dpad.right" }, { "JoyHotbarUse", "dpad.down" },
        { "JoyPlace", "rightTrigger" }, { "JoyRemove", "leftTrigger" },
        { "JoyRotate", "rightShoulder" }
    };
    private readonly HashSet<string> _padHeld = new HashSet<string>(), _padPrevious = new HashSet<string>();
    private bool _gamepadActive;
    public float m_rumble;

    /// <summary>Called once a frame before everything else reads input.</summary>
    public void Update()
    {
        _padPrevious.Clear();
        _padPrevious.UnionWith(_padHeld);
        _padHeld.Clear();
        Gamepad gamepad = Gamepad.current;
        if (gamepad != null)
            foreach (var pair in Pad)
                if (gamepad.Button(pair.Value).isPressed) _padHeld.Add(pair.Key);
        if (gamepad != null && gamepad.AnyPressed()) _gamepadActive = true;
        else if (Input.anyKey || Input.mouseDelta != Vector2.zero || Input.mouseScrollDelta != Vector2.zero) _gamepadActive = false;
        // The guardian power on the gamepad is both stick clicks together.
        if (_padHeld.Contains("JoyLStick") && _padHeld.Contains("JoyRStick")) _padHeld.Add("JoyGP");
    }

    public static bool GetButton(string name)
    {
        if (Keys.TryGetValue(name, out KeyCode key)) return Input.GetKey(key);
        return instance != null && instance._padHeld.Contains(name);
    }

    public static bool GetButtonDown(string name)
    {
        if (Keys.TryGetValue(name, out KeyCode key)) return Input.GetKeyDown(key);
        return instance != null && instance._padHeld.Contains(name) && !instance._padPrevious.Contains(name);
    }

    public static bool GetButtonUp(string name)
    {
        if (Keys.TryGetValue(name, out KeyCode key)) return Input.GetKeyUp(key);
        return instance != null && !instance._padHeld.Contains(name) && instance._padPrevious.Contains(name);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
    public static Vector2 GetMouseDelta() { return Input.mouseDelta; }
    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
    public static bool IsMouseActive() { return instance == null || !instance._gamepadActive; }
    public static bool IsGamepadActive() { return instance != null && instance._gamepadActive; }
    public static bool IsGamepadMouseActive() { return false; }

    // The Y axes read downwards, as the game's joystick axes do.
    public static float GetJoyLeftStickX(bool smooth = true) { return Gamepad.current != null ? Gamepad.current.leftStick.value.x : 0f; }
    public static float GetJoyLeftStickY(bool smooth = true) { return Gamepad.current != null ? -Gamepad.current.leftStick.value.y : 0f; }
    public static float GetJoyRightStickX(bool smooth = true) { return Gamepad.current != null ? Gamepad.current.rightStick.value.x : 0f; }
    public static float GetJoyRightStickY(bool smooth = true) { return Gamepad.current != null ? -Gamepad.current.rightStick.value.y : 0f; }

    public string GetBoundKeyString(string name, bool emptyNoKeyboard = false)
    {
        return Keys.TryGetValue(name, out KeyCode key) ? key.ToString() : "";
    }

    /// <summary>
    /// This only stores the strength in m_rumble for the host to read and drives no gamepad motor,
    /// unlike the game, which makes the pad vibrate.
    /// </summary>
    public void TriggerGamepadRumble(float strength) { InternalSetGamepadRumble(strength); }
    private void InternalSetGamepadRumble(float strength) { m_rumble = strength; }
    public static void StopGamepadRumble() { if (instance != null) instance.m_rumble = 0f; }
}

public static class PlayerController
{
    public static float m_mouseSens = 1f;
    public static float m_switchMouseSens = 1f;
    public static float m_gamepadSens = 1f;
    public static bool m_invertMouse;
    public static bool m_invertCameraX;
    public static bool m_invertCameraY;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool Visible { get; private set; }
    public static void Show() { Visible = true; }
    public static void Hide() { Visible = false; }
}
