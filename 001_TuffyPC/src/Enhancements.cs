using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Sce.PlayStation.Core;
using Tuffy.Core;

namespace TuffyPC;

/// <summary>Quality-of-life options. They work on the game's state by reflection from
/// per-frame hooks; only Invincible also patches the game's code at load.</summary>
internal static class Enhancements
{
    /// <summary>
    /// Static and instance, public and non-public, so the reflection helpers reach the game's
    /// private fields.
    /// </summary>
    internal const BindingFlags All = BindingFlags.Static | BindingFlags.Public |
                                      BindingFlags.NonPublic | BindingFlags.Instance;

    internal static Assembly? app;
    internal static Assembly? ge2d;
    public static int? Ending;
    private static EnhancementsSection opt = null!;
    private static bool rumble;
    private static bool splashSkipped;
    private static bool wasDead;
    private static uint lastBones;
    private static object? safePos;
    private static object? lastLevel;
    private static readonly Queue<Vector2> trail = [];
    /// <summary>
    /// Up to eight Vector2 positions, oldest first; InvincibleHook reads and trims it.
    /// </summary>
    internal static readonly List<object> SafeSpots = [];

    /// <summary>Invincible works by patching the game's code, once, at load: a branch that
    /// hands the deaths it meets to runtime code.</summary>
    public static void Apply(ModuleDefinition module, EnhancementsSection e)
    {
        // Only the game's "app" assembly is patched; every other module passes through unchanged.
        if (!e.Invincible || module.Assembly.Name.Name != "app") return;
        var corgi = module.GetType("Tuffy.TheCorgi");
        // Only the parameterless Die with a body gets the hook; overloads are left alone.
        var die = corgi?.Methods.FirstOrDefault(m => m.Name == "Die" && !m.HasParameters && m.HasBody);
        if (die is null) { Log.Error("invincible: TheCorgi.Die not found"); return; }
        // NoInlining on the methods that kill, so the hook's stack walk can tell
        // which of them called Die.
        foreach (var m in corgi!.Methods.Where(m => m.Name is "Die" or "Update"
            or "HandleCollisionWithPlatform" or "HandleCollisionWithEnemy"))
            m.ImplAttributes |= Mono.Cecil.MethodImplAttributes.NoInlining;
        var il = die.Body.GetILProcessor();
        var first = die.Body.Instructions[0];
        var hook = module.ImportReference(typeof(InvincibleHook).GetMethod("OnDie")!);
        // Prologue inserted before the original first instruction: if OnDie returns true, Die
        // returns at once; if false, the branch goes to the untouched original body, and branches
        // that already targeted that instruction are unaffected.
        il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
        il.InsertBefore(first, il.Create(OpCodes.Call, hook));
        il.InsertBefore(first, il.Create(OpCodes.Brfalse, first));
        il.InsertBefore(first, il.Create(OpCodes.Ret));
    }

    public static void InstallRuntimeHooks(EnhancementsSection e, Assembly gameAssembly)
    {
        opt = e;
        app = gameAssembly;
        rumble = PsmPc.Platform.Options.Rumble > 0f;
        // Test kills and the ending hook are installed whatever the options say.
        InstallTestKill();
        if (Ending.HasValue) PsmPc.Platform.FrameHooks.Add(EndingHook.Frame);
        // With no option on, no per-frame hook or overlay is added.
        if (!(e.ReduceFlashing || e.SkipLogo || e.ShowTimer || e.Invincible ||
              e.PracticeCheckpoints || rumble)) return;
        ge2d = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Sce.PlayStation.HighLevel.GameEngine2D");
        Log.Info("enhancements: " + string.Join(", ", new[] {
            e.ReduceFlashing ? "reduce flashing" : null, e.SkipLogo ? "skip logo" : null,
            e.ShowTimer ? "timer" : null, e.Invincible ? "invincible" : null,
            e.PracticeCheckpoints ? "checkpoints" : null,
            rumble ? "rumble" : null }.Where(s => s is not null)));
        PsmPc.Platform.FrameHooks.Add(Frame);
        if (e.ShowTimer) PsmPc.Overlay.Providers.Add(TimerText);
    }

    /// <summary>TEST ONLY, from TUFFY_TEST_KILL_AT: comma-separated frame numbers to die
    /// on, or a frame followed by 'p' to drop into the pit instead.</summary>
    private static void InstallTestKill()
    {
        var specs = (Environment.GetEnvironmentVariable("TUFFY_TEST_KILL_AT") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        // "450p" fails this parse and lands only in pits. Example: "300,450p" gives frames {300}
        // and pits {450}; zero and negatives are dropped.
        var frames = specs.Select(s => int.TryParse(s, out var f) ? f : -1)
            .Where(f => f > 0).ToHashSet();
        var pits = specs.Where(s => s.EndsWith('p')).Select(s =>
                int.TryParse(s[..^1], out var f) ? f : -1)
            .Where(f => f > 0).ToHashSet();
        if (frames.Count == 0 && pits.Count == 0) return;
        ge2d ??= AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Sce.PlayStation.HighLevel.GameEngine2D");
        PsmPc.Platform.FrameHooks.Add(() =>
        {
            var corgi = Corgi;
            if (corgi is null) return;
            var f = PsmPc.DebugHooks.Frame;
            if (frames.Contains(f))
            {
                Log.Info($"test: kill at frame {f}, position {Pos(corgi)}");
                corgi.GetType().GetMethod("Die", All)?.Invoke(corgi, null);
            }
            if (pits.Contains(f))
            {
                Log.Info($"test: pit at frame {f}, position {Pos(corgi)}");
                var go = Get(corgi, "gameObject");
                var prop = go?.GetType().GetProperty("Position", All);
                if (prop?.GetValue(go) is Vector2 p)
                    prop.SetValue(go, new Vector2(p.X, -400));
            }
            // Logs position every 30 frames for test tracing.
            if (f % 30 == 0)
                Log.Info($"test: frame {f} position {Pos(corgi)} dead={Get(corgi, "dead")}");
        });
    }

    private static string Pos(object corgi)
    {
        // Reads a gameObject property first, then a field of that name.
        var go = corgi.GetType().GetProperty("gameObject", All)?.GetValue(corgi)
                 ?? Get(corgi, "gameObject");
        return go?.GetType().GetProperty("Position", All)?.GetValue(go)?.ToString() ?? "?";
    }

    /// <summary>A field read by reflection; null when the object or the field is missing.</summary>
    internal static object? Get(object? o, string field) =>
        o?.GetType().GetField(field, All)?.GetValue(o);

    internal static void Set(object? o, string field, object? v) =>
        o?.GetType().GetField(field, All)?.SetValue(o, v);

    /// <summary>A static field of a type in the game's assembly.</summary>
    internal static object? Static(string type, string field) =>
        app!.GetType(type)?.GetField(field, All)?.GetValue(null);

    /// <summary>
    /// Null when there is no level instance or it has no tuffy field.
    /// </summary>
    internal static object? Corgi => Get(Static("Tuffy.TuffLevel", "Instance"), "tuffy");

    /// <summary>Director.Instance.CurrentScene.</summary>
    private static object? CurrentScene()
    {
        var director = ge2d?.GetType("Sce.PlayStation.HighLevel.GameEngine2D.Director")
            ?.GetProperty("Instance", All)?.GetValue(null);
        return director?.GetType().GetProperty("CurrentScene", All)?.GetValue(director);
    }

    private static void Frame()
    {
        // A failure skips the remaining steps for this frame only; the hook runs again next frame.
        try
        {
            var corgi = Corgi;
            var scene = CurrentScene();
            // Tested on every frame until the splash scene is first seen.
            if (opt.SkipLogo && !splashSkipped && scene?.GetType().FullName == "Tuffy.SplashScreen")
            {
                Set(scene, "splashTimer", Get(scene, "waitTime"));
                splashSkipped = true; // one skip at startup, not on every later scene
            }
            if (opt.ReduceFlashing)
            {
                var deathFlash = Get(Static("Tuffy.TuffLevel", "Instance"), "deathFlash");
                var c = deathFlash?.GetType().GetField("Color", All);
                // Alpha is only ever lowered: 0.8 becomes 0.3, and 0.2 stays 0.2.
                if (c?.GetValue(deathFlash) is Vector4 col && col.W > 0.3f)
                {
                    col.W = 0.3f;
                    c.SetValue(deathFlash, col);
                }
            }
            if (corgi is not null)
            {
                // A missing or non-bool field counts as alive.
                var dead = Get(corgi, "dead") is true;
                if (opt.PracticeCheckpoints || opt.Invincible) Checkpoints(corgi, dead);
                if (opt.Invincible) InvincibleHook.Frame(corgi);            // the blink
                if (rumble)
                {
                    // Every new bone, by count rather than position: one buzz each,
                    // not a run of buzzes while the corgi passes over one.
                    var bones = Get(corgi, "bonesCollected") is uint b ? b : 0;
                    // Any rise in the count, however large, gives a single buzz that frame.
                    if (bones > lastBones) PsmPc.InputState.Rumble(0.4f, 80);
                    lastBones = bones;
                    // Only on the alive-to-dead edge, so each death buzzes once.
                    if (dead && !wasDead) PsmPc.InputState.Rumble(1f, 450);
                }
                wasDead = dead;
            }
        }
        catch (Exception ex) { Log.Error("enhancement hook: " + (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie ? tie.InnerException.ToString() : ex.Message)); }
    }

    /// <summary>Remembers where the corgi stood on the ground a little while ago, as safe
    /// spots for respawning; with practice checkpoints on, a death also moves the level's
    /// start position to the latest one.</summary>
    private static void Checkpoints(object corgi, bool dead)
    {
        var level = Static("Tuffy.TuffLevel", "Instance");
        // Compared by reference, so a new TuffLevel instance clears the spots even if it is the
        // same level.
        if (!ReferenceEquals(level, lastLevel))   // new level: forget the old one's spots
        {
            lastLevel = level;
            SafeSpots.Clear();
            safePos = null;
            trail.Clear();
        }
        var go = Get(corgi, "gameObject") ?? corgi.GetType().GetProperty("gameObject", All)?.GetValue(corgi);
        var pos = go?.GetType().GetProperty("Position", All)?.GetValue(go);
        var grounded = Get(corgi, "onGround") is true;
        if (!dead && grounded && pos is Vector2 p && !InvincibleHook.Respawning)
        {
            // A spot only counts after thirty grounded frames in a row.
            trail.Enqueue(p);
            if (trail.Count > 30) trail.Dequeue();
            if (trail.Count == 30)
            {
                // The position from twenty frames ago.
                var settled = trail.ElementAt(10);
                safePos = settled;
                // A spot within 48 units of the newest one replaces it rather than adding a new
                // entry, so standing still does not fill the list.
                if (SafeSpots.Count == 0 || (settled - (Vector2)SafeSpots[^1]).Length() > 48)
                    SafeSpots.Add(settled);
                else
                    SafeSpots[^1] = settled;
                if (SafeSpots.Count > 8) SafeSpots.RemoveAt(0); // keep the last eight
            }
        }
        else trail.Clear();
        // Invincible alone only records spots; only practice checkpoints rewrite the start
        // position.
        if (!(opt.PracticeCheckpoints && dead && safePos is not null)) return;
        var field = app!.GetType("Tuffy.TuffLevel")
            ?.GetField("playerStartPosition", All);
        if (field is null) return;
        // playerStartPosition is static, hence the null target.
        field.SetValue(null, safePos);
    }

    /// <summary>The level timer as mm:ss.cc, for the overlay.</summary>
    private static string? TimerText()
    {
        var corgi = Corgi;
        // Null when there is no corgi or levelTimer is not a float.
        if (!(corgi is not null && Get(corgi, "levelTimer") is float t)) return null;
        var ts = TimeSpan.FromSeconds(t);
        // Example: 75.456 s gives 01:15.45; beyond 99 minutes the minutes show more digits.
        return $"{(int)ts.TotalMinutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds / 10:D2}";
    }
}

/// <summary>Invincibility: deaths become respawns at the latest safe spot, with a blink,
/// a sound and a rumble; enemy contact is ignored.</summary>
public static class InvincibleHook
{
    /// <returns>true when Die is skipped, false to let it run</returns>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool OnDie(object corgi)
    {
        try
        {
            // Frame 0 is OnDie and frame 1 is the patched Die, so frame 2 is whatever called Die;
            // this depends on NoInlining keeping those frames intact.
            var caller = new System.Diagnostics.StackTrace().GetFrame(2)?.GetMethod()?.Name ?? "";
            if (caller == "HandleCollisionWithEnemy") return true;  // enemy contact: no death
            return Respawn(corgi, caller == "Update" ? "pit" : caller == "HandleCollisionWithPlatform" ? "spikes" : caller);
        }
        catch (Exception ex)
        {
            Log.Error("invincible respawn: " + (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie ? tie.InnerException.Message : ex.Message));
            // On any failure Die runs as normal, so the game never gets stuck half-respawned.
            return false;
        }
    }

    private static int lastRespawnFrame = -1000, spotBack, blinkUntil = -1;
    /// <summary>
    /// For 20 frames after a respawn, Checkpoints records no spots, so the landing itself isn't
    /// taken as safe.
    /// </summary>
    internal static bool Respawning => PsmPc.DebugHooks.Frame - lastRespawnFrame < 20;

    private static bool Respawn(object corgi, string why)
    {
        var frame = PsmPc.DebugHooks.Frame;
        var spots = Enhancements.SafeSpots;
        // Dying again within 120 frames of the previous respawn drops the newest spot
        // and goes one further back.
        spotBack = frame - lastRespawnFrame < 120 ? spotBack + 1 : 0;
        // At least one spot is always kept, so repeated quick deaths stop at the oldest spot.
        if (spotBack > 0 && spots.Count > 1) spots.RemoveAt(spots.Count - 1);
        // With no spots recorded, the level's start position is used.
        var at = spots.Count > 0 ? spots[^1]
               : Enhancements.app!.GetType("Tuffy.TuffLevel")
                     ?.GetField("playerStartPosition", Enhancements.All)?.GetValue(null);
        if (at is null) return false; // nowhere to go back to: Die() proceeds
        var go = corgi.GetType().GetProperty("gameObject", Enhancements.All)?.GetValue(corgi)
                 ?? Enhancements.Get(corgi, "gameObject");
        var pos = go?.GetType().GetProperty("Position", Enhancements.All);
        if (pos is null) return false;
        pos.SetValue(go, at);
        // Come back at rest, no longer falling or jumping.
        Enhancements.Set(corgi, "velocity", Vector2.Zero);
        Enhancements.Set(corgi, "lastVelocity", Vector2.Zero);
        Enhancements.Set(corgi, "lastPosition", at);
        Enhancements.Set(corgi, "fallTimer", 0f);
        var jump = corgi.GetType().GetField("jumpState", Enhancements.All);
        if (jump is not null && jump.FieldType.IsEnum)
            jump.SetValue(corgi, Enum.Parse(jump.FieldType, "notJumping"));
        Enhancements.app!.GetType("Tuffy.AudioManager")?.GetMethod("PlaySound", Enhancements.All)
            ?.Invoke(null, ["bonk.wav"]);
        if (PsmPc.Platform.Options.Rumble > 0f) PsmPc.InputState.Rumble(0.6f, 200);
        lastRespawnFrame = frame;
        blinkUntil = frame + 45;
        Log.Info($"invincible: {why} at frame {frame}, back to {at}");
        return true;
    }

    internal static void Frame(object corgi)
    {
        // -1 means no blink is running; the last blink frame restores visibility once and then
        // clears it.
        if (blinkUntil < 0) return;
        var sprite = Enhancements.Get(corgi, "sprite");
        var visible = sprite?.GetType().GetField("Visible", Enhancements.All);
        if (visible is null) return;
        var f = PsmPc.DebugHooks.Frame;
        // Example: frames 0-3 visible, 4-7 hidden, 8-11 visible.
        if (f < blinkUntil) visible.SetValue(sprite, (f / 4) % 2 == 0);  // four frames out, four in
        else { visible.SetValue(sprite, true); blinkUntil = -1; }
    }
}

/// <summary>On when Ending is set: the bone count is held at that value until the ending
/// begins, and once the corgi has stood on the ground for twenty frames it is placed at
/// the top of the level, with the level timer, the respawn point and the camera set to
/// match.</summary>
internal static class EndingHook
{
    private const float Block = 48;
    private static bool placed;
    private static int landedFrames;

    public static void Frame()
    {
        try
        {
            var corgi = Enhancements.Corgi;
            // With no corgi, state resets, so the next corgi is placed again.
            if (corgi is null) { placed = false; landedFrames = 0; return; }
            var target = (uint)Enhancements.Ending!.Value;
            // Held until atEnding is true; after that the game's own count stands.
            if (Enhancements.Get(corgi, "atEnding") is not (true)
                && Enhancements.Get(corgi, "bonesCollected") is uint have && have != target)
                Enhancements.Set(corgi, "bonesCollected", target);
            if (placed) return;
            // Counts consecutive grounded frames; any airborne frame starts over.
            if (Enhancements.Get(corgi, "onGround") is not (true)) { landedFrames = 0; return; }
            if (++landedFrames < 20) return;
            var p = new Vector2(1920, 18436);
            var go = Enhancements.Get(corgi, "gameObject");
            go?.GetType().GetProperty("Position", Enhancements.All)?.SetValue(go, p);
            Enhancements.Set(corgi, "velocity", Vector2.Zero);
            Enhancements.Set(corgi, "lastPosition", p);
            var time = target switch { 108 => 3859f, 0 => 1308f, _ => 2307f };
            Enhancements.Set(corgi, "levelTimer", time);
            // Deaths after placement return here.
            Enhancements.app!.GetType("Tuffy.TuffLevel")
                ?.GetField("playerStartPosition", Enhancements.All)?.SetValue(null, p);
            var cam = Enhancements.Get(Enhancements.Static("Tuffy.TuffLevel", "Instance"), "tuffCam");
            cam?.GetType().GetMethod("SetCenter", Enhancements.All)?.Invoke(cam, [p]);
            placed = true;
            Log.Info($"ending: Tuffy placed at the top with {target} bones");
        }
        catch (Exception ex)
        {
            Log.Error("ending hook: " + (ex is System.Reflection.TargetInvocationException { InnerException: not null } tie ? tie.InnerException.Message : ex.Message));
            placed = true;   // failed once: do not retry (or log) every frame
        }
    }
}
