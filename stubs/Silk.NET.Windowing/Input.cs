// Stand-in for Silk.NET.Input (no registry here serves it): keyboard, mouse and pads of a GLFW
// window, with only the members the launcher and the PSM runtime stand-in call. Key values are
// GLFW's key codes.
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>
/// CreateInput gives a GlfwInput that hooks one keyboard and one mouse to the window's GLFW
/// callbacks, which GLFW fires while the window pumps events in DoEvents. After each pump the
/// window raises Polled, and GlfwInput then rereads four pad slots, for joystick ids 0 to 3. Each
/// wrapper keeps its callback delegate in a field, so GLFW's pointer to it stays valid while the
/// wrapper lives. Dispose only stops the pad polling, and the keyboard, mouse and joystick
/// callbacks stay registered with GLFW.
/// </summary>
public enum Key
{
    Unknown = -1, Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    Semicolon = 59, Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91, BackSlash = 92, RightBracket = 93, GraveAccent = 96,
    Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
    CapsLock = 280, ScrollLock, NumLock, PrintScreen, Pause,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Keypad0 = 320, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadAdd, KeypadEnter, KeypadEqual,
    ShiftLeft = 340, ControlLeft, AltLeft, SuperLeft, ShiftRight, ControlRight, AltRight, SuperRight, Menu,
}

public enum MouseButton { Left, Right, Middle }

/// <summary>In GLFW's gamepad order.</summary>
public enum ButtonName
{
    A, B, X, Y, LeftBumper, RightBumper, Back, Start, Home, LeftStick, RightStick, DPadUp, DPadRight, DPadDown, DPadLeft,
}

public readonly record struct Button(ButtonName Name, int Index, bool Pressed);
public readonly record struct Thumbstick(int Index, float X, float Y);
public readonly record struct Trigger(int Index, float Position);
public readonly record struct ScrollWheel(float X, float Y);

public interface IMotor
{
    float Speed { get; set; }
}

public interface IInputDevice
{
    string Name { get; }
    bool IsConnected { get; }
}

public interface IKeyboard : IInputDevice
{
    event Action<IKeyboard, Key, int>? KeyDown;
    event Action<IKeyboard, Key, int>? KeyUp;
    bool IsKeyPressed(Key key);
    string ClipboardText { get; set; }
}

public interface IMouse : IInputDevice
{
    event Action<IMouse, Vector2>? MouseMove;
    event Action<IMouse, MouseButton>? MouseDown;
    event Action<IMouse, MouseButton>? MouseUp;
    event Action<IMouse, ScrollWheel>? Scroll;
}

public interface IGamepad : IInputDevice
{
    IReadOnlyList<Button> Buttons { get; }
    IReadOnlyList<Thumbstick> Thumbsticks { get; }
    IReadOnlyList<Trigger> Triggers { get; }
    IReadOnlyList<IMotor> VibrationMotors { get; }
}

public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
    IReadOnlyList<IGamepad> Gamepads { get; }
    event Action<IInputDevice, bool>? ConnectionChanged;
}

public static class InputWindowExtensions
{
    public static IInputContext CreateInput(this IWindow window) => new GlfwInput((GlfwWindow)window);
}

internal sealed class GlfwInput : IInputContext
{
    private readonly GlfwWindow window;
    private readonly GlfwPad[] pads = Enumerable.Range(0, 4).Select(i => new GlfwPad(i)).ToArray();
    private readonly Glfw.JoystickCallback joystick;

    public IReadOnlyList<IKeyboard> Keyboards { get; }
    public IReadOnlyList<IMouse> Mice { get; }
    public IReadOnlyList<IGamepad> Gamepads => pads;
    public event Action<IInputDevice, bool>? ConnectionChanged;

    public GlfwInput(GlfwWindow window)
    {
        this.window = window;
        Keyboards = new[] { new GlfwKeyboard(window.Handle) };
        Mice = new[] { new GlfwMouse(window.Handle) };
        joystick = (jid, evt) =>
        {
            if (jid < pads.Length) ConnectionChanged?.Invoke(pads[jid], evt == Glfw.Connected);
        };
        Glfw.glfwSetJoystickCallback(joystick);
        window.Polled += Poll;
    }

    private void Poll()
    {
        foreach (var p in pads) p.Poll();
    }

    public void Dispose() => window.Polled -= Poll;
}

internal sealed class GlfwKeyboard : IKeyboard
{
    private readonly nint handle;
    private readonly Glfw.KeyCallback callback;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public string Name => "keyboard";
    public bool IsConnected => true;

    public GlfwKeyboard(nint handle)
    {
        this.handle = handle;
        callback = (_, key, scancode, action, _) =>
        {
            // Held-key repeats (action 2) are not new presses.
            if (action == Glfw.Press) KeyDown?.Invoke(this, (Key)key, scancode);
            else if (action == Glfw.Release) KeyUp?.Invoke(this, (Key)key, scancode);
        };
        Glfw.glfwSetKeyCallback(handle, callback);
    }

    public bool IsKeyPressed(Key key) => key >= Key.Space && Glfw.glfwGetKey(handle, (int)key) == Glfw.Press;

    public string ClipboardText
    {
        get => Marshal.PtrToStringUTF8(Glfw.glfwGetClipboardString(handle)) ?? "";
        set => Glfw.glfwSetClipboardString(handle, value);
    }
}

internal sealed class GlfwMouse : IMouse
{
    private readonly Glfw.CursorCallback move;
    private readonly Glfw.ButtonCallback button;
    private readonly Glfw.ScrollCallback scroll;

    public event Action<IMouse, Vector2>? MouseMove;
    public event Action<IMouse, MouseButton>? MouseDown;
    public event Action<IMouse, MouseButton>? MouseUp;
    public event Action<IMouse, ScrollWheel>? Scroll;
    public string Name => "mouse";
    public bool IsConnected => true;

    public GlfwMouse(nint handle)
    {
        move = (_, x, y) => MouseMove?.Invoke(this, new Vector2((float)x, (float)y));
        button = (_, b, action, _) =>
        {
            if (action == Glfw.Press) MouseDown?.Invoke(this, (MouseButton)b);
            else MouseUp?.Invoke(this, (MouseButton)b);
        };
        scroll = (_, x, y) => Scroll?.Invoke(this, new ScrollWheel((float)x, (float)y));
        Glfw.glfwSetCursorPosCallback(handle, move);
        Glfw.glfwSetMouseButtonCallback(handle, button);
        Glfw.glfwSetScrollCallback(handle, scroll);
    }
}

/// <summary>A pad in GLFW's gamepad mapping, read once per DoEvents. GLFW has no rumble, so it
/// has no motors.</summary>
internal sealed unsafe class GlfwPad(int jid) : IGamepad
{
    private Button[] buttons = Array.Empty<Button>();
    private Thumbstick[] sticks = Array.Empty<Thumbstick>();
    private Trigger[] triggers = Array.Empty<Trigger>();

    public string Name => Marshal.PtrToStringUTF8(Glfw.glfwGetGamepadName(jid)) ?? "";
    public bool IsConnected { get; private set; }
    public IReadOnlyList<Button> Buttons => buttons;
    public IReadOnlyList<Thumbstick> Thumbsticks => sticks;
    public IReadOnlyList<Trigger> Triggers => triggers;
    public IReadOnlyList<IMotor> VibrationMotors => Array.Empty<IMotor>();

    internal void Poll()
    {
        Glfw.GamepadState s;
        IsConnected = Glfw.glfwJoystickIsGamepad(jid) != 0 && Glfw.glfwGetGamepadState(jid, &s) != 0;
        if (!IsConnected) return;
        buttons = new Button[15];
        for (var i = 0; i < 15; i++) buttons[i] = new Button((ButtonName)i, i, s.Buttons[i] == Glfw.Press);
        sticks = new[] { new Thumbstick(0, s.Axes[0], s.Axes[1]), new Thumbstick(1, s.Axes[2], s.Axes[3]) };
        // GLFW's triggers rest at -1; Silk's at 0.
        triggers = new[] { new Trigger(0, (s.Axes[4] + 1) / 2), new Trigger(1, (s.Axes[5] + 1) / 2) };
    }
}
