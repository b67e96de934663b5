/*
 * Checks the core settings, paths and logging code: how Config loads, saves, normalizes and
 * applies presets, how Paths picks the portable and game folders, and how Log names, finds and
 * tails its files. Tests that touch the disk create a TestDir first and dispose it at the end. The
 * assertions depend on Paths.ConfigPath and the log folder then resolving inside that directory,
 * as the second test shows by writing data/config.json there.
 */
using Tuffy.Core;

namespace Tuffy.Tests;

public class CoreTests
{
    [Fact]
    public void MissingConfigGivesDefaultsAndSavedChangesComeBack()
    {
        using var t = new TestDir();
        // No config file exists yet, so Load returns the built-in defaults with a null LoadError
        // instead of failing.
        var cfg = Config.Load(Paths.ConfigPath);
        Assert.Null(cfg.LoadError);
        Assert.Equal("windowed", cfg.Display.Mode);
        Assert.Equal(1.5, cfg.Display.WindowScale);
        Assert.Equal(new[] { "enter" }, cfg.Input.Keys["start"]);
        Assert.Equal("back", cfg.Input.Pad["select"]);
        cfg.Audio.Music = 0.3;
        cfg.Save(Paths.ConfigPath);
        Assert.Equal(0.3, Config.Load(Paths.ConfigPath).Audio.Music);
    }

    [Fact]
    public void UnreadableConfigGivesDefaultsAndAReason()
    {
        using var t = new TestDir();
        // JSON cut off after a property name cannot be parsed, yet Load still returns defaults and
        // records the reason in LoadError.
        t.Write("data/config.json", "{ \"display\": ");
        var cfg = Config.Load(Paths.ConfigPath);
        Assert.NotNull(cfg.LoadError);
        Assert.Equal("windowed", cfg.Display.Mode);
    }

    [Fact]
    public void NormalizeBringsValuesBackIntoTheLaunchersChoices()
    {
        var cfg = new Config();
        cfg.Display.WindowScale = 9;
        cfg.Display.Mode = "tiny";
        cfg.Audio.Master = -2;
        cfg.Input.Deadzone = 0;
        cfg.Input.Keys.Remove("cross");
        cfg.Launcher.Window = new[] { 10, 10 };
        // Each value is pulled back into range: scale 9 clamps to 4, an unknown mode falls back to
        // windowed, volume -2 becomes 0, deadzone 0 rises to 0.1, the removed binding gets its
        // default keys, and a 10x10 launcher window grows to 640x363.
        cfg.Normalize();
        Assert.Equal(4, cfg.Display.WindowScale);
        Assert.Equal("windowed", cfg.Display.Mode);
        Assert.Equal(0, cfg.Audio.Master);
        Assert.Equal(0.1, cfg.Input.Deadzone);
        Assert.Equal(new[] { "z", "space" }, cfg.Input.Keys["cross"]);
        Assert.Equal(new[] { 640, 363 }, cfg.Launcher.Window);
    }

    [Fact]
    public void PresetsSetTheEnhancements()
    {
        var e = new EnhancementsSection { Invincible = true, ShowTimer = true };
        // Practice already reads true with only Invincible and ShowTimer set, and reads false once
        // the recommended preset has turned both off.
        Assert.True(e.Practice);
        e.ApplyPreset("recommended");
        Assert.True(e.ReduceFlashing && e.SkipLogo);
        Assert.False(e.Invincible || e.ShowTimer || e.Practice);
        e.ShowTimer = true;
        // The custom preset keeps current values, so both the hand-set ShowTimer and the preset's
        // ReduceFlashing survive it.
        e.ApplyPreset("custom");
        Assert.True(e.ShowTimer && e.ReduceFlashing);
        e.ApplyPreset("original");
        Assert.False(e.ReduceFlashing || e.SkipLogo || e.ShowTimer);
    }

    [Fact]
    public void PortableFolderAndGameDetection()
    {
        using var t = new TestDir();
        // The test data folder lies outside the executable's folder, so it is not portable;
        // pointing DataDir at ExeDir/data makes it portable and moves ConfigPath with it.
        Assert.False(Paths.Portable);
        Paths.DataDir = Path.Combine(Paths.ExeDir, "data");
        Assert.True(Paths.Portable);
        Assert.Equal(Path.Combine(Paths.ExeDir, "data", "config.json"), Paths.ConfigPath);

        var cfg = new Config();
        Paths.DataDir = t.P("data");
        Assert.Equal(t.P("data", "game"), Paths.GameDir(cfg));
        Assert.False(Paths.HasGame(Paths.GameDir(cfg)));
        // A two-byte Application/app.exe under the game folder is enough for HasGame to pass.
        t.Write("data/game/Application/app.exe", "MZ");
        Assert.True(Paths.HasGame(Paths.GameDir(cfg)));
        // An explicit GameDir in the config replaces the data/game default, so the same copy is no
        // longer found.
        cfg.Game.GameDir = t.P("elsewhere");
        Assert.False(Paths.HasGame(Paths.GameDir(cfg)));

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Backslashes are turned into slashes so the comparison holds for Windows paths too.
        Assert.Equal("~/x/y", Paths.Anonymize(home + "/x/y").Replace('\\', '/'));
    }

    [Fact]
    public void LogFindsTheNewestFileAndItsTail()
    {
        using var t = new TestDir();
        t.Write("data/logs/game-20200101-000000.log", "old");
        // Backdating the old file a day makes the log that Start creates newer by both its name
        // and its write time.
        File.SetLastWriteTimeUtc(t.P("data/logs/game-20200101-000000.log"), DateTime.UtcNow.AddDays(-1));
        Log.Start("game", false);
        for (var i = 0; i < 5; i++) Log.Info("line " + i);
        Log.Error("boom");
        var newest = Log.Newest("game");
        Assert.NotNull(newest);
        Assert.NotEqual(t.P("data/logs/game-20200101-000000.log"), newest);
        // The two newest lines come oldest first, each prefixed with an [hh:mm:ss] time and the
        // level.
        var tail = Log.Tail(newest, 2);
        Assert.Equal(2, tail.Count);
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] info: line 4$", tail[0]);
        Assert.EndsWith("error: boom", tail[1]);
        // No launcher log was written, so Newest gives null, and Tail of a null path gives an
        // empty list instead of throwing.
        Assert.Null(Log.Newest("launcher"));
        Assert.Empty(Log.Tail(null, 3));
    }
}
