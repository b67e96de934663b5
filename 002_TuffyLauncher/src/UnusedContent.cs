using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace TuffyLauncher;

public static class UnusedContent
{
    /// Walks assets/ and reports PNGs whose path never appears in game code or in
    /// any .level / .xml file in the package. Pictures are matched against quoted
    /// references, path suffixes and their base name; everything else against the
    /// whole corpus.
    public static List<string> Find(string appDir)
    {
        List<string> code = new();
        // Code = user strings in the game's assemblies.
        foreach (var asmPath in Directory.GetFiles(appDir, "*.exe")
            .Concat(Directory.GetFiles(appDir, "Sce.PlayStation.HighLevel.*.dll")))
            try
            {
                // A file without readable metadata throws and is skipped, so one bad assembly
                // doesn't stop the scan.
                using var fs = File.OpenRead(asmPath);
                using var pe = new PEReader(fs);
                var md = pe.GetMetadataReader();
                // Handle 1 is the first user string, because offset 0 of the user-string heap is
                // the empty entry. GetNextHandle returns nil after the last string.
                for (var h = MetadataTokens.UserStringHandle(1);
                    !h.IsNil; h = md.GetNextHandle(h))
                    code.Add(md.GetUserString(h).Replace('\\', '/'));
            }
            catch { }
        // Level files and XML manifests are read whole.
        foreach (var file in Directory.GetFiles(appDir, "*.level", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(appDir, "*.xml", SearchOption.AllDirectories)))
            code.Add(File.ReadAllText(file).Replace('\\', '/'));

        // Paths never contain a newline, so a match here can't run across two entries.
        var all = string.Join("\n", code);
        var unused = new List<string>();
        var assets = Path.Combine(appDir, "assets");
        foreach (var png in Directory.GetFiles(assets, "*.png", SearchOption.AllDirectories))
        {
            // rel keeps the "assets/" prefix ("assets/UI/x.png"), while relInAssets drops it
            // ("UI/x.png").
            var rel = Path.GetRelativePath(appDir, png).Replace(Path.DirectorySeparatorChar, '/');
            var relInAssets = Path.GetRelativePath(assets, png).Replace(Path.DirectorySeparatorChar, '/');
            bool used;
            if (relInAssets.StartsWith("pictures/"))
            {
                // Real references are the path as a literal string, the same path
                // with a prefix, or the bare base name. A bare substring — e.g. "6"
                // inside "6a.cutscene" — shouldn't keep art alive.
                var sub = relInAssets.Substring("pictures/".Length);
                // The quote, '>' and apostrophe prefixes catch string literals, XML element text
                // and single-quoted values.
                used = code.Any(s => s == sub || s.EndsWith("/" + sub) ||
                        s.Contains('"' + sub) || s.Contains('>' + sub) || s.Contains('\'' + sub)) ||
                    all.Contains(relInAssets);
                // Only files directly under pictures/ can match by base name, and only as a whole
                // string: the string "6" keeps pictures/6.png.
                if (!used && !sub.Contains('/'))
                    used = code.Any(s => s.Equals(Path.GetFileNameWithoutExtension(sub), StringComparison.Ordinal));
            }
            else used = all.Contains(relInAssets) || all.Contains(rel);
            if (!used)
                unused.Add(relInAssets.StartsWith("pictures/") || relInAssets.StartsWith("UI/")
                    ? "assets/" + relInAssets : rel);
        }
        // Sorting keeps the report order stable between runs.
        return unused.OrderBy(x => x).ToList();
    }
}
