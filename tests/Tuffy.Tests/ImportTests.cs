/*
 * Checks the import path for game copies: DumpScanner finds candidate folders, zips and packages
 * and checks each into a result, Importer installs an accepted result into a game folder, and
 * License reads content IDs from license files. Copy builds a folder holding every file in
 * DumpScanner.Required, with app.xml declaring the content ID and a chosen version. Rif builds a
 * license buffer around a content ID. Check reports problems through ErrorId and related flags,
 * while Importer and License throw ImportException.
 */
using System.IO.Compression;
using System.Text;
using Tuffy.Core;
using Tuffy.Core.Import;

namespace Tuffy.Tests;

public class ImportTests
{
    private const string ContentId = "UP2077-NPNA00177_00-0000000000000000";

    /// <summary>A decrypted copy with every required file, declaring the given version.</summary>
    private static string Copy(TestDir t, string name, string version = "1.00")
    {
        // Every required file except app.xml gets its own name as content, so only its presence is
        // tested; app.xml is written next with the attributes Check reads.
        foreach (var f in DumpScanner.Required.Where(f => f != "app.xml")) t.Write($"{name}/Application/{f}", f);
        t.Write($"{name}/Application/app.xml", $"<application title=\"Tuffy\" content_id=\"{ContentId}\" version=\"{version}\"/>");
        return t.P(name);
    }

    private static byte[] Rif(string contentId)
    {
        // The ID goes in as ASCII at offset 0x50 of a zeroed 1024-byte buffer, the layout
        // License.FromFile reads back in LicenseFromRifAndZRif.
        var rif = new byte[1024];
        Encoding.ASCII.GetBytes(contentId).CopyTo(rif, 0x50);
        return rif;
    }

    [Fact]
    public void DecryptedFolderAndItsZipAreFoundAndPass()
    {
        using var t = new TestDir();
        var dir = Copy(t, "downloads/tuffy");
        ZipFile.CreateFromDirectory(dir, t.P("downloads", "tuffy.zip"));
        // This file ends in .zip but is not a zip; FindCandidates leaves it out, while checking it
        // directly reports zip.unreadable.
        t.Write("downloads/notes.zip", "not a zip");

        var found = DumpScanner.FindCandidates(new[] { t.P("downloads") });
        // Both sides are sorted, so the test does not depend on the order FindCandidates returns.
        Assert.Equal(new[] { dir, t.P("downloads", "tuffy.zip") }.OrderBy(p => p), found.OrderBy(p => p));

        var reports = new List<(int, int, string)>();
        foreach (var p in found)
        {
            // SyncProgress reports on the calling thread, unlike Progress<T>, so reports is
            // complete as soon as Check returns.
            var c = DumpScanner.Check(p, null, new SyncProgress(reports.Add));
            Assert.True(c.Ok, c.Summary);
            Assert.Equal(("1.00", ContentId, 5, 5), (c.Version, c.ContentId, c.FilesOk, c.FilesTotal));
        }
        Assert.Contains((5, 5, ""), reports);
        var broken = DumpScanner.Check(t.P("downloads", "notes.zip"), null, null);
        Assert.Equal("zip.unreadable", broken.ErrorId);
    }

    [Fact]
    public void MissingFileOrNoGameFailWithAMessage()
    {
        using var t = new TestDir();
        // Removing one required font makes the copy incomplete, and the summary names the missing
        // file.
        File.Delete(Path.Combine(Copy(t, "copy"), "Application", "assets", "fonts", "Munro.ttf"));
        var c = DumpScanner.Check(t.P("copy"), null, null);
        Assert.False(c.Ok);
        Assert.Equal("files.missing", c.ErrorId);
        Assert.Contains("Munro.ttf", c.Summary);
        // Pointing Check at a folder inside the copy gives source.none rather than files.missing.
        Assert.Equal("source.none", DumpScanner.Check(t.P("copy", "Application", "assets"), null, null).ErrorId);
    }

    [Fact]
    public void UnknownVersionImportsOnlyWhenAllowed()
    {
        using var t = new TestDir();
        // Check does not accept version 0.99, so Ok is false and UnknownVersion is set; Import
        // throws unless its third argument is true.
        var c = DumpScanner.Check(Copy(t, "copy", "0.99"), null, null);
        Assert.False(c.Ok);
        Assert.True(c.UnknownVersion);
        Assert.Throws<ImportException>(() => Importer.Import(c, Paths.DefaultGameDir, false));
        Importer.Import(c, Paths.DefaultGameDir, true);
        Assert.True(Paths.HasGame(Paths.DefaultGameDir));
    }

    [Fact]
    public void PkgAsksForALicenseAndChecksItsContentId()
    {
        using var t = new TestDir();
        // A 256-byte package header: 0x7F at byte 0, PKG at offset 1 and the content ID at offset
        // 0x30, with no license next to it yet.
        var pkg = new byte[0x100];
        pkg[0] = 0x7F;
        Encoding.ASCII.GetBytes("PKG").CopyTo(pkg, 1);
        Encoding.ASCII.GetBytes(ContentId).CopyTo(pkg, 0x30);
        Directory.CreateDirectory(t.P("dl"));
        File.WriteAllBytes(t.P("dl", "NPNA00177_00.pkg"), pkg);

        var c = DumpScanner.Check(t.P("dl", "NPNA00177_00.pkg"), null, null);
        Assert.Equal(SourceKind.Pkg, c.Kind);
        Assert.True(c.NeedsLicense);
        Assert.Equal("license.missing", c.ErrorId);

        // A license for a different content ID in the same folder is found but rejected as
        // license.other.
        File.WriteAllBytes(t.P("dl", "FAKE.rif"), Rif("UP0000-NPXX99999_00-0000000000000000"));
        Assert.Equal("license.other", DumpScanner.Check(t.P("dl"), null, null).ErrorId);

        File.WriteAllBytes(t.P("dl", "FAKE.rif"), Rif(ContentId));
        // Even with a matching license the package is refused as encrypted, and Import throws even
        // when its third argument is true.
        c = DumpScanner.Check(t.P("dl", "NPNA00177_00.pkg"), null, null);
        Assert.Equal(("encrypted", false), (c.ErrorId, c.Ok));
        Assert.Throws<ImportException>(() => Importer.Import(c, Paths.DefaultGameDir, true));
    }

    [Fact]
    public void LicenseFromRifAndZRif()
    {
        using var t = new TestDir();
        File.WriteAllBytes(t.P("FAKE.rif"), Rif(ContentId));
        Assert.Equal(ContentId, License.FromFile(t.P("FAKE.rif")).ContentId);

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the zlib stream is disposed, which flushes the
        // compressed bytes; their base64 text is what FromZRif takes.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(Rif(ContentId));
        var lic = License.FromZRif(Convert.ToBase64String(ms.ToArray()));
        Assert.Equal((ContentId, "zRIF"), (lic.ContentId, lic.Source));

        // Bad base64 text and an absent file both surface as ImportException.
        Assert.Throws<ImportException>(() => License.FromZRif("not base64 at all!"));
        Assert.Throws<ImportException>(() => License.FromFile(t.P("missing.rif")));
    }

    [Fact]
    public void ImportReplacesTheGameAndRemoveKeepsSaves()
    {
        using var t = new TestDir();
        var target = Paths.DefaultGameDir;
        // Files already in the target: the old Application DLL must be gone after the import,
        // while the save in Documents must stay.
        t.Write("data/game/Application/old.dll", "old");
        t.Write("data/game/Documents/stats.dat", "saves");
        Importer.Import(DumpScanner.Check(Copy(t, "copy"), null, null), target, false);
        Assert.True(Paths.HasGame(target));
        Assert.False(File.Exists(Path.Combine(target, "Application", "old.dll")));
        Assert.Equal(new[] { "Application", "Documents" }, Directory.GetDirectories(target).Select(Path.GetFileName).Order());

        // RemoveGame takes away the game files, so HasGame turns false, but Documents and its
        // saves remain.
        Importer.RemoveGame(target);
        Assert.False(Paths.HasGame(target));
        Assert.True(File.Exists(Path.Combine(target, "Documents", "stats.dat")));
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, so every report is recorded before
    /// Report returns.
    /// </summary>
    private sealed class SyncProgress(Action<(int, int, string)> report) : IProgress<(int, int, string)>
    {
        public void Report((int, int, string) value) => report(value);
    }
}
