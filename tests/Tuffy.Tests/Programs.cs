/*
 * Finds the repository's bin folder and runs the built programs from it as child processes.
 * FindRoot walks up from the test assembly's folder to the first directory holding Tuffy.slnx, and
 * Bin is computed from it once, when Programs is first used. GameCopy and Run both build their
 * paths from Bin.
 */
using System.Diagnostics;

namespace Tuffy.Tests;

/// <summary>Runs the built programs from bin/ as a user would.</summary>
public static class Programs
{
    public static readonly string Bin = Path.Combine(FindRoot(), "bin");

    private static string FindRoot()
    {
        // If no ancestor holds the solution file, the throw surfaces as a
        // TypeInitializationException the first time Programs is used.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Tuffy.slnx"))) return d.FullName;
        throw new DirectoryNotFoundException("Tuffy.slnx");
    }

    /// <summary>A fresh copy of the stand-in game (its Application/, without saves) in the test's
    /// folder.</summary>
    public static string GameCopy(TestDir t, string name = "copy")
    {
        var to = t.P(name);
        var from = Path.Combine(Bin, "game-copy");
        // Only files under Application are copied, so saves beside it in game-copy stay behind;
        // relative paths keep the Application prefix.
        foreach (var f in Directory.GetFiles(Path.Combine(from, "Application"), "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
        return to;
    }

    public static (int Code, string Out) Run(string program, IEnumerable<string> args, Dictionary<string, string>? env = null, int seconds = 60)
    {
        // Without a display the launcher gets a virtual one.
        var xvfb = program == "TuffyLauncher" && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
        // Under xvfb-run, -a picks a free display number before dotnet runs the program's DLL.
        var psi = new ProcessStartInfo(xvfb ? "xvfb-run" : "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        if (xvfb) foreach (var a in new[] { "-a", "dotnet" }) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(Path.Combine(Bin, program + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        // up and block the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(seconds * 1000))
        {
            // Kill(true) ends the whole process tree, including processes started under xvfb-run.
            p.Kill(true);
            throw new TimeoutException(program + " did not end");
        }
        return (p.ExitCode, output + err.Result);
    }
}
