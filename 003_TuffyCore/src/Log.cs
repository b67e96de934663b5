namespace Tuffy.Core;

/// <summary>
/// One log file per run and program in the logs folder, lines as "[HH:mm:ss] info: …".
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static StreamWriter? file;
    private static bool stdout = true;
    /// <summary>The console as it was first met, so lines still reach it when the game's own
    /// console output is turned into log lines.</summary>
    private static readonly TextWriter Console0 = Console.Out;

    public static void Start(string name, bool toStdout)
    {
        lock (Gate)
        {
            stdout = toStdout;
            file?.Dispose();
            file = null;
            try
            {
                Directory.CreateDirectory(Paths.LogsDir);
                var path = Path.Combine(Paths.LogsDir, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                // Shared, so the launcher can read the game's log while the game still writes it.
                file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("log: " + e.Message);
            }
        }
    }

    public static void Info(string message) => Write("info", message);
    public static void Error(string message) => Write("error", message);

    private static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {level}: {message}";
        lock (Gate)
        {
            file?.WriteLine(line);
            if (stdout || file == null) Console0.WriteLine(line);
        }
    }

    /// <summary>The newest log of a program ("game", "launcher"), or null.</summary>
    public static string? Newest(string name)
    {
        if (!Directory.Exists(Paths.LogsDir)) return null;
        return new DirectoryInfo(Paths.LogsDir).GetFiles(name + "-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>The last n lines of a file; empty when there is no file.</summary>
    public static List<string> Tail(string? path, int n)
    {
        if (path == null || !File.Exists(path)) return new List<string>();
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = new Queue<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > n) lines.Dequeue();
        }
        return lines.ToList();
    }
}
