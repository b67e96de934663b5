/*
 * Drives the import wizard and the save-data features. EnterWizard switches steps, and the Locate
 * step scans likely folders on a background task. StartCheck runs DumpScanner.Check and
 * StartImport runs Importer.Import on the shared job task, and the Checking and Importing pages
 * poll it each frame to move on. OnImported stores the source in the config, reloads the theme
 * from the new files and offers to move saves from an earlier setup. HOME and DATA read and write
 * save records through a SaveStore created on demand. SetupTestScreen puts the launcher into fixed
 * states for screenshot runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Tuffy.Core;
using Tuffy.Core.Import;
using Tuffy.Core.Saves;
using TuffyLauncher.UI;

namespace TuffyLauncher
{
    public sealed partial class App
    {
        // ---------------- wizard ----------------

        private void EnterWizard(Wiz step)
        {
            // Changing step also moves focus to the step's main button. Entering Locate starts a
            // fresh folder scan every time.
            screen = Screen.Wizard;
            wiz = step;
            ui.Focus(step switch
            {
                Wiz.Welcome => "w.next",
                Wiz.Locate => "w.pkg",
                Wiz.Result => "w.res0",
                Wiz.Setup => "w.preset",
                Wiz.Done => "w.play",
                _ => "",
            });
            if (step == Wiz.Locate)
            {
                StartAutoDetect();
            }
        }

        /// <summary>
        /// Search roots, in order: the folder of the last imported source, the exe folder,
        /// Downloads, the desktop, then every parent of the exe folder up to the drive root.
        /// </summary>
        private void StartAutoDetect()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var roots = new List<string>
            {
                Paths.ExeDir,
                Path.Combine(home, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            };
            if (!string.IsNullOrEmpty(cfg.Game.Source))
            {
                roots.Insert(0, Path.GetDirectoryName(cfg.Game.Source) ?? "");
            }
            for (var d = new DirectoryInfo(Paths.ExeDir); d != null; d = d.Parent)
            {
                roots.Add(d.FullName);
            }
            // Drops empty entries and duplicates (ignoring case), then keeps the first 10. With
            // the exe in D:\Games\Tuffy, the parents add D:\Games\Tuffy (a duplicate, dropped),
            // D:\Games and D:\.
            roots = roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase).Take(10)
                .ToList();

            // The scan runs off the loop thread, and WizLocate reads the result once the task
            // completes. A folder from an old standalone setup comes first. Paths inside the
            // launcher's data folder are skipped, so its own imported copy isn't offered.
            detectTask = Task.Run(() =>
            {
                var found = new List<string>();
                var legacy = Paths.FindLegacyGameDir();
                if (legacy != null)
                {
                    found.Add(legacy);
                }
                foreach (var root in roots)
                {
                    foreach (var p in DumpScanner.FindCandidates(new[] { root }))
                    {
                        if (!found.Contains(p, StringComparer.OrdinalIgnoreCase) &&
                            !p.StartsWith(Paths.DataDir, StringComparison.OrdinalIgnoreCase))
                        {
                            found.Add(p);
                        }
                    }
                }
                return found;
            });
        }

        /// <summary>
        /// Ignored while a check or import is still running. The progress fields are reset first;
        /// the total starts at 1 and is kept at least 1, so the bar's fraction stays defined.
        /// </summary>
        private void StartCheck(string path, License lic = null)
        {
            if (job is { IsCompleted: false })
            {
                return;
            }
            dumpPath = path;
            check = null;
            wiz = Wiz.Checking;
            jobCur = 0;
            jobTotal = 1;
            jobItem = "";
            var progress = new Progress<(int, int, string)>(p =>
            {
                jobCur = p.Item1;
                jobTotal = Math.Max(1, p.Item2);
                jobItem = p.Item3;
            });
            // An explicit license wins over a pasted one; when both are null, no license is
            // passed.
            var license = lic ?? pastedLicense;
            // check is assigned when the task finishes. WizChecking waits for job.IsCompleted
            // before reading it.
            job = Task.Run(() => check = DumpScanner.Check(path, license, new SyncProgress(progress)));
        }

        private void StartImport(bool allowUnknown)
        {
            wiz = Wiz.Importing;
            importError = null;
            var check = this.check;   // Run closes over this; a new check replaces the field
            var target = Paths.DefaultGameDir;
            job = Task.Run(() =>
            {
                try
                {
                    // The game is imported into Paths.DefaultGameDir. Errors are kept as a message
                    // for WizImporting: ImportException text is used as is, and other exceptions
                    // get an "Import failed:" prefix.
                    Importer.Import(check, target, allowUnknown);
                }
                catch (ImportException ex)
                {
                    importError = ex.Message;
                }
                catch (Exception ex)
                {
                    importError = "Import failed: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Runs on the loop thread once the import task has finished without error. The config is
        /// saved at once, then the game folder and theme are reloaded. Music restarts after
        /// LoadTheme because the track index belongs to the new theme.
        /// </summary>
        private void OnImported()
        {
            cfg.Game.Source = dumpPath ?? "";
            cfg.Game.License = check?.LicenseSource ?? "";
            cfg.Game.ContentId = check?.ContentId ?? "";
            cfg.Game.Version = check?.Version ?? "";
            cfg.Game.Verified = check?.Ok == true;
            cfg.Game.GameDir = "";
            Changed();
            SaveConfig();
            ResolveGameDir();
            var music = cfg.Launcher.Music;
            LoadTheme(true);
            if (music)
            {
                StartMusic();
            }
            // The runner's first visit starts half a second after the import.
            runnerStart = now + 0.5;
            Log.Info($"imported {cfg.Game.ContentId} {cfg.Game.Version} from {Paths.Anonymize(dumpPath)}");

            // saves from an old standalone setup? offer to adopt them
            var legacy = Paths.FindLegacyGameDir();
            // Saves are offered for moving only if the old documents folder holds at least one
            // save file and the launcher has none yet.
            if (legacy != null)
            {
                var docs = Paths.DocumentsDir(legacy);
                if (Directory.Exists(docs) &&
                    SaveSchema.All.Any(k => File.Exists(Path.Combine(docs, k.File))) && !Saves.AnySaves)
                {
                    migrateFrom = docs;
                    dlgText = "Saves from the earlier setup were found in " + Paths.Anonymize(docs) +
                              ". Move them to the launcher's data folder?";
                    dlg = Dlg.Migrate;
                }
            }
            wiz = Wiz.Setup;
            ui.Focus("w.preset");
        }

        /// <summary>
        /// Moves the saves from migrateFrom, reports the count, and reloads the pages' records. A
        /// failure becomes an error toast.
        /// </summary>
        private void DoMigrate()
        {
            try
            {
                var n = Saves.MigrateFrom(migrateFrom);
                Toast($"Moved {n} save file(s).");
                RefreshSaves();
            }
            catch (Exception ex)
            {
                Toast("Couldn't move the saves: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Reads and trims the clipboard, and rejects anything shorter than 40 characters. A parsed
        /// license is kept in pastedLicense. On Locate or Result, with a path already chosen, that
        /// path is checked again with the new license. The toast shows at most the first 19
        /// characters of its content id.
        /// </summary>
        private void PasteZRif()
        {
            var txt = input.Keyboard?.ClipboardText ?? "";
            txt = txt.Trim();
            if (txt.Length < 40)
            {
                Toast("The clipboard doesn't contain a zRIF.", true);
                return;
            }
            try
            {
                pastedLicense = License.FromZRif(txt);
                Toast("zRIF accepted (" + pastedLicense.ContentId[..Math.Min(19, pastedLicense.ContentId.Length)] + ").");
                if (screen == Screen.Wizard && dumpPath != null &&
                    (wiz == Wiz.Locate || wiz == Wiz.Result))
                {
                    StartCheck(dumpPath, pastedLicense);
                }
            }
            catch (ImportException ex)
            {
                Toast(ex.Message, true);
            }
        }

        /// <summary>
        /// Stops the music and swaps in the built-in theme, so the theme loaded from the game
        /// folder is disposed before the files are deleted. ui.T is set by hand because this runs
        /// mid-frame. Afterwards the wizard opens at Welcome.
        /// </summary>
        private void RemoveGameFiles()
        {
            try
            {
                StopMusic();
                theme?.Dispose();
                theme = Theme.Load(null);
                ui.T = theme;
                Importer.RemoveGame(Paths.DefaultGameDir);
                cfg.Game.Verified = false;
                Changed();
                ResolveGameDir();
                Toast("Game files removed. Your saves were kept.");
                EnterWizard(Wiz.Welcome);
            }
            catch (Exception ex)
            {
                Toast("Couldn't remove the files: " + ex.Message, true);
            }
        }

        // ---------------- wizard pages ----------------

        private void WizardFrame()
        {
            // Draws the background (with drifting clouds when the game's art is missing), the
            // panel, the logo, the step strip and the current step's page.
            theme.PageBackground(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH), now);
            if (!theme.Real)
            {
                DrawFallbackClouds();
            }
            var panel = new Rect(60, 70, 840, 400);
            theme.Panel(panel);

            if (theme.Logo != null)
            {
                const float lh = 56;
                var lw = theme.Logo.W * lh / theme.Logo.H;
                Gfx.Image(theme.Logo, new Rect(60, 8, lw, lh), null);
            }
            else
            {
                ui.Label("tuffy the corgi", 64, 18, ui.Big, Pal.Pink, Align.Left, bold: true);
            }
            var steps = new[] { "welcome", "game files", "check", "import", "setup", "done" };
            // Seven steps map onto six labels: Checking and Result both highlight "check", and
            // Done is the last.
            var cur = wiz switch
            {
                Wiz.Welcome => 0,
                Wiz.Locate => 1,
                Wiz.Checking or Wiz.Result => 2,
                Wiz.Importing => 3,
                Wiz.Setup => 4,
                _ => 5,
            };
            // Labels run left to right from x = 340, each placed at the previous one's measured
            // width plus 22 px. Earlier steps are soft, later ones dim, and the current one is
            // pink.
            float px = 340;
            for (var i = 0; i < steps.Length; i++)
            {
                ui.Label(steps[i], px, 26, ui.S, i == cur ? Pal.Pink : i < cur ? Pal.TextSoft : Pal.TextDim,
                    Align.Left);
                px += ui.F.Measure(steps[i], ui.S) + 22;
            }

            var body = panel.Inset(28, 26).Offset(0, 6);
            switch (wiz)
            {
                case Wiz.Welcome:
                    WizWelcome(body);
                    break;
                case Wiz.Locate:
                    WizLocate(body);
                    break;
                case Wiz.Checking:
                    WizChecking(body);
                    break;
                case Wiz.Result:
                    WizResult(body);
                    break;
                case Wiz.Importing:
                    WizImporting(body);
                    break;
                case Wiz.Setup:
                    WizSetup(body);
                    break;
                case Wiz.Done:
                    WizDone(body);
                    break;
            }
            ui.Label(ui.Help, 64, 482, ui.S, Pal.TextSoft, Align.Left, 830);
            ui.Prompts(64, 512, new List<(Act, string)> { (Act.Ok, "select"), (Act.Back, "back") });
        }

        private void DrawFallbackClouds()
        {
            // faint clouds when the game's own art isn't available
            for (var i = 0; i < 6; i++)
            {
                // Six clouds drift right at 12 px/s and wrap every 1200 px, entering from 120 px
                // left of the edge. Their rows at y = 40, 160 and 280 repeat every three clouds.
                var x = (float)((i * 190 + now * 12) % 1200) - 120;
                var y = 40 + (i % 3) * 120;
                Gfx.Disc(x, y, 40, Color.White.WithAlpha(0.12f));
                Gfx.Disc(x + 40, y + 8, 32, Color.White.WithAlpha(0.12f));
            }
        }

        /// <summary>
        /// Cancel and Back leave the wizard only when game files already exist; on a first run the
        /// wizard stays open.
        /// </summary>
        private void WizWelcome(Rect c)
        {
            ui.Label("welcome!", c.X, c.Y, ui.Big, Pal.PinkLight, Align.Left, bold: true);
            var y = c.Y + 46;
            y += ui.TextBlock(new Rect(c.X, y, c.W, 200),
                "This is an unofficial fan port of Tuffy the Corgi and the Tower of Bones (Action Button " +
                "Entertainment, 2014, PlayStation Mobile). It needs your own copy of the game: the PSM " +
                "package (.pkg) and its license (FAKE.rif or a zRIF), a PS Vita psm/NPNA00177 folder, or " +
                "already-decrypted files.", ui.S, Color.White, Align.Left) + 14;
            ui.TextBlock(new Rect(c.X, y, c.W, 100),
                "Photosensitivity: the game flashes the whole screen red when Tuffy dies. You can reduce this " +
                "in the GAME tab later.", ui.S, Pal.TextSoft, Align.Left);
            if (ui.Button("w.next", new Rect(c.Right - 220, c.Bottom - 46, 220, 40), "find my game",
                    "Next: point the launcher at your copy of the game.", Align.Center))
            {
                EnterWizard(Wiz.Locate);
            }
            if (assetsOk && ui.Button("w.cancel", new Rect(c.X, c.Bottom - 46, 160, 40), "cancel", "Back to the launcher.", Align.Center))
            {
                screen = Screen.Main;
            }
            if (ui.Back() && assetsOk)
            {
                screen = Screen.Main;
            }
        }

        /// <summary>
        /// The .pkg picker, the folder picker, the pad browser and a chosen candidate each start a
        /// check. A drop on the window or Ctrl+V work here too.
        /// </summary>
        private void WizLocate(Rect c)
        {
            ui.Label("where is your game?", c.X, c.Y, ui.Big, Pal.PinkLight, Align.Left, bold: true);
            ui.TextBlock(new Rect(c.X, c.Y + 42, c.W, 60),
                "Choose the .pkg (with FAKE.rif next to it), a folder, or drop a file on this window. Ctrl+V pastes a zRIF license.",
                ui.S, Color.White, Align.Left);

            const float bw = 250;
            var rowY = c.Y + 104;
            if (ui.Button("w.pkg", new Rect(c.X, rowY, bw, 40), "choose .pkg", "Select NPNA00177_00.pkg (the license is found next to it).", Align.Center))
            {
                Dialogs.OpenFile("Choose the Tuffy .pkg", "PSM package (*.pkg;*.zip;*.rif)|*.pkg;*.zip;*.rif|All files|*.*",
                    p => { if (p != null) StartCheck(p); });
            }
            if (ui.Button("w.folder", new Rect(c.X + bw + 14, rowY, bw, 40), "choose folder", "A folder with the .pkg, a Vita psm/NPNA00177 copy, or decrypted files.", Align.Center))
            {
                Dialogs.OpenFolder("Choose the folder with the game", p => { if (p != null) StartCheck(p); });
            }
            if (ui.Button("w.zrif", new Rect(c.X + 2 * (bw + 14), rowY, bw, 40),
                    pastedLicense != null ? "zRIF ok" : "paste zRIF", "Copy a zRIF string, then press here (or Ctrl+V).", Align.Center))
            {
                PasteZRif();
            }
            if (ui.Button("w.browse", new Rect(c.X, rowY + 52, bw, 40), "browse (pad)", "Built-in browser that works with a controller.", Align.Center))
            {
                browser.Show("choose the .pkg or the game folder", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    new[] { ".pkg", ".zip", ".rif" }, false, p => { if (p != null) StartCheck(p); });
            }

            // candidates found by the auto-detect (paths anonymised)
            var detectY = rowY + 108;
            // The finished scan is read once. Setting detectTask to null switches the label from
            // "looking" to the result.
            if (detectTask is { IsCompleted: true })
            {
                candidates = detectTask.Result;
                detectTask = null;
            }
            ui.Label(detectTask != null ? "looking for your game..." :
                     candidates.Count > 0 ? "found on this pc:" : "nothing found automatically.",
                c.X, detectY, ui.S, Pal.TextSoft, Align.Left);
            if (candidates.Count > 0)
            {
                var labels = candidates.Select(p => Short(Paths.Anonymize(p), 70)).ToList();
                if (ui.List("w.cands", new Rect(c.X, detectY + 28, c.W, Math.Min(3, labels.Count) * 28 + 6),
                        labels, ref candSel, "Enter checks the selected copy."))
                {
                    StartCheck(candidates[candSel]);
                }
            }
            if (ui.Back())
            {
                EnterWizard(Wiz.Welcome);
            }
        }

        /// <summary>
        /// The bar comes from the volatile fields the check task updates: 50 of 124 items gives a
        /// 0.40 fill.
        /// </summary>
        private void WizChecking(Rect c)
        {
            ui.Label("checking...", c.X, c.Y, ui.Big, Pal.PinkLight, Align.Left, bold: true);
            ui.Label(Short(Paths.Anonymize(dumpPath), 80), c.X, c.Y + 44, ui.S, Pal.TextSoft, Align.Left);
            var frac = jobTotal > 0 ? (float)jobCur / jobTotal : 0;
            ui.Progress(new Rect(c.X, c.Y + 200, c.W, 22), frac, Short(jobItem, 60));
            // Once the task completes, the result page opens with the OK or error sound, chosen by
            // check.Ok. A check that threw leaves check null and counts as failed.
            if (job.IsCompleted)
            {
                wiz = Wiz.Result;
                ui.Focus("w.res0");
                if (check?.Ok == true)
                {
                    theme.Play(theme.SndOk, 1);
                }
                else
                {
                    theme.Play(theme.SndError, 1);
                }
            }
        }

        /// <summary>
        /// Success offers import. Failure offers "import anyway" for an unknown version, license
        /// pickers when a license is missing, and "try another". Both main actions share the id
        /// w.res0, which WizChecking focuses.
        /// </summary>
        private void WizResult(Rect c)
        {
            var ok = check?.Ok == true;
            ui.Label(ok ? "found it!" : "that didn't work", c.X, c.Y, ui.Big,
                ok ? Pal.Ok : Pal.Error, Align.Left, bold: true);
            var y = c.Y + 48;
            y += ui.TextBlock(new Rect(c.X, y, c.W, 120), check?.Summary ?? "", ui.S, Color.White, Align.Left) + 10;
            if (check != null)
            {
                if (ok || check.UnknownVersion)
                {
                    ui.Label($"source: {check.Kind}   license: {(string.IsNullOrEmpty(check.LicenseSource) ? "-" : Short(Paths.Anonymize(check.LicenseSource), 50))}",
                        c.X, y, ui.S, Pal.TextSoft, Align.Left);
                    y += 30;
                    ui.Label("The PSM encryption is removed with your own license; nothing leaves this pc.", c.X, y, ui.S, Pal.TextDim, Align.Left);
                }
            }
            var by = c.Bottom - 46;
            if (ok)
            {
                if (ui.Button("w.res0", new Rect(c.Right - 220, by, 220, 40), "import", "Decrypt and copy the game into the launcher's data folder.", Align.Center))
                {
                    StartImport(false);
                }
            }
            else
            {
                if (check?.UnknownVersion == true && ui.Button("w.res1", new Rect(c.Right - 470, by, 236, 40), "import anyway",
                        "Import this unverified version (differences are logged).", Align.Center))
                {
                    StartImport(true);
                }
                if (check?.NeedsLicense == true)
                {
                    if (ui.Button("w.res2", new Rect(c.X + 196, by, 210, 40), "choose license",
                            "Select FAKE.rif (or a .txt with the zRIF).", Align.Center))
                    {
                        Dialogs.OpenFile("Choose the license", "License (*.rif;*.txt;*.zrif)|*.rif;*.txt;*.zrif|All files|*.*",
                            p =>
                            {
                                if (p == null)
                                {
                                    return;
                                }
                                try
                                {
                                    // A .rif file, or any file of exactly 1024 bytes, is read as a
                                    // license file. Any other file is read as text holding a zRIF.
                                    var lic = p.EndsWith(".rif", StringComparison.OrdinalIgnoreCase) ||
                                              new FileInfo(p).Length == 1024
                                        ? License.FromFile(p)
                                        : License.FromZRif(File.ReadAllText(p).Trim());
                                    StartCheck(dumpPath, lic);
                                }
                                catch (ImportException ex)
                                {
                                    Toast(ex.Message, true);
                                }
                            });
                    }
                    if (ui.Button("w.res3", new Rect(c.X + 418, by, 180, 40), "paste zRIF", "Copy the zRIF string first.", Align.Center))
                    {
                        PasteZRif();
                    }
                }
                if (ui.Button("w.res0", new Rect(c.Right - 220, by, 220, 40), "try another", "Choose a different file or folder.", Align.Center))
                {
                    EnterWizard(Wiz.Locate);
                }
            }
            if (ui.Button("w.back", new Rect(c.X, by, 180, 40), "back", "", Align.Center))
            {
                EnterWizard(Wiz.Locate);
            }
            if (ui.Back())
            {
                EnterWizard(Wiz.Locate);
            }
        }

        /// <summary>
        /// Until the task ends, the bar pulses between 0.35 and 0.65 (0.5 + 0.15·sin 2t). A failed
        /// import reuses the result page: check is created if missing, then marked failed with the
        /// error as its message.
        /// </summary>
        private void WizImporting(Rect c)
        {
            ui.Label("importing...", c.X, c.Y, ui.Big, Pal.PinkLight, Align.Left, bold: true);
            ui.Progress(new Rect(c.X, c.Y + 200, c.W, 22), job.IsCompleted ? 1f : 0.5f + 0.5f * (float)Math.Sin(now * 2) * 0.3f,
                "decrypting and copying");
            if (!job.IsCompleted)
            {
                return;
            }
            if (importError != null)
            {
                check ??= new DumpCheck();
                check.Ok = false;
                check.Message = importError;
                wiz = Wiz.Result;
            }
            else
            {
                OnImported();
            }
        }

        // quick setup: a few best-practice toggles; every one is changeable later
        private static readonly string[] Presets =
            { "window x1.5 (1440x816)", "window x2 (1920x1088)", "fullscreen (borderless)", "window x1 (960x544)" };

        /// <summary>
        /// A few first-run choices; each is written to the config as soon as it changes. The
        /// display choice applies through ApplyPreset.
        /// </summary>
        private void WizSetup(Rect c)
        {
            ui.Label("quick setup", c.X, c.Y, ui.Big, Pal.PinkLight, Align.Left, bold: true);
            var y = c.Y + 50;
            var row = ui.RowH;
            const float gap = 6;
            var w = c.W;

            if (ui.Selector("w.preset", new Rect(c.X, y, w, row), "display", Presets, ref setupPreset,
                    "How the game window starts (more options in DISPLAY)."))
            {
                ApplyPreset();
            }
            y += row + gap;

            var mouse = cfg.Input.MouseAsTouch;
            if (ui.Toggle("w.mouse", new Rect(c.X, y, w, row), "mouse = touch screen", ref mouse,
                    "Click the left half to turn, the right half to jump.", "on", "off"))
            {
                cfg.Input.MouseAsTouch = mouse;
                Changed();
            }
            y += row + gap;

            var music = cfg.Launcher.Music;
            if (ui.Toggle("w.music", new Rect(c.X, y, w, row), "launcher music", ref music,
                    "Play the title music in the launcher.", "on", "off"))
            {
                cfg.Launcher.Music = music;
                Changed();
                if (music)
                {
                    StartMusic();
                }
                else
                {
                    StopMusic();
                }
            }
            y += row + 16;

            var pad = input.AnyPadConnected
                ? "controller: " + input.FirstPadName + " — ready."
                : "no controller detected (keyboard: arrows turn, Z/space jump, Enter pauses).";
            ui.TextBlock(new Rect(c.X, y, w, 60), pad, ui.S, Pal.TextSoft, Align.Left);

            if (ui.Button("w.done", new Rect(c.Right - 220, c.Bottom - 46, 220, 40), "done", "Finish setup.", Align.Center))
            {
                wiz = Wiz.Done;
                ui.Focus("w.play");
            }
        }

        /// <summary>
        /// Index follows Presets: 0 and 1 are windowed at x1.5 and x2, 2 is borderless with the
        /// window scale left as is, and 3 is windowed at x1.
        /// </summary>
        private void ApplyPreset()
        {
            switch (setupPreset)
            {
                case 0:
                    cfg.Display.Mode = "windowed";
                    cfg.Display.WindowScale = 1.5;
                    break;
                case 1:
                    cfg.Display.Mode = "windowed";
                    cfg.Display.WindowScale = 2;
                    break;
                case 2:
                    cfg.Display.Mode = "borderless";
                    break;
                case 3:
                    cfg.Display.Mode = "windowed";
                    cfg.Display.WindowScale = 1;
                    break;
            }
            Changed();
        }

        /// <summary>
        /// Tuffy cycles frames 0 to 7 at 8 per second. PLAY switches to HOME first, so the main
        /// screen is current when Play runs; "open settings" goes to DISPLAY.
        /// </summary>
        private void WizDone(Rect c)
        {
            ui.Label("all set!", c.X, c.Y, ui.Big, Pal.Ok, Align.Left, bold: true);
            ui.TextBlock(new Rect(c.X, c.Y + 50, c.W - 140, 160),
                "Tuffy is ready. Collect all 108 bones on the way up the tower. The settings, your saves and shortcuts are in the launcher's tabs.",
                ui.S, Color.White, Align.Left);
            theme.Tuffy((int)(now * 8) % 8, c.Right - 130, c.Y + 40, 1, false);
            if (ui.RoundButton("w.play", new Rect(c.Right - 90, c.Bottom - 84, 72, 72), theme.BtnPlay, Pal.Blue,
                    ">", null, "Start the game."))
            {
                screen = Screen.Main;
                tab = (int)Tab.Home;
                Play();
            }
            if (ui.Button("w.settings", new Rect(c.X, c.Bottom - 46, 220, 40), "open settings", "Go to the launcher.", Align.Center))
            {
                screen = Screen.Main;
                tab = (int)Tab.Display;
            }
        }

        // ---------------- saves data ----------------

        private SaveStore Saves => saves ??= new SaveStore(Paths.DocumentsDir(gameDir ?? Paths.DefaultGameDir));

        /// <summary>
        /// Drops the cached store, so the next Saves access builds one for the current game folder.
        /// Then it rereads the three records, keeps the first error in the order options, stats,
        /// deaths, relists the backups and timestamps the load.
        /// </summary>
        private void RefreshSaves()
        {
            saves = null;
            sOptions = Saves.TryRead(SaveSchema.Options, out var e1);
            sStats = Saves.TryRead(SaveSchema.Stats, out var e2);
            sDeaths = Saves.TryRead(SaveSchema.Deaths, out var e3);
            saveError = e1 ?? e2 ?? e3;
            backups = SaveStore.ListBackups();
            savesLoaded = now;
        }

        private void TabHome()
        {
            // the title screen: the game's music and sound switches, a stats summary and PLAY;
            // the focus stays on these three buttons
            if (now - savesLoaded > 3 && !game.Running)
            {
                // Reloads at most every 3 s, and not while the game is running.
                RefreshSaves();
            }
            // Missing records show defaults: music and sound on, Tuffy #1, zero bones.
            var musicOn = sOptions?["musicOn"] as bool? ?? true;
            var sfxOn = sOptions?["sfxOn"] as bool? ?? true;

            // the game's own switches (the buttons on its title screen)
            if (ui.RoundButton("h.music", new Rect(36, 446, 60, 60), musicOn ? theme.BtnMusicOn : theme.BtnMusicOff,
                    Pal.Blue, "M", null, "The game's music switch (same as the button on its title screen)."))
            {
                SetGameOption("musicOn", !musicOn);
            }
            if (ui.RoundButton("h.sound", new Rect(116, 446, 60, 60), sfxOn ? theme.BtnSoundOn : theme.BtnSoundOff,
                    Pal.Blue, "S", null, "The game's sound-effects switch."))
            {
                SetGameOption("sfxOn", !sfxOn);
            }

            // Count fields are read as uint; a value of any other type shows as the default.
            var most = sStats?["mostBones"] as uint? ?? 0;
            var totalBones = sStats?["totalBones"] as uint? ?? 0;
            var deaths = sDeaths?["tuffiesExpired"] as uint? ?? 1;
            var line1 = $"most bones: {most}/108    fastest clear: {Time(sStats?["bestTime"])}";
            // A missing total time goes through Time as 0f and shows 00:00.00, while a missing
            // best time shows n/a.
            var line2 = $"tuffy #{deaths}    total bones: {totalBones}    played: {Time(sStats?["totalTime"] ?? 0f)}";
            ui.Label(line1, 200, 452, ui.S, Color.White, Align.Center, 560);
            ui.Label(line2, 200, 480, ui.S, Pal.TextSoft, Align.Center, 560);
            if (saveError != null)
            {
                ui.Label("a save file is damaged (see DATA)", 200, 508, ui.S, Pal.Error, Align.Center, 560);
            }

            // the big round play button
            if (ui.RoundButton("play", new Rect(858, 440, 72, 72), theme.BtnPlay, Pal.Blue, ">", null,
                    "Start the game (Start / F5 / Enter)."))
            {
                Play();
            }
            ui.Label(ui.Help, 14, 522, ui.S, Pal.TextSoft, Align.Left, 830);
            // Focus is pulled back to PLAY whenever it lands outside these three buttons.
            if (ui.Focused is not ("play" or "h.music" or "h.sound"))
            {
                ui.Focus("play");
            }
        }

        // set one of the game's options in its save file
        private void SetGameOption(string name, bool value)
        {
            try
            {
                // Starts from the stored options, or fresh defaults if they can't be read, changes
                // one field and writes the record back. A failure becomes an error toast.
                var rec = Saves.TryRead(SaveSchema.Options, out _) ?? SaveSchema.NewDefault(SaveSchema.Options);
                rec[name] = value;
                Saves.Write(SaveSchema.Options, rec);
                RefreshSaves();
            }
            catch (Exception ex)
            {
                Toast("Couldn't change the option: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Formats seconds stored as a float: 75.5 gives "01:15.50" and 3725 gives "1:02:05".
        /// Non-float or negative values give "n/a".
        /// </summary>
        private static string Time(object v)
        {
            var f = v is float s ? s : -1;
            if (f < 0)
            {
                return "n/a";
            }
            var t = TimeSpan.FromSeconds(f);
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
                : $"{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds / 10:D2}";
        }

        // ---------------- import dialogs ----------------

        private void ImportSaves(string path)
        {
            try
            {
                int n;
                // A .json file goes through ImportJson. A .dat file imports its whole folder, and
                // a folder is searched up to 4 levels deep for save files. The saves are reloaded
                // whether or not the import worked.
                if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    n = Saves.ImportJson(path);
                }
                else
                {
                    var dir = File.Exists(path) ? Path.GetDirectoryName(path) : SaveStore.FindSaveFolder(path, 4);
                    if (dir == null)
                    {
                        throw new SerializationException("No Tuffy save files in that folder.");
                    }
                    n = Saves.ImportDatFolder(dir);
                }
                Toast($"Imported {n} save file(s) (backup made).");
            }
            catch (Exception ex)
            {
                Toast("Import failed: " + ex.Message, true);
            }
            RefreshSaves();
        }

        // ---------------- screenshot / verification aids ----------------

        private void SetupTestScreen(string name)
        {
            // screens for screenshot tests
            var parts = name.Split('.');
            // Names are dot-separated, e.g. "wizard.result.error", "tab.controls.2", "map.fit",
            // "dialog.crash" or "browser". Unknown first parts change nothing except hiding the
            // runner.
            switch (parts[0])
            {
                case "wizard":
                    if (Enum.TryParse<Wiz>(parts.ElementAtOrDefault(1), true, out var step))
                    {
                        screen = Screen.Wizard;
                        wiz = step;
                        if (step == Wiz.Result)
                        {
                            dumpPath = Path.Combine(Paths.ExeDir, "NPNA00177_00.pkg");
                            // The result page gets a sample check: a missing-license failure for
                            // "error", otherwise a verified success.
                            check = parts.ElementAtOrDefault(2) == "error"
                                ? new DumpCheck
                                {
                                    Ok = false, ErrorId = "license.missing",
                                    Message = "No license found. Put FAKE.rif next to the .pkg, or paste the zRIF.",
                                    NeedsLicense = true,
                                }
                                : new DumpCheck
                                {
                                    Ok = true, Title = "Tuffy the Corgi and the Tower of Bones", Version = "1.00",
                                    FilesOk = 124, FilesTotal = 124, Kind = SourceKind.Pkg, LicenseSource = "FAKE.rif",
                                };
                        }
                        if (step == Wiz.Checking || step == Wiz.Importing)
                        {
                            job = new TaskCompletionSource().Task;       // never completes: the progress page stays
                            jobCur = 50;
                            jobTotal = 124;
                            jobItem = "assets/pictures/title.png";
                        }
                    }
                    break;
                case "tab":
                    screen = Screen.Main;
                    // An unknown tab name opens HOME. A page number sets the sub-page of CONTROLS,
                    // DATA and GAME alike.
                    tab = Math.Max(0, Array.IndexOf(TabNames, parts.ElementAtOrDefault(1)));
                    if (parts.Length > 2 && int.TryParse(parts[2], out var page))
                    {
                        ctlPage = page;
                        dataPage = page;
                        gamePage = page;
                    }
                    break;
                case "map":
                    screen = Screen.Main;
                    tab = (int)Tab.Game;
                    gamePage = 2;
                    mapFull = true;
                    if (assetsOk)
                    {
                        map = TowerMap.Load(Paths.ApplicationDir(gameDir));
                        if (parts.ElementAtOrDefault(1) == "fit")
                        {
                            // "fit" runs one input pass at time 0, then fits the whole tower into
                            // the full view and snaps to it.
                            map.Input(MapFullView, input, 0, true);
                            map.Fit(MapFullView);
                            map.Snap();
                        }
                    }
                    break;
                case "dialog":
                    screen = Screen.Main;
                    // Unknown dialog names fall back to Info. Every dialog gets sample content,
                    // and the keep countdown is pushed out of reach.
                    if (!Enum.TryParse<Dlg>(parts.ElementAtOrDefault(1), true, out var which))
                    {
                        which = Dlg.Info;
                    }
                    dlg = which;
                    crashCode = 1;
                    crashLines = new List<string>
                    {
                        "[12:00:00] error: the game crashed:", "System.Exception: example",
                    };
                    keepUntil = 1e9;
                    displayBefore = cfg.Display.Clone();
                    dlgTitle = "information";
                    dlgText = "An example message.";
                    break;
                case "browser":
                    browser.Show("choose the .pkg or the game folder", Paths.ExeDir, new[] { ".pkg" }, false, _ => { });
                    break;
            }
            runnerStart = 1e9;              // no runner over a screenshot
        }
    }
}
