/*
 * Starts the launcher. It sets up native library loading and invariant culture, then builds
 * Options from environment variables and command-line switches. It runs App and turns any escaping
 * exception into a log entry, a message box and exit code 1.
 */
using System.Globalization;
using PsmPc;
using Tuffy.Core;

namespace TuffyLauncher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        PsmPc.NativeLibs.UseReleaseFolder();

        // The whole app runs in invariant culture, so number formatting never
        // depends on the user's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        var opts = new Options
        {
            Screen = Environment.GetEnvironmentVariable("TUI_SCREEN"),
            Shot = Environment.GetEnvironmentVariable("TUI_SHOT"),
        };
        // A missing or non-numeric value leaves ShotFrames at its default.
        if (int.TryParse(Environment.GetEnvironmentVariable("TUI_SHOT_FRAMES"), out var sf)) opts.ShotFrames = sf;

        // Unknown arguments are ignored and "--data" without a following value does nothing.
        // "--portable" and "--data" both set DataDir, so the last one wins.
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--fullscreen": opts.Fullscreen = true; break;
                case "--play": opts.Play = true; break;
                case "--reimport": opts.Reimport = true; break;
                case "--portable": Paths.DataDir = Path.Combine(Paths.ExeDir, "data"); break;
                case "--data": if (i + 1 < args.Length) Paths.DataDir = args[++i]; break;
            }

        try
        {
            return new App().Run(opts);
        }
        catch (Exception e)
        {
            Log.Error("launcher crashed: " + e);
            // A failing message box is swallowed, so exit code 1 is still returned.
            try { NativeDialogs.Message("The launcher crashed:\n\n" + e.Message + "\n\nDetails are in the logs folder.", "Tuffy launcher"); } catch { }
            return 1;
        }
    }
}
