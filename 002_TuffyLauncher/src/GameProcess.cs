using System.Diagnostics;
using Tuffy.Core;

namespace TuffyLauncher;

/// <summary>
/// TuffyPC, started from beside the launcher with the launcher's data folder. Finished() reports
/// each exit once.
/// </summary>
public sealed class GameProcess
{
    private Process? proc;

    public static string GameExe => Path.Combine(Paths.ExeDir, OperatingSystem.IsWindows() ? "TuffyPC.exe" : "TuffyPC");

    public bool Running => proc is { HasExited: false };
    public int? ExitCode { get; private set; }
    public DateTime StartedAt { get; private set; }

    public bool Start(string[] extra, out string error)
    {
        error = "";
        // Started the way the launcher itself was: through dotnet when it runs the launcher's
        // dll, else as TuffyPC's own executable.
        var host = Environment.ProcessPath ?? "";
        var viaDotnet = Path.GetFileNameWithoutExtension(host) == "dotnet";
        var psi = new ProcessStartInfo(viaDotnet ? host : GameExe) { UseShellExecute = false, WorkingDirectory = Paths.ExeDir };
        if (viaDotnet) psi.ArgumentList.Add(Path.Combine(Paths.ExeDir, "TuffyPC.dll"));
        psi.ArgumentList.Add("--data");
        psi.ArgumentList.Add(Paths.DataDir);
        foreach (var a in extra) psi.ArgumentList.Add(a);
        try
        {
            proc = Process.Start(psi);
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
        if (proc == null)
        {
            error = "no process";
            return false;
        }
        ExitCode = null;
        StartedAt = DateTime.Now;
        return true;
    }

    /// <summary>True once, on the first call after the game has ended.</summary>
    public bool Finished()
    {
        if (proc is not { HasExited: true }) return false;
        ExitCode = proc.ExitCode;
        proc.Dispose();
        proc = null;
        return true;
    }
}
