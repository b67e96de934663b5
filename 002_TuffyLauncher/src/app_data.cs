/*
 * Draws the launcher's settings tabs and their sub-pages. Each widget edits a local copy of a
 * config value by ref; when it reports a change, the value is written back and Changed marks the
 * config for the end-of-frame save. Option lists are parallel arrays of stored values and labels,
 * and Array.IndexOf clamped with Math.Max(0, …) shows an unknown stored value as the first entry.
 * Scrolling pages start y at the negated scroll offset and pass the full content height to
 * EndScroll. The pages also run the binding capture, the tower map, the unused-art gallery and the
 * save actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Silk.NET.Input;
using Tuffy.Core;
using Tuffy.Core.Import;
using Tuffy.Core.Saves;
using TuffyLauncher.UI;

namespace TuffyLauncher
{
    public sealed partial class App
    {
        // tab bar: HOME, DISPLAY, AUDIO, CONTROLS, GAME, SHORTCUTS, DATA, ABOUT
        private static readonly string[] TabNames =
            { "home", "display", "audio", "controls", "game", "shortcuts", "data", "about" };

        // ---------------- Display ----------------

        private static readonly string[] Modes = { "windowed", "borderless", "exclusive" };
        /// <summary>
        /// Each pair of arrays here shares its index: Modes[i] is what the config stores, and
        /// ModeNames[i] is what the selector shows. Reordering one array without the other
        /// mislabels the choices.
        /// </summary>
        private static readonly string[] ModeNames = { "windowed", "fullscreen (borderless)", "fullscreen (exclusive)" };
        private static readonly string[] Filters = { "nearest", "sharp_smooth", "linear" };
        private static readonly string[] FilterNames = { "sharp pixels", "sharp-smooth", "smooth" };
        private static readonly string[] Aspects = { "original", "fill", "stretch" };
        private static readonly string[] AspectNames = { "original 30:17", "fill 16:9", "stretch" };
        private static readonly string[] Borders = { "black", "sky", "bricks", "blur" };
        private static readonly string[] BorderNames = { "black", "sky", "bricks", "blurred edge" };

        /// <summary>
        /// Monitors are listed once per session, on the first visit. The settings scroll, while the
        /// two buttons stay fixed in the 46 px below the scroll area.
        /// </summary>
        private void TabDisplay(Rect c)
        {
            if (monitors == null)
            {
                monitors = PsmPc.Platform.ListMonitors();
            }
            displayBefore ??= cfg.Display.Clone();      // restored when the keep prompt reverts
            var d = cfg.Display;
            // BeginScroll returns the scroll offset, so y starts that far above the top: with an
            // offset of 40, the first row draws at c.Y - 40.
            var y = ui.BeginScroll("disp", new Rect(c.X, c.Y, c.W, c.H - 46)) * -1f + c.Y;
            var row = ui.RowH;
            const float gap = 4;

            var mi = Math.Max(0, Array.IndexOf(Modes, d.Mode));
            if (ui.Selector("d.mode", new Rect(c.X, y, c.W - 10, row), "display mode", ModeNames, ref mi,
                    "Windowed, borderless fullscreen, or exclusive fullscreen at a chosen resolution."))
            {
                d.Mode = Modes[mi];
                Changed();
            }
            y += row + gap;

            var monNames = monitors.Count > 0
                ? monitors.Select(m => m.name).ToList()
                : new List<string> { "primary" };
            // Monitors are matched by name, and a name that is no longer present shows as the
            // first entry. With no monitors listed, the selector shows only "primary", and
            // choosing it stores an empty name.
            monitorIdx = Math.Max(0, monNames.IndexOf(d.Monitor));
            if (ui.Selector("d.monitor", new Rect(c.X, y, c.W - 10, row), "monitor", monNames, ref monitorIdx,
                    "Which monitor the game opens on (remembered by name)."))
            {
                d.Monitor = monitors.Count > 0 ? monNames[monitorIdx] : "";
                Changed();
            }
            y += row + gap;

            // A window scale not in the list is added and the list re-sorted, so the selector can
            // show it. Labels give the pixel size, e.g. 1.5 becomes "x1.5  1440 x 816".
            var scales = new List<double> { 1, 1.25, 1.5, 1.75, 2, 2.5, 3, 4 };
            if (!scales.Contains(d.WindowScale))
            {
                scales.Add(d.WindowScale);
            }
            scales.Sort();
            var scaleNames = scales.Select(s => $"x{s:0.##}  {(int)(960 * s)} x {(int)(544 * s)}").ToList();
            var si = scales.IndexOf(d.WindowScale);
            // Window size matters only in windowed mode, so the row is disabled otherwise.
            // SetDisabled(false) afterwards re-enables the rows that follow.
            ui.SetDisabled(d.Mode != "windowed");
            if (ui.Selector("d.size", new Rect(c.X, y, c.W - 10, row), "window size", scaleNames, ref si,
                    "Window size as a multiple of the 960x544 PS Vita screen."))
            {
                d.WindowScale = scales[si];
                Changed();
            }
            ui.SetDisabled(false);
            y += row + gap;

            var resNames = new List<string> { "desktop" };
            // monitors holds tuples, so a missing name gives a default entry with null modes, and
            // the first monitor is used instead.
            var mon = monitors.FirstOrDefault(m => m.name == d.Monitor);
            if (mon.modes == null && monitors.Count > 0)
            {
                mon = monitors[0];
            }
            if (mon.modes != null)
            {
                // After "desktop", up to 24 modes are listed, widest first by the number before
                // the 'x', so "2560x1440" comes before "1920x1080".
                resNames.AddRange(mon.modes.OrderByDescending(m => int.Parse(m.Split('x')[0])).Take(24));
            }
            modeIdx = Math.Max(0, resNames.IndexOf(d.FullscreenResolution));
            ui.SetDisabled(d.Mode != "exclusive");
            if (ui.Selector("d.res", new Rect(c.X, y, c.W - 10, row), "fullscreen resolution", resNames, ref modeIdx,
                    "Exclusive fullscreen only. \"desktop\" keeps the current resolution (recommended)."))
            {
                d.FullscreenResolution = resNames[modeIdx];
                Changed();
            }
            ui.SetDisabled(false);
            y += row + gap;

            var intScale = d.IntegerScaling;
            // Integer scaling can only be changed while the aspect is "original".
            ui.SetDisabled(d.Aspect != "original");
            if (ui.Toggle("d.int", new Rect(c.X, y, c.W - 10, row), "integer scaling", ref intScale,
                    "Only whole multiples of 960x544 (x1 at 1080p, x2 at 1440p): sharpest, with borders.",
                    "on", "off"))
            {
                d.IntegerScaling = intScale;
                Changed();
            }
            ui.SetDisabled(false);
            y += row + gap;

            var fi = Math.Max(0, Array.IndexOf(Filters, d.Filter));
            if (ui.Selector("d.filter", new Rect(c.X, y, c.W - 10, row), "scaling filter", FilterNames, ref fi,
                    "Sharp-smooth: crisp pixels without shimmering (recommended). Smooth: the port's old look."))
            {
                d.Filter = Filters[fi];
                Changed();
            }
            y += row + gap;

            var ai = Math.Max(0, Array.IndexOf(Aspects, d.Aspect));
            if (ui.Selector("d.aspect", new Rect(c.X, y, c.W - 10, row), "aspect", AspectNames, ref ai,
                    "The Vita screen is 30:17; \"fill 16:9\" stretches it by only 0.7%."))
            {
                d.Aspect = Aspects[ai];
                Changed();
            }
            y += row + gap;

            var bi = Math.Max(0, Array.IndexOf(Borders, d.Borders));
            if (ui.Selector("d.borders", new Rect(c.X, y, c.W - 10, row), "borders", BorderNames, ref bi,
                    "What fills the letterbox around the game."))
            {
                d.Borders = Borders[bi];
                Changed();
            }
            y += row + gap;

            var vs = d.Vsync;
            if (ui.Toggle("d.vsync", new Rect(c.X, y, c.W - 10, row), "v-sync", ref vs,
                    "Synchronise with the display (the game always runs at 60 fps).", "on", "off"))
            {
                d.Vsync = vs;
                Changed();
            }
            y += row + gap;

            var fps = d.ShowFps;
            if (ui.Toggle("d.fps", new Rect(c.X, y, c.W - 10, row), "show fps", ref fps,
                    "A small frame counter in the corner.", "on", "off"))
            {
                d.ShowFps = fps;
                Changed();
            }
            y += row + gap;

            // contentH is measured from the shifted start, so adding the offset back gives the
            // full height: with offset 40 and rows ending at c.Y + 320, EndScroll gets 360.
            var contentH = y - c.Y;
            ui.EndScroll(contentH + ui.BeginScrollOffset("disp"));

            if (ui.Button("d.test", new Rect(c.X, c.Bottom - 38, 230, 36), "apply & test", "Starts the game for 6 seconds with these settings, then asks whether to keep them.", Align.Center))
            {
                // The test preview needs the game files; without them it shows an error toast.
                if (!assetsOk)
                {
                    Toast("Import the game first.", true);
                }
                else
                {
                    StartPreview();
                }
            }
            // The button or Delete/Y replaces the whole display section with new defaults.
            if (ui.Button("d.def", new Rect(c.X + 244, c.Bottom - 38, 180, 36), "defaults", "Reset this tab (Y / Delete).", Align.Center) || DefaultsPressed())
            {
                cfg.Display = new DisplaySection();
                Changed();
                Toast("Display settings reset.");
            }
        }

        // ---------------- Audio ----------------

        private void TabAudio(Rect c)
        {
            // Output devices are listed once per session, with "default" first.
            if (audioDevices == null)
            {
                audioDevices = new List<string> { "default" }.Concat(PsmPc.LauncherAudio.Devices()).ToList();
            }
            var a = cfg.Audio;
            var row = ui.RowH;
            const float gap = 6;
            float x = c.X, y = c.Y, w = c.W - 10;
            // Volume and device edits only set this flag, so the launcher's mixer is reconfigured
            // once, with all values, after the rows.
            var changed = false;

            var master = (float)a.Master;
            if (ui.Slider("a.master", new Rect(x, y, w, row), "master volume", ref master, 0, 1, 0.1f,
                    "Overall volume of the game."))
            {
                a.Master = master;
                changed = true;
            }
            y += row + gap;
            var musicV = (float)a.Music;
            if (ui.Slider("a.music", new Rect(x, y, w, row), "music volume", ref musicV, 0, 1, 0.1f,
                    "Music, on top of the game's own music switch."))
            {
                a.Music = musicV;
                changed = true;
            }
            y += row + gap;
            var sfx = (float)a.Sfx;
            if (ui.Slider("a.sfx", new Rect(x, y, w, row), "effects volume", ref sfx, 0, 1, 0.1f,
                    "Sound effects, on top of the game's own sound switch."))
            {
                a.Sfx = sfx;
                changed = true;
            }
            y += row + gap;

            devIdx = Math.Max(0, audioDevices.IndexOf(a.Device));
            // Labels drop the "OpenAL Soft on " prefix and are cut to 34 characters. The full
            // device name is what gets stored.
            var devLabels = audioDevices.Select(n => Short(n.Replace("OpenAL Soft on ", ""), 34)).ToList();
            if (ui.Selector("a.dev", new Rect(x, y, w, row), "output device", devLabels, ref devIdx,
                    "Where the sound goes. \"default\" follows Windows."))
            {
                a.Device = audioDevices[devIdx];
                changed = true;
            }
            y += row + gap;

            var mute = a.MuteInBackground;
            if (ui.Toggle("a.bg", new Rect(x, y, w, row), "mute in background", ref mute,
                    "Silence the game while its window isn't focused.", "on", "off"))
            {
                a.MuteInBackground = mute;
                Changed();
            }
            y += row + gap;

            // Launcher music starts or stops as soon as the toggle changes, besides being saved.
            var lmusic = cfg.Launcher.Music;
            if (ui.Toggle("a.lmusic", new Rect(x, y, w, row), "launcher music", ref lmusic,
                    "The title music in this launcher (off by default).", "on", "off"))
            {
                cfg.Launcher.Music = lmusic;
                Changed();
                if (lmusic)
                {
                    StartMusic();
                }
                else
                {
                    StopMusic();
                }
            }

            if (changed)
            {
                Changed();
                PsmPc.LauncherAudio.Configure((float)a.Master, (float)a.Music, (float)a.Sfx, a.Device);
            }

            if (ui.Button("a.tsound", new Rect(c.X, c.Bottom - 38, 200, 36), "test sound",
                    "Plays the bone pickup sound (X / T).", Align.Center) || ContextPressed())
            {
                // A negative sound index means the game's sounds aren't loaded.
                if (theme.SndOk >= 0)
                {
                    PsmPc.LauncherAudio.Play(theme.SndOk, 1);
                }
                else
                {
                    Toast("Import the game first: the sounds come from your copy.", true);
                }
            }
            if (ui.Button("a.tmusic", new Rect(c.X + 214, c.Bottom - 38, 200, 36), "test music",
                    "Plays the title music for 5 seconds.", Align.Center))
            {
                // The test plays the title track at full volume and sets a 5-second deadline.
                if (theme.Music >= 0)
                {
                    PsmPc.LauncherAudio.Play(theme.Music, 1);
                    musicTestUntil = now + 5;
                }
                else
                {
                    Toast("Import the game first.", true);
                }
            }
            // When the test ends, the track stops, or goes back to looping at 0.35 if launcher
            // music is on; 0 marks no test. This check runs only while AUDIO is drawn.
            if (musicTestUntil > 0 && now > musicTestUntil)
            {
                musicTestUntil = 0;
                if (!cfg.Launcher.Music)
                {
                    StopMusic();
                }
                else
                {
                    PsmPc.LauncherAudio.Play(theme.Music, 0.35f, loop: true);
                }
            }
            if (ui.Button("a.def", new Rect(c.X + 428, c.Bottom - 38, 180, 36), "defaults", "Reset this tab.", Align.Center) || DefaultsPressed())
            {
                // Defaults also put the launcher's own mixer back to full volume on the default
                // device.
                cfg.Audio = new AudioSection();
                Changed();
                PsmPc.LauncherAudio.Configure(1, 1, 1, "default");
                Toast("Audio settings reset.");
            }
        }

        // ---------------- Controls ----------------

        private static readonly string[] CtlPages = { "buttons", "options", "test" };

        /// <summary>
        /// Draws the three page buttons 160 px apart, with a pink underline under the current one;
        /// the page body starts 42 px lower. Any page index of 2 or more shows the test page.
        /// </summary>
        private void TabControls(Rect c)
        {
            // page buttons
            var x = c.X;
            for (var i = 0; i < CtlPages.Length; i++)
            {
                var r = new Rect(x, c.Y, 150, 30);
                if (ui.Button("c.p" + i, r, CtlPages[i], "Controls pages.", Align.Center))
                {
                    ctlPage = i;
                }
                if (ctlPage == i)
                {
                    Gfx.Fill(new Rect(r.X, r.Bottom + 1, r.W, 3), Pal.Pink);
                }
                x += 160;
            }
            var body = new Rect(c.X, c.Y + 42, c.W, c.H - 42);
            switch (ctlPage)
            {
                case 0:
                    ControlsButtons(body);
                    break;
                case 1:
                    ControlsOptions(body);
                    break;
                default:
                    ControlsTest(body);
                    break;
            }
        }

        /// <summary>
        /// Row labels for the bindings page. Every name in InputDefaults.Buttons needs an entry,
        /// because the dictionary indexer throws on a missing key.
        /// </summary>
        private static readonly Dictionary<string, string> ButtonLabels = new Dictionary<string, string>
        {
            ["cross"] = "jump (cross)", ["circle"] = "jump (circle)", ["square"] = "jump (square)",
            ["triangle"] = "jump (triangle)", ["l"] = "turn (L)", ["r"] = "jump (R)", ["start"] = "start / pause",
            ["select"] = "select (menu pointer)", ["up"] = "up / turn", ["down"] = "down / turn",
            ["left"] = "left / turn", ["right"] = "right / turn",
        };

        /// <summary>
        /// One row per game button: keys take 80% of the width and the pad button the rest. Enter
        /// on a cell opens a 6-second capture. Keys then arrive through OnKey and CaptureKey, while
        /// pad buttons are polled here each frame by CapturePad.
        /// </summary>
        private void ControlsButtons(Rect c)
        {
            var inp = cfg.Input;
            var y = ui.BeginScroll("cb", new Rect(c.X, c.Y, c.W, c.H - 46)) * -1f + c.Y;
            ui.Label("keyboard", c.X + c.W * 0.8f * 0.55f, y, ui.S, Pal.TextSoft, Align.Left);
            ui.Label("pad", c.X + c.W * 0.8f + 28, y, ui.S, Pal.TextSoft, Align.Left);
            y += 28;

            // Maps each key to the buttons using it, joined by commas, so a comma marks a shared
            // key. With "z" on cross and circle, used["z"] is "cross,circle", and both rows show
            // "(!)" in orange.
            var used = new Dictionary<string, string>();
            foreach (var k in InputDefaults.Buttons)
            {
                foreach (var key in inp.Keys[k])
                {
                    if (used.ContainsKey(key))
                    {
                        used[key] += "," + k;
                    }
                    else
                    {
                        used[key] = k;
                    }
                }
            }

            foreach (var b in InputDefaults.Buttons)
            {
                var kr = new Rect(c.X, y, c.W * 0.8f, ui.RowH);
                var keys = string.Join(" ", inp.Keys[b]);
                var conflict = inp.Keys[b].Any(k => used.TryGetValue(k, out var o) && o.Contains(','));
                var txt = capture == "key:" + b ? "press a key... (Esc cancels)" : keys + (conflict ? "  (!)" : "");
                if (ui.Action("k." + b, kr, ButtonLabels[b], txt,
                        conflict ? "This key is bound to another button too." : "Enter: add a key (replaces after 3). Del clears.",
                        conflict ? (Color?)Pal.Orange : null, 0.55f))
                {
                    capture = "key:" + b;
                    captureUntil = now + 6;
                }
                // Delete on a focused key row clears just that row. Clearing the latch here keeps
                // the page-wide defaults below from firing on the same press.
                if (ui.Focused == "k." + b && defaultsRequested)
                {
                    defaultsRequested = false;            // per-row reset
                    inp.Keys[b] = Array.Empty<string>();
                    Changed();
                }
                var pr = new Rect(c.X + c.W * 0.8f, y, c.W * 0.2f - 10, ui.RowH);
                var pad = capture == "pad:" + b ? "press..." : PadLabel(inp.Pad[b]);
                if (ui.Action("p." + b, pr, "", pad, "Enter, then press a controller button.", null, 0))
                {
                    capture = "pad:" + b;
                    captureUntil = now + 6;
                    // Cleared so the held set of an earlier capture that timed out can't bind the
                    // button that opened this one.
                    padAtCaptureStart = null;
                }
                y += ui.RowH + 2;
            }
            ui.EndScroll(y - c.Y + ui.BeginScrollOffset("cb"));
            // An unanswered capture lapses at its deadline. The check runs only while this page is
            // drawn.
            if (capture != null && now > captureUntil)
            {
                capture = null;
            }
            if (capture != null && capture.StartsWith("pad:"))
            {
                CapturePad();
            }
            if (ui.Button("c.def", new Rect(c.X, c.Bottom - 38, 220, 36), "default buttons",
                    "Restore the default bindings.", Align.Center) || DefaultsPressed())
            {
                // Restores both the keyboard and the pad bindings.
                inp.Keys = InputDefaults.Keys();
                inp.Pad = InputDefaults.Pad();
                Changed();
                Toast("Default bindings restored.");
            }
        }

        /// <summary>
        /// Short display names for the config's pad button names. Unknown names show as they are,
        /// and null shows as "-".
        /// </summary>
        private static string PadLabel(string n) => n switch
        {
            "a" => "A",
            "b" => "B",
            "x" => "X",
            "y" => "Y",
            "left_shoulder" => "LB",
            "right_shoulder" => "RB",
            "left_trigger" => "LT",
            "right_trigger" => "RT",
            "start" => "start",
            "back" => "back",
            "guide" => "guide",
            "left_stick" => "L3",
            "right_stick" => "R3",
            "dpad_up" => "d-up",
            "dpad_down" => "d-down",
            "dpad_left" => "d-left",
            "dpad_right" => "d-right",
            _ => n ?? "-",
        };

        /// <summary>
        /// Binds the pressed key to the button named after "key:" (both prefixes are 4 characters).
        /// Any key ends the capture, so Esc only cancels. Keys that PsmPc.InputState.ParseKey
        /// rejects give an error toast.
        /// </summary>
        private void CaptureKey(Key k)
        {
            if (capture == null || !capture.StartsWith("key:"))
            {
                return;
            }
            var b = capture[4..];
            // Cleared before anything else, so every path out of here ends the capture.
            capture = null;
            if (k == Key.Escape)
            {
                return;
            }
            var n = KeyName(k);
            if (PsmPc.InputState.ParseKey(n) == null)
            {
                Toast("That key can't be used.", true);
                return;
            }
            // A new key is appended and only the last three are kept: [a, b, c] plus d gives [b,
            // c, d]. A key already on this button isn't added twice, and focus returns to the row.
            var keys = cfg.Input.Keys[b].ToList();
            if (!keys.Contains(n))
            {
                keys.Add(n);
            }
            while (keys.Count > 3)
            {
                keys.RemoveAt(0);
            }
            cfg.Input.Keys[b] = keys.ToArray();
            Changed();
            ui.Focus("k." + b);
        }


        /// <summary>The config's name for a key.</summary>
        private static string KeyName(Key k) => k switch
        {
            >= Key.Number0 and <= Key.Number9 => ((int)(k - Key.Number0)).ToString(),
            Key.ControlLeft => "left_ctrl",
            Key.ControlRight => "right_ctrl",
            Key.ShiftLeft => "left_shift",
            Key.ShiftRight => "right_shift",
            Key.AltLeft => "left_alt",
            Key.AltRight => "right_alt",
            Key.PageUp => "page_up",
            Key.PageDown => "page_down",
            _ => k.ToString().ToLowerInvariant(),
        };

        /// <summary>
        /// Runs each frame while a pad capture is open, and binds the first button newly pressed on
        /// the first pad. Triggers count as pressed beyond half travel and are named "LT" and "RT".
        /// Without a pad nothing happens until the capture times out.
        /// </summary>
        private void CapturePad()
        {
            var pad = input.FirstPad;
            if (pad == null)
            {
                return;
            }
            var pressed = new HashSet<string>(pad.Buttons.Where(b => b.Pressed).Select(b => b.Name.ToString()));
            if (pad.Triggers.Count > 1)
            {
                if (pad.Triggers[0].Position > 0.5f)
                {
                    pressed.Add("LT");
                }
                if (pad.Triggers[1].Position > 0.5f)
                {
                    pressed.Add("RT");
                }
            }
            padAtCaptureStart ??= pressed;
            // Only a button that wasn't held on the previous frame counts; the baseline then moves
            // to this frame. The button that opened the capture binds only after it is released
            // and pressed again.
            var newly = pressed.Except(padAtCaptureStart).FirstOrDefault();
            padAtCaptureStart = pressed;
            if (newly == null)
            {
                return;
            }
            // Converts Silk.NET button names to the config's names. A button not listed here ends
            // the capture without a binding.
            var name = newly switch
            {
                "A" => "a", "B" => "b", "X" => "x", "Y" => "y",
                "LeftBumper" => "left_shoulder", "RightBumper" => "right_shoulder",
                "Start" => "start", "Back" => "back",
                "LeftStick" => "left_stick", "RightStick" => "right_stick",
                "DPadUp" => "dpad_up", "DPadDown" => "dpad_down", "DPadLeft" => "dpad_left",
                "DPadRight" => "dpad_right", "LT" => "left_trigger", "RT" => "right_trigger",
                _ => null,
            };
            var b = capture[4..];
            capture = null;
            padAtCaptureStart = null;
            if (name == null)
            {
                return;
            }
            cfg.Input.Pad[b] = name;
            Changed();
            // The bound press is consumed, so it doesn't also activate or close something else
            // this frame.
            input.Consume(Act.Ok);
            input.Consume(Act.Back);
        }

        /// <summary>
        /// Stored menu pointer values and their labels. Glyphs serves as both values and labels.
        /// </summary>
        private static readonly string[] Navs = { "snap", "cursor", "off" };
        private static readonly string[] NavNames = { "snap to buttons", "free cursor", "off" };
        private static readonly string[] Glyphs = { "auto", "xbox", "playstation", "nintendo" };

        private void ControlsOptions(Rect c)
        {
            var inp = cfg.Input;
            float x = c.X, y = c.Y, w = c.W - 10;
            var row = ui.RowH;
            const float gap = 6;

            var m2t = inp.MouseAsTouch;
            if (ui.Toggle("o.mouse", new Rect(x, y, w, row), "mouse = touch screen", ref m2t,
                    "Left click touches the screen: left half turns, right half jumps.", "on", "off"))
            {
                inp.MouseAsTouch = m2t;
                Changed();
            }
            y += row + gap;

            var navI = Math.Max(0, Array.IndexOf(Navs, inp.MenuNavigation));
            if (ui.Selector("o.nav", new Rect(x, y, w, row), "menu pointer (select)", NavNames, ref navI,
                    "Select/Back shows a pointer for the game's touch-only buttons; cross taps."))
            {
                inp.MenuNavigation = Navs[navI];
                Changed();
            }
            y += row + gap;

            var dz = (float)inp.Deadzone;
            // The deadzone runs from 0.1 to 0.9 in steps of 0.1 and is shown with one decimal.
            if (ui.Slider("o.dz", new Rect(x, y, w, row), "stick deadzone", ref dz, 0.1f, 0.9f, 0.1f,
                    "How far the stick must move before it counts as the d-pad.", $"{dz:0.0}"))
            {
                inp.Deadzone = dz;
                Changed();
            }
            y += row + gap;

            var rumble = (float)inp.Rumble;
            if (ui.Slider("o.rumble", new Rect(x, y, w, row), "rumble (enhancement)", ref rumble, 0, 1, 0.1f,
                    "The Vita had no rumble: off by default. Pulses on bones and on death.",
                    rumble == 0 ? "off" : null))
            {
                inp.Rumble = rumble;
                Changed();
                // Moving the slider runs the first pad's motors at the chosen strength. The check
                // below stops them 0.25 s later, and it only runs while this page is drawn.
                if (input.FirstPad is { } pad)
                {
                    pad.VibrationMotors.ToList().ForEach(m => m.Speed = rumble);
                }
                // a short pulse (250ms) so there's feedback
                rumbleStop = now + 0.25;
            }
            if (rumbleStop > 0 && now > rumbleStop)
            {
                rumbleStop = 0;
                if (input.FirstPad is { } pad2)
                {
                    pad2.VibrationMotors.ToList().ForEach(m => m.Speed = 0);
                }
            }
            y += row + gap;

            var glI = Math.Max(0, Array.IndexOf(Glyphs, inp.Glyphs));
            if (ui.Selector("o.glyphs", new Rect(x, y, w, row), "button glyphs", Glyphs, ref glI,
                    "Which button names the launcher shows."))
            {
                inp.Glyphs = Glyphs[glI];
                input.GlyphOverride = inp.Glyphs;
                Changed();
            }
            y += row + gap * 2;

            ui.TextBlock(new Rect(x, y, w, 80),
                input.AnyPadConnected ? "controller: " + input.FirstPadName : "no controller connected",
                ui.S, Pal.TextSoft, Align.Left);

            if (ui.Button("o.def", new Rect(c.X, c.Bottom - 38, 180, 36), "defaults", "Reset these options.", Align.Center) || DefaultsPressed())
            {
                var keys = cfg.Input.Keys;
                var pad = cfg.Input.Pad;
                // Options go back to their defaults while the keyboard and pad bindings are kept.
                // The live glyph override is set to "auto" at once.
                cfg.Input = new InputSection { Keys = keys, Pad = pad };
                input.GlyphOverride = "auto";
                Changed();
            }
        }

        /// <summary>
        /// Lights each game button that the current keys, pad buttons, triggers or stick would
        /// press under the saved bindings. They are drawn as a diagram, with Tuffy above it.
        /// </summary>
        private void ControlsTest(Rect c)
        {
            // live view of what the keys and pad do
            ui.Area("t.area", c, "Press keys or controller buttons: the PSM buttons they map to light up.");
            var inp = cfg.Input;
            var lit = new HashSet<string>();
            if (input.Keyboard is { } kb)
            {
                foreach (var b in InputDefaults.Buttons)
                {
                    foreach (var key in inp.Keys[b])
                    {
                        var kk = PsmPc.InputState.ParseKey(key);
                        if (kk != null && kb.IsKeyPressed(kk.Value))
                        {
                            lit.Add(b);
                        }
                    }
                }
            }
            foreach (var b in InputDefaults.Buttons)
            {
                // ParsePad yields a pad button or a trigger index. Index 0 is checked against the
                // left trigger and 1 against the right, each beyond half travel.
                var (pb, pi) = PsmPc.InputState.ParsePad(inp.Pad[b]);
                if (pb.HasValue && input.PadButtons.Contains(pb.Value.ToString()))
                {
                    lit.Add(b);
                }
                if ((pi == 0 && input.TrigL > 0.5f) || (pi == 1 && input.TrigR > 0.5f))
                {
                    lit.Add(b);
                }
            }
            // The stick lights the direction buttons once it passes the saved deadzone; negative Y
            // counts as up.
            var dz = (float)inp.Deadzone;
            if (input.StickX < -dz)
            {
                lit.Add("left");
            }
            if (input.StickX > dz)
            {
                lit.Add("right");
            }
            if (input.StickY < -dz)
            {
                lit.Add("up");
            }
            if (input.StickY > dz)
            {
                lit.Add("down");
            }

            // a Vita-like diagram: d-pad left, buttons right
            var gx = c.X + 150;
            var gy = c.Y + 120;
            void Btn(string button, float x, float yy, string label)
            {
                var on = lit.Contains(button);
                Gfx.Disc(x, yy, 22, on ? Pal.Pink : Pal.Band);
                Gfx.Disc(x, yy, 19, on ? Pal.PinkLight : Color.Hex(0x4a3f52));
                ui.Label(label, x - 30, yy - 10, ui.S, Color.White, Align.Center, 60);
            }
            Btn("up", gx, gy - 50, "up");
            Btn("down", gx, gy + 50, "dn");
            Btn("left", gx - 50, gy, "lt");
            Btn("right", gx + 50, gy, "rt");
            var bx = c.Right - 180;
            Btn("triangle", bx, gy - 50, "tri");
            Btn("cross", bx, gy + 50, "x");
            Btn("square", bx - 50, gy, "sq");
            Btn("circle", bx + 50, gy, "o");
            Btn("l", gx, c.Y + 20, "L");
            Btn("r", bx, c.Y + 20, "R");
            Btn("select", c.CX - 60, gy + 120, "sel");
            Btn("start", c.CX + 60, gy + 120, "st");

            // While any jump button is lit, Tuffy draws 30 px higher on frame 16; otherwise he
            // runs on frames 8 to 14.
            var jump = lit.Overlaps(new[] { "cross", "circle", "square", "triangle", "r" });
            var turn = lit.Overlaps(new[] { "l", "left", "right", "up", "down" });
            var frame = jump ? 16 : (8 + (int)(now * 14) % 7);
            theme.Tuffy(frame, c.CX - 56, c.Y + 30 - (jump ? 30 : 0), 1, turn);

            ui.Label(input.LastKey is { } lk ? "last key: " + KeyName(lk) : "",
                c.X, c.Bottom - 30, ui.S, Pal.TextSoft, Align.Left);
        }

        // ---------------- Game ----------------

        private static readonly string[] EnhancementPresets = { "original", "recommended", "custom" };

        private static readonly string[] GamePages = { "options", "extras", "tower map" };

        /// <summary>
        /// Same page-button pattern as CONTROLS. A page index of 2 or more shows the tower map.
        /// </summary>
        private void TabGame(Rect c)
        {
            var x = c.X;
            for (var i = 0; i < GamePages.Length; i++)
            {
                var r = new Rect(x, c.Y, 150, 30);
                if (ui.Button("g.p" + i, r, GamePages[i], "Game pages.", Align.Center))
                {
                    gamePage = i;
                }
                if (gamePage == i)
                {
                    Gfx.Fill(new Rect(r.X, r.Bottom + 1, r.W, 3), Pal.Pink);
                }
                x += 160;
            }
            var body = new Rect(c.X, c.Y + 42, c.W, c.H - 42);
            if (gamePage == 0)
            {
                GameOptions(body);
            }
            else if (gamePage == 1)
            {
                GameExtras(body);
            }
            else
            {
                GameMap(body);
            }
        }

        /// <summary>
        /// A preset sets all enhancements through ApplyPreset, while a single toggle marks the
        /// preset "custom" through Custom. The page scrolls and has no defaults button: Delete/Y
        /// resets it.
        /// </summary>
        private void GameOptions(Rect c)
        {
            var e = cfg.Enhancements;
            // content scrolls if it runs past the page
            var y = ui.BeginScroll("go", new Rect(c.X, c.Y, c.W, c.H)) * -1f + c.Y;
            float x = c.X, w = c.W - 10;
            var row = ui.RowH;
            const float gap = 4;

            var preset = Math.Max(0, Array.IndexOf(EnhancementPresets, e.Preset));
            if (ui.Selector("e.preset", new Rect(x, y, w, row), "preset", EnhancementPresets, ref preset,
                    "Original: exactly as on the Vita. Recommended: reduce flashing + skip the logo."))
            {
                e.ApplyPreset(EnhancementPresets[preset]);
                Changed();
            }
            y += row + 10;

            ui.Section(new Rect(x, y, w, 24), "accessibility");
            y += 28;
            var flash = e.ReduceFlashing;
            if (ui.Toggle("e.flash", new Rect(x, y, w, row), "reduce flashing", ref flash,
                    "The red death flash is drawn at 30% instead of full screen red.", "on", "off"))
            {
                e.ReduceFlashing = flash;
                Custom();
            }
            y += row + gap;

            ui.Section(new Rect(x, y, w, 24), "convenience");
            y += 28;
            var logo = e.SkipLogo;
            if (ui.Toggle("e.logo", new Rect(x, y, w, row), "skip the action button logo", ref logo,
                    "Go straight to the title screen (the logo normally shows for 5 seconds).", "on", "off"))
            {
                e.SkipLogo = logo;
                Custom();
            }
            y += row + gap;
            var timer = e.ShowTimer;
            if (ui.Toggle("e.timer", new Rect(x, y, w, row), "speedrun timer", ref timer,
                    "Shows the clear-time clock in a corner while you play.", "on", "off"))
            {
                e.ShowTimer = timer;
                Custom();
            }
            y += row + gap;

            ui.Section(new Rect(x, y, w, 24), "practice (stats are not saved)");
            y += 28;
            var inv = e.Invincible;
            if (ui.Toggle("e.inv", new Rect(x, y, w, row), "invincibility", ref inv,
                    "No deaths: pits and spikes put Tuffy back on the last ledge. Practice only: stats aren't saved.",
                    "on", "off"))
            {
                e.Invincible = inv;
                Custom();
            }
            y += row + gap;
            var cp = e.PracticeCheckpoints;
            if (ui.Toggle("e.cp", new Rect(x, y, w, row), "practice checkpoints", ref cp,
                    "Respawn on the last platform instead of the bottom. Not how the game was meant to be played!",
                    "on", "off"))
            {
                e.PracticeCheckpoints = cp;
                Custom();
            }
            y += row + gap;

            ui.Section(new Rect(x, y, w, 24), "watch an ending (stats are not saved)");
            y += 28;
            // Each ending row starts the game with "--ending" and then none, some or all.
            foreach (var (id, label, start, help) in new[]
            {
                ("e.end0", "no bones", "none", "Start a run and Tuffy appears at the top of the tower with no bones."),
                ("e.end1", "some bones", "some", "Start a run and Tuffy appears at the top of the tower with 54 of the 108 bones."),
                ("e.end2", "all 108 bones", "all", "Start a run and Tuffy appears at the top with all 108 bones: the special ending."),
            })
            {
                if (ui.Action(id, new Rect(x, y, w, row), label, "enter: play it", help, null, 0.55f))
                {
                    Play("--ending", start);
                }
                y += row + gap;
            }

            ui.Section(new Rect(x, y, w, 24), "developer");
            y += 28;
            var dev = e.DeveloperOptions;
            // The developer switch itself doesn't mark the preset custom. The debug overlay row
            // appears only while it is on.
            if (ui.Toggle("e.dev", new Rect(x, y, w, row), "show developer options", ref dev,
                    "Debug overlay. (Unused art is in the extras page.)", "on", "off"))
            {
                e.DeveloperOptions = dev;
                Changed();
            }
            y += row + gap;
            if (e.DeveloperOptions)
            {
                var dbg = e.DebugOverlay;
                if (ui.Toggle("e.debug", new Rect(x, y, w, row), "debug overlay", ref dbg,
                        "FPS, draw calls, touch state.", "on", "off"))
                {
                    e.DebugOverlay = dbg;
                    Custom();
                }
                y += row + gap;
            }
            var contentH = y - c.Y + ui.BeginScrollOffset("go");
            ui.EndScroll(contentH);

            // Delete/Y replaces the whole enhancements section, preset included.
            if (DefaultsPressed())
            {
                cfg.Enhancements = new EnhancementsSection();
                Changed();
                Toast("Game options reset to original.");
            }
        }

        /// <summary>
        /// Any single enhancement change marks the preset as custom and saves.
        /// </summary>
        private void Custom()
        {
            cfg.Enhancements.Preset = "custom";
            Changed();
        }

        // the map is drawn again in the native pass, with the toast on top
        private void MapNative(Action draw)
        {
            // Nothing is registered while a modal, dialog or browser is open, so in those frames
            // the map is drawn only once.
            if (ui.ModalOpen || dlg != Dlg.None || browser.Active)
            {
                return;
            }
            Gfx.NativePass = () =>
            {
                draw();
                DrawToast();
            };
        }

        /// <summary>
        /// The map loads on first use from the game's application folder and stays loaded. Input
        /// goes to the map before the area widget. A click, or OK on the focused map, opens the
        /// full view unless the map reported an error, and OK is consumed so it isn't handled twice
        /// this frame.
        /// </summary>
        private void GameMap(Rect c)
        {
            if (!assetsOk)
            {
                ui.TextBlock(c, "Import the game to see the tower map.", ui.S, Pal.TextSoft, Align.Left);
                ui.Area("m.none", new Rect(c.X, c.Y, 10, 10), "");
                return;
            }
            map ??= TowerMap.Load(Paths.ApplicationDir(gameDir));
            var view = c;
            // the pad can pan/zoom the map too; OK opens the full-size view
            var clicked = map.Input(view, input, now, false);
            var focused = ui.Area("m.view", view, "The whole tower. Drag to move, wheel to zoom; click or Enter for the full view.");
            if (map.Error == null && (clicked || (focused && input.Pressed(Act.Ok))))
            {
                input.Consume(Act.Ok);
                mapFull = true;
                ui.OnOk?.Invoke();
            }
            // Drawn once on the canvas and again in the native pass that MapNative registers.
            map.Draw(ui, view, input, now, focused, full: false);
            MapNative(() => map.Draw(ui, view, input, now, focused, full: false));
        }

        // the full-size map fills the screen above the prompts band
        private static readonly Rect MapFullView = new Rect(0, 0, Gfx.CanvasW, 506);

        /// <summary>
        /// Back leaves the full view and refocuses the small map, Delete/Y fits the whole tower,
        /// and OK toggles the markers. PLAY still starts the game. The tab actions are consumed
        /// before map.Input runs, and ConsumeNav follows the area.
        /// </summary>
        private void MapFullFrame()
        {
            var view = MapFullView;
            if (input.Pressed(Act.Back))
            {
                input.Consume(Act.Back);
                mapFull = false;
                ui.OnBack?.Invoke();
                ui.Focus("m.view");
            }
            if (DefaultsPressed())
            {
                map.Fit(view);      // Y / Delete: the whole tower
            }
            if (input.Pressed(Act.Ok))
            {
                map.Highlights = !map.Highlights;
                ui.OnToggle?.Invoke();
            }
            input.Consume(Act.TabPrev);
            input.Consume(Act.TabNext);
            map.Input(view, input, now, true);
            ui.Area("m.full", view, "");
            ui.ConsumeNav();
            if (input.Pressed(Act.Play))
            {
                Play();
            }
            // One local routine draws the map and its prompts band for both the canvas and the
            // native pass, so both show the same thing.
            void DrawFullMap()
            {
                map.Draw(ui, view, input, now, true, full: true);
                // the prompts band under the map
                Gfx.Fill(new Rect(0, view.Bottom, Gfx.CanvasW, Gfx.CanvasH - view.Bottom), Pal.Band);
                Gfx.Fill(new Rect(0, view.Bottom, Gfx.CanvasW, 2), Pal.Pink);
                ui.Prompts(14, view.Bottom + 8, new List<(Act, string)>
                {
                    (Act.Back, "done"), (Act.TabPrev, ""), (Act.TabNext, "zoom"),
                    (Act.Defaults, "whole tower"), (Act.Ok, map.Highlights ? "hide markers" : "show markers"),
                });
                ui.Label("drag / wheel / arrows", 716, view.Bottom + 9, ui.S, Pal.TextDim, Align.Right, 230);
            }
            DrawFullMap();
            MapNative(DrawFullMap);
        }

        /// <summary>
        /// The gallery loads on the first visit, and an empty one shows a hint. The chosen image
        /// scales to fit the box, keeping its aspect: 960x544 in a 600x350 box scales by min(0.625,
        /// 0.643) = 0.625, giving 600x340.
        /// </summary>
        private void GameExtras(Rect c)
        {
            if (gallery == null)
            {
                LoadGallery();
            }
            if (gallery.Count == 0)
            {
                ui.TextBlock(c, "Import the game to see its unused content.", ui.S, Pal.TextSoft, Align.Left);
                ui.Area("x.none", new Rect(c.X, c.Y, 10, 10), "");
                return;
            }
            ui.Label("unused content: shipped in the game but never shown", c.X, c.Y, ui.S, Pal.PinkLight, Align.Left);
            var names = gallery.Select(g => g.name).ToList();
            ui.List("x.list", new Rect(c.X, c.Y + 32, 300, c.H - 40), names, ref galleryIdx,
                "Files in the package that the game never loads.");
            var r = new Rect(c.X + 320, c.Y + 32, c.W - 330, c.H - 40);
            var tex = gallery[Math.Clamp(galleryIdx, 0, gallery.Count - 1)].tex;
            if (tex != null && tex.Valid)
            {
                var fit = Math.Min(r.W / tex.W, r.H / tex.H);
                Gfx.Image(tex, new Rect(r.X, r.Y, tex.W * fit, tex.H * fit));
            }
            // Notes are chosen by a fragment of the file path; other files get none.
            var note = gallery[galleryIdx].name.Contains("UI/title")
                ? "An early title card in a different, hand-drawn style."
                : gallery[galleryIdx].name.Contains("bg1")
                    ? "A cloud background layer the final game doesn't use."
                    : "";
            if (note != "")
            {
                ui.Label(note, r.X, r.Bottom - 26, ui.S, Pal.TextSoft, Align.Left);
            }
        }

        /// <summary>
        /// Always leaves a list, empty without game files, so the page doesn't load again. At most
        /// 24 files are taken, and their '/' paths are converted to the local separator.
        /// </summary>
        private void LoadGallery()
        {
            gallery = new List<(string, Tex)>();
            if (!assetsOk)
            {
                return;
            }
            var app = Paths.ApplicationDir(gameDir);
            foreach (var path in UnusedContent.Find(app).Take(24))
            {
                gallery.Add((path, Gfx.LoadPngFile(Path.Combine(app, path.Replace('/', Path.DirectorySeparatorChar)))));
            }
        }

        // ---------------- Shortcuts ----------------

        private static readonly string[] OnPlay = { "minimize", "close", "stay" };
        /// <summary>
        /// OnPlay values and their labels share indexes. Play compares the stored value with
        /// "close" and "minimize".
        /// </summary>
        private static readonly string[] OnPlayNames = { "minimise the launcher", "close the launcher", "keep it open" };
        private static readonly string[] Targets = { "launcher", "game" };

        /// <summary>
        /// Each shortcut row checks Shortcuts.Exists every frame, and Enter flips its state; a
        /// failure becomes an error toast.
        /// </summary>
        private void TabShortcuts(Rect c)
        {
            var x = c.X;
            var y = c.Y;
            var w = c.W - 10;
            var row = ui.RowH;
            const float gap = 6;

            var ti = Math.Max(0, Array.IndexOf(Targets, cfg.Launcher.ShortcutTarget));
            if (ui.Selector("s.target", new Rect(x, y, w, row), "shortcuts open",
                    new[] { "the launcher", "the game directly" }, ref ti,
                    "What the desktop and Start-menu shortcuts start."))
            {
                cfg.Launcher.ShortcutTarget = Targets[ti];
                Changed();
            }
            y += row + gap * 2;

            foreach (var (id, name, lnk) in new[]
            {
                ("s.desk", "desktop shortcut", Shortcuts.Desktop),
                ("s.start", "start menu shortcut", Shortcuts.StartMenu),
            })
            {
                var have = Shortcuts.Exists(lnk);
                if (ui.Action(id, new Rect(x, y, w, row), name,
                        (have ? "added — enter removes it" : "not added — enter adds it"),
                        "Shortcuts are only changed when you press here.", have ? Pal.Ok : Pal.TextSoft, 0.55f))
                {
                    try
                    {
                        if (have)
                        {
                            Shortcuts.Remove(lnk);
                            Toast(name + " removed.");
                        }
                        else
                        {
                            CreateShortcut(lnk);
                            Toast(name + " added.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Toast("Shortcut failed: " + ex.Message, true);
                    }
                }
                y += row + gap;
            }

            y += gap * 2;
            var oi = Math.Max(0, Array.IndexOf(OnPlay, cfg.Launcher.OnPlay));
            if (ui.Selector("s.onplay", new Rect(x, y, w, row), "when the game starts", OnPlayNames, ref oi,
                    "What the launcher does after PLAY."))
            {
                cfg.Launcher.OnPlay = OnPlay[oi];
                Changed();
            }
            y += row + gap;
            // The launcher fullscreen switch takes effect at once. Run also reads it at start-up.
            var full = cfg.Launcher.Fullscreen;
            if (ui.Toggle("s.lfull", new Rect(x, y, w, row), "launcher fullscreen", ref full,
                    "Start the launcher fullscreen (F11 toggles; good for TVs).", "on", "off"))
            {
                cfg.Launcher.Fullscreen = full;
                Changed();
                ToggleFullscreen(full);
            }
            y += row + gap;
            // Only two choices: a stored scale above 1.2 shows as large. Choosing sets 1.5 or 1
            // and updates ui.TextScale immediately.
            var big = cfg.Launcher.TextScale > 1.2 ? 1 : 0;
            if (ui.Selector("s.text", new Rect(x, y, w, row), "launcher text size", new[] { "normal", "large (x1.5)" },
                    ref big, "Bigger text for TVs and handhelds."))
            {
                cfg.Launcher.TextScale = big == 1 ? 1.5 : 1;
                ui.TextScale = (float)cfg.Launcher.TextScale;
                Changed();
            }
        }

        /// <summary>
        /// Points at the game exe or the launcher exe, as ShortcutTarget says, and starts in the
        /// exe folder. tuffy.ico is built from icon_256x256.png when missing; without either file,
        /// the target exe's own icon is used.
        /// </summary>
        private void CreateShortcut(string lnk)
        {
            var toGame = cfg.Launcher.ShortcutTarget == "game";
            var target = toGame ? GameProcess.GameExe : Path.Combine(Paths.ExeDir, "TuffyLauncher.exe");
            var ico = Path.Combine(Paths.ArtDir, "tuffy.ico");
            var png = Path.Combine(Paths.ArtDir, "icon_256x256.png");
            if (!File.Exists(ico) && File.Exists(png))
            {
                Shortcuts.WriteIcoFromPng(File.ReadAllBytes(png), 256, ico);
            }
            Shortcuts.Create(lnk, target, "", Paths.ExeDir,
                File.Exists(ico) ? ico : target, "Tuffy the Corgi and the Tower of Bones (unofficial PC port)");
        }

        // ---------------- Data ----------------

        private static readonly string[] DataPages = { "game files", "saves", "support" };

        /// <summary>
        /// Same page-button pattern with 160 px buttons, 170 px apart.
        /// </summary>
        private void TabData(Rect c)
        {
            var x = c.X;
            for (var i = 0; i < DataPages.Length; i++)
            {
                var r = new Rect(x, c.Y, 160, 30);
                if (ui.Button("dp." + i, r, DataPages[i], "Data pages.", Align.Center))
                {
                    dataPage = i;
                }
                if (dataPage == i)
                {
                    Gfx.Fill(new Rect(r.X, r.Bottom + 1, r.W, 3), Pal.Pink);
                }
                x += 170;
            }
            var body = new Rect(c.X, c.Y + 42, c.W, c.H - 42);
            if (dataPage == 0)
            {
                DataFiles(body);
            }
            else if (dataPage == 1)
            {
                DataSaves(body);
            }
            else
            {
                DataSupport(body);
            }
        }

        /// <summary>
        /// Shows the status line, then the source and folder with anonymised paths, then the
        /// actions.
        /// </summary>
        private void DataFiles(Rect c)
        {
            float x = c.X, y = c.Y, w = c.W;
            var game = assetsOk
                ? $"{(cfg.Game.Verified ? "verified" : "imported (unverified)")} · {cfg.Game.ContentId} · version {cfg.Game.Version}"
                : "not imported";
            ui.Label("game files: " + game, x, y, ui.S, assetsOk ? Pal.Ok : Pal.Error, Align.Left);
            y += 30;
            ui.Label("source: " + Short(Paths.Anonymize(string.IsNullOrEmpty(cfg.Game.Source) ? "-" : cfg.Game.Source), 80),
                x, y, ui.S, Pal.TextSoft, Align.Left);
            y += 28;
            ui.Label("folder: " + Short(Paths.Anonymize(gameDir), 80), x, y, ui.S, Pal.TextSoft, Align.Left);
            y += 40;

            const float bw = 280;
            if (ui.Button("df.reimport", new Rect(x, y, bw, 36), "re-import game files",
                    "Run the wizard again (your saves are kept).", Align.Center))
            {
                EnterWizard(Wiz.Welcome);
            }
            if (ui.Button("df.remove", new Rect(x + bw + 14, y, bw, 36), "remove imported files",
                    "Free the space; saves stay.", Align.Center))
            {
                // Removal opens its confirmation only when game files exist; otherwise the UI
                // error sound plays.
                if (assetsOk)
                {
                    dlg = Dlg.RemoveFiles;
                }
                else
                {
                    ui.Error();
                }
            }
            y += 48;
            if (ui.Button("df.game", new Rect(x, y, bw, 36), "open game folder", "", Align.Center))
            {
                OpenPath(gameDir);
            }
            if (ui.Button("df.data", new Rect(x + bw + 14, y, bw, 36), "open data folder", "Config, logs, backups.",
                    Align.Center))
            {
                OpenPath(Paths.DataDir);
            }
            if (ui.Button("df.logs", new Rect(x + 2 * (bw + 14), y, bw - 20, 36), "open logs folder", "", Align.Center))
            {
                OpenPath(Paths.LogsDir);
            }
            y += 52;
            ui.TextBlock(new Rect(x, y, w, 80),
                Paths.Portable
                    ? "portable mode: everything is stored next to the launcher (portable.txt found)."
                    : "tip: put an empty portable.txt next to TuffyLauncher.exe to keep all data in a \"data\" folder beside it.",
                ui.S, Pal.TextDim, Align.Left);
        }

        /// <summary>
        /// Shows the stored stats on the left and the save actions and backups on the right.
        /// </summary>
        private void DataSaves(Rect c)
        {
            // Formats one save field. A missing record gives "-". Float fields whose key contains
            // "ime" (bestTime, totalTime, bestAllBoneTime) go through Time, and anything else uses
            // ToString.
            string Val(SaveRecord r, string key) => r == null ? "-" : r[key] switch
            {
                float f when key.Contains("ime") => Time(f),
                var o => o?.ToString() ?? "-",
            };
            // Records are reread at most every 2 s while this page is shown.
            if (now - savesLoaded > 2)
            {
                RefreshSaves();
            }
            float x = c.X, y = c.Y;
            // Without an options record, music and sound show as on / on.
            foreach (var (label, val) in new[]
            {
                ("most bones", Val(sStats, "mostBones") + " / 108"),
                ("bones in fastest clear", Val(sStats, "bestTimeBones")),
                ("fastest clear", Val(sStats, "bestTime")),
                ("fastest clear with all bones", Val(sStats, "bestAllBoneTime")),
                ("total time played", Val(sStats, "totalTime")),
                ("total bones collected", Val(sStats, "totalBones")),
                ("tuffy #", Val(sDeaths, "tuffiesExpired")),
                ("music / sound", sOptions == null ? "on / on" :
                    ((bool)sOptions["musicOn"] ? "on" : "off") + " / " +
                    ((bool)sOptions["sfxOn"] ? "on" : "off")),
            })
            {
                ui.Label(label, x, y, ui.S, Pal.TextSoft, Align.Left);
                ui.Label(val, x + 270, y, ui.S, Color.White, Align.Left);
                y += 24;
            }
            if (saveError != null)
            {
                ui.Label("damaged: " + Short(saveError, 60), x, y, ui.S, Pal.Error, Align.Left);
            }

            // right column: actions
            var cx = c.X + 470;
            var cy = c.Y;
            const float bw = 210;
            if (ui.Button("ds.export", new Rect(cx, cy, bw, 34), "export .json", "A readable copy of all saves.",
                    Align.Center))
            {
                // File dialogs answer through callbacks, and a null path means cancelled. Errors
                // from the export become toasts.
                Dialogs.SaveFile("Export saves", "Tuffy saves (*.json)|*.json", "tuffy-saves.json", p =>
                {
                    if (p != null)
                    {
                        try
                        {
                            Saves.ExportJson(p);
                            Toast("Saves exported.");
                        }
                        catch (Exception ex)
                        {
                            Toast(ex.Message, true);
                        }
                    }
                });
            }
            if (ui.Button("ds.exportdat", new Rect(cx + bw + 10, cy, bw, 34), "export .dat", "The raw save files, compatible with the Vita.",
                    Align.Center))
            {
                Dialogs.OpenFolder("Export the .dat files to", p =>
                {
                    if (p != null)
                    {
                        try
                        {
                            Saves.ExportDat(p);
                            Toast("Saves exported.");
                        }
                        catch (Exception ex)
                        {
                            Toast(ex.Message, true);
                        }
                    }
                });
            }
            cy += 42;
            if (ui.Button("ds.import", new Rect(cx, cy, bw, 34), "import file", "A .json export or a .dat save (validated; a backup is made first).",
                    Align.Center))
            {
                Dialogs.OpenFile("Import saves", "Tuffy saves (*.json;*.dat)|*.json;*.dat", p =>
                {
                    if (p != null)
                    {
                        ImportSaves(p);
                    }
                });
            }
            if (ui.Button("ds.vita", new Rect(cx + bw + 10, cy, bw, 34), "import from vita",
                    "Copy ux0:user/00/psm/NPNA00177/RW/Documents to the pc, then choose that folder.", Align.Center))
            {
                Dialogs.OpenFolder("Choose the copied RW/Documents (or psm/NPNA00177) folder", p =>
                {
                    if (p != null)
                    {
                        ImportSaves(p);
                    }
                });
            }
            cy += 42;
            if (ui.Button("ds.rstats", new Rect(cx, cy, bw, 34), "reset stats", "Asks twice; a backup is made first.",
                    Align.Center))
            {
                dlg = Dlg.ResetStats1;
            }
            if (ui.Button("ds.rdeaths", new Rect(cx + bw + 10, cy, bw, 34), "reset tuffy #", "", Align.Center))
            {
                dlg = Dlg.ResetDeaths;
            }
            cy += 42;
            if (ui.Button("ds.ropts", new Rect(cx, cy, bw, 34), "reset options", "Music and sound back on.",
                    Align.Center))
            {
                dlg = Dlg.ResetOptions;
            }
            cy += 48;

            ui.Label("backups (newest first)", cx, cy, ui.S, Pal.TextSoft, Align.Left);
            if (backups.Count > 0)
            {
                // The list is at most four rows of 26 px. Enter opens the restore dialog for the
                // selected backup.
                if (ui.List("ds.backups", new Rect(cx, cy + 26, 2 * bw + 10, Math.Min(4, backups.Count) * 26 + 6),
                        backups, ref backupSel, "Enter restores the selected backup.", 26))
                {
                    dlg = Dlg.Restore;
                }
            }
            else
            {
                ui.Label("none yet", cx, cy + 28, ui.S, Pal.TextDim, Align.Left);
            }
        }

        /// <summary>
        /// Explains the support report, offers to copy it or open the last game log, and shows the
        /// log's tail.
        /// </summary>
        private void DataSupport(Rect c)
        {
            float x = c.X, y = c.Y;
            ui.TextBlock(new Rect(x, y, c.W, 80),
                "If something goes wrong, \"copy support info\" puts a short report on the clipboard: versions, " +
                "GPU, monitors, controllers, game-file status and changed settings. It contains no user names.",
                ui.S, Color.White, Align.Left);
            y += 90;
            if (ui.Button("su.copy", new Rect(x, y, 260, 36), "copy support info", "", Align.Center))
            {
                CopySupportInfo();
            }
            if (ui.Button("su.log", new Rect(x + 274, y, 260, 36), "open last game log", "", Align.Center))
            {
                OpenPath(Log.Newest("game") ?? Paths.LogsDir);
            }
            y += 52;
            // The last 6 lines of the newest game log, each shown cut to 90 characters.
            var lines = Log.Tail(Log.Newest("game"), 6);
            ui.Label("last game log:", x, y, ui.S, Pal.TextSoft, Align.Left);
            y += 26;
            foreach (var l in lines)
            {
                ui.Label(Short(l, 90), x, y, ui.S, Pal.TextDim, Align.Left);
                y += 22;
            }
            ui.Area("su.none", new Rect(x, c.Bottom - 4, 2, 2), "");
        }

        // ---------------- About ----------------

        private void TabAbout(Rect c)
        {
            // the page scrolls
            var y = ui.BeginScroll("about", c) * -1f + c.Y;
            // Each TextBlock returns its height, which moves y down. The splash art sits in a
            // 300x169 box at the top right, beside the narrower text.
            float x = c.X, w = c.W - 14;
            if (theme.SplashArt != null)
            {
                Gfx.Image(theme.SplashArt, new Rect(x + w - 300, y, 300, 169), null);
            }
            ui.Label("tuffy the corgi and the tower of bones", x, y, ui.S, Pal.PinkLight, Align.Left, bold: true);
            y += 28;
            y += ui.TextBlock(new Rect(x, y, w - 320, 140),
                "A game by Action Button Entertainment, 2014, for PlayStation Mobile (PS Vita and PlayStation " +
                "Certified Android devices). PlayStation Mobile closed in 2015.",
                ui.S, Color.White, Align.Left) + 10;
            y += ui.TextBlock(new Rect(x, y, w - 320, 120),
                "This is an unofficial fan port. It is not affiliated with Action Button Entertainment or Sony. " +
                "No game files are included: everything the game and this launcher show comes from your own copy.",
                ui.S, Pal.TextSoft, Align.Left) + 14;

            ui.Section(new Rect(x, y, w, 24), "how it works");
            y += 30;
            y += ui.TextBlock(new Rect(x, y, w, 120),
                "The original C# game code runs unchanged on .NET, on a PC reimplementation of Sony's PSM runtime library (Sce.PlayStation.Core) built on OpenPSS PssIL.",
                ui.S, Color.White, Align.Left) + 14;

            ui.Section(new Rect(x, y, w, 24), "licences");
            y += 30;
            foreach (var l in new[]
            {
                "OpenPSS PssIL — GPL-2.0 (so the runtime library is GPL-2.0)",
                "Silk.NET — MIT · OpenAL Soft — LGPL-2.0 (dynamically linked)",
                "StbImageSharp, StbTrueTypeSharp — public domain / MIT",
                "NLayer — MIT · Mono.Cecil — MIT · System.Formats.Nrbf — MIT",
                "Munro font (Ten by Twenty) — read from your copy of the game",
            })
            {
                ui.Label(l, x, y, ui.S, Pal.TextSoft, Align.Left);
                y += 24;
            }
            y += 10;
            ui.Label("launcher " + SupportInfo.Version + " · data: " + Short(Paths.Anonymize(Paths.DataDir), 60), x, y, ui.S, Pal.TextDim, Align.Left);
            y += 30;
            ui.Area("ab.top", new Rect(x, c.Y, 4, 4), "");
            // The content height passed here adds back the scroll offset, as on the other
            // scrolling pages.
            ui.EndScroll(y - c.Y + ui.BeginScrollOffset("about"));
        }
    }
}
