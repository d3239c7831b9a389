// Stand-in for the game's input layer ZInput (and the few Input System types its button table
// holds): named buttons read through UnityEngine.Input; a gamepad button is read as a joystick
// KeyCode. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The gamepad button layouts the game offers.</summary>
public enum InputLayout
{
    Default,
    Alternative1,
    Alternative2
}

/// <summary>Stand-in for the Input System's binding: a control path such as "&lt;Gamepad&gt;/buttonSouth".</summary>
public readonly struct InputBinding
{
    public InputBinding(string path) => this.path = path;

    public string path { get; }

    /// <summary>The path in use (there are no rebinds here).</summary>
    public string effectivePath => path;
}

/// <summary>Stand-in for the Input System's action: the bindings of one button.</summary>
public class InputAction
{
    public InputAction(params InputBinding[] bindings) => this.bindings = bindings;

    public IReadOnlyList<InputBinding> bindings { get; }
}

public class ZInput
{
    public static ZInput instance;
    private static bool m_gamepadActive;
    private static InputLayout m_inputLayout;

    /// <summary>Raised when the gamepad layout changes, or input switches between keyboard and gamepad.</summary>
    public static event Action OnInputLayoutChanged;

    /// <summary>The game's buttons by name.</summary>
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    /// <summary>Stand-in state set by the host: the right stick's vertical axis and the mouse wheel.</summary>
    public float m_joyRightStickY;
    public float m_mouseScrollWheel;

    /// <summary>A game button: the key it reads and its Input System action.</summary>
    public class ButtonDef
    {
        public ButtonDef(KeyCode key, string path, string display)
        {
            Key = key;
            Display = display;
            ButtonAction = new InputAction(new InputBinding(path));
        }

        public KeyCode Key { get; }
        /// <summary>The text the game shows for the key.</summary>
        public string Display { get; }
        public InputAction ButtonAction { get; }
        public bool IsGamepad => Key >= KeyCode.JoystickButton0;
    }

    /// <summary>Makes the instance with the game's buttons (the host calls it at start). A gamepad button reads the stand-in's joystick
    /// KeyCode: A B X Y LB RB Back Start L3 R3 as JoystickButton0-9, LT RT and the d-pad as 10-15, the left stick's
    /// directions as 16-19;
    /// the game's actions on the pad (JoyUse ...) share those keys and paths.</summary>
    public static void Initialize()
    {
        instance = new ZInput();
        (string, KeyCode, string, string)[] table =
        {
            ("JoyButtonA", KeyCode.JoystickButton0, "<Gamepad>/buttonSouth", "A"),
            ("JoyButtonB", KeyCode.JoystickButton1, "<Gamepad>/buttonEast", "B"),
            ("JoyButtonX", KeyCode.JoystickButton2, "<Gamepad>/buttonWest", "X"),
            ("JoyButtonY", KeyCode.JoystickButton3, "<Gamepad>/buttonNorth", "Y"),
            ("JoyLBumper", KeyCode.JoystickButton4, "<Gamepad>/leftShoulder", "LB"),
            ("JoyRBumper", KeyCode.JoystickButton5, "<Gamepad>/rightShoulder", "RB"),
            ("JoyBack", KeyCode.JoystickButton6, "<Gamepad>/select", "Back"),
            ("JoyStart", KeyCode.JoystickButton7, "<Gamepad>/start", "Start"),
            ("JoyLStick", KeyCode.JoystickButton8, "<Gamepad>/leftStickPress", "L3"),
            ("JoyRStick", KeyCode.JoystickButton9, "<Gamepad>/rightStickPress", "R3"),
            ("JoyLTrigger", KeyCode.JoystickButton10, "<Gamepad>/leftTrigger", "LT"),
            ("JoyRTrigger", KeyCode.JoystickButton11, "<Gamepad>/rightTrigger", "RT"),
            ("JoyDPadUp", KeyCode.JoystickButton12, "<Gamepad>/dpad/up", "D-pad up"),
            ("JoyDPadDown", KeyCode.JoystickButton13, "<Gamepad>/dpad/down", "D-pad down"),
            ("JoyDPadLeft", KeyCode.JoystickButton14, "<Gamepad>/dpad/left", "D-pad left"),
            ("JoyDPadRight", KeyCode.JoystickButton15, "<Gamepad>/dpad/right", "D-pad right"),
            ("JoyLStickUp", KeyCode.JoystickButton16, "<Gamepad>/leftStick/up", "L-stick up"),
            ("JoyLStickDown", KeyCode.JoystickButton17, "<Gamepad>/leftStick/down", "L-stick down"),
            ("JoyLStickLeft", KeyCode.JoystickButton18, "<Gamepad>/leftStick/left", "L-stick left"),
            ("JoyLStickRight", KeyCode.JoystickButton19, "<Gamepad>/leftStick/right", "L-stick right"),
            ("JoyJump", KeyCode.JoystickButton0, "<Gamepad>/buttonSouth", "A"),
            ("JoyUse", KeyCode.JoystickButton2, "<Gamepad>/buttonWest", "X"),
            ("JoyBuildMenu", KeyCode.JoystickButton3, "<Gamepad>/buttonNorth", "Y"),
            ("JoyBlock", KeyCode.JoystickButton10, "<Gamepad>/leftTrigger", "LT"),
            ("JoyAttack", KeyCode.JoystickButton11, "<Gamepad>/rightTrigger", "RT"),
            ("Attack", KeyCode.Mouse0, "<Mouse>/leftButton", "Mouse 1"),
            ("SecondaryAttack", KeyCode.Mouse2, "<Mouse>/middleButton", "Mouse 3"),
            ("Block", KeyCode.Mouse1, "<Mouse>/rightButton", "Mouse 2"),
            ("Use", KeyCode.E, "<Keyboard>/e", "E"),
            ("Jump", KeyCode.Space, "<Keyboard>/space", "Space"),
            ("Inventory", KeyCode.Tab, "<Keyboard>/tab", "Tab"),
            ("AltPlace", KeyCode.LeftShift, "<Keyboard>/leftShift", "Left Shift"),
            ("BuildMenu", KeyCode.Mouse1, "<Mouse>/rightButton", "Mouse 2"),
            ("Remove", KeyCode.Mouse2, "<Mouse>/middleButton", "Mouse 3"),
        };
        foreach ((string name, KeyCode key, string path, string display) in table)
        {
            instance.m_buttons[name] = new ButtonDef(key, path, display);
        }
        EngineLoop.AfterUpdate += instance.KeepHeld;
    }

    /// <summary>Reads a button's state unless something stops the read; false for an unknown name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetButtonState(string name, Func<KeyCode, bool> state)
    {
        return m_buttons.TryGetValue(name, out ButtonDef def) && state(def.Key);
    }

    public static bool GetButton(string name) => instance.TryGetButtonState(name, Input.GetKey);

    public static bool GetButtonDown(string name) => instance.TryGetButtonState(name, Input.GetKeyDown);

    /// <summary>True in the frame after the last one in which the button was held.</summary>
    public static bool GetButtonUp(string name) => instance.TryGetButtonState(name, k => instance.m_lastHeld.Contains(k) && !Input.GetKey(k));

    /// <summary>The keys held in the previous frame (for GetButtonUp).</summary>
    private readonly HashSet<KeyCode> m_lastHeld = new HashSet<KeyCode>();

    /// <summary>After each frame's updates: keeps which buttons were held in it.</summary>
    private void KeepHeld()
    {
        m_lastHeld.Clear();
        foreach (ButtonDef def in m_buttons.Values)
        {
            if (Input.GetKey(def.Key))
            {
                m_lastHeld.Add(def.Key);
            }
        }
    }

    public static bool GetKeyDown(KeyCode k, bool logWarning = true) => Input.GetKeyDown(k);

    public static float GetJoyRightStickY(bool smooth = true) => instance.m_joyRightStickY;

    public static float GetMouseScrollWheel() => instance.m_mouseScrollWheel;

    public static bool IsGamepadActive() => m_gamepadActive;

    public static InputLayout InputLayout
    {
        get => m_inputLayout;
        set
        {
            m_inputLayout = value;
            OnInputLayoutChanged?.Invoke();
        }
    }

    /// <summary>Host: input now comes from the gamepad (true) or from keyboard and mouse.</summary>
    public static void SetGamepadActive(bool active)
    {
        if (active != m_gamepadActive)
        {
            m_gamepadActive = active;
            OnInputLayoutChanged?.Invoke();
        }
    }

    /// <summary>Host: the button goes down for the next frame only (a gamepad button makes the gamepad active).</summary>
    public static void PressButton(string name) => Device(name, Input.Press);

    /// <summary>Host: the button is held until released.</summary>
    public static void HoldButton(string name) => Device(name, Input.Hold);

    public static void ReleaseButton(string name) => Device(name, Input.Release);

    private static void Device(string name, Action<KeyCode> act)
    {
        ButtonDef def = instance.m_buttons[name];
        if (def.IsGamepad)
        {
            SetGamepadActive(true);
        }
        act(def.Key);
    }

    /// <summary>The text of the key bound to the button; "" (or the name) when it is unknown.</summary>
    public string GetBoundKeyString(string name, bool emptyStringIfUnbound = false)
    {
        return m_buttons.TryGetValue(name, out ButtonDef def) ? def.Display : emptyStringIfUnbound ? "" : name;
    }

    /// <summary>Stores the key bindings; the stand-in has no settings storage, so nothing is written.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
    }
}
