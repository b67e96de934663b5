/*
 * Starts the game on the PC: reads options from the command line and TUFFY_TEST_ARGS, loads the
 * config, applies overrides and finds the game root. It then patches each
 * Sce.PlayStation.HighLevel DLL and app.exe in memory through GamePatcher and loads the bytes as
 * assemblies. These are kept by name in gameAssemblies, which the Resolve handler checks first
 * when the default load context cannot find a reference. After Platform.Init, the enhancement
 * hooks and a move of the working directory to the game root, the app assembly's entry point runs.
 * Exit codes: 3 for bad options or config, 2 for missing or unloadable game files, 1 for a game
 * crash, 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using PsmPc;
using Tuffy.Core;
using Tuffy.Core.Saves;

namespace TuffyPC;

static class Program
{
    /// <summary>Patched game assemblies, by name.</summary>
    static readonly Dictionary<string, Assembly> gameAssemblies = new(StringComparer.OrdinalIgnoreCase);

    [STAThread]
    static int Main(string[] args)
    {
        // SDL2.dll lives in runtime/<rid>/native/ (dotnet publish convention) — tell the loader
        NativeLibs.UseReleaseFolder();

        // Invariant culture is set for new threads and for this one, so number formatting and
        // parsing do not follow the user's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        var extra = Environment.GetEnvironmentVariable("TUFFY_TEST_ARGS");
        // Extra arguments are split on spaces and appended after the real ones, so they win for
        // options given twice; a value containing a space cannot be passed this way.
        if (!string.IsNullOrEmpty(extra)) args = args.Concat(extra.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();

        string? gamePath = null, configPath = null;
        double? scale = null;
        bool? fullscreen = null;
        int? preview = null;
        bool fixedStep = false;

        try
        {
            // Options are read left to right and a later one overrides an earlier one; any
            // argument not starting with -- is taken as the game path, the last one winning.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Next advances i past the value it consumes; a missing value throws, and that
                // exception, like any parse failure, ends Main with exit code 3.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");
                switch (a)
                {
                    case "--scale": scale = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--verbose": Platform.Verbose = true; break;
                    case "--config": configPath = Path.GetFullPath(Next()); break;
                    case "--data": Paths.DataDir = Next(); break;
                    case "--windowed": fullscreen = false; break;
                    case "--fullscreen": fullscreen = true; break;
                    case "--preview": preview = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--fixed-step": fixedStep = true; break;
                    case "--ending":
                        string e = Next();
                        // Setting Ending at all, even to none, makes Ending.HasValue true, which
                        // later blocks the stats and death-count saves.
                        Enhancements.Ending = e switch { "none" => 0, "some" => 54, "all" => 108,
                            _ => throw new ArgumentException($"--ending {e}: use none, some or all") };
                        break;
                    case "--shot-window": DebugHooks.ShotWindow = true; break;
                    case "--shots": DebugHooks.ShotDir = Path.GetFullPath(Next()); break;
                    case "--shot-every": DebugHooks.ShotEvery = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--exit-after": DebugHooks.ExitAfter = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--script": DebugHooks.SetScript(Next()); break;
                    case "--fps": Platform.TargetFps = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                    default:
                        if (a.StartsWith("--")) throw new ArgumentException($"unknown option {a}");
                        gamePath = a; break;
                }
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("[tuffypc] " + ex.Message); return 3; }

        Log.Start("game", toStdout: true);
        Config cfg = Config.Load(configPath ?? Paths.ConfigPath);
        // Log is started first so a config error is reported through it; a config that failed to
        // load stops Main with 3 before any override is applied.
        if (cfg.LoadError is { } cfgErr) { Log.Error("config error: " + cfgErr); return 3; }
        if (scale != null) cfg.Display.WindowScale = scale.Value;
        // --fullscreen turns windowed into borderless but keeps any other non-windowed mode
        // already configured; --windowed always forces windowed.
        if (fullscreen != null)
            cfg.Display.Mode = fullscreen.Value ? (cfg.Display.Mode == "windowed" ? "borderless" : cfg.Display.Mode) : "windowed";
        // Runs after the command-line overrides, so those values pass through Normalize as well.
        cfg.Normalize();

        // Game root precedence: the path argument, then the configured game folder if it holds the
        // game, then the legacy folder search; whichever is picked is checked again below.
        gamePath ??= Paths.HasGame(Paths.GameDir(cfg)) ? Paths.GameDir(cfg) : Paths.FindLegacyGameDir();
        if (gamePath == null || !Paths.HasGame(gamePath))
        {
            Log.Error("game files not found (no Application\\app.exe). Run TuffyLauncher to import the game.");
            return 2;
        }
        gamePath = Path.GetFullPath(gamePath);
        Log.Info("game root: " + gamePath);

        Directory.CreateDirectory(Paths.DocumentsDir(gamePath));

        // A null preview compares as false, as do zero and negative values. For --preview 5,
        // ExitAfter becomes 300 and the script becomes "400:Start", replacing any --exit-after or
        // --script given on the command line.
        if (preview > 0)
        {
            DebugHooks.ExitAfter = preview.Value * 60;
            DebugHooks.SetScript("400:Start"); // skip the platform logos into the game
        }

        var opt = new PatchOptions { Enhancements = cfg.Enhancements, FixedStep = fixedStep };
        // With practice mode or a forced ending, block the stats and death-count saves.
        if (cfg.Enhancements.Practice || Enhancements.Ending.HasValue)
            foreach (string f in new[] { "stats.dat", "deathCount.dat" }) SaveShim.BlockedFiles.Add(f);
        try
        {
            string app = Paths.ApplicationDir(gamePath);
            // The HighLevel DLLs are patched and loaded first and app.exe last, all with the same
            // PatchOptions.
            foreach (string dll in Directory.GetFiles(app, "Sce.PlayStation.HighLevel.*.dll")
                                            .Append(Path.Combine(app, "app.exe")))
            {
                byte[] image = GamePatcher.Patch(dll, opt);
                // Loading from the returned bytes leaves the files on disk unmodified; a failure
                // in any file aborts with exit code 2.
                Assembly asm = Assembly.Load(image);
                gameAssemblies[asm.GetName().Name!] = asm;
            }
        }
        catch (Exception ex)
        {
            Log.Error("could not load the game files: " + ex);
            return 2;
        }

        // resolve the game's references to the patched copies and our own assemblies
        AssemblyLoadContext.Default.Resolving += Resolve;

        // The platform stashes render/event callbacks from static constructors — start it before the CLR
        // touches the game types.
        Platform.Init(gamePath, RuntimeSettings.From(cfg));
        // Install the enhanced-mode runtime hooks before the game starts.
        Enhancements.InstallRuntimeHooks(cfg.Enhancements, gameAssemblies["app"]);
        // Sandbox paths were made relative to the game root.
        Directory.SetCurrentDirectory(gamePath);

        // Looked up under "app", the simple name of the patched app.exe.
        MethodInfo entry = gameAssemblies["app"].EntryPoint ?? throw new InvalidOperationException("app.exe has no entry point");
        try
        {
            // A Main that takes parameters gets an empty string array, not this program's
            // arguments.
            entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { Array.Empty<string>() });
        }
        catch (TargetInvocationException tie) when (tie.InnerException != null)
        {
            // Only exceptions thrown inside the game's entry point land here; the report goes to
            // the log and to crash.log, and a failure writing that file is ignored so the exit
            // code stays 1.
            Log.Error("the game crashed:\n" + tie.InnerException);
            try { Directory.CreateDirectory(Paths.LogsDir); File.WriteAllText(Path.Combine(Paths.LogsDir, "crash.log"), tie.InnerException.ToString()); } catch { }
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Called only when the default context cannot find an assembly. Patched game assemblies come
    /// first. Sce.PlayStation.Core, Tuffy.Core and TuffyPC map to assemblies already loaded here,
    /// and framework names load by simple name alone, dropping the version and token the patcher
    /// wrote. Anything else, or a framework load that throws, returns null so the load fails
    /// normally.
    /// </summary>
    static Assembly? Resolve(AssemblyLoadContext ctx, AssemblyName name)
    {
        if (gameAssemblies.TryGetValue(name.Name!, out Assembly? a)) return a;
        if (name.Name == "Sce.PlayStation.Core") return typeof(Sce.PlayStation.Core.Graphics.GraphicsContext).Assembly;
        if (name.Name == "Tuffy.Core") return typeof(Config).Assembly;
        if (name.Name == "TuffyPC") return typeof(Enhancements).Assembly;
        if (GamePatcher.FrameworkNames.Contains(name.Name!))
        {
            try { return ctx.LoadFromAssemblyName(new AssemblyName(name.Name!)); } catch { }
        }
        return null;
    }
}

static class RuntimeSettings
{
    /// <summary>
    /// Built from the config after Normalize; the title is fixed, the audio levels, deadzone and
    /// rumble are narrowed to float, and every other value is passed through unchanged.
    /// </summary>
    public static RuntimeOptions From(Config cfg) => new()
    {
        Title = "Tuffy the Corgi and the Tower of Bones",
        Mode = cfg.Display.Mode,
        Monitor = cfg.Display.Monitor,
        WindowScale = cfg.Display.WindowScale,
        FullscreenResolution = cfg.Display.FullscreenResolution,
        IntegerScaling = cfg.Display.IntegerScaling,
        Filter = cfg.Display.Filter,
        Aspect = cfg.Display.Aspect,
        Borders = cfg.Display.Borders,
        Vsync = cfg.Display.Vsync,
        ShowFps = cfg.Display.ShowFps,
        Master = (float)cfg.Audio.Master,
        Music = (float)cfg.Audio.Music,
        Sfx = (float)cfg.Audio.Sfx,
        AudioDevice = cfg.Audio.Device,
        MuteInBackground = cfg.Audio.MuteInBackground,
        MouseAsTouch = cfg.Input.MouseAsTouch,
        MenuNavigation = cfg.Input.MenuNavigation,
        Deadzone = (float)cfg.Input.Deadzone,
        Rumble = (float)cfg.Input.Rumble,
        Keys = cfg.Input.Keys,
        Pad = cfg.Input.Pad,
        DebugOverlay = cfg.Enhancements.DebugOverlay,
    };
}
