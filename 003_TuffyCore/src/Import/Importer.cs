/*
 * Puts a checked decrypted copy's Application/ folder into the target game folder. The files are
 * staged first: they are extracted or copied into target/.import/Application. The staged folder is
 * checked, and the old Application/ is moved aside into the staging folder. The new one is then
 * moved into place. The staging folder, with the old game in it, is deleted whether the import
 * succeeds or fails.
 */
using System.IO.Compression;

namespace Tuffy.Core.Import;

/// <summary>Copies a checked, decrypted copy into the data folder.</summary>
public static class Importer
{
    /// <summary>
    /// The copy's Application/ goes to a temporary folder first and replaces the previous game
    /// only once it is complete, so a failed import leaves the previous game in place.
    /// </summary>
    public static void Import(DumpCheck? check, string target, bool allowUnknown)
    {
        // A copy with only an unknown version passes when allowUnknown is true; every other failed
        // check is refused.
        if (check == null || !(check.Ok || check.UnknownVersion && allowUnknown))
            throw new ImportException(check?.UnknownVersion == true
                ? $"Version {check.Version} isn't a known one: choose \"import anyway\" to import it."
                : "The copy hasn't passed the check.");
        // Pkg and Vita results never reach this point with Ok set, but are refused here as well.
        if (check.Kind is not (SourceKind.Folder or SourceKind.Zip))
            throw new ImportException("Only a decrypted copy can be imported.");

        target = Path.GetFullPath(target);
        Directory.CreateDirectory(target);
        var tmp = Path.Combine(target, ".import");
        // Leftovers from an earlier import are cleared so stale files can't mix into the new copy.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        var fresh = Path.Combine(tmp, "Application");
        try
        {
            if (check.Kind == SourceKind.Folder) CopyDir(check.AppRoot, fresh);
            else
            {
                using var z = ZipFile.OpenRead(check.Path);
                foreach (var e in z.Entries)
                {
                    var name = e.FullName.Replace('\\', '/');
                    if (!name.StartsWith(check.AppRoot) || name.EndsWith('/')) continue;
                    var to = Path.GetFullPath(Path.Combine(fresh, name[check.AppRoot.Length..]));
                    // A resolved path must lie inside the staging folder; an entry with ".." that
                    // climbs out stops the import.
                    if (!to.StartsWith(fresh + Path.DirectorySeparatorChar)) throw new ImportException("The zip holds a bad path: " + name);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    e.ExtractToFile(to, true);
                }
            }
            if (!Paths.HasGame(tmp)) throw new ImportException("The copy has no Application/app.exe.");
            var app = Paths.ApplicationDir(target);
            // The old game goes into the staging folder, so the finally block deletes it along
            // with the staging files.
            if (Directory.Exists(app)) Directory.Move(app, Path.Combine(tmp, "previous"));
            Directory.Move(fresh, app);
        }
        catch (IOException e)
        {
            // Only IOException is rewrapped; an ImportException from the steps above passes
            // through unchanged.
            throw new ImportException("Import failed: " + e.Message);
        }
        finally
        {
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        }
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Subfolder structure is kept, and existing files are overwritten.
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
        }
    }

    /// <summary>Deletes the imported game and keeps Documents/ (the saves).</summary>
    public static void RemoveGame(string dir)
    {
        if (!Directory.Exists(dir)) return;
        var docs = Path.GetFullPath(Paths.DocumentsDir(dir));
        // Every subfolder except Documents is deleted, and then every file at the top level.
        foreach (var d in Directory.GetDirectories(dir).Where(d => Path.GetFullPath(d) != docs)) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
    }
}
