/*
 * Loads the launcher's font, textures and sounds, then draws themed backgrounds, panels, buttons
 * and the sprite from them. Load looks for an install's assets folder, identified by its Munro
 * font. If that load throws, the partly built theme is disposed and replaced by a fresh one, which
 * only gets a font. Splash art, the icon and a logo cut from the splash come from Paths.ArtDir,
 * and each is null if its file is absent. Sounds load in their own try block, so a missing sound
 * keeps the rest of the real art. Drawing methods check each texture and fall back to flat shapes
 * and Pal colours. Dispose frees the textures and stops the music.
 */
using Tuffy.Core;
namespace TuffyLauncher.UI;

/// <summary>
/// Loads the REAL TuffyWorld art from the install.
/// Falls back to system fonts and flat colours only if assets are missing.
/// </summary>
public sealed class Theme : IDisposable
{
    public Font Font;
    /// <summary>
    /// Set only after LoadReal finishes without throwing.
    /// </summary>
    public bool Real { get; private set; }
    // TuffyWorld art, loaded from the install's assets
    public Tex TuffySheet;       // pictures/newsTuff/tuffySheet.png
    public Tex Title;            // pictures/title.png
    public Tex Bricks;           // one patch of the loadingNoTuffy.png wall
    public Tex Logo;             // wordmark cut from the splash art
    public Tex SplashArt;        // splash_854x480.png from the art dir
    public Tex Icon;             // icon_256x256.png from the art dir
    public Tex BoneSmall, Bone, Star;
    public Tex BtnPlay, BtnBack, BtnMusicOn, BtnMusicOff, BtnSoundOn, BtnSoundOff, BtnTrophy, BtnPause;
    /// <summary>
    /// A value of -1 means not loaded; Play skips negative ids.
    /// </summary>
    public int SndMove = -1, SndOk = -1, SndBack = -1, SndToggle = -1, SndError = -1, SndJump = -1, Music = -1;
    public float SfxVolume = 0.5f;

    public static Theme Load(string gameDir)
    {
        var t = new Theme();
        // A null gameDir becomes "", which makes the path relative to the working directory.
        var assets = Path.Combine(gameDir ?? "", "Application", "assets");
        bool inInstall = Directory.Exists(assets)
            && File.Exists(Path.Combine(assets, "fonts", "Munro.ttf"));
        if (inInstall)
        {
            try
            {
                t.LoadReal(assets);
                t.Real = true;
            }
            catch (Exception e)
            {
                Log.Error("theme: " + e.Message);
                // Frees textures loaded before the failure; the fresh Theme then gets only a
                // fallback font.
                t.Dispose();
                t = new Theme();
            }
        }
        if (!t.Real)
            t.LoadFallback();
        return t;
    }

    private void LoadReal(string a)
    {
        this.Font = new Font(File.ReadAllBytes(P(a, "fonts", "Munro.ttf")), "Munro", pixelFont: true);
        Title = Gfx.LoadPngFile(P(a, "pictures", "title.png"));
        TuffySheet = Gfx.LoadPngFile(P(a, "pictures", "newsTuff", "tuffySheet.png"));
        BoneSmall = Gfx.LoadPngFile(P(a, "UI", "littleBone.png"));
        Bone = Gfx.LoadPngFile(P(a, "UI", "bone.png"));
        Star = Gfx.LoadPngFile(P(a, "UI", "star.png"));
        BtnPlay = Gfx.LoadPngFile(P(a, "UI", "buttonPlay.png"));
        BtnBack = Gfx.LoadPngFile(P(a, "UI", "buttonBack.png"));
        BtnMusicOn = Gfx.LoadPngFile(P(a, "UI", "buttonMusicOn.png"));
        BtnMusicOff = Gfx.LoadPngFile(P(a, "UI", "buttonMusicOff.png"));
        BtnSoundOn = Gfx.LoadPngFile(P(a, "UI", "buttonSoundOn.png"));
        BtnSoundOff = Gfx.LoadPngFile(P(a, "UI", "buttonSoundOff.png"));
        BtnTrophy = Gfx.LoadPngFile(P(a, "UI", "buttonTrophy.png"));
        BtnPause = Gfx.LoadPngFile(P(a, "UI", "buttonPause.png"));
        Bricks = LoadBricks(P(a, "pictures", "loadingNoTuffy.png"));
        LoadArt();
        // If one sound fails, those after it stay -1, while the sounds already loaded and all the
        // images are kept.
        try
        {
            SndMove = Snd(a, "player_jump.wav");
            SndOk = Snd(a, "boneget.wav");
            SndBack = Snd(a, "land.wav");
            SndToggle = Snd(a, "trampoline.wav");
            SndError = Snd(a, "bonk.wav");
            SndJump = Snd(a, "jump.wav");
            Music = PsmPc.LauncherAudio.LoadMusic(File.ReadAllBytes(P(a, "sounds", "music", "dogtune_title.mp3")));
        }
        catch (Exception e)
        {
            Log.Error("theme sounds: " + e.Message);
        }
    }

    /// <summary>Splash art and icon from TuffyWorld's art dir; the wordmark is cut from the splash.</summary>
    private void LoadArt()
    {
        var sp = Path.Combine(Paths.ArtDir, "splash_854x480.png");
        var ic = Path.Combine(Paths.ArtDir, "icon_256x256.png");
        if (File.Exists(ic))
            Icon = Gfx.LoadPngFile(ic);
        if (!File.Exists(sp))
            return;
        // The image is decoded to RGBA so CutLogo can index 4 bytes per pixel.
        var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(sp), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        SplashArt = Gfx.CreateTexture(img.Width, img.Height, img.Data);
        Logo = CutLogo(img);
    }

    private static Tex CutLogo(StbImageSharp.ImageResult img)
    {
        // Cut the logo wordmark from a 466x286 window at (30,78); flood-fill
        // removes shapes touching its edge while the wordmark survives.
        if (img.Width < 30 + 466 || img.Height < 78 + 286)
            return null;
        // CutLogo needs an image of at least 496x364 pixels. Each copied row starts at byte ((78 +
        // row) * Width + 30) * 4 of the source.
        const int W = 466, H = 286;
        var px = new byte[W * H * 4];
        for (int row = 0; row < H; row++)
            Array.Copy(img.Data, ((78 + row) * img.Width + 30) * 4, px, row * W * 4, W * 4);

        // Keep pixels where red beats both green and blue by more than 12,
        // then flood-fill from the edges to clear the background.
        bool IsLogo(int p) { int r = px[p], g = px[p + 1], b = px[p + 2]; return r > g + 12 && r > b + 12; }
        // Edge pixels that fail IsLogo become transparent, and so does every non-logo pixel
        // reachable from them through 4-neighbours. For example, r=200, g=180, b=100 passes
        // IsLogo, since 200 > 192 and 200 > 112, and it stops the fill.
        var bg = new bool[W * H];
        var stk = new Stack<int>();
        for (int x = 0; x < W; x++) { stk.Push(x); stk.Push((H - 1) * W + x); }
        for (int y = 0; y < H; y++) { stk.Push(y * W); stk.Push(y * W + W - 1); }
        while (stk.Count > 0)
        {
            int i = stk.Pop();
            if (bg[i] || IsLogo(i * 4)) continue;
            bg[i] = true; px[i * 4 + 3] = 0;
            int x = i % W, y = i / W;
            if (x > 0) stk.Push(i - 1); if (x < W - 1) stk.Push(i + 1);
            if (y > 0) stk.Push(i - W); if (y < H - 1) stk.Push(i + W);
        }
        // Drop small enclosed pieces the fill cannot reach
        var label = new int[W * H];
        // Entry 0 is a placeholder, so a label of 0 means unlabelled and component ids start at 1.
        var sizes = new List<int> { 0 };
        for (int i = 0; i < W * H; i++)
        {
            if (px[i * 4 + 3] == 0 || label[i] != 0) continue;
            int id = sizes.Count, size = 0;
            var q = new Stack<int>(); q.Push(i); label[i] = id;
            while (q.Count > 0)
            {
                int j = q.Pop(); size++;
                int x = j % W, y = j / W;
                int[] nb = { x > 0 ? j - 1 : -1, x < W - 1 ? j + 1 : -1, y > 0 ? j - W : -1, y < H - 1 ? j + W : -1 };
                foreach (int k in nb)
                    if (k >= 0 && label[k] == 0 && px[k * 4 + 3] != 0) { label[k] = id; q.Push(k); }
            }
            sizes.Add(size);
        }
        // Components smaller than an eighth of the largest are cleared. If the largest has 8000
        // pixels, pieces under 1000 are removed. With no opaque pixels, keep is 0 and nothing
        // changes.
        int keep = sizes.Max();
        for (int i = 0; i < W * H; i++)
            if (px[i * 4 + 3] != 0 && sizes[label[i]] < keep / 8) px[i * 4 + 3] = 0;

        // Crop to the surviving pixels
        int minX = W, maxX = 0, minY = H, maxY = 0;
        for (int row = 0; row < H; row++)
            for (int col = 0; col < W; col++)
                if (px[(row * W + col) * 4 + 3] != 0)
                {
                    if (col < minX) minX = col; if (col > maxX) maxX = col;
                    if (row < minY) minY = row; if (row > maxY) maxY = row;
                }
        // Returns null when nothing survives, and also when the survivors span a single column.
        if (maxX <= minX)
            return null;
        int cw = maxX - minX + 1, ch = maxY - minY + 1;
        var crop = new byte[cw * ch * 4];
        for (int row = 0; row < ch; row++)
            Array.Copy(px, ((minY + row) * W + minX) * 4, crop, row * cw * 4, cw * 4);
        return Gfx.CreateTexture(cw, ch, crop);
    }

    /// <summary>One 200x260 brick patch from the loading wall, repeated by Tile.</summary>
    private static Tex LoadBricks(string path)
    {
        if (!File.Exists(path))
            return null;
        var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        // The source must be at least 1280x560 to hold the 200x260 patch at (1080, 300).
        if (img.Width < 1080 + 200 || img.Height < 300 + 260)
            return null;
        var px = new byte[200 * 260 * 4];
        for (int row = 0; row < 260; row++)
            Array.Copy(img.Data, ((300 + row) * img.Width + 1080) * 4, px, row * 200 * 4, 200 * 4);
        var t = Gfx.CreateTexture(200, 260, px, linear: false);
        // Repeat wrapping is enabled so that Tile can repeat the patch across large rectangles.
        Gfx.SetRepeat(t, true);
        return t;
    }

    private void LoadFallback()
    {
        // A font shipped beside the executable is preferred over system fonts.
        var embedded = Path.Combine(Paths.ExeDir, "fonts", "Munro.ttf");
        if (File.Exists(embedded))
        {
            this.Font = new Font(File.ReadAllBytes(embedded), "Munro", pixelFont: true);
            return;
        }
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // The first of these system fonts that exists is used; if none exists, Font stays null and
        // the throw below fires.
        foreach (var f in new[] { "consola.ttf", "segoeui.ttf", "arial.ttf" })
        {
            var p = Path.Combine(dir, f);
            if (File.Exists(p))
            {
                this.Font = new Font(File.ReadAllBytes(p), Path.GetFileNameWithoutExtension(f), pixelFont: false);
                break;
            }
        }
        if (this.Font == null) throw new FileNotFoundException("no font available");
    }

    /// <summary>Page backdrop: the tiled brick wall, or a sky gradient when it is missing.</summary>
    public void PageBackground(Rect r, double now)
    {
        if (Bricks != null)
            Gfx.Tile(Bricks, r, 0.75f, new Color(0.92f, 0.92f, 0.95f));
        else
            Gfx.VGradient(r, Pal.SkyDeep, Pal.Brick);
    }

    /// <summary>The real title/logo artwork, full bleed under the title screen only.</summary>
    public void TitleBackground(Rect r)
    {
        if (Title != null)
            Gfx.Image(Title, new Rect(0, 0, Gfx.CanvasW, 600));
        else
        {
            // The fallback stacks a sky gradient from 0 to 400, an 18-unit floor stripe, and a
            // band from 418 to 544.
            Gfx.VGradient(new Rect(0, 0, Gfx.CanvasW, 400), Pal.SkyDeep, Pal.SkyLight);
            Gfx.Fill(new Rect(0, 400, Gfx.CanvasW, 18), Pal.Floor2);
            Gfx.Fill(new Rect(0, 418, Gfx.CanvasW, 126), Pal.Band);
        }
    }

    public void Panel(Rect r, float alpha = 0.88f)
    {
        // Over the translucent body come three stripes of 3, 3 and 2 units: an 8-unit header edge.
        Gfx.Fill(r, Pal.Band.WithAlpha(alpha));
        Gfx.Fill(new Rect(r.X, r.Y, r.W, 3), Pal.Floor1);
        Gfx.Fill(new Rect(r.X, r.Y + 3, r.W, 3), Pal.Floor2);
        Gfx.Fill(new Rect(r.X, r.Y + 6, r.W, 2), Pal.Floor3);
    }

    /// <summary>A round menu button with the pink focus ring.</summary>
    public void RoundButton(Tex t, Rect r, bool focused, Color fallback, string fallbackGlyph = null)
    {
        if (focused)
            Gfx.Disc(r.CX, r.CY, r.W / 2 + 6, Pal.Pink);
        if (t != null && t.Valid)
        {
            Gfx.Image(t, r);
            return;
        }

        // The fallback face is made of nested discs: a 3-unit black rim, a 6-unit white ring, then
        // the fallback colour.
        Gfx.Disc(r.CX, r.CY, r.W / 2, Color.Black);
        Gfx.Disc(r.CX, r.CY, r.W / 2 - 3, Color.White);
        Gfx.Disc(r.CX, r.CY, r.W / 2 - 9, fallback);
        if (fallbackGlyph != null)
        {
            var w = Font.Measure(fallbackGlyph, 20);
            // Centres the glyph at size 20 both ways.
            Font.Draw(fallbackGlyph, r.CX - w / 2, r.CY - Font.LineHeight(20) / 2f, 20, Color.White);
        }
    }

    /// <summary>Tuffy from the art: one 112x136 frame of the sheet, eight frames per row, mirrored for facing.</summary>
    public void Tuffy(int frame, float x, float y, float scale, bool flip, Color? tint = null)
    {
        var dest = new Rect(x, y, 112f * scale, 136f * scale);
        if (TuffySheet == null || !TuffySheet.Valid)
        {
            Gfx.Fill(new Rect(x + 20 * scale, y + 60 * scale, 70 * scale, 50 * scale), Pal.Orange);
            return;
        }
        // Frame 10 maps to column 10 % 8 = 2 and row 10 / 8 = 1, so the source is (224, 136).
        var src = new Rect((frame % 8) * 112, (frame / 8) * 136, 112, 136);
        if (flip)
            Gfx.ImageFlipX(TuffySheet, dest, src, tint);
        else
            Gfx.Image(TuffySheet, dest, src, tint);
    }

    public void Play(int snd, float vol = 1f)
    {
        // The volume is scaled by SfxVolume, so vol 1 with the default gives 0.5.
        if (snd >= 0) PsmPc.LauncherAudio.Play(snd, vol * SfxVolume);
    }

    public void Dispose()
    {
        // Covers every texture field; entries that never loaded are still null here.
        foreach (var t in new[] { Title, Bricks, Logo, SplashArt, Icon, TuffySheet,
            BoneSmall, Bone, Star, BtnPlay, BtnBack,
            BtnMusicOn, BtnMusicOff, BtnSoundOn, BtnSoundOff, BtnTrophy, BtnPause })
            Gfx.Delete(t);
        if (Music >= 0) PsmPc.LauncherAudio.Stop(Music);
    }
    /// <summary>
    /// Puts dir ahead of the given parts and combines them all into one path.
    /// </summary>
    private static string P(string dir, params string[] parts) => Path.Combine(new[] { dir }.Concat(parts).ToArray());
    /// <summary>
    /// Sound effects are read from sounds/sfx under the assets folder.
    /// </summary>
    private static int Snd(string dir, string f) => PsmPc.LauncherAudio.LoadSound(
        File.ReadAllBytes(P(dir, "sounds", "sfx", f)));
}
