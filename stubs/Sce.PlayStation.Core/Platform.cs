// Plain stand-in for the PC platform layer of the PSM runtime (PsmPc). It has no window, renderer,
// audio device or pad: it counts frames, runs the per-frame hooks, presses scripted buttons, keeps
// a deterministic clock and writes a log line where a device would act.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Sce.PlayStation.Core.Input;
using Silk.NET.Input;
using Tuffy.Core;

namespace PsmPc;

/// <summary>The settings TuffyPC hands the runtime, from config.json.</summary>
public sealed class RuntimeOptions
{
    public string Title = "";
    public string Mode = "windowed", Monitor = "", FullscreenResolution = "desktop";
    public double WindowScale = 1.5;
    public bool IntegerScaling, Vsync = true, ShowFps, MuteInBackground, MouseAsTouch, DebugOverlay;
    public string Filter = "sharp_smooth", Aspect = "original", Borders = "black", AudioDevice = "default", MenuNavigation = "snap";
    public float Master = 1, Music = 1, Sfx = 1, Deadzone = 0.5f, Rumble;
    public Dictionary<string, string[]> Keys = new();
    public Dictionary<string, string> Pad = new();
}

public static class Platform
{
    public static bool Verbose;
    /// <summary>Frames are paced to this rate; 0 runs them as fast as they come.</summary>
    public static double TargetFps = 60;
    public static RuntimeOptions Options { get; private set; } = new();
    /// <summary>Run after every frame of the game, in order.</summary>
    public static readonly List<Action> FrameHooks = new();

    private static readonly Stopwatch Pace = new();

    public static void Init(string root, RuntimeOptions options)
    {
        Options = options;
        // The game's console output is its log, as on the device's debug console.
        Console.SetOut(new LogWriter());
        Log.Info($"runtime: {options.Title}, {options.Mode} x{options.WindowScale}, {options.Filter}, " +
                 $"volume {options.Master:0.##}/{options.Music:0.##}/{options.Sfx:0.##} (no display or audio device here)");
        Pace.Restart();
    }

    /// <summary>No monitors are known to this stand-in.</summary>
    public static List<(string name, List<string> modes)> ListMonitors() => new();

    internal static void EndFrame()
    {
        var f = ++DebugHooks.Frame;
        foreach (var hook in FrameHooks.ToList()) hook();
        GamePad.Set(DebugHooks.ButtonsAt(f));
        if (f % 60 == 0)
            foreach (var text in Overlay.Providers.Select(p => p()).Where(t => t != null))
                Log.Info($"overlay: {text}");
        if (DebugHooks.ShotDir != null && DebugHooks.ShotEvery > 0 && f % DebugHooks.ShotEvery == 0)
            DebugHooks.WriteShot(f);
        if (TargetFps > 0)
        {
            var wait = f / TargetFps - Pace.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        if (DebugHooks.ExitAfter > 0 && f >= DebugHooks.ExitAfter)
        {
            Log.Info($"exit after {f} frames");
            Environment.Exit(0);
        }
    }

    private sealed class LogWriter : TextWriter
    {
        private readonly StringBuilder line = new();
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char c)
        {
            if (c == '\n') { Log.Info(line.ToString().TrimEnd('\r')); line.Clear(); }
            else line.Append(c);
        }
    }
}

public static class DebugHooks
{
    /// <summary>Frames the game has finished.</summary>
    public static int Frame;
    public static bool ShotWindow;
    public static string? ShotDir;
    public static int ShotEvery;
    public static int ExitAfter;

    private static readonly List<(int Frame, GamePadButtons Button)> Script = new();

    /// <summary>"frame:Button" entries, separated by ';' or ',' ("400:Start;460:Cross"): each
    /// button is held for that one frame.</summary>
    public static void SetScript(string script)
    {
        Script.Clear();
        foreach (var entry in script.Split(';', ',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = entry.Split(':');
            if (kv.Length != 2 || !int.TryParse(kv[0], out var f) || !Enum.TryParse<GamePadButtons>(kv[1], true, out var b))
                throw new ArgumentException($"bad script entry \"{entry}\": use frame:Button");
            Script.Add((f, b));
        }
    }

    internal static GamePadButtons ButtonsAt(int frame) =>
        Script.Where(s => s.Frame == frame).Aggregate((GamePadButtons)0, (a, s) => a | s.Button);

    /// <summary>A blank 960x544 frame (there is no renderer to read one from), as a BMP.</summary>
    internal static void WriteShot(int frame)
    {
        const int w = 960, h = 544, size = 54 + w * h * 3;
        var bmp = new byte[size];
        "BM"u8.CopyTo(bmp);
        BitConverter.TryWriteBytes(bmp.AsSpan(2), size);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), w);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), h);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        Directory.CreateDirectory(ShotDir!);
        File.WriteAllBytes(Path.Combine(ShotDir!, $"frame-{frame:D5}.bmp"), bmp);
    }
}

public static class Overlay
{
    /// <summary>Lines for the on-screen overlay; null shows nothing.</summary>
    public static readonly List<Func<string?>> Providers = new();
}

/// <summary>
/// What TuffyPC's --fixed-step maps the game's Stopwatch calls to: time counted in frames at 60
/// per second, so a run times the same on any machine.
/// </summary>
public static class TestClock
{
    private sealed class State { public bool Running; public int Since; public long Frames; }
    private static readonly ConditionalWeakTable<Stopwatch, State> States = new();

    private static State Of(Stopwatch sw) => States.GetOrCreateValue(sw);
    private static long Frames(Stopwatch sw) => Of(sw) is var s && s.Running ? s.Frames + DebugHooks.Frame - s.Since : s.Frames;

    public static Stopwatch StartNew()
    {
        var sw = new Stopwatch();
        Start(sw);
        return sw;
    }

    public static void Start(Stopwatch sw)
    {
        var s = Of(sw);
        if (s.Running) return;
        s.Running = true;
        s.Since = DebugHooks.Frame;
    }

    public static void Stop(Stopwatch sw)
    {
        var s = Of(sw);
        s.Frames = Frames(sw);
        s.Running = false;
    }

    public static void Reset(Stopwatch sw)
    {
        var s = Of(sw);
        s.Running = false;
        s.Frames = 0;
    }

    public static void Restart(Stopwatch sw)
    {
        Reset(sw);
        Start(sw);
    }

    public static bool IsRunning(Stopwatch sw) => Of(sw).Running;
    public static TimeSpan Elapsed(Stopwatch sw) => TimeSpan.FromSeconds(Frames(sw) / 60.0);
    public static long ElapsedMilliseconds(Stopwatch sw) => Frames(sw) * 1000 / 60;
    public static long ElapsedTicks(Stopwatch sw) => Frames(sw) * Stopwatch.Frequency / 60;
}

public static class InputState
{
    /// <summary>There is no pad motor here: the pulse is logged.</summary>
    public static void Rumble(float strength, int ms) => Log.Info($"rumble {strength:0.00} for {ms} ms");

    /// <summary>The key for a config key name, as the launcher names them; null for none.</summary>
    public static Key? ParseKey(string name) => name switch
    {
        [var d] when char.IsAsciiDigit(d) => Key.Number0 + (d - '0'),
        "left_ctrl" => Key.ControlLeft,
        "right_ctrl" => Key.ControlRight,
        "left_shift" => Key.ShiftLeft,
        "right_shift" => Key.ShiftRight,
        "left_alt" => Key.AltLeft,
        "right_alt" => Key.AltRight,
        "page_up" => Key.PageUp,
        "page_down" => Key.PageDown,
        _ => Enum.TryParse<Key>(name, true, out var k) && k != Key.Unknown && !int.TryParse(name, out _) ? k : null,
    };

    /// <summary>A pad button, or a trigger index (0 left, 1 right), for a config pad name; a
    /// name that is neither gives (null, -1).</summary>
    public static (ButtonName?, int) ParsePad(string? name) => name switch
    {
        "a" => (ButtonName.A, -1), "b" => (ButtonName.B, -1), "x" => (ButtonName.X, -1), "y" => (ButtonName.Y, -1),
        "left_shoulder" => (ButtonName.LeftBumper, -1), "right_shoulder" => (ButtonName.RightBumper, -1),
        "start" => (ButtonName.Start, -1), "back" => (ButtonName.Back, -1), "guide" => (ButtonName.Home, -1),
        "left_stick" => (ButtonName.LeftStick, -1), "right_stick" => (ButtonName.RightStick, -1),
        "dpad_up" => (ButtonName.DPadUp, -1), "dpad_down" => (ButtonName.DPadDown, -1),
        "dpad_left" => (ButtonName.DPadLeft, -1), "dpad_right" => (ButtonName.DPadRight, -1),
        "left_trigger" => (null, 0), "right_trigger" => (null, 1),
        _ => (null, -1),
    };
}

/// <summary>The launcher's sounds: handles are handed out and what a device would play is
/// logged.</summary>
public static class LauncherAudio
{
    private static readonly List<int> Sizes = new();

    public static void Configure(float master, float music, float sfx, string device) =>
        Log.Info($"audio: volume {master:0.##}/{music:0.##}/{sfx:0.##} on {device}");

    /// <summary>Output devices besides "default": none here.</summary>
    public static IEnumerable<string> Devices() => Array.Empty<string>();

    public static int LoadMusic(byte[] data) => Load(data);
    public static int LoadSound(byte[] data) => Load(data);

    private static int Load(byte[] data)
    {
        Sizes.Add(data.Length);
        return Sizes.Count - 1;
    }

    public static void Play(int handle, float volume, bool loop = false)
    {
        if (Platform.Verbose) Log.Info($"audio: play #{handle} ({Sizes[handle]} bytes) at {volume:0.##}{(loop ? ", looped" : "")}");
    }

    public static void Stop(int handle)
    {
        if (Platform.Verbose) Log.Info($"audio: stop #{handle}");
    }

    public static void Update() { }
}

public static class Audio
{
    public static void Shutdown() => Log.Info("audio: shut down");
}

public static class NativeLibs
{
    /// <summary>The real runtime points the loader at its native folder; nothing native is
    /// loaded here.</summary>
    public static void UseReleaseFolder() { }
}
