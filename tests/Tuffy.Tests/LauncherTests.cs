/*
 * Runs the built launcher as a separate process in screenshot mode and checks what it draws and
 * what it leaves on disk. Each test sets up a TestDir, often imports a game copy through Importer,
 * then calls Shot. Shot passes the data folder on the command line and steers the launcher through
 * TUI_ environment variables: the screen to open, a script of timed inputs, how many frames to run
 * and where to write the PNG. Pixels decodes that PNG by hand, and the tests then probe single
 * pixels, the config or the logs.
 */
using System.IO.Compression;
using System.Text;
using Tuffy.Core;
using Tuffy.Core.Import;
using TuffyLauncher;

namespace Tuffy.Tests;

public class LauncherTests
{
    /// <summary>Runs the launcher in screenshot mode on the test's data folder; returns the
    /// picture's RGBA pixels, top row first.</summary>
    private static byte[] Shot(TestDir t, string name, Dictionary<string, string> env)
    {
        var png = t.P("shots", name + ".png");
        // The caller's dictionary gains TUI_SHOT in place, which is why
        // PlayStartsTuffyPcAndSeesItEnd passes a fresh copy on each call.
        env["TUI_SHOT"] = png;
        var (code, output) = Programs.Run("TuffyLauncher", new[] { "--data", Paths.DataDir }, env);
        // The process output goes into the failure message, so a crash shows the launcher's own
        // errors.
        Assert.True(code == 0, output);
        // An .overflow.txt beside the picture is the launcher's sign that some text did not fit,
        // and its presence fails the test.
        Assert.False(File.Exists(png + ".overflow.txt"), name + ": text that does not fit");
        return Pixels(File.ReadAllBytes(png));
    }

    /// <summary>Reads the launcher's own PNGs: 960x544 RGBA, every row unfiltered.</summary>
    private static byte[] Pixels(byte[] png)
    {
        // Bytes 16 to 19 are the big-endian width in IHDR, which follows the 8-byte signature and
        // the chunk's 4-byte length and 4-byte type.
        Assert.Equal(960, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        using var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, hence the step
        // of len + 12; all IDAT data is joined because a single zlib stream may span several
        // chunks.
        for (var i = 8; i < png.Length;)
        {
            var len = (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
            if (Encoding.ASCII.GetString(png, i + 4, 4) == "IDAT") idat.Write(png, i + 8, len);
            i += len + 12;
        }
        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        z.CopyTo(raw);
        var rows = raw.ToArray();
        var px = new byte[960 * 544 * 4];
        // Each decoded row is one filter byte and then 3840 pixel bytes, so row y starts at y *
        // 3841; skipping the filter byte only works because every row is unfiltered.
        for (var y = 0; y < 544; y++) Array.Copy(rows, y * (960 * 4 + 1) + 1, px, y * 960 * 4, 960 * 4);
        return px;
    }

    /// <summary>
    /// Packs the pixel at (x, y) as 0xRRGGBB, dropping alpha.
    /// </summary>
    private static uint Rgb(byte[] px, int x, int y) =>
        (uint)(px[(y * 960 + x) * 4] << 16 | px[(y * 960 + x) * 4 + 1] << 8 | px[(y * 960 + x) * 4 + 2]);

    /// <summary>
    /// A copy from GameCopy declares a version Check does not know, so the third argument must be
    /// true or Import throws.
    /// </summary>
    private static void ImportCopy(TestDir t) =>
        Importer.Import(DumpScanner.Check(Programs.GameCopy(t), null, null), Paths.DefaultGameDir, true);

    [Fact]
    public void OpensOnTheWizardWithoutAGame()
    {
        using var t = new TestDir();
        // The wizard's panel has a pink stripe along its top; the home screen has none there.
        Assert.Equal(0xF9A5FAu, Rgb(Shot(t, "start", new()), 480, 71));
        ImportCopy(t);
        Assert.NotEqual(0xF9A5FAu, Rgb(Shot(t, "home", new()), 480, 71));
    }

    [Fact]
    public void EveryScreenRendersReadably()
    {
        using var t = new TestDir();
        ImportCopy(t);
        // Named screens, then every tab and every dialog; TUI_SCREEN opens each one directly.
        var screens = new[] { "wizard.welcome", "wizard.result", "wizard.result.error", "tab.controls.2", "tab.game.1", "map", "map.fit", "browser" }
            .Concat(new[] { "home", "display", "audio", "controls", "game", "shortcuts", "data", "about" }.Select(n => "tab." + n))
            .Concat(new[] { "keep", "crash", "configerror", "removefiles", "resetstats1", "resetstats2", "resetdeaths",
                "resetoptions", "importsaves", "restore", "info", "migrate", "photosensitive" }.Select(n => "dialog." + n));
        foreach (var s in screens)
        {
            var px = Shot(t, s, new() { ["TUI_SCREEN"] = s, ["TUI_SHOT_FRAMES"] = "20" });
            // Samples every fourth pixel of every fourth row: i * 4 % 960 steps x by 4, and i * 4
            // / 960 * 4 moves y down 4 after each 240 samples, covering 136 rows; a screen passes
            // with more than three distinct colours.
            Assert.True(Enumerable.Range(0, 960 * 544 / 16).Select(i => Rgb(px, i * 4 % 960, i * 4 / 960 * 4)).Distinct().Count() > 3, s + " is blank");
        }
        // Zoomed in on the stand-in level's flying cat, which patrols up and down: its dashes stand
        // in one column above it.
        var map = Shot(t, "patrol", new() { ["TUI_SCREEN"] = "map.fit", ["TUI_SCRIPT"] = "3:move@456,303;5:wheel@11", ["TUI_SHOT_FRAMES"] = "40" });
        // Collects every pixel with a red channel above 150 in a 400x85 box whose top left corner
        // is (300, 250).
        var dashes = Enumerable.Range(0, 400 * 85).Select(i => (X: 300 + i % 400, Y: 250 + i / 400)).Where(p => Rgb(map, p.X, p.Y) >> 16 > 150).ToList();
        Assert.NotEmpty(dashes);
        // A spread of at most 2 keeps all those pixels within a column 3 pixels wide.
        Assert.InRange(dashes.Max(p => p.X) - dashes.Min(p => p.X), 0, 2);
    }

    [Fact]
    public void DroppedCopyIsCheckedAndImported()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // "import anyway" on the result page (the stand-in copy declares an unknown version),
        // clicked until the check has finished.
        var clicks = string.Join(";", Enumerable.Range(1, 40).Select(i => $"{i * 15}:click@520,424"));
        Shot(t, "drop", new() { ["TUI_DROP"] = copy, ["TUI_SCRIPT"] = clicks, ["TUI_SHOT_FRAMES"] = "700" });
        Assert.True(Paths.HasGame(Paths.DefaultGameDir));
        var cfg = Config.Load(Paths.ConfigPath);
        Assert.Equal(("0.99", false, copy), (cfg.Game.Version, cfg.Game.Verified, cfg.Game.Source));
    }

    [Fact]
    public void PlayStartsTuffyPcAndSeesItEnd()
    {
        using var t = new TestDir();
        ImportCopy(t);
        // The dictionary is copied for each Shot because Shot adds TUI_SHOT to whatever dictionary
        // it is given.
        var env = new Dictionary<string, string> { ["TUI_SCRIPT"] = "5:play", ["TUI_SHOT_FRAMES"] = "30", ["TUFFY_TEST_ARGS"] = "--fps 0" };
        Shot(t, "play", new(env));
        Assert.Contains(Log.Tail(Log.Newest("launcher"), 50), l => l.EndsWith("game exited with code 0"));
        Assert.Contains(Log.Tail(Log.Newest("game"), 5), l => l.Contains("ending: 6 bones"));

        // Truncating a level file makes the game end with code 1, which the launcher logs.
        File.WriteAllText(Path.Combine(Paths.DefaultGameDir, "Application/assets/data/levels/permaLevel.level"), "<level");
        Shot(t, "crash", new(env));
        Assert.Contains(Log.Tail(Log.Newest("launcher"), 50), l => l.EndsWith("game exited with code 1"));
    }

    [Fact]
    public void SystemDialogThatCannotOpenLeavesTheLauncherRunning()
    {
        using var t = new TestDir();
        ImportCopy(t);
        // "export .json" on DATA → saves: without Windows' COM the dialog fails and yields null.
        Shot(t, "export", new() { ["TUI_SCREEN"] = "tab.data.1", ["TUI_SCRIPT"] = "5:click@608,179", ["TUI_SHOT_FRAMES"] = "20" });
        // The failure appears only as a logged error; Shot has already checked that the launcher
        // itself exited with code 0.
        Assert.Contains(Log.Tail(Log.Newest("launcher"), 20), l => l.Contains("error: dialog: "));
    }

    [Fact]
    public void ScriptedChangeLandsInConfig()
    {
        using var t = new TestDir();
        ImportCopy(t);
        // Script steps are frame:input pairs separated by semicolons, and the changes they make
        // are saved to the config read back below.
        Shot(t, "display", new() { ["TUI_SCREEN"] = "tab.display", ["TUI_SCRIPT"] = "5:right;8:down;9:down;10:right", ["TUI_SHOT_FRAMES"] = "20" });
        var cfg = Config.Load(Paths.ConfigPath);
        Assert.Equal("borderless", cfg.Display.Mode);
        // The window size row is greyed out outside windowed mode: its change is refused.
        Assert.Equal(1.5, cfg.Display.WindowScale);
        // A click on a slider's label, left of its bar, takes focus and leaves the volume alone.
        Shot(t, "audio", new() { ["TUI_SCREEN"] = "tab.audio", ["TUI_SCRIPT"] = "5:click@110,171", ["TUI_SHOT_FRAMES"] = "20" });
        // Music is still at its default of 1.
        Assert.Equal(1, Config.Load(Paths.ConfigPath).Audio.Music);
    }

    [Fact]
    public void ShortcutIsAShellLinkToItsTarget()
    {
        using var t = new TestDir();
        var lnk = t.P("Tuffy.lnk");
        Shortcuts.Create(lnk, @"C:\Games\Tuffy\TuffyLauncher.exe", "", @"C:\Games\Tuffy", @"C:\Games\Tuffy\tuffy.ico", "Tuffy");
        Assert.True(Shortcuts.Exists(lnk));
        var b = File.ReadAllBytes(lnk);
        // A shell link file starts with its header size 0x4C as a little-endian int, followed by
        // the 16-byte shell link class ID.
        Assert.Equal(0x4C, b[0]);
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.AsSpan(4, 16)));
        // The target as the ANSI and the Unicode local path, the icon in the string data.
        Assert.True(b.AsSpan().IndexOf(Encoding.ASCII.GetBytes(@"C:\Games\Tuffy\TuffyLauncher.exe" + "\0")) > 76);
        Assert.True(b.AsSpan().IndexOf(Encoding.Unicode.GetBytes(@"C:\Games\Tuffy\TuffyLauncher.exe" + "\0")) > 76);
        Assert.True(b.AsSpan().IndexOf(Encoding.Unicode.GetBytes(@"C:\Games\Tuffy\tuffy.ico")) > 76);
        Shortcuts.Remove(lnk);
        Assert.False(Shortcuts.Exists(lnk));
    }

    [Fact]
    public void SupportInfoListsChangesWithoutUserNames()
    {
        using var t = new TestDir();
        var cfg = new Config();
        cfg.Display.WindowScale = 2;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        cfg.Game.Source = Path.Combine(home, "Downloads", "tuffy.zip");
        // Only settings that differ from their defaults are listed: window_scale 2 appears, and
        // the unchanged display.mode does not.
        var info = SupportInfo.Build(cfg, "llvmpipe", Array.Empty<string>(), new[] { "pad" }, "not imported");
        Assert.Contains("display.window_scale: 2", info);
        Assert.Contains("game.source: ~", info);
        Assert.DoesNotContain(home, info);
        Assert.DoesNotContain("display.mode", info);
        Assert.Contains("controllers: pad", info);
    }
}
