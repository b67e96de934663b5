namespace Tuffy.Core;

/// <summary>
/// Where things live. The data folder holds config.json, logs/, backups/ and the imported game
/// (game/); a game root holds Application/app.exe and keeps its saves in Documents/.
/// </summary>
public static class Paths
{
    /// <summary>The folder of the running program; the launcher and TuffyPC share it.</summary>
    public static string ExeDir => AppContext.BaseDirectory;

    private static string? dataDir;

    /// <summary>
    /// data/ beside the programs when portable.txt stands there, else a folder under the user's
    /// local application data. --data and --portable set it.
    /// </summary>
    public static string DataDir
    {
        get => dataDir ??= File.Exists(Path.Combine(ExeDir, "portable.txt"))
            ? Path.Combine(ExeDir, "data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TuffyPC");
        set => dataDir = Path.GetFullPath(value);
    }

    /// <summary>True when the data folder is the data/ beside the programs.</summary>
    public static bool Portable => Same(DataDir, Path.Combine(ExeDir, "data"));

    public static string ConfigPath => Path.Combine(DataDir, "config.json");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string BackupsDir => Path.Combine(DataDir, "backups");
    /// <summary>The port's own art (splash, icons) beside the programs.</summary>
    public static string ArtDir => Path.Combine(ExeDir, "art");
    public static string DefaultGameDir => Path.Combine(DataDir, "game");

    public static string GameDir(Config cfg) =>
        string.IsNullOrEmpty(cfg.Game.GameDir) ? DefaultGameDir : cfg.Game.GameDir;

    public static bool HasGame(string? root) =>
        !string.IsNullOrEmpty(root) && File.Exists(Path.Combine(ApplicationDir(root), "app.exe"));

    public static string ApplicationDir(string root) => Path.Combine(root, "Application");
    public static string DocumentsDir(string root) => Path.Combine(root, "Documents");

    /// <summary>The earlier standalone setup kept the game beside the programs; null when it
    /// isn't there.</summary>
    public static string? FindLegacyGameDir() => HasGame(ExeDir) ? Path.GetFullPath(ExeDir) : null;

    /// <summary>The path with the home folder shown as ~, so no user name is shown or
    /// reported.</summary>
    public static string Anonymize(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/', '\\');
        if (home.Length > 1 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            && (path.Length == home.Length || path[home.Length] is '/' or '\\'))
            return "~" + path[home.Length..];
        return path;
    }

    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
