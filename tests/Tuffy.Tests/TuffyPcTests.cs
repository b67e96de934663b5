/*
 * Drives the TuffyPC program end to end in each test. Each test makes a fresh TestDir and a game
 * copy, runs the program with the test's data folder on the command line, and checks the exit
 * code, the log text and any saves written. Some tests write config into the shared data folder
 * before a run to turn on enhancements. Environment variables reach the program through the
 * optional dictionary.
 */
using Tuffy.Core;
using Tuffy.Core.Saves;

namespace Tuffy.Tests;

public class TuffyPcTests
{
    /// <summary>
    /// Overload that passes no extra environment variables.
    /// </summary>
    private static (int Code, string Out) Run(TestDir t, string? copy, params string[] args) =>
        Run(t, copy, null, args);

    /// <summary>
    /// The game copy path comes first when given, then --data with this test's data folder and
    /// --fps 0, then the test's own arguments.
    /// </summary>
    private static (int Code, string Out) Run(TestDir t, string? copy, Dictionary<string, string>? env, params string[] args) =>
        Programs.Run("TuffyPC", (copy == null ? Array.Empty<string>() : new[] { copy })
            .Concat(new[] { "--data", Paths.DataDir, "--fps", "0" }).Concat(args), env);

    private static void WriteConfig(string json)
    {
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(Paths.ConfigPath, json);
    }

    /// <summary>
    /// Wraps a JSON object as the enhancements section. For example, {"invincible": true} becomes
    /// {"enhancements": {"invincible": true}}, and it overwrites any earlier config.
    /// </summary>
    private static void Enhance(string json) => WriteConfig("{\"enhancements\": " + json + "}");

    [Fact]
    public void PlaysTheRunAndSavesItsStats()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        var (code, log) = Run(t, copy);
        Assert.Equal(0, code);
        Assert.Contains("died (pit)", log);
        Assert.Contains("died (spikes)", log);
        Assert.Contains("died (skeleton cat)", log);
        Assert.Contains("ending: 6 bones", log);
        // Saves are read from the documents folder tied to this game copy.
        var saves = new SaveStore(Paths.DocumentsDir(copy));
        Assert.Equal(6u, saves.TryRead(SaveSchema.Stats, out _)!["mostBones"]);
        Assert.Equal(4u, saves.TryRead(SaveSchema.Deaths, out _)!["tuffiesExpired"]);
        // The newest game log must hold as many lines as the program printed; 1000 is only an
        // upper bound on what Tail returns.
        Assert.Equal(log.Trim().Split('\n').Length, Log.Tail(Log.Newest("game"), 1000).Count);
    }

    [Fact]
    public void BadStartsGiveTheirExitCodes()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // Exit code 2 for a game folder that does not exist; 3 for an unknown option, an option
        // missing its value, or unparsable config.
        Assert.Equal(2, Run(t, t.P("nothing")).Code);
        Assert.Equal(3, Run(t, copy, "--bogus").Code);
        Assert.Equal(3, Run(t, copy, "--scale").Code);
        t.Write("data/config.json", "{ broken");
        Assert.Equal(3, Run(t, copy).Code);
    }

    [Fact]
    public void BrokenLevelWritesCrashLog()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // Truncated XML in a level file must end the run with code 1 and a crash log naming
        // XmlException.
        File.WriteAllText(Path.Combine(copy, "Application/assets/data/levels/permaLevel.level"), "<level");
        Assert.Equal(1, Run(t, copy).Code);
        Assert.Contains("XmlException", File.ReadAllText(Path.Combine(Paths.LogsDir, "crash.log")));
    }

    [Fact]
    public void PreviewEndsAfterItsFrames()
    {
        using var t = new TestDir();
        var (code, log) = Run(t, Programs.GameCopy(t), "--preview", "1");
        Assert.Equal(0, code);
        Assert.Contains("exit after 60 frames", log);
        Assert.DoesNotContain("ending:", log);
    }

    [Fact]
    public void FlashTimerLogoAndRumbleEnhancementsShow()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // A run with no config gives the baseline 0.80 flash alpha, which the enhancements below
        // must change.
        Assert.Contains("death flash alpha 0.80", Run(t, copy).Out);
        WriteConfig("{\"enhancements\": {\"reduce_flashing\": true, \"skip_logo\": true, \"show_timer\": true}, \"input\": {\"rumble\": 0.5}}");
        var (code, log) = Run(t, copy);
        Assert.Equal(0, code);
        Assert.Contains("death flash alpha 0.30", log);
        Assert.DoesNotContain("alpha 0.80", log);
        // With skip_logo the splash is done on frame 1.
        Assert.Contains("frame 1: splash done", log);
        Assert.Matches(@"overlay: \d\d:\d\d\.\d\d", log);
        Assert.Contains("rumble 0.40 for 80 ms", log);
        Assert.Contains("rumble 1.00 for 450 ms", log);
    }

    [Fact]
    public void PracticeModesRespawnAndSaveNoStats()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        Enhance("{\"invincible\": true}");
        var (code, log) = Run(t, copy);
        Assert.Equal(0, code);
        Assert.Contains("invincible: pit at frame", log);
        Assert.Contains("invincible: spikes at frame", log);
        Assert.Contains("met a skeleton cat", log);
        Assert.DoesNotContain("died", log);
        // Invincible play must leave no save file at all.
        Assert.False(new SaveStore(Paths.DocumentsDir(copy)).AnySaves);

        // Enhance overwrites the config, so invincibility is off for this run.
        Enhance("{\"practice_checkpoints\": true}");
        log = Run(t, copy).Out;
        // After the spikes Tuffy comes back at the last bone he stood on, not at the start.
        var respawns = log.Split('\n').Where(l => l.Contains("respawn at")).ToList();
        Assert.Contains("(480,48)", respawns[0]);
        Assert.Contains("(2160,4800)", respawns[1]);
        // Checkpoint practice must log that the stats save was blocked.
        Assert.Contains("save blocked: stats.dat", log);
    }

    [Fact]
    public void ForcedEndingPlacesTuffyAndSavesNothing()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // A forced ending places Tuffy at the top with 54 bones and must not write stats.dat; an
        // unknown ending name gives exit code 3.
        var (code, log) = Run(t, copy, "--ending", "some");
        Assert.Equal(0, code);
        Assert.Contains("ending: Tuffy placed at the top with 54 bones", log);
        Assert.Contains("ending: 54 bones", log);
        Assert.False(File.Exists(Path.Combine(Paths.DocumentsDir(copy), "stats.dat")));
        Assert.Equal(3, Run(t, copy, "--ending", "lots").Code);
    }

    [Fact]
    public void FixedStepMakesTimersEqual()
    {
        using var t = new TestDir();
        var copy = Programs.GameCopy(t);
        // Takes the last 12 characters of the one ending line as the timer. Single throws if that
        // line is missing or repeated.
        string Time(string log) => log.Split('\n').Single(l => l.Contains("ending:"))[^12..];
        var first = Time(Run(t, copy, "--fixed-step").Out);
        Assert.Equal(first, Time(Run(t, copy, "--fixed-step").Out));
        // With fixed steps, two runs must print the same time, and it falls in the 19-second
        // range.
        Assert.Contains("19.", first);
    }

    [Fact]
    public void TestKillsAndExtraArgumentsAct()
    {
        using var t = new TestDir();
        // The log checks below show that 425 is a kill at frame 425 and 470p is a pit at frame
        // 470. The extra arguments force --ending none, which places Tuffy at the top with 0
        // bones.
        var env = new Dictionary<string, string> { ["TUFFY_TEST_KILL_AT"] = "425,470p", ["TUFFY_TEST_ARGS"] = "--ending none" };
        var (code, log) = Run(t, Programs.GameCopy(t), env);
        Assert.Equal(0, code);
        Assert.Contains("test: kill at frame 425", log);
        Assert.Contains("died (struck down)", log);
        Assert.Contains("test: pit at frame 470", log);
        Assert.Contains("placed at the top with 0 bones", log);
    }
}
