/*
 * Turns raw keyboard, mouse and gamepad input into per-frame state that the UI polls. Device
 * events only queue work: key presses become queued actions, and clicks, releases and wheel motion
 * are latched until the next Update. Update runs once per frame, in this order: it replays
 * scripted input, publishes the queued state into pressed, Click, MouseReleased and Wheel, then
 * polls the first connected gamepad and adds pad presses and auto-repeats. Callers then read
 * Pressed, Consume what they handle, and call EndFrame. LastDevice tracks which kind of device was
 * used last, and GlyphDevice builds on it.
 */
using Silk.NET.Input;

namespace TuffyLauncher.UI;

/// <summary>
/// Abstract button actions. Keyboard and gamepad map onto these;
/// the mouse acts as a genuine pointer.
/// </summary>
public enum Act
{
    /// <summary>
    /// None marks keys that have no mapping; the keyboard handler queues nothing for it.
    /// </summary>
    None,
    /// <summary>
    /// Up, Down, Left and Right must stay contiguous and in this order: the repeat check in Update,
    /// (uint)(h - Act.Up) &lt;= 3, selects exactly these four for auto-repeat.
    /// </summary>
    Up,
    Down,
    Left,
    Right,
    Ok,
    Back,
    TabPrev,
    TabNext,
    Play,
    Context,
    Defaults,
}

public sealed class LauncherInput
{
    private readonly IInputContext ctx;
    /// <summary>
    /// Actions that fire this frame. Update rebuilds it, Pressed reads it and Consume removes from
    /// it.
    /// </summary>
    private readonly HashSet<Act> pressed = new();
    /// <summary>
    /// Actions held on the gamepad this frame; comparing them with prevHeld finds new presses.
    /// </summary>
    private readonly HashSet<Act> held = new();
    private readonly HashSet<Act> prevHeld = new();
    /// <summary>
    /// The time from Update's now at which a held action fires again.
    /// </summary>
    private readonly Dictionary<Act, double> repeatAt = new();

    public float MouseX, MouseY;
    public bool MouseMoved;
    public bool Click;
    public bool MouseDown;
    public bool MouseReleased;
    public float Wheel;
    public Device LastDevice = Device.Keyboard;
    public string PadName = "";

    /// <summary>
    /// The latches stay set until the next Update, so a click, release or scroll that arrives
    /// between frames shows up for exactly one frame.
    /// </summary>
    private bool clickQueued, releaseQueued;
    private float wheelQueued;
    public float StickX, StickY, TrigL, TrigR;
    public readonly List<string> DroppedFiles = new();
    public event Action<Key> KeyPressed;

    public Key? LastKey;
    public string LastPadButton;
    private readonly List<Act> queued = new();

    public string GlyphOverride = "auto";
    public readonly HashSet<string> PadButtons = new();
    public readonly HashSet<Key> KeysDown = new();
    public float FramebufferScale = 1f;

    // scripted input for screenshot capture: (frame, act|mouse action)
    public readonly List<(int frame, Act act)> Script = new();
    /// <summary>
    /// For kind "wheel", y is added to the wheel; any other kind moves the pointer to (x, y), and
    /// "click" also queues a left click.
    /// </summary>
    public readonly List<(int frame, string kind, float x, float y)> MouseScript = new();
    /// <summary>
    /// Counts calls to Update; the first call is frame 1, so script frames should start at 1.
    /// </summary>
    private int frameNo = 0;

    public LauncherInput(IInputContext ctx)
    {
        this.ctx = ctx;
        foreach (var k in ctx.Keyboards)
            Hook(k);
        foreach (var m in ctx.Mice)
            Hook(m);
        // Only keyboards and mice connected later get hooked here; gamepads need no hook because
        // Update polls them.
        ctx.ConnectionChanged += (d, on) =>
        {
            if (on)
            {
                if (d is IKeyboard k) Hook(k);
                if (d is IMouse m) Hook(m);
            }
        };
    }

    private void Hook(IKeyboard k)
    {
        k.KeyDown += (_, key, _) =>
        {
            LastDevice = Device.Keyboard;
            LastKey = key;
            KeysDown.Add(key);
            bool shift = k.IsKeyPressed(Key.ShiftLeft) || k.IsKeyPressed(Key.ShiftRight);
            // Tab moves focus like Down, and Shift+Tab like Up.
            Act a = key switch
            {
                Key.W or Key.Up => Act.Up,
                Key.S or Key.Down => Act.Down,
                Key.A or Key.Left => Act.Left,
                Key.D or Key.Right => Act.Right,
                Key.Space or Key.Enter or Key.KeypadEnter => Act.Ok,
                Key.Escape or Key.Backspace => Act.Back,
                Key.Q => Act.TabPrev,
                Key.E => Act.TabNext,
                Key.Tab => shift ? Act.Up : Act.Down,
                Key.F5 => Act.Play,
                _ => Act.None,
            };
            if (a != Act.None)
                queued.Add(a);
            // Fires for every key, mapped or not, after any action is queued.
            KeyPressed?.Invoke(key);
        };
        k.KeyUp += (_, key, _) => KeysDown.Remove(key);
    }

    private void Hook(IMouse m)
    {
        m.MouseMove += (_, p) =>
        {
            // Converts window pixels to canvas units. With FramebufferScale 2, p.X 100, Gfx.OffX
            // 40 and Gfx.Scale 2, x is (200 - 40) / 2 = 80. The 0.01 floor keeps a zero scale from
            // dividing by zero.
            float px = p.X * FramebufferScale, py = p.Y * FramebufferScale;
            float x = (px - Gfx.OffX) / Math.Max(0.01f, Gfx.Scale);
            float y = (py - Gfx.OffY) / Math.Max(0.01f, Gfx.Scale);
            // Jitter of half a canvas unit or less still updates the position, but it does not
            // count as movement and does not take LastDevice away from another device.
            if (Math.Abs(x - MouseX) > 0.5f || Math.Abs(y - MouseY) > 0.5f)
            {
                MouseMoved = true;
                LastDevice = Device.Mouse;
            }
            MouseX = x;
            MouseY = y;
        };
        m.MouseDown += (_, b) =>
        {
            if (b == MouseButton.Left)
            {
                // MouseDown follows the button at once, while Click only turns true at the next
                // Update.
                MouseDown = true;
                clickQueued = true;
                LastDevice = Device.Mouse;
            }
        };
        m.MouseUp += (_, b) =>
        {
            if (b == MouseButton.Left)
            {
                MouseDown = false;
                releaseQueued = true;
            }
        };
        m.Scroll += (_, w) =>
        {
            // accumulate between frames
            wheelQueued += w.Y;
            LastDevice = Device.Mouse;
        };
    }

    public void Update(double now)
    {
        frameNo++;
        // A script entry can fire more than once in the same frame, but pressed is a set, so
        // duplicates collapse.
        foreach (var (f, a) in Script)
            if (f == frameNo)
            {
                queued.Add(a);
                LastDevice = Device.Keyboard;
            }
        foreach (var (f, kind, x, y) in MouseScript)
            if (f == frameNo)
            {
                LastDevice = Device.Mouse;
                if (kind == "wheel")
                    wheelQueued += y;
                else
                {
                    MouseMoved = true;
                    MouseX = x;
                    MouseY = y;
                    if (kind == "click")
                        clickQueued = true;
                }
            }
        // Keyboard and script actions reach pressed only here, so a key event that arrives
        // mid-frame is seen on the next frame.
        pressed.Clear();
        foreach (var q in queued)
            pressed.Add(q);
        queued.Clear();
        Click = clickQueued;
        clickQueued = false;
        MouseReleased = releaseQueued;
        releaseQueued = false;
        Wheel = wheelQueued;
        wheelQueued = 0f;
        // prevHeld keeps last frame's pad actions before held is rebuilt from the live pad state.
        prevHeld.Clear();
        foreach (var h in held)
            prevHeld.Add(h);
        held.Clear();
        PadButtons.Clear();
        StickX = StickY = TrigL = TrigR = 0f;
        // Only the first connected pad is read; the break at the end skips any others.
        foreach (var p in ctx.Gamepads)
            if (p.IsConnected)
            {
                foreach (var b in p.Buttons)
                {
                    if (b.Pressed)
                    {
                        PadButtons.Add(b.Name.ToString());
                        switch (b.Name)
                        {
                            case ButtonName.DPadUp: held.Add(Act.Up); break;
                            case ButtonName.DPadDown: held.Add(Act.Down); break;
                            case ButtonName.DPadLeft: held.Add(Act.Left); break;
                            case ButtonName.DPadRight: held.Add(Act.Right); break;
                            case ButtonName.A: held.Add(Act.Ok); break;
                            case ButtonName.B: held.Add(Act.Back); break;
                            case ButtonName.LeftBumper: held.Add(Act.TabPrev); break;
                            case ButtonName.RightBumper: held.Add(Act.TabNext); break;
                            case ButtonName.Start: held.Add(Act.Play); break;
                            case ButtonName.Y: held.Add(Act.Defaults); break;
                            case ButtonName.X: held.Add(Act.Context); break;
                        }
                    }
                }
                var sticks = p.Thumbsticks;
                if (sticks.Count > 0)
                {
                    StickX = sticks[0].X;
                    StickY = sticks[0].Y;
                    if (sticks[0].X < -0.5f) held.Add(Act.Left);
                    if (sticks[0].X > 0.5f) held.Add(Act.Right);
                    if (sticks[0].Y < -0.5f) held.Add(Act.Up); // sticks report -1 at top
                    if (sticks[0].Y > 0.5f) held.Add(Act.Down);
                }
                // Triggers are read only when the pad reports at least two; otherwise both stay 0.
                if (p.Triggers.Count > 1)
                {
                    TrigL = p.Triggers[0].Position;
                    TrigR = p.Triggers[1].Position;
                }
                PadName = p.Name ?? "";
                break;
            }
        // A newly held action fires at once and then waits 0.38 s. After that, directions repeat
        // every 0.075 s while held, and other actions fire only once per press. For example, Down
        // pressed at now=10.0 fires at 10.0, then at the first frame at or after 10.38, then 0.075
        // s after that frame.
        foreach (var h in held)
        {
            if (!prevHeld.Contains(h))
            {
                pressed.Add(h);
                repeatAt[h] = now + 0.38;
                LastDevice = PadDevice();
                LastPadButton = h.ToString();
            }
            else if (now >= repeatAt.GetValueOrDefault(h) && (uint)(h - Act.Up) <= 3)
            {
                pressed.Add(h);
                repeatAt[h] = now + 0.075;
            }
        }
    }

    /// <summary>
    /// MouseMoved is not cleared by Update, so EndFrame must run after the frame's consumers have
    /// read it.
    /// </summary>
    public void EndFrame() => MouseMoved = false;

    private Device PadDevice()
    {
        // Matches the pad name set earlier in the same Update. PlayStation names are tested before
        // Nintendo names, and an empty or unknown name counts as Xbox.
        var n = PadName.ToLowerInvariant();
        if (n.Contains("dualsense") || n.Contains("dualshock") || n.Contains("playstation")
            || n.Contains("ps4") || n.Contains("ps5") || n.Contains("sony"))
            return Device.PlayStation;
        if (n.Contains("nintendo") || n.Contains("switch") || n.Contains("joy-con") || n.Contains("pro controller"))
            return Device.Nintendo;
        return Device.Xbox;
    }

    /// <summary>Explicit SETTINGS override, or whatever device was touched last.</summary>
    public Device GlyphDevice => GlyphOverride switch
    {
        "xbox" => Device.Xbox,
        "playstation" => Device.PlayStation,
        "nintendo" => Device.Nintendo,
        _ => LastDevice == Device.Mouse ? Device.Keyboard : LastDevice,
    };

    /// <summary>
    /// Stays true for the whole frame unless Consume removes it.
    /// </summary>
    public bool Pressed(Act a) => pressed.Contains(a);

    /// <summary>Remove an action after a handler consumed it, so the focused
    /// widget does not act on the same press a second time.</summary>
    public void Consume(Act a) => pressed.Remove(a);

    public bool AnyPadConnected => ctx.Gamepads.Any(p => p.IsConnected);
    /// <summary>
    /// Null when no pad is connected.
    /// </summary>
    public string FirstPadName => ctx.Gamepads.FirstOrDefault(p => p.IsConnected)?.Name;
    public IGamepad FirstPad => ctx.Gamepads.FirstOrDefault(p => p.IsConnected);
    /// <summary>
    /// Null when no keyboard is present.
    /// </summary>
    public IKeyboard Keyboard => ctx.Keyboards.FirstOrDefault();
}
