// Plain stand-in for the game (the user's own copy can't be had here): one deterministic run with
// the types and members that TuffyPC reaches by name. It splashes, reads the tower level, and sends
// the corgi up it: a pit, bones, spikes, a skeleton cat and the top, with a log line for each.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.HighLevel.GameEngine2D;

namespace Tuffy;

/// <summary>
/// Main drives every scene through Frame, which makes one Update with a fixed step of 1/60 s and
/// then one SwapBuffers. The splash runs until its timer passes five seconds (about 300 frames),
/// the title runs for at most 120 frames, and the level runs until Done. The level constructor
/// scales the XML coordinates by 48 per block and turns them into a route of stops. On each live
/// frame Walk moves Tuffy at most 48 units towards the next stop, and it waits 35 frames at each
/// stop before acting on what is there. A death freezes Tuffy for 30 frames, fades the flash alpha
/// by 0.04 a frame (0.8 reaches 0 in 20 frames) and puts him back at the start. Because Walk drops
/// the empty pit stop once he is below zero, he next heads for the first bone. Passing GoalY calls
/// Ending, which folds the run time and bones into Stats and sets Done.
/// </summary>
public static class AppMain
{
    public static GraphicsContext Graphics = null!;
    public static GameOptions Options = new();

    public static void Main(string[] args)
    {
        Graphics = new GraphicsContext();
        Options = DataManager.DeserializeObject("/Documents/options.dat") as GameOptions ?? new GameOptions();
        Log($"options: music {(Options.musicOn ? "on" : "off")}, sound {(Options.sfxOn ? "on" : "off")}");

        var splash = new SplashScreen();
        Director.Instance.ReplaceScene(splash);
        while (splash.splashTimer < splash.waitTime) Frame(splash);
        Log("splash done");

        // The title waits for Start or cross, and starts the run by itself after two seconds.
        var title = new TitleScreen();
        Director.Instance.ReplaceScene(title);
        for (var i = 0; i < 120; i++)
        {
            if ((GamePad.GetData(0).ButtonsDown & (GamePadButtons.Start | GamePadButtons.Cross)) != 0)
            {
                Log("title: start pressed");
                break;
            }
            Frame(title);
        }

        var level = new TuffLevel("/Application/assets/data/levels/permaLevel.level");
        Director.Instance.ReplaceScene(level);
        while (!level.Done) Frame(level);
    }

    private static void Frame(Scene scene)
    {
        scene.Update(1 / 60f);
        Graphics.SwapBuffers();
    }

    /// <summary>The frames the game has drawn, by its own count.</summary>
    public static int Frames;

    public static void Log(string text) => Console.WriteLine($"game: frame {Frames}: {text}");
}

public class SplashScreen : Scene
{
    public float splashTimer;
    public float waitTime = 5f;

    public override void Update(float dt)
    {
        splashTimer += dt;
        AppMain.Frames++;
    }
}

public class TitleScreen : Scene
{
    public override void Update(float dt) => AppMain.Frames++;
}

[Serializable] public class GameOptions { public bool musicOn = true, sfxOn = true; }

[Serializable]
public class GameStats
{
    public uint mostBones, bestTimeBones, totalBones;
    public float bestTime = -1, bestAllBoneTime = -1, totalTime = -1;
}

[Serializable] public class DeathCount { public uint tuffiesExpired = 1; }

/// <summary>The game's serializer. TuffyPC replaces both bodies: BinaryFormatter does not run on
/// the PC runtime.</summary>
public static class DataManager
{
    public static void SerializeObject(object obj, string path) =>
        throw new PlatformNotSupportedException("BinaryFormatter");

    public static object? DeserializeObject(string path) =>
        throw new PlatformNotSupportedException("BinaryFormatter");
}

public static class AudioManager
{
    public static void PlaySound(string name)
    {
        if (AppMain.Options.sfxOn) AppMain.Log("sound " + name);
    }
}

public class GameObject
{
    public Vector2 Position { get; set; }
}

public class Sprite
{
    public bool Visible = true;
}

public class DeathFlash
{
    public Vector4 Color;
}

public class Camera
{
    public Vector2 center;
    public void SetCenter(Vector2 c) => center = c;
}

public class Platform
{
    public Vector2 Position;
    public bool Deadly;
}

public class Enemy
{
    public Vector2 Position;
}

public enum JumpState { notJumping, jumping, falling }

public class TheCorgi
{
    public GameObject gameObject = new();
    public Sprite sprite = new();
    public Vector2 velocity, lastVelocity, lastPosition;
    public float fallTimer, levelTimer;
    public bool dead, onGround, atEnding;
    public uint bonesCollected;
    public JumpState jumpState;
    /// <summary>What the next death is from, for the log.</summary>
    public string cause = "";
    private int deadFrames;

    /// <summary>Falls below the tower's floor end in a pit death.</summary>
    public void Update()
    {
        var level = TuffLevel.Instance;
        if (dead)
        {
            if (++deadFrames < 30) return;
            dead = false;
            deadFrames = 0;
            gameObject.Position = TuffLevel.playerStartPosition;
            AppMain.Log($"respawn at {gameObject.Position}");
            return;
        }
        lastPosition = gameObject.Position;
        gameObject.Position += velocity;
        if (gameObject.Position.Y < -96)
        {
            cause = "pit";
            Die();
        }
        if (!atEnding && gameObject.Position.Y >= level.GoalY)
        {
            atEnding = true;
            AppMain.Log($"reached the top with {bonesCollected} bones");
        }
    }

    public void HandleCollisionWithPlatform(Platform p)
    {
        if (!p.Deadly) return;
        cause = "spikes";
        Die();
    }

    public void HandleCollisionWithEnemy(Enemy e)
    {
        AppMain.Log("met a skeleton cat");
        cause = "skeleton cat";
        Die();
    }

    public void Die()
    {
        dead = true;
        onGround = false;
        velocity = Vector2.Zero;
        var level = TuffLevel.Instance;
        level.deathFlash.Color = new Vector4(1, 0, 0, 0.8f);
        level.FlashAge = 0;
        level.Deaths.tuffiesExpired++;
        DataManager.SerializeObject(level.Deaths, "/Documents/deathCount.dat");
        AudioManager.PlaySound("bonk.wav");
        AppMain.Log($"Tuffy died ({(cause == "" ? "struck down" : cause)}); now Tuffy #{level.Deaths.tuffiesExpired}");
        cause = "";
    }
}

public class TuffLevel : Scene
{
    public static TuffLevel Instance = null!;
    public static Vector2 playerStartPosition;
    public TheCorgi tuffy = new();
    public DeathFlash deathFlash = new();
    public Camera tuffCam = new();
    public DeathCount Deaths;
    public GameStats Stats;
    public float GoalY;
    public bool Done;
    public int FlashAge = -1;

    private const float Block = 48;
    private static readonly string[] Art =
    {
        "/Application/assets/pictures/title.png", "/Application/assets/pictures/loadingNoTuffy.png",
        "/Application/assets/pictures/boss.png", "/Application/assets/pictures/stickers/block.png",
        "/Application/assets/pictures/newsTuff/tuffySheet.png", "/Application/assets/pictures/newsTuff/catGridBig.png",
        "/Application/assets/pictures/newsTuff/catFly.png", "/Application/assets/pictures/newsTuff/collectibone.png",
        "/Application/assets/pictures/newsTuff/bg3.png", "/Application/assets/pictures/newsTuff/bg1.png",
        "/Application/assets/pictures/tilesets/grass/deathBlock1x1.png", "/Application/assets/pictures/tilesets/grass/spring2x1.png",
        "/Application/assets/pictures/tilesets/grass/block1x1.png", "/Application/assets/pictures/tilesets/grass/groundGrass3x1.png",
        "/Application/assets/pictures/tilesets/grass/groundGrass3x2.png", "/Application/assets/UI/littleBone.png",
        "/Application/assets/UI/bone.png", "/Application/assets/UI/star.png", "/Application/assets/UI/buttonPlay.png",
        "/Application/assets/UI/buttonBack.png", "/Application/assets/UI/buttonMusicOn.png", "/Application/assets/UI/buttonMusicOff.png",
        "/Application/assets/UI/buttonSoundOn.png", "/Application/assets/UI/buttonSoundOff.png",
        "/Application/assets/UI/buttonTrophy.png", "/Application/assets/UI/buttonPause.png",
    };
    /// <summary>The route: where to go, and what is met there.</summary>
    private readonly List<(Vector2 To, object? What)> route = new();
    private readonly Stopwatch clock;
    private float lastTime;
    private int step, wait = 40;

    public TuffLevel(string path)
    {
        Instance = this;
        var xml = new XmlDocument();
        xml.Load(path);
        var root = xml.DocumentElement!;
        Vector2 V(XmlElement e, string name) => e[name] is { } v
            ? new Vector2(float.Parse(v.GetAttribute("x"), CultureInfo.InvariantCulture) * Block,
                          float.Parse(v.GetAttribute("y"), CultureInfo.InvariantCulture) * Block)
            : Vector2.Zero;
        playerStartPosition = V(root, "startPos");
        var platforms = root.GetElementsByTagName("platform").Cast<XmlElement>().ToList();
        var goal = platforms.FirstOrDefault(p => p.GetAttribute("G") == "1") ?? throw new InvalidDataException("the level has no goal");
        GoalY = V(goal, "P").Y + Block;
        var bones = root.GetElementsByTagName("collectible").Cast<XmlElement>().Select(c => V(c, "P"))
            .OrderBy(p => p.Y).ThenBy(p => p.X).ToList();
        var spikes = platforms.First(p => p.GetAttribute("D") == "1");
        var cat = root.GetElementsByTagName("enemy").Cast<XmlElement>().First(e => e.GetAttribute("F") != "1");

        // Off the first ledge into the pit, the lower bones, the spikes and the cat, the rest of
        // the bones, then the top.
        route.Add((playerStartPosition + new Vector2(4 * Block, -400), null));
        route.AddRange(bones.Take(bones.Count / 2).Select(b => (b, (object?)"bone")));
        route.Add((V(spikes, "P") + new Vector2(0, Block), new Platform { Position = V(spikes, "P"), Deadly = true }));
        route.Add((V(cat, "P"), new Enemy { Position = V(cat, "P") }));
        route.AddRange(bones.Skip(bones.Count / 2).Select(b => (b, (object?)"bone")));
        route.Add((new Vector2(V(goal, "P").X, GoalY), "goal"));

        // There is no renderer to hand the art to: the level only checks that it is there.
        var missing = Art.Count(a => !File.Exists(a));
        if (missing > 0) AppMain.Log($"{missing} of {Art.Length} pictures missing");
        Deaths = DataManager.DeserializeObject("/Documents/deathCount.dat") as DeathCount ?? new DeathCount();
        Stats = DataManager.DeserializeObject("/Documents/stats.dat") as GameStats ?? new GameStats();
        tuffy.gameObject.Position = playerStartPosition;
        tuffy.onGround = true;
        AppMain.Log($"level: {bones.Count} bones, start {playerStartPosition}, Tuffy #{Deaths.tuffiesExpired}");
        clock = Stopwatch.StartNew();
    }

    public override void Update(float dt)
    {
        AppMain.Frames++;
        var now = (float)clock.Elapsed.TotalSeconds;
        tuffy.levelTimer += now - lastTime;
        lastTime = now;
        if (FlashAge >= 0)
        {
            // The first drawn frame after a death shows the flash as the frame hooks left it.
            if (++FlashAge == 1) AppMain.Log($"death flash alpha {deathFlash.Color.W:0.00}");
            deathFlash.Color.W = Math.Max(0, deathFlash.Color.W - 0.04f);
        }
        var wasDead = tuffy.dead;
        tuffy.Update();
        tuffCam.SetCenter(tuffy.gameObject.Position);
        if (tuffy.atEnding)
        {
            Ending();
            return;
        }
        if (tuffy.dead || wasDead) return;
        Walk();
    }

    /// <summary>Stands a while at each stop, on the ground, then heads for the next one.</summary>
    private void Walk()
    {
        // Below the floor there is nothing to steer by: the fall goes on into the pit.
        if (tuffy.gameObject.Position.Y < 0)
        {
            if (step < route.Count && route[step].What == null) step++;
            return;
        }
        if (wait > 0)
        {
            wait--;
            tuffy.onGround = true;
            tuffy.velocity = Vector2.Zero;
            return;
        }
        if (step >= route.Count) return;
        var (to, what) = route[step];
        var d = to - tuffy.gameObject.Position;
        tuffy.onGround = false;
        tuffy.jumpState = JumpState.jumping;
        if (d.Length() > 48)
        {
            tuffy.velocity = d * (48 / d.Length());
            return;
        }
        tuffy.velocity = Vector2.Zero;
        tuffy.gameObject.Position = to;
        tuffy.jumpState = JumpState.notJumping;
        step++;
        wait = 35;
        switch (what)
        {
            case "bone":
                tuffy.bonesCollected++;
                AudioManager.PlaySound("boneget.wav");
                AppMain.Log($"bone {tuffy.bonesCollected} at {to}");
                break;
            case Platform p: tuffy.HandleCollisionWithPlatform(p); break;
            case Enemy e: tuffy.HandleCollisionWithEnemy(e); break;
        }
    }

    private void Ending()
    {
        var bones = tuffy.bonesCollected;
        var time = tuffy.levelTimer;
        AppMain.Log($"ending: {bones} bones in {time:0.00} s");
        Stats.mostBones = Math.Max(Stats.mostBones, bones);
        Stats.totalBones += bones;
        Stats.totalTime = Math.Max(0, Stats.totalTime) + time;
        if (Stats.bestTime < 0 || time < Stats.bestTime)
        {
            Stats.bestTime = time;
            Stats.bestTimeBones = bones;
        }
        if (bones == 108 && (Stats.bestAllBoneTime < 0 || time < Stats.bestAllBoneTime)) Stats.bestAllBoneTime = time;
        DataManager.SerializeObject(Stats, "/Documents/stats.dat");
        Done = true;
    }
}
