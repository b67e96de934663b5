/*
 * Locates copies of the game under given roots and checks a chosen one, filling a DumpCheck that
 * the import step and the result page read. Check picks a route by what the path is: folder
 * layouts, a zip, a PKG, or a licence file by mistake. Encrypted copies (PKG, Vita folder,
 * encrypted RO folder) end in a licence check and then always fail. Decrypted folders and zips go
 * through Verify, which reads every file. It then requires the listed files and takes title,
 * content id and version from app.xml. Every failure goes through Fail, which sets Ok false, an
 * error id and a message.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Tuffy.Core.Import;

public enum SourceKind { None, Folder, Zip, Pkg, Vita }

/// <summary>What a check of the user's copy found.</summary>
public sealed class DumpCheck
{
    /// <summary>
    /// Set true only by Verify, when every file was read and the version is in KnownVersions.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>The files are fine but the version is not a known one: importing is the user's
    /// choice.</summary>
    public bool UnknownVersion { get; set; }
    /// <summary>
    /// Set when an encrypted copy lacks a matching licence, so the caller can offer to supply one.
    /// </summary>
    public bool NeedsLicense { get; set; }
    public SourceKind Kind { get; set; }
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string ContentId { get; set; } = "";
    public string Version { get; set; } = "";
    public int FilesOk { get; set; }
    public int FilesTotal { get; set; }
    public string LicenseSource { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// A short id such as source.none, files.missing or version.unknown; empty when the check
    /// passed.
    /// </summary>
    public string ErrorId { get; set; } = "";
    /// <summary>Where Application/ starts: a folder, or an entry prefix inside the zip.</summary>
    internal string AppRoot { get; set; } = "";

    /// <summary>The sentence the result page shows.</summary>
    public string Summary =>
        !Ok && !UnknownVersion ? Message
        : $"{Title} version {Version}: {FilesOk} of {FilesTotal} files read." +
          (Ok ? "" : $" Version {Version} isn't one this port knows; it may still work.");
}

/// <summary>Finds and checks the user's copy of the game.</summary>
public static class DumpScanner
{
    /// <summary>
    /// Used both as a folder name to look for and as the content id given to the licence match for
    /// Vita folders.
    /// </summary>
    public const string TitleId = "NPNA00177";
    public static readonly string[] KnownVersions = { "1.00" };

    /// <summary>Files, under Application/, that the game or the launcher can't do without.</summary>
    public static readonly string[] Required =
    {
        "app.exe", "app.xml", "Sce.PlayStation.HighLevel.GameEngine2D.dll",
        "assets/fonts/Munro.ttf", "assets/data/levels/permaLevel.level",
    };

    /// <summary>The copies in and just below each root.</summary>
    public static List<string> FindCandidates(IEnumerable<string> roots)
    {
        // A root can contain another, so the same candidate may be found twice; Distinct removes
        // repeats.
        var found = new List<string>();
        foreach (var root in roots.Where(Directory.Exists))
        {
            // Three levels are searched: the root itself, its entries, and the entries of any
            // child folder that is not itself a candidate.
            if (IsCandidate(root)) found.Add(root);
            foreach (var child in Entries(root))
            {
                if (IsCandidate(child)) found.Add(child);
                else if (Directory.Exists(child))
                    found.AddRange(Entries(child).Where(IsCandidate));
            }
        }
        return found.Distinct().ToList();
    }

    /// <summary>
    /// A folder that can't be listed yields no entries instead of stopping the search.
    /// </summary>
    private static IEnumerable<string> Entries(string dir)
    {
        try { return Directory.GetFileSystemEntries(dir); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Any error, such as a zip that won't open, makes the path not a candidate.
    /// </summary>
    private static bool IsCandidate(string p)
    {
        try
        {
            // A zip counts only when some entry ends in Application/app.exe.
            if (p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
            {
                using var z = ZipFile.OpenRead(p);
                return ZipAppRoot(z) != null;
            }
            // Any existing .pkg file counts without its content being read; other files never
            // count.
            if (File.Exists(p)) return p.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase);
            // A folder counts with Application/app.exe, RO/Application/app.exe, or when it is
            // named after TitleId and has an RO folder; the last two conditions are joined by &&
            // before the ||.
            return File.Exists(System.IO.Path.Combine(p, "Application", "app.exe"))
                   || File.Exists(System.IO.Path.Combine(p, "RO", "Application", "app.exe"))
                   || System.IO.Path.GetFileName(p) == TitleId && Directory.Exists(System.IO.Path.Combine(p, "RO"));
        }
        catch (Exception) { return false; }
    }

    /// <summary>The entry prefix of Application/ in a zip, or null when it holds no game.</summary>
    private static string? ZipAppRoot(ZipArchive z) =>
        z.Entries.Select(e => e.FullName.Replace('\\', '/'))
            .FirstOrDefault(n => n == "Application/app.exe" || n.EndsWith("/Application/app.exe"))?[..^"app.exe".Length];

    /// <summary>
    /// The order matters: a folder is tested before the path's existence and extension, so a folder
    /// whose name ends in .zip is still treated as a folder.
    /// </summary>
    public static DumpCheck Check(string path, License? license, IProgress<(int, int, string)>? progress)
    {
        var c = new DumpCheck { Path = path };
        try
        {
            if (Directory.Exists(path)) CheckFolder(c, path, license, progress);
            else if (!File.Exists(path)) Fail(c, "source.none", "There is nothing at " + Paths.Anonymize(path) + ".");
            else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) CheckZip(c, path, progress);
            else if (path.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)) CheckPkg(c, path, license);
            else if (path.EndsWith(".rif", StringComparison.OrdinalIgnoreCase))
                Fail(c, "source.license", "That is a license. Choose the game's .pkg (with the license next to it).");
            else Fail(c, "source.none", "That file isn't a copy of the game: choose a .pkg, a .zip or a folder.");
        }
        catch (Exception e)
        {
            // Errors from any route, including a bad app.xml in Verify, end here as
            // source.unreadable.
            Fail(c, "source.unreadable", "The copy can't be read: " + e.Message);
        }
        return c;
    }

    private static void Fail(DumpCheck c, string id, string message)
    {
        c.Ok = false;
        c.ErrorId = id;
        c.Message = message;
    }

    private static void CheckFolder(DumpCheck c, string dir, License? license, IProgress<(int, int, string)>? progress)
    {
        // J joins dir with the given parts, for example J("psm", TitleId) gives dir/psm/NPNA00177.
        string J(params string[] p) => System.IO.Path.Combine(new[] { dir }.Concat(p).ToArray());
        // A plain decrypted copy, with Application/ directly inside, is tried first.
        if (File.Exists(J("Application", "app.exe")))
        {
            c.Kind = SourceKind.Folder;
            CheckFiles(c, J("Application"), progress);
            return;
        }
        // The Vita folder is dir itself when it is named after TitleId, else psm/NPNA00177 when
        // that exists, else dir/NPNA00177, which may not exist.
        var vita = System.IO.Path.GetFileName(dir.TrimEnd('/', '\\')) == TitleId ? dir
            : Directory.Exists(J("psm", TitleId)) ? J("psm", TitleId) : J(TitleId);
        var roApp = System.IO.Path.Combine(dir, "RO", "Application", "app.exe");
        // An RO copy is checked as a folder only when its app.exe doesn't start with PSSE; an
        // encrypted one falls through to the Vita route.
        if (File.Exists(roApp) && !IsEncrypted(roApp))
        {
            c.Kind = SourceKind.Folder;
            CheckFiles(c, System.IO.Path.GetDirectoryName(roApp)!, progress);
            return;
        }
        if (Directory.Exists(System.IO.Path.Combine(vita, "RO")))
        {
            c.Kind = SourceKind.Vita;
            // A licence passed in wins over the FAKE.rif found in the copy.
            var lic = license ?? FindLicense(System.IO.Path.Combine(vita, "RO", "License", "FAKE.rif"));
            Encrypted(c, lic, TitleId);
            return;
        }
        // Only the folder's top level is searched, and the first .pkg returned is used.
        var pkg = Directory.GetFiles(dir, "*.pkg").FirstOrDefault();
        if (pkg != null)
        {
            CheckPkg(c, pkg, license);
            return;
        }
        Fail(c, "source.none", "There is no copy of the game in that folder.");
    }

    private static bool IsEncrypted(string file)
    {
        using var fs = File.OpenRead(file);
        var magic = new byte[4];
        // A file shorter than four bytes counts as not encrypted.
        return fs.Read(magic) == 4 && Encoding.ASCII.GetString(magic) == "PSSE";
    }

    private static License? FindLicense(string rif) => File.Exists(rif) ? License.FromFile(rif) : null;

    private static void CheckPkg(DumpCheck c, string pkg, License? license)
    {
        c.Kind = SourceKind.Pkg;
        // A PKG starts with 7F 'P' 'K' 'G' and names its content id at 0x30.
        var head = new byte[0x30 + 0x24];
        using (var fs = File.OpenRead(pkg))
            if (fs.Read(head) < head.Length || head[0] != 0x7F || Encoding.ASCII.GetString(head, 1, 3) != "PKG")
            {
                Fail(c, "pkg.bad", "That .pkg isn't a PlayStation package.");
                return;
            }
        // Trailing NUL padding is removed from the content id.
        var contentId = Encoding.ASCII.GetString(head, 0x30, 0x24).TrimEnd('\0');
        // Without a licence passed in, FAKE.rif in the package's own folder is tried.
        var lic = license ?? FindLicense(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pkg))!, "FAKE.rif"));
        Encrypted(c, lic, contentId);
    }

    /// <summary>
    /// An encrypted copy: the licence is found and matched, but removing the PSM encryption needs
    /// the platform's keys, which the port neither ships nor rebuilds.
    /// </summary>
    private static void Encrypted(DumpCheck c, License? lic, string contentId)
    {
        c.ContentId = contentId;
        if (lic == null)
        {
            c.NeedsLicense = true;
            Fail(c, "license.missing", "No license found. Put FAKE.rif next to the .pkg, or paste the zRIF.");
            return;
        }
        c.LicenseSource = lic.Source;
        // The match runs in both directions, so a licence naming a full content id that contains
        // NPNA00177 matches a Vita folder, whose content id is only the title id.
        if (!lic.ContentId.Contains(contentId) && !contentId.Contains(lic.ContentId))
        {
            c.NeedsLicense = true;
            Fail(c, "license.other", $"The license is for {lic.ContentId}, not for this copy ({contentId}).");
            return;
        }
        // Even with a matching licence this route always fails; only Folder and Zip results can
        // pass.
        Fail(c, "encrypted", "This copy is still encrypted, and removing the PSM encryption needs keys this port " +
                             "doesn't have. Choose a decrypted copy: a folder with Application/app.exe, or a .zip of it.");
    }

    private static void CheckZip(DumpCheck c, string zip, IProgress<(int, int, string)>? progress)
    {
        c.Kind = SourceKind.Zip;
        ZipArchive z;
        // Opening errors are reported as zip.unreadable instead of the generic source.unreadable.
        try { z = ZipFile.OpenRead(zip); }
        catch (Exception e)
        {
            Fail(c, "zip.unreadable", "The zip can't be read: " + e.Message);
            return;
        }
        using (z)
        {
            var root = ZipAppRoot(z);
            if (root == null)
            {
                Fail(c, "source.none", "There is no copy of the game in that zip.");
                return;
            }
            c.AppRoot = root;
            // Keys are entry names with the Application/ prefix cut off, for example
            // Application/assets/x.png becomes assets/x.png. Two entries that map to the same key
            // make ToDictionary throw, which Check reports as source.unreadable.
            var files = z.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith(root) && !e.FullName.EndsWith('/'))
                .ToDictionary(e => e.FullName.Replace('\\', '/')[root.Length..]);
            Verify(c, files.Keys.ToList(), rel =>
            {
                // Each entry is read to the end to prove it decompresses; only app.xml's text is
                // kept.
                using var s = new StreamReader(files[rel].Open());
                var text = s.ReadToEnd();
                return rel == "app.xml" ? text : null;
            }, progress);
        }
    }

    private static void CheckFiles(DumpCheck c, string app, IProgress<(int, int, string)>? progress)
    {
        c.AppRoot = app;
        // Relative paths use '/' so they match the Required names on any platform.
        var files = Directory.GetFiles(app, "*", SearchOption.AllDirectories)
            .Select(f => System.IO.Path.GetRelativePath(app, f).Replace('\\', '/')).ToList();
        Verify(c, files, rel =>
        {
            var bytes = File.ReadAllBytes(System.IO.Path.Combine(app, rel));
            return rel == "app.xml" ? Encoding.UTF8.GetString(bytes) : null;
        }, progress);
    }

    /// <summary>Reads every file of the copy, then judges it: the required files, then the
    /// version named in app.xml.</summary>
    private static void Verify(DumpCheck c, List<string> files, Func<string, string?> read, IProgress<(int, int, string)>? progress)
    {
        // FilesTotal counts every file found, and FilesOk only those read without an error.
        c.FilesTotal = files.Count;
        var ok = new HashSet<string>();
        string? appXml = null;
        for (var i = 0; i < files.Count; i++)
        {
            progress?.Report((i, files.Count, files[i]));
            try
            {
                // The read function returns null for every file but app.xml, so appXml keeps the
                // app.xml text once it has been read.
                appXml = read(files[i]) ?? appXml;
                ok.Add(files[i]);
            }
            catch (Exception e)
            {
                Log.Error($"check: {files[i]}: {e.Message}");
            }
        }
        // A last report with the full count and an empty name marks the end.
        progress?.Report((files.Count, files.Count, ""));
        c.FilesOk = ok.Count;
        // The first required file that is absent or failed to read is named. The match is
        // case-sensitive and uses paths relative to Application/.
        var missing = Required.FirstOrDefault(r => !ok.Contains(r));
        if (missing != null)
        {
            Fail(c, "files.missing", $"The copy is incomplete: Application/{missing} is missing or can't be read.");
            return;
        }
        // Reached only when all required files were read, so any shortfall comes from other files.
        if (c.FilesOk < c.FilesTotal)
        {
            Fail(c, "files.unreadable", $"{c.FilesTotal - c.FilesOk} of the copy's files can't be read (see the log).");
            return;
        }
        var doc = new XmlDocument();
        // appXml is set here, because app.xml is in Required and its read succeeded.
        doc.LoadXml(appXml!);
        var a = doc.DocumentElement!;
        c.Title = a.GetAttribute("title");
        c.ContentId = a.GetAttribute("content_id");
        c.Version = a.GetAttribute("version");
        // For example, version "1.01" gives Ok false, UnknownVersion true and error id
        // version.unknown. Summary then still shows the counts, followed by the warning.
        c.Ok = KnownVersions.Contains(c.Version);
        c.UnknownVersion = !c.Ok;
        c.ErrorId = c.Ok ? "" : "version.unknown";
        c.Message = c.Ok ? "" : $"Version {c.Version} isn't one this port knows.";
    }
}
