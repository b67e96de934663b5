using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tuffy.Core;

/// <summary>
/// config.json in the data folder, shared by the launcher (which edits it) and TuffyPC (which
/// reads it at start). Property names are snake_case in the file.
/// </summary>
public sealed class Config
{
    public DisplaySection Display { get; set; } = new();
    public AudioSection Audio { get; set; } = new();
    public InputSection Input { get; set; } = new();
    public EnhancementsSection Enhancements { get; set; } = new();
    public LauncherSection Launcher { get; set; } = new();
    public GameSection Game { get; set; } = new();

    /// <summary>Why the file could not be read; null when it was read or was missing.</summary>
    [JsonIgnore]
    public string? LoadError { get; private set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    /// <summary>
    /// A missing file gives the defaults. A file that can't be read or parsed gives the defaults
    /// too, with LoadError saying why, so the caller decides whether to go on.
    /// </summary>
    public static Config Load(string path)
    {
        if (!File.Exists(path)) return new Config();
        try
        {
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(path), Json)
                      ?? throw new JsonException("the file is empty");
            cfg.Normalize();
            return cfg;
        }
        catch (Exception e)
        {
            return new Config { LoadError = e.Message };
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written beside the file first, so a failed write never leaves half a config.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>Brings every value into the range or set of choices that the launcher offers.</summary>
    public void Normalize()
    {
        Display ??= new();
        Audio ??= new();
        Input ??= new();
        Enhancements ??= new();
        Launcher ??= new();
        Game ??= new();

        var d = Display;
        d.Mode = OneOf(d.Mode, "windowed", "borderless", "exclusive");
        d.Monitor ??= "";
        d.WindowScale = double.IsFinite(d.WindowScale) ? Math.Clamp(d.WindowScale, 1, 4) : 1.5;
        if (d.FullscreenResolution is not { } res || (res != "desktop" && !IsSize(res))) d.FullscreenResolution = "desktop";
        d.Filter = OneOf(d.Filter, "sharp_smooth", "nearest", "linear");
        d.Aspect = OneOf(d.Aspect, "original", "fill", "stretch");
        d.Borders = OneOf(d.Borders, "black", "sky", "bricks", "blur");

        var a = Audio;
        a.Master = Unit(a.Master);
        a.Music = Unit(a.Music);
        a.Sfx = Unit(a.Sfx);
        if (string.IsNullOrEmpty(a.Device)) a.Device = "default";

        var i = Input;
        i.MenuNavigation = OneOf(i.MenuNavigation, "snap", "cursor", "off");
        i.Deadzone = double.IsFinite(i.Deadzone) ? Math.Clamp(i.Deadzone, 0.1, 0.9) : 0.5;
        i.Rumble = Unit(i.Rumble);
        i.Glyphs = OneOf(i.Glyphs, "auto", "xbox", "playstation", "nintendo");
        // Every PSM button keeps a row: a missing one gets its default binding back.
        var keys = InputDefaults.Keys();
        var pad = InputDefaults.Pad();
        i.Keys ??= new();
        i.Pad ??= new();
        foreach (var b in InputDefaults.Buttons)
        {
            if (!i.Keys.TryGetValue(b, out var k) || k == null) i.Keys[b] = keys[b];
            else i.Keys[b] = k.Where(s => !string.IsNullOrEmpty(s)).Take(3).ToArray();
            if (!i.Pad.TryGetValue(b, out var p) || p == null) i.Pad[b] = pad[b];
        }

        Enhancements.Preset = OneOf(Enhancements.Preset, "original", "recommended", "custom");

        var l = Launcher;
        l.OnPlay = OneOf(l.OnPlay, "minimize", "close", "stay");
        l.ShortcutTarget = OneOf(l.ShortcutTarget, "launcher", "game");
        l.TextScale = l.TextScale > 1.2 ? 1.5 : 1;
        if (l.Window is not { Length: 2 }) l.Window = new[] { 960, 544 };
        l.Window = new[] { Math.Max(640, l.Window[0]), Math.Max(363, l.Window[1]) };

        var g = Game;
        g.GameDir ??= "";
        g.Source ??= "";
        g.License ??= "";
        g.ContentId ??= "";
        g.Version ??= "";
    }

    /// <summary>The value when it is one of the choices, else the first choice (the default).</summary>
    private static string OneOf(string? v, params string[] choices) => choices.Contains(v) ? v! : choices[0];

    private static double Unit(double v) => double.IsFinite(v) ? Math.Clamp(v, 0, 1) : 1;

    private static bool IsSize(string s) =>
        s.Split('x') is [var w, var h] && int.TryParse(w, out var x) && int.TryParse(h, out var y) && x > 0 && y > 0;
}

public sealed class DisplaySection
{
    public string Mode { get; set; } = "windowed";
    /// <summary>The monitor's name; empty for the primary one.</summary>
    public string Monitor { get; set; } = "";
    public double WindowScale { get; set; } = 1.5;
    public string FullscreenResolution { get; set; } = "desktop";
    public bool IntegerScaling { get; set; }
    public string Filter { get; set; } = "sharp_smooth";
    public string Aspect { get; set; } = "original";
    public string Borders { get; set; } = "black";
    public bool Vsync { get; set; } = true;
    public bool ShowFps { get; set; }

    public DisplaySection Clone() => (DisplaySection)MemberwiseClone();
}

public sealed class AudioSection
{
    public double Master { get; set; } = 1;
    public double Music { get; set; } = 1;
    public double Sfx { get; set; } = 1;
    public string Device { get; set; } = "default";
    public bool MuteInBackground { get; set; }
}

public sealed class InputSection
{
    public bool MouseAsTouch { get; set; }
    public string MenuNavigation { get; set; } = "snap";
    public double Deadzone { get; set; } = 0.5;
    /// <summary>0 is off: the Vita had no rumble.</summary>
    public double Rumble { get; set; }
    public string Glyphs { get; set; } = "auto";
    /// <summary>Up to three key names per PSM button.</summary>
    public Dictionary<string, string[]> Keys { get; set; } = InputDefaults.Keys();
    /// <summary>One pad button name per PSM button.</summary>
    public Dictionary<string, string> Pad { get; set; } = InputDefaults.Pad();
}

public sealed class EnhancementsSection
{
    public string Preset { get; set; } = "original";
    public bool ReduceFlashing { get; set; }
    public bool SkipLogo { get; set; }
    public bool ShowTimer { get; set; }
    public bool Invincible { get; set; }
    public bool PracticeCheckpoints { get; set; }
    public bool DeveloperOptions { get; set; }
    public bool DebugOverlay { get; set; }

    /// <summary>A run that isn't the real game: its stats are not saved.</summary>
    [JsonIgnore]
    public bool Practice => Invincible || PracticeCheckpoints;

    /// <summary>"original" turns every enhancement off, "recommended" turns on reduce flashing and
    /// skip logo only; "custom" keeps the current switches.</summary>
    public void ApplyPreset(string name)
    {
        Preset = name;
        if (name == "custom") return;
        var rec = name == "recommended";
        ReduceFlashing = rec;
        SkipLogo = rec;
        ShowTimer = Invincible = PracticeCheckpoints = DebugOverlay = false;
    }
}

public sealed class LauncherSection
{
    /// <summary>The launcher window's size when it was last closed, as [width, height].</summary>
    public int[] Window { get; set; } = { 960, 544 };
    public bool Fullscreen { get; set; }
    public bool Music { get; set; }
    public string OnPlay { get; set; } = "minimize";
    public string ShortcutTarget { get; set; } = "launcher";
    public double TextScale { get; set; } = 1;
    public bool PhotosensitivityAcknowledged { get; set; }
}

public sealed class GameSection
{
    /// <summary>Empty means the default folder in the data folder.</summary>
    public string GameDir { get; set; } = "";
    public string Source { get; set; } = "";
    public string License { get; set; } = "";
    public string ContentId { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Verified { get; set; }
}

/// <summary>The twelve PSM buttons and their default bindings.</summary>
public static class InputDefaults
{
    public static readonly string[] Buttons =
        { "cross", "circle", "square", "triangle", "l", "r", "start", "select", "up", "down", "left", "right" };

    /// <summary>Arrows turn, Z and space jump, Enter is start.</summary>
    public static Dictionary<string, string[]> Keys() => new()
    {
        ["cross"] = new[] { "z", "space" }, ["circle"] = Array.Empty<string>(), ["square"] = Array.Empty<string>(),
        ["triangle"] = Array.Empty<string>(), ["l"] = Array.Empty<string>(), ["r"] = Array.Empty<string>(),
        ["start"] = new[] { "enter" }, ["select"] = Array.Empty<string>(),
        ["up"] = new[] { "up" }, ["down"] = new[] { "down" }, ["left"] = new[] { "left" }, ["right"] = new[] { "right" },
    };

    public static Dictionary<string, string> Pad() => new()
    {
        ["cross"] = "a", ["circle"] = "b", ["square"] = "x", ["triangle"] = "y",
        ["l"] = "left_shoulder", ["r"] = "right_shoulder", ["start"] = "start", ["select"] = "back",
        ["up"] = "dpad_up", ["down"] = "dpad_down", ["left"] = "dpad_left", ["right"] = "dpad_right",
    };
}
