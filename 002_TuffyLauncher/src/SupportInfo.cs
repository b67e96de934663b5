/*
 * Builds the plain-text support report line by line: version, system, GPU, monitors, controllers,
 * game-file status, the anonymised data folder and the settings that differ from a fresh Config.
 * For the settings, both configs are serialised to JSON trees with the same snake_case naming as
 * config.json. The two trees are then walked side by side, and each differing leaf is listed as a
 * dotted path.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tuffy.Core;

namespace TuffyLauncher;

/// <summary>The report "copy support info" puts on the clipboard. Paths are anonymised, so it
/// holds no user names.</summary>
public static class SupportInfo
{
    public static string Version
    {
        get
        {
            var v = typeof(SupportInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string Build(Config cfg, string renderer, IEnumerable<string> monitors, IEnumerable<string> pads, string gameStatus)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Tuffy launcher {Version} (unofficial PC port)");
        sb.AppendLine($"system: {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine("gpu: " + (string.IsNullOrEmpty(renderer) ? "unknown" : renderer));
        sb.AppendLine("monitors: " + List(monitors));
        sb.AppendLine("controllers: " + List(pads));
        sb.AppendLine("game files: " + gameStatus);
        sb.AppendLine("data folder: " + Paths.Anonymize(Paths.DataDir) + (Paths.Portable ? " (portable)" : ""));
        sb.AppendLine("settings changed from the defaults:");
        // A new Config holds the defaults, so only the user's changes differ from it.
        var changed = Diff(Tree(cfg), Tree(new Config()), "").ToList();
        foreach (var line in changed) sb.AppendLine("  " + line);
        if (changed.Count == 0) sb.AppendLine("  none");
        return sb.ToString();
    }

    private static string List(IEnumerable<string> items)
    {
        // Null or empty names are dropped, so a list of only blanks reads "none".
        var l = items.Where(s => !string.IsNullOrEmpty(s)).ToList();
        return l.Count == 0 ? "none" : string.Join(", ", l);
    }

    private static JsonNode? Tree(Config c) =>
        JsonSerializer.SerializeToNode(c, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

    /// <summary>"section.key: value" for each leaf that differs, paths anonymised.</summary>
    private static IEnumerable<string> Diff(JsonNode? now, JsonNode? def, string path)
    {
        if (now is JsonObject o)
        {
            // Keys are taken from the current tree only; a key the defaults lack gets a null
            // default and is always listed.
            foreach (var (k, v) in o)
                foreach (var d in Diff(v, (def as JsonObject)?[k], path == "" ? k : path + "." + k)) yield return d;
            yield break;
        }
        // Arrays and numbers are compared as whole JSON text, so rebinding cross gives one line
        // such as input.keys.cross: ["x"]. Only a plain string value is anonymised; anything else
        // is printed as its JSON.
        var a = now?.ToJsonString() ?? "null";
        if (a != (def?.ToJsonString() ?? "null"))
            yield return $"{path}: {(now is JsonValue v && v.TryGetValue(out string? s) ? Paths.Anonymize(s) : a)}";
    }
}
