/*
 * Runs the launcher's single window from start-up to exit. Run loads the config, creates a
 * Silk.NET window with an OpenGL 3.3 core context, and wires up input, UI sounds and the
 * screenshot test scripts. It then loops until the window closes. Each pass pumps events, updates
 * input, runs callbacks queued on Dialogs.Pending and polls the game process. Unless the launcher
 * is minimised for a running game, it then builds one frame through Frame: the wizard or the
 * tabbed main screen, with the browser, the dialog, the toast and the runner drawn over it. All
 * partial files share this class's fields: screen and tab pick the page, dlg picks the single open
 * dialog, and Changed marks the config for one save after the frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Tuffy.Core;
using Tuffy.Core.Import;
using Tuffy.Core.Saves;
using TuffyLauncher.UI;

namespace TuffyLauncher
{
    /// <summary>The Tuffy launcher/wizard: one window, one OpenGL context.</summary>
    public sealed partial class App
    {
        // import progress: (current, total, item)
        private sealed class SyncProgress : IProgress<(int, int, string)>
        {
            /// <summary>
            /// Reports go straight to the wrapped Progress. In StartCheck, its callback copies each
            /// report into the volatile jobCur, jobTotal and jobItem fields, which WizChecking
            /// reads on the loop thread.
            /// </summary>
            private readonly IProgress<(int, int, string)> inner;
            public SyncProgress(Progress<(int, int, string)> p) { inner = p; }
            public void Report((int, int, string) v) { inner.Report(v); }
        }

        // any HUD/web string with no room -> logged (exercised by the screenshot sweep)
        public static readonly List<string> Overflows = new List<string>();

        /// <summary>
        /// Records each distinct overflow only once. The key holds the text and both widths rounded
        /// to whole pixels, so a label reported every frame at 312.4 px against a 306 px box adds
        /// the single entry "…" 312px &gt; 306px. After a screenshot run, Run writes the list to
        /// &lt;shot&gt;.overflow.txt.
        /// </summary>
        public static void ReportOverflow(string text, float w, float box)
        {
            var key = $"\"{text}\" {w:0}px > {box:0}px";
            if (!Overflows.Contains(key))
            {
                Overflows.Add(key);
            }
        }

        /// <summary>
        /// While the built-in file browser is Active, it draws over the page, and MainFrame ignores
        /// PLAY and Back.
        /// </summary>
        private readonly FileBrowser browser = new FileBrowser();
        /// <summary>
        /// Play and StartPreview start the game process. PollGame picks up its exit code once it
        /// has finished.
        /// </summary>
        private readonly GameProcess game = new GameProcess();

        private Options opt;
        private IWindow window;
        private GL gl;
        private IInputContext inputCtx;
        private LauncherInput input;
        private Ui ui;
        private Theme theme;

        private Config cfg;
        /// <summary>
        /// Starts on the main screen. Run switches to the wizard when the game files are missing or
        /// a re-import is requested.
        /// </summary>
        private Screen screen = Screen.Main;
        private Wiz wiz;
        /// <summary>
        /// Index into TabNames. It is cast to Tab, and the tab bar writes it by ref.
        /// </summary>
        private int tab;
        /// <summary>
        /// The one open dialog. Dialog draws it, and its buttons set it back to None. While it
        /// isn't None, MainFrame ignores PLAY and Back.
        /// </summary>
        private Dlg dlg;
        private string dlgTitle = "";
        private string dlgText = "";
        /// <summary>
        /// Seconds since the loop's stopwatch started. Every timer here (toast, capture, fade,
        /// runner, keep countdown, rumble pulse) compares a stored deadline against now.
        /// </summary>
        private double now, lastFrame;
        private int frameNo;
        /// <summary>
        /// Set by Changed. The loop saves the config once after the frame is drawn, so several
        /// edits in one frame cost a single write.
        /// </summary>
        private bool cfgDirty;

        private string gameDir;
        /// <summary>
        /// True when Paths.HasGame finds the game in gameDir. It gates PLAY, the theme art, the
        /// launcher music, the tower map and the gallery.
        /// </summary>
        private bool assetsOk;

        /// <summary>
        /// A single toast slot. Each Toast call replaces the text and restarts the timer.
        /// </summary>
        private string toast;
        private bool toastError;
        private double toastUntil;

        /// <summary>
        /// The value -10 keeps the white fade-in overlay off until LoadTheme(true) sets this to
        /// now.
        /// </summary>
        private double fadeStart = -10;
        /// <summary>
        /// True while the game runs as the display preview. PollGame uses it to open the keep
        /// dialog when the preview exits cleanly.
        /// </summary>
        private bool previewRunning;
        private double keepUntil;
        /// <summary>
        /// The display settings that the keep dialog goes back to on revert. TabDisplay takes the
        /// first copy, and "keep" replaces it.
        /// </summary>
        private DisplaySection displayBefore;
        private int crashCode;
        private List<string> crashLines = new List<string>();
        /// <summary>
        /// Set when PLAY minimises the launcher. While this flag is set and the game is running,
        /// the loop sleeps instead of drawing.
        /// </summary>
        private bool minimizedForGame;
        /// <summary>
        /// Latched by OnKey from the Delete and T keys. DefaultsPressed or ContextPressed reads and
        /// clears them, and Frame clears them at its end if nothing took them.
        /// </summary>
        private bool defaultsRequested;
        private bool contextRequested;
        private string renderer = "";
        /// <summary>
        /// Sub-page indexes of the CONTROLS, DATA and GAME tabs. They keep their value when
        /// switching tabs.
        /// </summary>
        private int ctlPage, dataPage, gamePage;
        /// <summary>
        /// Unused-content textures, loaded on the first visit to the extras page. An empty list
        /// means there is nothing to show, and it is not reloaded.
        /// </summary>
        private List<(string name, Tex tex)> gallery;
        private int galleryIdx;

        private string capture;                 // "key:cross" / "pad:cross"
        /// <summary>
        /// Deadline for a binding capture. ControlsButtons drops the capture once now passes it,
        /// six seconds after it started.
        /// </summary>
        private double captureUntil;
        /// <summary>
        /// Filled on the first visit to DISPLAY and kept for the session. Each entry pairs a
        /// monitor name with its mode strings, whose width comes before an 'x'.
        /// </summary>
        private List<(string name, List<string> modes)> monitors;
        private List<string> audioDevices;
        private int monitorIdx, modeIdx, devIdx;
        private double musicTestUntil;
        /// <summary>
        /// The pad buttons held on the previous capture frame. A button binds only when it is in
        /// this frame's set and not in this one, so a button already held when the capture opened
        /// is skipped.
        /// </summary>
        private HashSet<string> padAtCaptureStart;
        /// <summary>
        /// Volatile because the check's progress callback writes it while the frame loop reads it.
        /// </summary>
        private volatile string jobItem = "";
        /// <summary>
        /// While true and the GAME tab is current, MainFrame hands the whole screen to
        /// MapFullFrame.
        /// </summary>
        private bool mapFull;
        /// <summary>
        /// Time at which the rumble test pulse stops. 0 means no pulse is pending.
        /// </summary>
        private double rumbleStop;
        /// <summary>
        /// Loaded on first use by GameMap or a test screen, and disposed when Run ends.
        /// </summary>
        private TowerMap map;

        /// <summary>
        /// The current check or import task. StartCheck won't start another while it is incomplete,
        /// and the Checking and Importing pages poll IsCompleted every frame.
        /// </summary>
        private Task job;
        private volatile int jobCur, jobTotal;
        /// <summary>
        /// Result of the last dump check. The check task assigns it when it finishes; StartImport
        /// and the result page read it.
        /// </summary>
        private DumpCheck check;
        private string dumpPath;
        private List<string> candidates = new List<string>();
        /// <summary>
        /// A license taken from the clipboard. StartCheck falls back to it when no license is
        /// passed in.
        /// </summary>
        private License pastedLicense;
        /// <summary>
        /// The folder scan started by StartAutoDetect. WizLocate copies its result into candidates
        /// and sets this back to null once it completes.
        /// </summary>
        private Task<List<string>> detectTask;
        private int candSel;
        /// <summary>
        /// Index into Presets on the quick-setup page.
        /// </summary>
        private int setupPreset;
        /// <summary>
        /// Message left by a failed import task. WizImporting moves it into check.Message for the
        /// result page.
        /// </summary>
        private string importError;

        // data / saves
        private double savesLoaded = -10;
        /// <summary>
        /// savesLoaded starts at -10, so the first page that checks the data's age reloads at once.
        /// saves caches the store behind the Saves property, and RefreshSaves clears it.
        /// </summary>
        private SaveStore saves;
        /// <summary>
        /// The last records read by RefreshSaves. Each is null when its file is missing or damaged,
        /// and the pages then show defaults.
        /// </summary>
        private SaveRecord sOptions, sStats, sDeaths;
        private string saveError;
        private List<string> backups = new List<string>();
        private int backupSel;
        /// <summary>
        /// The old documents folder that DoMigrate moves saves from; OnImported sets it.
        /// </summary>
        private string migrateFrom;

        /// <summary>
        /// Runs the launcher until its window closes, then returns 0. The set-up order matters. The
        /// config comes first because it supplies the window size, glyphs, fullscreen and audio
        /// settings. The GL context must exist before Gfx.Init and before the theme loads textures.
        /// ui needs input, and the theme must be loaded before the sound callbacks and the music
        /// use it.
        /// </summary>
        public int Run(Options o)
        {
            opt = o;
            Log.Start("launcher", true);
            cfg = Config.Load(Paths.ConfigPath);
            // A config that fails to load still gives a usable cfg object. The error dialog opens
            // on the first frame and offers to reset or keep the file.
            if (cfg.LoadError != null)
            {
                Log.Error("config: " + cfg.LoadError);
                dlg = Dlg.ConfigError;
                dlgText = cfg.LoadError;
            }

            var opts = WindowOptions.Default;
            opts.Title = "Tuffy the Corgi — Launcher (unofficial)";
            var w = cfg.Launcher.Window;
            // The saved size is raised to at least 640x363, so a stored [300, 200] opens at
            // 640x363. This floor keeps roughly the 960:544 shape (640 × 544 / 960 ≈ 363).
            opts.Size = new Vector2D<int>(Math.Max(640, w[0]), Math.Max(363, w[1]));
            opts.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible,
                new APIVersion(3, 3));
            opts.VSync = true;
            // Buffers are swapped by hand at the end of each loop pass, after the optional
            // screenshot has read the canvas.
            opts.ShouldSwapAutomatically = false;
            // Not event driven: the loop below pumps events itself with DoEvents and redraws on
            // every pass.
            opts.IsEventDriven = false;
            if (opt.Shot != null)
            {
                // Screenshot runs draw into a window that is never shown.
                opts.IsVisible = false;
            }
            window = Window.Create(opts);
            window.Initialize();
            gl = window.CreateOpenGL();
            // Kept only for the support report that CopySupportInfo builds.
            renderer = gl.GetStringS(StringName.Renderer);
            Gfx.Init(gl);
            inputCtx = window.CreateInput();
            input = new LauncherInput(inputCtx) { GlyphOverride = cfg.Input.Glyphs };
            // Raw key presses also reach OnKey, which handles binding capture, F11, Delete, T and
            // Ctrl+V.
            input.KeyPressed += OnKey;

            // TUI_SCRIPT: "frame:act;frame:act" (e.g. "45:ok;46:down") for screenshot
            // verification of focus and navigation; acts are Act names
            foreach (var entry in (Environment.GetEnvironmentVariable("TUI_SCRIPT") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each entry is frame:action. "45:ok" queues the action parsed case-insensitively
                // as Act.Ok for frame 45. An entry without exactly two parts, or with a frame that
                // isn't an integer, is skipped.
                var kv = entry.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[0], out var f))
                {
                    if (!Enum.TryParse<Act>(kv[1], true, out var act))
                    {
                        var m = kv[1].Split('@');                   // e.g. "click@400,250"
                        // Anything that isn't an Act name is tried as kind@x,y. "10:click@400,250"
                        // queues (10, "click", 400, 250). "12:wheel@-3" has one number, so y
                        // becomes -3 and x is stored as 0. Other kinds are dropped by the
                        // continue.
                        if (m != null && m.Length == 2 &&
                            (m[0] == "click" || m[0] == "move" || m[0] == "wheel"))
                        {
                            var xy = m[1].Split(',');
                            var x = float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture);
                            var y = xy.Length > 1
                                ? float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)
                                : x;                                    // for wheel: dy
                            input.MouseScript.Add((f, m[0], m[0] == "wheel" ? 0f : x, y));
                        }
                        continue;
                    }
                    input.Script.Add((f, act));
                }
            }
            // Drops arrive from a windowing callback. Queuing them on Dialogs.Pending runs OnDrop
            // inside the loop, after input is updated and before the frame is built.
            window.FileDrop += paths => Dialogs.Pending.Enqueue(() => OnDrop(paths));

            // Fullscreen at start comes from the command line, the config, or the SteamDeck
            // environment variable being "1".
            if (opt.Fullscreen || cfg.Launcher.Fullscreen ||
                Environment.GetEnvironmentVariable("SteamDeck") == "1")
            {
                ToggleFullscreen(true);
            }

            // ResolveGameDir must run before LoadTheme, because the theme loads the game's art
            // only when assetsOk is set.
            ui = new Ui { In = input, TextScale = (float)cfg.Launcher.TextScale };
            ResolveGameDir();
            LoadTheme(false);
            // These lambdas read the theme field when they run, so the sounds follow a theme that
            // is reloaded later.
            ui.OnMove = () => theme.Play(theme.SndMove, 0.35f);
            ui.OnOk = () => theme.Play(theme.SndOk, 0.6f);
            ui.OnBack = () => theme.Play(theme.SndBack, 0.6f);
            ui.OnToggle = () => theme.Play(theme.SndToggle, 0.45f);
            ui.OnError = () => theme.Play(theme.SndError, 0.6f);

            // The launcher's own mixer starts with the saved volumes and output device.
            PsmPc.LauncherAudio.Configure((float)cfg.Audio.Master, (float)cfg.Audio.Music,
                (float)cfg.Audio.Sfx, cfg.Audio.Device);

            // Missing game files or --reimport open the wizard; otherwise --play starts the game
            // at once. Launcher music needs both the game files and the music option.
            if (!assetsOk || opt.Reimport)
            {
                EnterWizard(Wiz.Welcome);
            }
            else if (opt.Play)
            {
                Play();
            }
            if (assetsOk && cfg.Launcher.Music)
            {
                StartMusic();
            }
            // A named test screen overrides the start state for screenshot runs.
            if (opt.Screen != null)
            {
                SetupTestScreen(opt.Screen);
            }

            // TUI_DROP: path handed to the drop handler at start-up (for screenshot tests)
            var drop = Environment.GetEnvironmentVariable("TUI_DROP");
            // TUI_DROP runs through the same path as a real drop, but before the first frame.
            if (!string.IsNullOrEmpty(drop))
            {
                OnDrop(new[] { drop });
            }
            SetWindowIcon();

            // The stopwatch gives now for every timer in the class.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!window.IsClosing)
            {
                window.DoEvents();
                // A close request raised during DoEvents ends the loop before another frame is
                // drawn.
                if (window.IsClosing)
                {
                    break;
                }
                now = sw.Elapsed.TotalSeconds;

                if (window.Size.X > 0)
                {
                    // Ratio of framebuffer pixels to window pixels, handed to input each frame: a
                    // 960-wide window with a 1920-wide framebuffer gives 2. The width check avoids
                    // dividing by zero while the window is minimised.
                    input.FramebufferScale = (float)window.FramebufferSize.X / window.Size.X;
                }
                input.Update(now);
                // Runs queued drop and dialog callbacks on this thread, after input is updated and
                // before the frame is built.
                while (Dialogs.Pending.TryDequeue(out var act))
                {
                    act();
                }
                PsmPc.LauncherAudio.Update();
                PollGame();

                // While the launcher is minimised for the game, events, audio and game polling
                // still run, but nothing is drawn or swapped. The 50 ms sleep keeps the loop from
                // spinning. PollGame restores the window and clears the flag when the game exits.
                if (minimizedForGame && game.Running)
                {
                    Thread.Sleep(50);
                    continue;
                }

                var fb = window.FramebufferSize;
                // The canvas is at least 1x1, so a zero-sized framebuffer still gives a valid
                // frame.
                Gfx.BeginFrame(Math.Max(1, fb.X), Math.Max(1, fb.Y));
                // Set every frame because the theme object can be replaced during a frame, by
                // LoadTheme or RemoveGameFiles.
                ui.T = theme;
                ui.BeginFrame(now);
                Frame();
                ui.EndFrame();

                // In screenshot mode, frame ShotFrames is flushed and saved before EndFrame and
                // the swap. Close then makes the while condition end the loop after this pass.
                if (opt.Shot != null && ++frameNo == opt.ShotFrames)
                {
                    Gfx.Flush();
                    SaveCanvas(opt.Shot);
                    window.Close();
                }
                Gfx.EndFrame();
                window.GLContext.SwapBuffers();
                // Debounced saving: only frames that called Changed write the config file.
                if (cfgDirty)
                {
                    SaveConfig();
                }
                lastFrame = now;
            }
            // The window size is stored only for a normal, bordered window. Fullscreen or
            // minimised sizes therefore don't replace the windowed size that ToggleFullscreen
            // restores.
            if (window.WindowState == WindowState.Normal && window.WindowBorder != WindowBorder.Hidden)
            {
                cfg.Launcher.Window = new[] { window.Size.X, window.Size.Y };
            }
            // The final save picks up the window size and anything changed in the last frame.
            SaveConfig();
            theme?.Dispose();
            map?.Dispose();
            // Errors from audio shutdown are swallowed, so the remaining disposal and the overflow
            // report still run.
            try
            {
                PsmPc.Audio.Shutdown();
            }
            catch { }
            inputCtx?.Dispose();
            window.Dispose();
            // Only screenshot runs with at least one overflow write the .overflow.txt report next
            // to the image.
            if (opt.Shot != null && Overflows.Count > 0)
            {
                File.WriteAllLines(opt.Shot + ".overflow.txt", Overflows);
            }
            return 0;
        }

        /// <summary>
        /// Builds one frame in layers: the page, then the file browser, the dialog, the toast and
        /// the runner. Each later layer draws over the earlier ones, and the fade overlay covers
        /// everything last.
        /// </summary>
        private void Frame()
        {
            if (screen == Screen.Wizard)
            {
                WizardFrame();
            }
            else
            {
                MainFrame();
            }
            if (browser.Active)
            {
                browser.Frame(ui);
            }
            Dialog();
            DrawToast();
            DrawRunner();
            // A Delete or T press that nothing took this frame ends with it, so it can't reset
            // the next tab drawn.
            defaultsRequested = contextRequested = false;

            // White fade-in after a theme reload. Alpha falls linearly from 1 to 0 over 0.8 s, so
            // it is 0.5 at 0.4 s after fadeStart.
            if (now - fadeStart < 0.8)
            {
                Gfx.Fill(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH), Color.White.WithAlpha((float)(1 - (now - fadeStart) / 0.8)));
            }
        }

        // ---------------- main layout ----------------

        private void MainFrame()
        {
            // The full-size map replaces the whole main layout only while mapFull is set and GAME
            // is the current tab. Any other tab clears mapFull below, so returning to GAME shows
            // the normal page.
            if (mapFull && map != null && tab == (int)Tab.Game)
            {
                MapFullFrame();
                return;
            }
            mapFull = false;
            if (tab == (int)Tab.Home)
            {
                // Home is full-bleed: the launcher is the title screen
                theme.TitleBackground(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH));
            }
            else
            {
                theme.PageBackground(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH), now);
            }
            Header();

            // Fixed canvas layout: the content panel is 932x368 at (14, 96). Tabs get it inset by
            // 20x18 and moved 6 px down; HOME draws without the panel.
            var content = new Rect(14, 96, 932, 368);
            if (tab != (int)Tab.Home)
            {
                theme.Panel(content);
            }
            var pad = content.Inset(20, 18).Offset(0, 6);

            // The int tab is cast to Tab, so the Tab enum order must match TabNames.
            switch ((Tab)tab)
            {
                case Tab.Home:
                    TabHome();
                    break;
                case Tab.Display:
                    TabDisplay(pad);
                    break;
                case Tab.Audio:
                    TabAudio(pad);
                    break;
                case Tab.Controls:
                    TabControls(pad);
                    break;
                case Tab.Game:
                    TabGame(pad);
                    break;
                case Tab.Shortcuts:
                    TabShortcuts(pad);
                    break;
                case Tab.Data:
                    TabData(pad);
                    break;
                case Tab.About:
                    TabAbout(pad);
                    break;
            }
            if (tab != (int)Tab.Home)
            {
                Footer();
            }

            // PLAY works from any tab
            if (!ui.ModalOpen && !browser.Active && dlg == Dlg.None && input.Pressed(Act.Play))
            {
                Play();
            }
            // PLAY and Back are handled after the tab has drawn, and only with no modal, browser
            // or dialog open. Back also waits while a binding capture is active, so the press that
            // cancels a capture doesn't leave the tab too.
            if (!ui.ModalOpen && !browser.Active && dlg == Dlg.None && capture == null && ui.Back() && tab != (int)Tab.Home)
            {
                tab = (int)Tab.Home;
            }
        }

        /// <summary>
        /// The top band. On HOME it is a translucent strip over the title art; elsewhere it shows
        /// the logo, or a text fallback. Then come the tab bar, the status line and the version.
        /// </summary>
        private void Header()
        {
            var home = tab == (int)Tab.Home;      // translucent band over the title screen's artwork
            if (home)
            {
                Gfx.Fill(new Rect(0, 0, Gfx.CanvasW, 56), Pal.Band.WithAlpha(0.72f));
            }
            else if (theme.Logo != null)
            {
                const float lh = 50;
                // The logo is scaled to 50 px high, keeping its aspect: a 300x100 image draws 150
                // px wide.
                var lw = theme.Logo.W * lh / theme.Logo.H;
                Gfx.Image(theme.Logo, new Rect(14, 4, lw, lh), null);
            }
            else
            {
                ui.Label("tuffy", 16, 10, ui.Big, Pal.Pink, Align.Left, bold: true);
            }
            // On HOME the tab bar sits further left and higher because no logo is drawn there.
            ui.TabBar("tabs", new Rect(home ? 10 : 160, home ? 12 : 16, 790, 32), TabNames, ref tab);
            var status = StatusLine();
            // Shortens the pad name until the status fits 306 px. While the text is too wide and a
            // pad is connected, the line is rebuilt with 18, then 17, and so on down to 5
            // characters. At 5, a long name shows its first 4 characters and an ellipsis.
            for (var chars = 18; chars > 4 && ui.F.Measure(status, ui.S) > 306f && input.AnyPadConnected;
                status = StatusLine(chars), chars--)
            {
            }
            ui.Label(status, 640, home ? 60 : 62, ui.S, Pal.TextSoft, Align.Right, 306);
            ui.Label("v" + SupportInfo.Version, 860, home ? 16 : 18, ui.S, Pal.TextDim, Align.Right, 86);
        }

        /// <summary>
        /// Joins the file status, the shortened pad name (when a pad is connected) and "portable"
        /// with " · ", e.g. "game files ok · pad: Wireless Gamepad".
        /// </summary>
        private string StatusLine(int padChars = 18)
        {
            var parts = new List<string> { assetsOk ? "game files ok" : "game files missing" };
            if (input.AnyPadConnected)
            {
                parts.Add("pad: " + Short(input.FirstPadName, padChars));
            }
            if (Paths.Portable)
            {
                parts.Add("portable");
            }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Cuts s to at most n characters, using the last one for an ellipsis: Short("controller",
        /// 5) gives "cont…". Null or empty input gives "".
        /// </summary>
        private static string Short(string s, int n) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n - 1) + "…");

        /// <summary>
        /// Bottom band of every tab except HOME: the focused widget's help text, the button prompts
        /// and the round PLAY button.
        /// </summary>
        private void Footer()
        {
            ui.Label(ui.Help, 24, 474, ui.S, Pal.TextSoft, Align.Left, 820);
            var prompts = new List<(Act, string)>
            {
                (Act.Ok, "select"), (Act.Back, "back"), (Act.TabPrev, ""), (Act.TabNext, "tabs"),
            };
            // Only DISPLAY, AUDIO, CONTROLS and GAME (Tab values 1 to 4) show the defaults prompt,
            // so this test depends on the Tab order.
            if (tab is >= (int)Tab.Display and <= (int)Tab.Game)
            {
                prompts.Add((Act.Defaults, "defaults"));
            }
            ui.Prompts(24, 506, prompts);
            if (ui.RoundButton("play", new Rect(866, 462, 72, 72), theme.BtnPlay, Pal.Blue, ">", null,
                    "Start the game (Start / F5)."))
            {
                Play();
            }
            // The "play" label turns pink while the round button has focus.
            ui.Label("play", 700, 488, ui.Big, ui.Focused == "play" ? Pal.Pink : Color.White, Align.Right, 154,
                bold: true);
        }

        // now and then Tuffy runs along the bottom of the main screen; a click makes him jump
        private double runnerStart = 3;
        /// <summary>
        /// runnerStart = 3 makes the first visit begin three seconds after start-up. A jump time of
        /// -10 lies far enough back that the first click can start a jump.
        /// </summary>
        private float runnerJumpT = -10;

        /// <summary>
        /// Draws only on the main screen, with the game's art loaded and nothing covering the page.
        /// A visit lasts 9 s: x moves from -60 to CanvasW + 60, so at t = 4.5 he is at the centre.
        /// When a visit ends, the next one is scheduled 18 to 30 s later.
        /// </summary>
        private void DrawRunner()
        {
            if (screen != Screen.Main || !theme.Real || ui.ModalOpen || browser.Active || mapFull)
            {
                return;
            }
            var t = now - runnerStart;
            if (t < 0)
            {
                return;
            }
            if (t > 9)
            {
                runnerStart = now + 18 + Random.Shared.NextDouble() * 12; // a rare visit
                return;
            }
            // Drawn at scale 0.45. The bottom edge sits 2 px below the canvas, and the hit box is
            // the scaled 112x136 area trimmed by 8 px at each side and 20 px at the top.
            const float k = 0.45f;
            var x = -60 + (float)(t / 9) * (Gfx.CanvasW + 120);
            var jump = (float)(now - runnerJumpT);
            var y = Gfx.CanvasH - 136 * k + 2;
            // Run cycle: frames 8 to 14 at 14 frames per second.
            var frame = 8 + (int)(now * 14) % 7;
            // A jump lasts 0.6 s. A half sine lifts him up to 50 px at its peak (0.3 s), using
            // frame 16 on the way up and 17 on the way down.
            if (jump is >= 0f and < 0.6f)
            {
                y -= MathF.Sin(jump / 0.6f * MathF.PI) * 50;
                frame = jump < 0.3f ? 16 : 17;
            }
            theme.Tuffy(frame, x, y, k, false);
            var hit = new Rect(x + 8, y + 20, 112 * k - 16, 136 * k - 20);
            // A click starts a new jump only once the previous one has ended, and plays the jump
            // sound.
            if (input.Click && hit.Contains(input.MouseX, input.MouseY) && jump > 0.6f)
            {
                runnerJumpT = (float)now;
                theme.Play(theme.SndJump, 0.7f);
            }
        }

        // ---------------- toast ----------------

        private void Toast(string text, bool error = false, double seconds = 4)
        {
            // Every toast is also logged, as an error or as info. It stays up for seconds, 4 by
            // default.
            toast = text;
            toastError = error;
            toastUntil = now + seconds;
            if (error)
            {
                Log.Error(text);
            }
            else
            {
                Log.Info(text);
            }
        }

        /// <summary>
        /// The box is the text width plus 40 px of padding, capped at 800 px; a 300 px message
        /// gives a 340 px box. Its height follows the wrapped text with a 34 px minimum, it is
        /// centred horizontally, and its bottom edge stays at y = 466.
        /// </summary>
        private void DrawToast()
        {
            if (toast == null || now > toastUntil)
            {
                return;
            }
            var w = Math.Min(800, ui.F.Measure(toast, ui.S) + 40);
            var h = ui.TextHeight(toast, ui.S, w - 40);
            var box = Math.Max(34, h + 12);
            var r = new Rect((Gfx.CanvasW - w) / 2, 466 - box, w, box);
            Gfx.Fill(r, (toastError ? Pal.Red : Pal.Band).WithAlpha(0.95f));
            Gfx.Frame(r, 2, toastError ? Color.White : Pal.Floor1);
            ui.TextBlock(new Rect(r.X + 20, r.Y + (box - h) / 2f + 2, w - 40, h), toast, ui.S, Color.White,
                Align.Center);
        }

        // ---------------- config saving (debounced) ----------------

        private void SaveConfig()
        {
            // A failed save still clears cfgDirty, so the error shows once as a toast instead of
            // being retried every frame.
            try
            {
                cfg.Save(Paths.ConfigPath);
                cfgDirty = false;
            }
            catch (Exception ex)
            {
                Toast("Can't save settings: " + ex.Message, true);
                cfgDirty = false;
            }
        }

        /// <summary>
        /// Marks the config for the save at the end of this frame.
        /// </summary>
        private void Changed() => cfgDirty = true;

        // ---------------- theme / music / media keys ----------------

        private void ResolveGameDir()
        {
            // Recomputed after an import or a removal, since both change the folder or whether it
            // holds the game.
            gameDir = Paths.GameDir(cfg);
            assetsOk = Paths.HasGame(gameDir);
        }

        /// <summary>
        /// Replaces the theme, disposing the old one first. The game folder is passed only when
        /// assetsOk is set; otherwise Theme.Load(null) gives the built-in look. fade starts the
        /// white fade-in that Frame draws.
        /// </summary>
        private void LoadTheme(bool fade)
        {
            theme?.Dispose();
            theme = Theme.Load(assetsOk ? gameDir : null);
            theme.SfxVolume = 0.6f;
            if (fade)
            {
                fadeStart = now;
            }
        }

        /// <summary>
        /// A negative Music index means the theme has no track, and both helpers then do nothing.
        /// </summary>
        private void StartMusic()
        {
            if (theme.Music >= 0)
            {
                PsmPc.LauncherAudio.Play(theme.Music, 0.35f, loop: true);
            }
        }

        private void StopMusic()
        {
            if (theme.Music >= 0)
            {
                PsmPc.LauncherAudio.Stop(theme.Music);
            }
        }

        /// <summary>
        /// Prefers icon_128x128.png in the art folder, then the embedded icon.png resource. The PNG
        /// is decoded to RGBA for Silk.NET. Any failure leaves the default icon and is ignored.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                var ico = Path.Combine(Paths.ArtDir, "icon_128x128.png");
                byte[] png = File.Exists(ico) ? File.ReadAllBytes(ico) : null;
                if (png == null)
                {
                    using var st = typeof(App).Assembly.GetManifestResourceStream("icon.png");
                    if (st == null)
                    {
                        return;
                    }
                    using var ms = new MemoryStream();
                    st.CopyTo(ms);
                    png = ms.ToArray();
                }
                var img = StbImageSharp.ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var raw = new Silk.NET.Core.RawImage(img.Width, img.Height, img.Data);
                window.SetWindowIcon(ref raw);
            }
            catch
            {
            }
        }

        /// <summary>
        /// on = null flips the current state; a hidden border counts as fullscreen. Fullscreen is
        /// borderless: the window takes the bounds of its own monitor, or of the main one. Leaving
        /// it restores the saved size and centres the window: 960x544 on a 1920x1080 monitor at (0,
        /// 0) lands at (480, 268).
        /// </summary>
        private void ToggleFullscreen(bool? on = null)
        {
            if (on ?? window.WindowBorder != WindowBorder.Hidden)
            {
                // borderless fullscreen on the window's monitor
                var bounds = (window.Monitor ?? Silk.NET.Windowing.Monitor.GetMainMonitor(window)).Bounds;
                window.WindowBorder = WindowBorder.Hidden;
                window.Position = bounds.Origin;
                window.Size = bounds.Size;
            }
            else
            {
                window.WindowBorder = WindowBorder.Resizable;
                var s = cfg.Launcher.Window;
                window.Size = new Vector2D<int>(s[0], s[1]);
                var bounds = (window.Monitor ?? Silk.NET.Windowing.Monitor.GetMainMonitor(window)).Bounds;
                window.Position = bounds.Origin + (bounds.Size - window.Size) / 2;
            }
        }

        /// <summary>
        /// During a binding capture, every key goes to CaptureKey and nothing else runs. Delete and
        /// T are latched for the next DefaultsPressed or ContextPressed call this frame. Ctrl+V
        /// pastes a zRIF from any page.
        /// </summary>
        private void OnKey(Key k)
        {
            if (capture != null)
            {
                CaptureKey(k);
                return;
            }
            if (k == Key.F11)
            {
                ToggleFullscreen();
            }
            if (k == Key.Delete)
            {
                defaultsRequested = true;                   // Y / Delete: defaults
            }
            if (k == Key.T)
            {
                contextRequested = true;                    // X / T: test sound
            }
            if (k == Key.V && (input.Keyboard?.IsKeyPressed(Key.ControlLeft) == true ||
                               input.Keyboard?.IsKeyPressed(Key.ControlRight) == true))
            {
                PasteZRif();                                // clipboard works anywhere
            }
        }

        /// <summary>
        /// Combines the Delete latch with the Defaults action and clears the latch, so only the
        /// first caller in a frame sees a Delete press. With a modal open, the press is used up but
        /// reported as false.
        /// </summary>
        private bool DefaultsPressed()
        {
            var r = defaultsRequested || input.Pressed(Act.Defaults);
            defaultsRequested = false;
            return r && !ui.ModalOpen;
        }

        /// <summary>
        /// Same rule for the T latch and the Context action.
        /// </summary>
        private bool ContextPressed()
        {
            var r = contextRequested || input.Pressed(Act.Context);
            contextRequested = false;
            return r && !ui.ModalOpen;
        }

        /// <summary>
        /// Uses only the first dropped path. On the wizard or the DATA tab, a .json or .dat file is
        /// imported as saves; anything else opens the Locate step and checks it as the game package
        /// or folder.
        /// </summary>
        private void OnDrop(string[] files)
        {
            if (files == null || files.Length == 0)
            {
                return;
            }
            var p = files[0];
            if (screen == Screen.Wizard || tab == (int)Tab.Data)
            {
                if (p.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                    p.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                {
                    ImportSaves(p);
                    return;
                }
                EnterWizard(Wiz.Locate);
                StartCheck(p);
            }
            else
            {
                Toast("Drop the game's .pkg (or its folder) on the wizard or the DATA tab.");
            }
        }

        /// <summary>
        /// Checks run in order: a game already running, missing files (back to the wizard), then
        /// the one-time photosensitivity notice. The notice's "ok, play" records it as seen and
        /// calls Play again. Screenshot runs skip the notice. extra is passed to the game, e.g.
        /// "--ending", "all".
        /// </summary>
        private void Play(params string[] extra)
        {
            if (game.Running)
            {
                Toast("The game is already running.");
                return;
            }
            if (!assetsOk)
            {
                EnterWizard(Wiz.Welcome);
                return;
            }
            if (!cfg.Launcher.PhotosensitivityAcknowledged && opt.Shot == null)
            {
                dlg = Dlg.Photosensitive;
                return;
            }
            // Saved first, so a game started now reads the current settings.
            SaveConfig();
            if (!game.Start(extra, out var err))
            {
                Toast("Can't start the game: " + err, true);
                return;
            }
            Log.Info("game started " + string.Join(" ", extra));
            StopMusic();
            // With OnPlay "close" the loop ends; with "minimize" drawing pauses until PollGame
            // sees the exit. Any other value keeps the launcher as it is.
            if (cfg.Launcher.OnPlay == "close")
            {
                window.Close();
            }
            else if (cfg.Launcher.OnPlay == "minimize")
            {
                window.WindowState = WindowState.Minimized;
                minimizedForGame = true;
            }
        }

        /// <summary>
        /// Called on every loop pass; does nothing until game.Finished reports an exit. A null exit
        /// code counts as 0. The window is restored and launcher music restarted first, and then
        /// the exit code selects what follows.
        /// </summary>
        private void PollGame()
        {
            if (!game.Finished())
            {
                return;
            }
            var code = game.ExitCode ?? 0;
            Log.Info($"game exited with code {code}");
            if (minimizedForGame)
            {
                window.WindowState = WindowState.Normal;
                minimizedForGame = false;
            }
            if (assetsOk && cfg.Launcher.Music)
            {
                StartMusic();
            }
            // A preview that exits with 0 opens the keep dialog with a 12-second countdown and
            // skips the code handling below. A preview that fails falls through to it.
            if (previewRunning)
            {
                previewRunning = false;
                if (code == 0)
                {
                    dlg = Dlg.Keep;
                    keepUntil = now + 12;
                    return;
                }
            }
            // 2 means missing game files and reopens the wizard, 3 means the game couldn't read
            // the config, and any other non-zero code opens the crash dialog.
            switch (code)
            {
                case 0:
                    break;
                case 2:
                    Toast("The game files are missing. Import them again.", true);
                    assetsOk = false;
                    EnterWizard(Wiz.Welcome);
                    break;
                case 3:
                    dlg = Dlg.ConfigError;
                    dlgText = "The game couldn't read config.json.";
                    break;
                default:
                    crashCode = code;
                    // Crash text is the last 30 lines of the newest game log. Up to 12 lines of
                    // crash.log are added, but only if that file was written no earlier than one
                    // second before this game started, so an older report is left out.
                    var logFile = Log.Newest("game");
                    crashLines = Log.Tail(logFile, 30);
                    var crash = Path.Combine(Paths.LogsDir, "crash.log");
                    if (File.Exists(crash) && File.GetLastWriteTime(crash) > game.StartedAt.AddSeconds(-1))
                    {
                        crashLines.AddRange(File.ReadAllLines(crash).Take(12));
                    }
                    dlg = Dlg.Crash;
                    break;
            }
        }

        /// <summary>
        /// Saves first so the preview runs with the settings being tested. The arguments ask for
        /// the 6-second test named on the button, and PollGame then opens the keep dialog.
        /// </summary>
        private void StartPreview()
        {
            SaveConfig();
            if (!game.Start(new[] { "--preview", "6" }, out var err))
            {
                Toast("Can't start the preview: " + err, true);
                return;
            }
            previewRunning = true;
        }

        // ---------------- dialogs ----------------

        private void Dialog()
        {
            // MessageBox returns the index of the pressed button; any other value keeps the dialog
            // open for another frame. Each case chooses which indexes close it and what they run.
            if (dlg == Dlg.None)
            {
                return;
            }
            int r;
            switch (dlg)
            {
                case Dlg.Keep:
                    // Whole seconds left, rounded up: 11.2 s left shows 12. Once it reaches 0, the
                    // settings revert just as if "revert" had been pressed.
                    var left = (int)Math.Ceiling(keepUntil - now);
                    r = ui.MessageBox("keep", "keep these settings?",
                        $"The display settings were tested. Keep them? They revert automatically in {Math.Max(0, left)} s.",
                        new[] { "keep", "revert" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        // Keeping makes the tested settings the new point to revert to.
                        displayBefore = cfg.Display.Clone();
                        Toast("Display settings kept.");
                    }
                    else if (r == 1 || left <= 0)
                    {
                        dlg = Dlg.None;
                        cfg.Display = displayBefore.Clone();
                        Changed();
                        Toast("Display settings reverted.");
                    }
                    break;
                case Dlg.Crash:
                    // The last 8 collected lines, each cut to 86 characters.
                    var shown = string.Join("\n", crashLines.TakeLast(8).Select(l => Short(l, 86)));
                    r = ui.MessageBox("crash", "the game closed unexpectedly",
                        $"The game closed unexpectedly (exit code {crashCode}).\n" + shown,
                        new[] { "copy support info", "open log", "close" }, Pal.Error);
                    if (r == 0)
                    {
                        CopySupportInfo();
                    }
                    else if (r == 1)
                    {
                        OpenPath(Log.Newest("game") ?? Paths.LogsDir);
                    }
                    else if (r == 2)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.ConfigError:
                    r = ui.MessageBox("cfgerr", "settings file problem",
                        "config.json can't be read (" + Short(dlgText, 120) +
                        "). Reset it to the defaults? (A copy is kept as config.json.broken.)",
                        new[] { "reset", "keep" }, Pal.Error);
                    if (r == 0)
                    {
                        try
                        {
                            // The unreadable file is copied aside first; a failed copy doesn't
                            // stop the reset.
                            File.Copy(Paths.ConfigPath, Paths.ConfigPath + ".broken", true);
                        }
                        catch
                        {
                        }
                        // The fresh defaults are written at the end of the frame through Changed.
                        cfg = new Config();
                        Changed();
                        dlg = Dlg.None;
                        Toast("Settings reset to defaults.");
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.RemoveFiles:
                    r = ui.MessageBox("rm", "remove imported game files?",
                        "This deletes the decrypted game from the data folder (your saves stay). You can import it again any time.",
                        new[] { "remove", "cancel" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        RemoveGameFiles();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.ResetStats1:
                    r = ui.MessageBox("rs1", "reset stats?",
                        "Most bones, best times, total time and bones collected go back to zero. A backup is made first.",
                        new[] { "reset", "cancel" });
                    if (r == 0)
                    {
                        // Stats need a second confirmation in ResetStats2 before anything is
                        // reset.
                        dlg = Dlg.ResetStats2;
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.ResetStats2:
                    r = ui.MessageBox("rs2", "really reset stats?", "Last chance. (You can restore the backup on this page.)",
                        new[] { "yes, reset", "cancel" }, Pal.Error);
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        Saves.Reset(SaveSchema.Stats);
                        Toast("Stats reset (backup made).");
                        // Reloads the figures that DATA and HOME display.
                        RefreshSaves();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.ResetDeaths:
                    r = ui.MessageBox("rd", "reset the Tuffy counter?",
                        "The death counter (\"Tuffy #N\") starts again from 1. A backup is made first.",
                        new[] { "reset", "cancel" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        Saves.Reset(SaveSchema.Deaths);
                        Toast("Tuffy counter reset.");
                        RefreshSaves();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.ResetOptions:
                    r = ui.MessageBox("ro", "reset the game's options?", "Music and sound switch back on. A backup is made first.",
                        new[] { "reset", "cancel" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        Saves.Reset(SaveSchema.Options);
                        Toast("Game options reset.");
                        RefreshSaves();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.Restore:
                    r = ui.MessageBox("restore", "restore this backup?",
                        "Replace the current saves with backup " + backups.ElementAtOrDefault(backupSel) +
                        "? The current saves are backed up first.", new[] { "restore", "cancel" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        try
                        {
                            // backupSel indexes the list shown on the saves page. A failure
                            // becomes an error toast, and the saves are reloaded either way.
                            Saves.Restore(backups[backupSel]);
                            Toast("Backup restored.");
                        }
                        catch (Exception ex)
                        {
                            Toast("Restore failed: " + ex.Message, true);
                        }
                        RefreshSaves();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.Migrate:
                    r = ui.MessageBox("migrate", "saves found", dlgText, new[] { "move them", "skip" });
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        DoMigrate();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                    }
                    break;
                case Dlg.Photosensitive:
                    r = ui.MessageBox("photo", "photosensitivity notice",
                        "Tuffy flashes the whole screen red when he dies. If you are sensitive to flashing lights, " +
                        "turn on \"reduce flashing\" in the GAME tab.",
                        new[] { "ok, play", "settings" });
                    // Both buttons record the notice as seen. "ok, play" calls Play again, which
                    // now passes the notice; "settings" opens the GAME tab, where reduce flashing
                    // lives.
                    if (r == 0)
                    {
                        dlg = Dlg.None;
                        cfg.Launcher.PhotosensitivityAcknowledged = true;
                        Changed();
                        Play();
                    }
                    else if (r == 1)
                    {
                        dlg = Dlg.None;
                        cfg.Launcher.PhotosensitivityAcknowledged = true;
                        Changed();
                        tab = (int)Tab.Game;
                    }
                    break;
                case Dlg.Info:
                    r = ui.MessageBox("info", dlgTitle, dlgText, new[] { "ok" });
                    // Any button closes the information dialog.
                    if (r >= 0)
                    {
                        dlg = Dlg.None;
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens the generic information dialog with the given title and text.
        /// </summary>
        private void Info(string title, string text)
        {
            dlgTitle = title;
            dlgText = text;
            dlg = Dlg.Info;
        }

        // ---------------- support info / shell ----------------

        private void CopySupportInfo()
        {
            // Gathers monitor names, connected pads and the game's id, version and verification
            // state for SupportInfo.Build, then puts the text on the clipboard through the
            // keyboard API.
            var monitorNames = PsmPc.Platform.ListMonitors().Select(m => m.name);
            var pads = inputCtx.Gamepads.Where(p => p.IsConnected).Select(p => p.Name);
            var gameOk = assetsOk ? $"{cfg.Game.ContentId} {cfg.Game.Version} verified={cfg.Game.Verified}"
                                  : "not imported";
            var text = SupportInfo.Build(cfg, renderer, monitorNames, pads, gameOk);
            try
            {
                if (input.Keyboard is { } kb)
                {
                    kb.ClipboardText = text;
                }
                Toast("Support info copied to the clipboard.");
            }
            catch (Exception ex)
            {
                Toast("Can't copy: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens a file or folder with explorer.exe. An empty path does nothing, and any failure
        /// becomes an error toast.
        /// </summary>
        private void OpenPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                // A folder that isn't there yet, such as logs/ before the first game log, is made.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // explorer.exe opens folders and files
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Toast("Can't open: " + ex.Message, true);
            }
        }

        // ---------------- screenshot of the canvas ----------------

        private void SaveCanvas(string path)
        {
            // Reads the canvas pixels back and writes them as a CanvasW x CanvasH PNG, creating
            // the output folder first.
            var px = Gfx.ReadCanvas();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, Png.Encode(px, Gfx.CanvasW, Gfx.CanvasH));
        }

        /// <summary>
        /// Which dialog is open. None means no dialog, and Dialog draws nothing.
        /// </summary>
        private enum Dlg
        {
            None,
            Keep,
            Crash,
            ConfigError,
            RemoveFiles,
            ResetStats1,
            ResetStats2,
            ResetDeaths,
            ResetOptions,
            ImportSaves,
            Restore,
            Info,
            Migrate,
            Photosensitive,
        }

        /// <summary>
        /// Wizard shows the import steps; Main shows the tabbed launcher.
        /// </summary>
        private enum Screen
        {
            Wizard,
            Main,
        }

        /// <summary>
        /// The order must match TabNames, whose index the int tab holds.
        /// </summary>
        private enum Tab
        {
            Home,
            Display,
            Audio,
            Controls,
            Game,
            Shortcuts,
            Data,
            About,
        }

        /// <summary>
        /// Wizard steps in order. WizardFrame maps them onto six labels, with Checking and Result
        /// sharing "check".
        /// </summary>
        private enum Wiz
        {
            Welcome,
            Locate,
            Checking,
            Result,
            Importing,
            Setup,
            Done,
        }
    }
}
