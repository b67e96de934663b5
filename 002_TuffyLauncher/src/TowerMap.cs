using System.Globalization;
using System.Xml;
using Silk.NET.Input;
using TuffyLauncher.UI;

namespace TuffyLauncher;

/// <summary>
/// The permanent level, drawn from its level file: platforms, stickers, spikes, springs,
/// skeleton cats, flying cats, bones, the boss and Tuffy's start, over a sky that changes
/// colour with height.
///
/// Drag to pan, wheel (or keyboard and gamepad) to zoom, drag the minimap to jump.
/// </summary>
public sealed class TowerMap : IDisposable
{
    /// <summary>One level block, in world pixels.</summary>
    private const float Block = 48;

    /// <summary>What a placed piece is.</summary>
    public enum Kind
    {
        Sticker, Platform, Spikes, Spring, Goal, Bone, Cat, FlyingCat, Start, Boss,
    }

    /// <summary>Drawn back to front: stickers, then platforms, hazards, bones, cats,
    /// and everything else on top.</summary>
    internal static int Layer(Kind k) => k switch
    {
        Kind.Sticker => 0,
        Kind.Platform or Kind.Goal => 1,
        Kind.Spikes or Kind.Spring => 2,
        Kind.Bone => 3,
        Kind.Cat or Kind.FlyingCat => 4,
        _ => 5,
    };

    /// <summary>One placed thing: where in the world it stands, what it pulls from disk,
    /// how to cut that picture up, and anything the hover text needs to say about it.</summary>
    private sealed class Piece
    {
        public Kind Kind;
        public Tex Tex = null!;
        public Rect World;

        /// <summary>The frame of the sheet this piece is, in pixels.</summary>
        public Rect Src;

        /// <summary>Drawn mirrored.</summary>
        public bool FlipX;

        /// <summary>The far end of a flying cat's patrol, for the line drawn between them.</summary>
        public Vector Path;

        /// <summary>What hovering over it says - only for things worth naming.</summary>
        public string? Info;
    }

    private record struct Vector(float X, float Y);

    /// <summary>The sky colours by height, bottom up.</summary>
    private static readonly (float Y, Color C)[] SkyStops =
    {
        (700f,   Color.Hex(0x3CA0FF, 1)),
        (3500f,  Color.Hex(0x3787EC, 1)),
        (8000f,  Color.Hex(0x4466CF, 1)),
        (12500f, Color.Hex(0x5A4DB2, 1)),
        (15500f, Color.Hex(0x8A4A9C, 1)),
        (18200f, Color.Hex(0x3A2468, 1)),
        (21500f, Color.Hex(0x120E33, 1)),
    };

    private readonly List<Piece> pieces = [];
    private readonly Dictionary<string, Tex> textures = [];

    private Tex sky = null!, skyline = null!;
    public float WorldW, WorldH;
    public int Bones, Cats, Flyers, Spikes, Springs, Platforms;
    public string? Error;

    private float cx, cy, tcx, tcy;
    private float z = 0.3f, tz = 0.3f;
    private bool initialized;
    private double lastNow;
    private bool dragging, dragMoved, miniDrag;
    private float dragX, dragY, pressX, pressY;
    private Rect lastView, lastMini;
    private string? hoverInfo;

    public bool Highlights = true;

    /// <summary>The closest zoom allowed.</summary>
    private const float MaxZoom = 4f;

    /// <summary>Read and fully resolved; if anything went wrong <see cref="Error"/> says
    /// what. Every picture the level needs is loaded and sliced here rather than while
    /// drawing.</summary>
    public static TowerMap Load(string appDir)
    {
        var m = new TowerMap();
        // A failure partway leaves a partly built map. Input and Draw check Error and do nothing
        // else. Pictures already loaded stay in textures and are freed by Dispose.
        try { m.Build(appDir); }
        catch (Exception e) { m.Error = $"Can't read the level: {e.Message}"; }
        return m;
    }

    /// <summary>A picture out of the install, loaded once per path for the whole level.</summary>
    private Tex T(string pictures, string rel)
    {
        // Cached by the relative path as written in the level, so each picture is loaded once and
        // deleted once.
        if (textures.TryGetValue(rel, out var t))
            return t;
        t = Gfx.LoadPngFileMipmapped(Path.Combine(pictures,
            rel.Replace('/', Path.DirectorySeparatorChar)));
        textures[rel] = t;
        return t;
    }

    /// <summary>The cell of one frame of a strip - columns by rows, read as laid out.</summary>
    private static Rect Frame(Tex t, int cols, int rows, int index)
    {
        float fw = (float)t.W / cols, fh = (float)t.H / rows;
        int c = index % cols, r = index / cols;
        // Rows are counted from the top of the sheet, but the returned Y counts up from the
        // bottom, hence rows - 1 - r. For example, frame 14 of a 7x3 sheet is column 0, row 2,
        // which gives Y 0, the bottom strip.
        return new Rect(c * fw, (rows - 1 - r) * fh, fw, fh);
    }

    private void Build(string appDir)
    {
        var pictures = Path.Combine(appDir, "assets", "pictures");
        var xmlPath = Path.Combine(appDir, "assets", "data", "levels", "permaLevel.level");
        var xml = new XmlDocument();
        xml.Load(xmlPath);
        var root = xml.DocumentElement!;
        var inv = CultureInfo.InvariantCulture;
        float maxX = 0, maxY = 0;
        void Add(Piece p)
        {
            pieces.Add(p);
            maxX = Math.Max(maxX, p.World.X + p.World.W);
            maxY = Math.Max(maxY, p.World.Y + p.World.H);
        }
        (float X, float Y) Vec(XmlElement e, string name)
        {
            var v = e[name];
            if (v != null)
                return (float.Parse(v.GetAttribute("x"), inv), float.Parse(v.GetAttribute("y"), inv));
            // A missing element gives (0, 0), so a piece without a position lands at the tower's
            // origin.
            return (0, 0);
        }

        // --- platforms, spikes, springs and stickers ---
        foreach (XmlElement pp in root.GetElementsByTagName("platform"))
        {
            var P = Vec(pp, "P"); var S = Vec(pp, "S");
            // An empty texture attribute is treated like "none" and gets the size-based default
            // below.
            var tex = pp.GetAttribute("texture"); if (tex is "") tex = "none";
            // D is tested before S, so a platform marked both is drawn as spikes.
            if (pp.GetAttribute("D") == "1")
            {
                var tx = T(pictures, "tilesets/grass/deathBlock1x1.png");
                Add(new Piece { Kind = Kind.Spikes, Tex = tx,
                    World = new Rect(P.X * Block, P.Y * Block, Block, Block),
                    Src = new Rect(0, 0, tx.W, tx.H), Info = "spikes" });
                Spikes++;
                continue;
            }
            if (pp.GetAttribute("S") == "1")
            {
                var tx = T(pictures, "tilesets/grass/spring2x1.png");
                Add(new Piece { Kind = Kind.Spring, Tex = tx,
                    World = new Rect(P.X * Block, P.Y * Block, 2 * Block, 2 * Block),
                    Src = Frame(tx, 4, 1, 0), Info = "spring" });
                Springs++;
                continue;
            }
            var sticker = pp.GetAttribute("St") == "1";
            if (tex == "none")
                // no texture of its own: a default picked by the platform's size
                tex = sticker ? "stickers/block.png"
                    : S.X == 1 ? "tilesets/grass/block1x1.png"
                    : S.Y == 1 ? "tilesets/grass/groundGrass3x1.png" : "tilesets/grass/groundGrass3x2.png";
            var t = T(pictures, tex);
            if (!t.Valid) continue;
            var goal = pp.GetAttribute("G") == "1";
            Add(new Piece { Kind = sticker ? Kind.Sticker : goal ? Kind.Goal : Kind.Platform,
                Tex = t, World = new Rect(P.X * Block, P.Y * Block, S.X * Block, S.Y * Block),
                Src = new Rect(0, 0, t.W, t.H), Info = goal ? "the goal: the top of the tower" : null });
            // Stickers are decoration and are not counted as platforms.
            if (!sticker) Platforms++;
        }

        // --- skeleton cats, walking and flying ---
        var catSheet = T(pictures, "newsTuff/catGridBig.png");
        var flySheet = T(pictures, "newsTuff/catFly.png");
        foreach (XmlElement ee in root.GetElementsByTagName("enemy"))
        {
            var E = Vec(ee, "P");
            // Block coordinates are converted to world pixels. Cats are centred on px, with py as
            // their feet.
            float px = E.X * Block, py = E.Y * Block;
            if (ee.GetAttribute("F") is not "1")
            {
                Add(new Piece { Kind = Kind.Cat, Tex = catSheet,
                    World = new Rect(px - 60, py, 120, 104),
                    Src = Frame(catSheet, 7, 3, 14),
                    FlipX = true, Info = "skeleton cat" });
                Cats++;
                continue;
            }
            bool vert = ee.GetAttribute("V") == "1";
            // A missing or unreadable D gives a 1-block patrol.
            float drop = float.TryParse(ee.GetAttribute("D"), NumberStyles.Float, inv, out var d) ? d : 1;
            var far = vert ? new Vector(px, py + drop * Block) : new Vector(px + drop * Block, py);
            Add(new Piece { Kind = Kind.FlyingCat, Tex = flySheet,
                World = new Rect(px - 80, py, 160, 104),
                Src = Frame(flySheet, 4, 2, 4),
                Path = far,
                Info = $"flying skeleton cat: {(vert ? "up and down" : "back and forth")}, "
                     + $"{drop.ToString("0.#", inv)} blocks" });
            Flyers++;
        }

        // --- bones ---
        var bone = T(pictures, "newsTuff/collectibone.png");
        foreach (XmlElement ce in root.GetElementsByTagName("collectible"))
        {
            var c = Vec(ce, "P");
            Add(new Piece { Kind = Kind.Bone, Tex = bone,
                World = new Rect(c.X * Block, c.Y * Block, 76, 80),
                Src = Frame(bone, 12, 1, 0), Info = "bone" });
            Bones++;
        }

        // --- the boss, placed by hand near the top ---
        var boss = T(pictures, "boss.png");
        if (boss.Valid)
            Add(new Piece { Kind = Kind.Boss, Tex = boss,
                World = new Rect(4258, 18428, boss.W, boss.H),
                Src = new Rect(0, 0, boss.W, boss.H), Info = "waiting at the top" });

        // --- Tuffy, at the level's start position ---
        var sheet = T(pictures, "newsTuff/tuffySheet.png");
        var start = Vec(root, "startPos");
        if (sheet.Valid)
            Add(new Piece { Kind = Kind.Start, Tex = sheet,
                World = new Rect(start.X * Block - 68, start.Y * Block, 112, 136),
                Src = Frame(sheet, 8, 3, 16), Info = "Tuffy starts here" });

        // At least 100 blocks (4800 px) wide, even for a narrow level.
        WorldW = Math.Max(maxX, 100 * Block);
        // 4 blocks of headroom above the highest piece. This also keeps WorldH above zero for the
        // divisions in the zoom code.
        WorldH = maxY + 4 * Block;

        // Sorted by layer, then by texture, so pieces sharing a picture are drawn one
        // after another. The sort is stable, so ties keep their file order.
        var drawn = pieces.OrderBy(p => Layer(p.Kind)).ThenBy(p => p.Tex.Id).ToList();
        // The hover test in Hud walks this list backwards to find the topmost piece, so it depends
        // on this order.
        pieces.Clear();
        pieces.AddRange(drawn);
        sky = T(pictures, "newsTuff/bg3.png");
        skyline = T(pictures, "newsTuff/bg1.png");
        if (pieces.Count == 0) Error = "The level file has no platforms.";
    }

    /// <summary>Everything the level pulled from disk.</summary>
    public void Dispose()
    {
        foreach (var t in textures.Values) Gfx.Delete(t);
        textures.Clear();
    }

    /// <summary>
    /// The fit zoom leaves 8% of margin around the whole tower. Clamp and ZoomAt never go below it.
    /// </summary>
    private float MinZoom(Rect view) => Math.Min(view.H / WorldH, view.W / WorldW) * 0.92f;

    private void Init(Rect view, float zoom)
    {
        var start = pieces.FirstOrDefault(p => p.Kind == Kind.Start);
        tz = z = zoom;
        // The camera starts right of Tuffy's start, or mid-width when the level has no start
        // piece.
        tcx = cx = start != null ? start.World.X + 300 : WorldW / 2;
        // Puts the view's bottom edge at world y = -60, so the ground at 0 sits just above the
        // window's bottom edge.
        tcy = cy = view.H / 2 / zoom - 60;
        initialized = true;
    }

    /// <summary>The whole tower, as big as the window takes it.</summary>
    public void Fit(Rect view) { tz = MinZoom(view); tcx = WorldW / 2; tcy = WorldH / 2; }

    /// <summary>Move the camera's target to this point and zoom; the view eases there.</summary>
    public void LookAt(float x, float y, float zoom) { tcx = x; tcy = y; tz = zoom; }

    /// <summary>Where the camera is heading: its centre and its zoom.</summary>
    public (float X, float Y, float Zoom) Center => (tcx, tcy, tz);

    /// <summary>Land on the camera's target this frame instead of easing to it.</summary>
    public void Snap() { cx = tcx; cy = tcy; z = tz; }

    private void ZoomAt(Rect view, float factor, float sx, float sy)
    {
        float nz = Math.Clamp(tz * factor, MinZoom(view), MaxZoom);
        // Zooms about the point under the cursor. This is the world point under (sx, sy) at the
        // old zoom, and the next two lines move the target so the same point stays there at the
        // new zoom. With tz 1, nz 2 and the cursor 100 px right of centre, tcx moves 50 world px
        // right.
        float wx = tcx + (sx - view.CX) / tz, wy = tcy - (sy - view.CY) / tz;
        tcx = wx - (sx - view.CX) / nz;
        tcy = wy + (sy - view.CY) / nz;
        tz = nz;
    }

    /// <summary>Keep at least part of the tower on screen.</summary>
    private void Clamp(Rect view)
    {
        tz = Math.Clamp(tz, MinZoom(view), MaxZoom);
        float hw = view.W / 2 / tz, hh = view.H / 2 / tz;
        // If the view is wider than the tower it stays centred. Otherwise the centre may run 200
        // world px past either side. Vertically it may run 300 below the bottom and 200 above the
        // top.
        tcx = hw * 2 >= WorldW ? WorldW / 2 : Math.Clamp(tcx, hw - 200, WorldW - hw + 200);
        tcy = hh * 2 >= WorldH ? WorldH / 2 : Math.Clamp(tcy, hh - 300, WorldH - hh + 200);
    }

    /// <summary>
    /// World Y grows upward and screen Y grows downward, hence the minus in SY.
    /// </summary>
    private float SX(Rect v, float wx, float zz, float ccx) => v.CX + (wx - ccx) * zz;
    private float SY(Rect v, float wy, float zz, float ccy) => v.CY - (wy - ccy) * zz;

    /// <summary>Pan and zoom; true when the map was clicked without being dragged.</summary>
    public bool Input(Rect view, LauncherInput input, double now, bool keys)
    {
        if (Error != null) return false;
        if (!initialized) Init(view, keys ? 0.5f : 0.3f);
        // Clamped so a stall, or the first call while lastNow is still 0, moves the camera at most
        // 0.1 s worth. A clock that goes backwards gives 0.
        float dt = (float)Math.Clamp(now - lastNow, 0, 0.1);
        lastNow = now;
        bool clickedWorld = false;

        var mini = MiniRect(view);
        bool onMini = mini.Contains(input.MouseX, input.MouseY);
        bool inView = view.Contains(input.MouseX, input.MouseY);
        if (input.Click && inView)
        {
            if (onMini) miniDrag = true;
            else
            {
                dragging = true; dragMoved = false;
                dragX = pressX = input.MouseX; dragY = pressY = input.MouseY;
            }
        }
        if (miniDrag)
        {
            if (!input.MouseDown) miniDrag = false;
            else
            {
                float m = MiniZoom(mini);
                // This inverts the minimap's SX/SY about the tower's centre, clamped to the tower.
                tcx = Math.Clamp((input.MouseX - mini.CX) / m + WorldW / 2, 0, WorldW);
                tcy = Math.Clamp(WorldH / 2 - (input.MouseY - mini.CY) / m, 0, WorldH);
                // The minimap jumps the camera at once instead of easing, so the view rectangle
                // stays under the cursor.
                cx = tcx; cy = tcy;
            }
        }
        if (dragging)
        {
            float dx = input.MouseX - dragX, dy = input.MouseY - dragY;
            // A press becomes a drag once the cursor has gone more than 4 px (Manhattan distance)
            // from where it was pressed. A release before that counts as a click.
            if (Math.Abs(input.MouseX - pressX) + Math.Abs(input.MouseY - pressY) > 4)
                dragMoved = true;
            tcx -= dx / tz; tcy += dy / tz;      // dragging picks the map up: up shows lower down
            cx = tcx; cy = tcy;                  // grabbed moves with the hand
            dragX = input.MouseX; dragY = input.MouseY;
            // Release is checked after applying the last movement, so the final motion of a drag
            // still pans.
            if (!input.MouseDown) { dragging = false; clickedWorld = !dragMoved; }
        }
        if (input.Wheel != 0 && inView && !onMini)
        {
            ZoomAt(view, MathF.Pow(1.25f, input.Wheel), input.MouseX, input.MouseY);
            // Consumed here, so the same wheel step is not read again from this input.
            input.Wheel = 0;
        }
        if (keys)
        {
            var keysDown = input.KeysDown;
            var pad = input.PadButtons;
            float pan = 0, climb = 0, zoom = 0;
            if (keysDown.Contains(Key.Left) || keysDown.Contains(Key.A)
                || pad.Contains("DPadLeft")) pan -= 1;
            if (keysDown.Contains(Key.Right) || keysDown.Contains(Key.D)
                || pad.Contains("DPadRight")) pan += 1;
            if (keysDown.Contains(Key.Up) || keysDown.Contains(Key.W)
                || pad.Contains("DPadUp")) climb += 1;
            if (keysDown.Contains(Key.Down) || keysDown.Contains(Key.S)
                || pad.Contains("DPadDown")) climb -= 1;
            if (Math.Abs(input.StickX) > 0.2f) pan += input.StickX;
            if (Math.Abs(input.StickY) > 0.2f) climb -= input.StickY;
            // Divided by zoom so the pan speed is constant on screen: 650 screen px/s, or 1500
            // with Shift. At zoom 0.5 that is 1300 world px/s.
            float speed = (keysDown.Contains(Key.ShiftLeft) || keysDown.Contains(Key.ShiftRight) ? 1500 : 650) * dt / tz;
            tcx += pan * speed;
            tcy += climb * speed;
            if (keysDown.Contains(Key.E) || keysDown.Contains(Key.Equal)
                || keysDown.Contains(Key.KeypadAdd) || pad.Contains("RightBumper"))
                zoom += 1;
            if (keysDown.Contains(Key.Q) || keysDown.Contains(Key.Minus)
                || keysDown.Contains(Key.KeypadSubtract) || pad.Contains("LeftBumper"))
                zoom -= 1;
            zoom += input.TrigR - input.TrigL;   // triggers zoom: right in, left out
            // The exponent scales with dt, so a held key zooms by about e^2.2 (roughly 9x) per
            // second at any frame rate.
            if (zoom != 0) ZoomAt(view, MathF.Exp(zoom * 2.2f * dt), view.CX, view.CY);
        }
        Clamp(view);
        // Easing that does not depend on frame rate. Two short frames ease as far as one long one.
        // At 60 fps k is about 0.21 of the remaining distance per frame.
        float k = 1 - MathF.Exp(-dt * 14);
        cx += (tcx - cx) * k;
        cy += (tcy - cy) * k;
        z += (tz - z) * k;
        // Snaps once within 0.1%, so z lands exactly on tz instead of approaching it forever.
        if (Math.Abs(z - tz) < tz * 0.001f) z = tz;
        return clickedWorld;
    }

    /// <summary>The whole tower in the corner, with the window's view on it.</summary>
    private Rect MiniRect(Rect view)
    {
        float h = view.H - 16;
        // Width follows the tower's aspect, plus the 8 px padding, kept within 30..120 px.
        float w = Math.Clamp(h * WorldW / Math.Max(1, WorldH) + 8, 30, 120);
        return new Rect(view.Right - w - 8, view.Y + 8, w, h);
    }

    /// <summary>
    /// 4 px of padding on each side inside the minimap.
    /// </summary>
    private float MiniZoom(Rect mini) =>
        Math.Min((mini.H - 8) / WorldH, (mini.W - 8) / WorldW);

    /// <summary>Draw the window's slice of the tower, the ruler, the minimap and the numbers.</summary>
    public void Draw(Ui ui, Rect view, LauncherInput input, double now, bool focused, bool full)
    {
        lastView = view;
        Gfx.PushClip(view);
        if (Error != null)
        {
            Gfx.Fill(view, Pal.Band);
            ui.TextBlock(view.Inset(16), Error, ui.S, Pal.TextSoft, Align.Left);
            Gfx.PopClip();
            return;
        }
        if (!initialized) Init(view, full ? 0.5f : 0.3f);

        // Markers replace detail only when zoomed out below 0.35.
        DrawWorld(view, z, cx, cy, now, markers: Highlights && z < 0.35f, detail: true);
        Ruler(ui, view);

        var mini = MiniRect(view);
        // Hud below reads lastMini, so it must be set before Hud runs.
        lastMini = mini;
        DrawMini(mini, view, now);
        Hud(ui, view, input, full);
        if (focused && !full) Gfx.Frame(view, 2, Pal.Pink);
        Gfx.PopClip();
    }

    /// <summary>Where the tiled repeats of a picture start, just above or left of the view.</summary>
    private static float TileStart(Rect v, float origin, float w)
        => origin - MathF.Ceiling((origin - v.X) / w) * w;

    /// <summary>A scrambled value for one cell of the star field, the same every frame.</summary>
    private static uint Hash(int i, int j)
    {
        int k = i * 73856093 ^ j * 19349663;
        int m = (k ^ (k >>> 13)) * 1540483477;
        return (uint)(m ^ (m >>> 15));
    }

    /// <summary>The stars of the upper sky. Each 360x360 cell of the sky has a hashed value;
    /// cells under a threshold that grows with the zoom hold a twinkling star, fading in
    /// from y=11500 upwards.</summary>
    private void Stars(Rect v, float zz, float ccx, float ccy, double now)
    {
        float x0 = ccx - v.W / 2 / zz, x1 = ccx + v.W / 2 / zz;
        // Only sky above y=11500 can have stars.
        float y0 = Math.Max(11500, ccy - v.H / 2 / zz), y1 = ccy + v.H / 2 / zz;
        if (y1 <= y0) return;                              // no starry sky in view
        // This is the chance of a cell holding a star. It grows with the cell's screen area,
        // (360*zz)^2, so stars keep roughly one per 1444 screen px² as the zoom changes, until the
        // clamp. At zz 0.05 that is 324/1444, about 0.22. At zz 0.2 or more it clamps to 1.
        float th = Math.Clamp(360f * zz * 360 * zz / 1444, 0.015f, 1);
        int i0 = (int)MathF.Floor(x0 / 360), i1 = (int)MathF.Floor(x1 / 360);
        int j0 = (int)MathF.Floor(y0 / 360), j1 = (int)MathF.Floor(y1 / 360);
        // Caps the work per frame. The threshold above can reach 1 when zoomed in, when every
        // visited cell draws.
        if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 40000) return;     // too many cells to visit
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                uint h = Hash(i, j);
                // The low 16 bits decide whether the cell has a star. The top two bytes place it
                // inside the cell.
                float r = (h & 0xFFFF) / 65536f;
                if (r >= th) continue;
                float px = (i + ((h >> 16) & 0xFF) / 256f) * 360;
                float py = (j + (h >> 24) / 256f) * 360;
                // Cells that straddle y=11500 can place a star below it.
                if (py < 11500) continue;
                // The first factor fades stars in over 6000 px above y=11500. The second fades a
                // star out as the threshold falls past its value, so zooming out thins stars
                // gradually rather than popping them.
                float fade = Math.Clamp((py - 11500) / 6000, 0, 1) * Math.Clamp((th - r) / 0.02f, 0, 1);
                // The phase comes from the hash, so stars do not twinkle in step.
                float pulse = 0.65f + 0.35f * MathF.Sin((float)now * 2.3f + (h & 0xFF));
                float s = h % 9 == 0 ? 2.6f : 1.5f;
                var tint = h % 5 == 0 ? Color.Hex(0xFFD9F0, 1) : Color.White;
                Gfx.Fill(new Rect(SX(v, px, zz, ccx) - s / 2, SY(v, py, zz, ccy) - s / 2, s, s),
                    tint.WithAlpha(fade * pulse));
            }
    }

    /// <summary>The level itself, at a zoom and a centre - used both by the window and by
    /// the minimap, which draws the same pieces from far enough back to see all of them.</summary>
    private void DrawWorld(Rect v, float zz, float ccx, float ccy, double now, bool markers, bool detail)
    {
        // sky first: a flat colour below the lowest stop, gradients between the stops,
        // and the last stop's colour above the top
        if (SY(v, SkyStops[0].Y, zz, ccy) < v.Bottom)                 // floor of the tower is on screen
            Gfx.Fill(new Rect(v.X, SY(v, SkyStops[0].Y, zz, ccy), v.W,
                v.Bottom), Color.Hex(0x63AD82, 1));
        for (int i = 0; i + 1 < SkyStops.Length; i++)
        {
            float low = SY(v, SkyStops[i + 1].Y, zz, ccy);
            float high = SY(v, SkyStops[i].Y, zz, ccy);
            if (high < v.Y || low > v.Bottom) continue;
            Gfx.VGradient(new Rect(v.X, low, v.W, high - low), SkyStops[i + 1].C, SkyStops[i].C);
        }
        float top = SY(v, SkyStops[^1].Y, zz, ccy);
        if (top > v.Y) Gfx.Fill(new Rect(v.X, v.Y, v.W, top - v.Y + 1), SkyStops[^1].C);
        Stars(v, zz, ccx, ccy, now);

        // then the background art, tiled across the width of the view
        if (sky.Valid)
        {
            float tw = 1280 * zz, th = 1024 * zz;           // bg3, screen size at this zoom
            if (tw > 1.5f)
            {
                for (float x = TileStart(v, SX(v, 0, zz, ccx), tw); x < v.Right; x += tw)
                    Gfx.Image(sky, new Rect(x, SY(v, 700, zz, ccy), tw + 0.5f, th));
                // the city skyline: the same tiling, shifted by half a tile
                if (skyline.Valid)
                {
                    float bw = 1280 * zz;                  // screen size at this zoom
                    for (float x = TileStart(v, SX(v, -640, zz, ccx), bw); x < v.Right; x += bw)
                        Gfx.Image(skyline, new Rect(x, SY(v, 1100, zz, ccy), bw + 0.5f, th));
                }
            }
            else Gfx.Fill(new Rect(v.X, SY(v, 700, zz, ccy), v.W, th), Color.Hex(0x8FCBF6, 1));
        }

        // the level, back to front: block art, then enemies and bones. Clipped to the
        // view, so a zoomed-in close-up never draws the whole tower.
        float wx0 = ccx - v.W / 2 / zz, wx1 = ccx + v.W / 2 / zz;
        float wy0 = ccy - v.H / 2 / zz, wy1 = ccy + v.H / 2 / zz;
        foreach (var p in pieces)
        {
            // When markers are on, bones show as glowing dots instead of their picture.
            if (p.Kind == Kind.Bone && markers) continue;
            var w = p.World;
            // Culled in world space against the view's extent at this zoom and centre.
            if (w.X > wx1 || w.X + w.W < wx0 || w.Y > wy1 || w.Y + w.H < wy0) continue;
            // A piece's World.Y is its bottom edge, so its screen top comes from w.Y + w.H.
            var s = new Rect(SX(v, w.X, zz, ccx), SY(v, w.Y + w.H, zz, ccy), w.W * zz, w.H * zz);
            // Only the minimap (detail false) drops pieces under a pixel.
            if (!detail && s.W < 0.6f && s.H < 0.6f) continue;     // too small to mean anything
            if (p.Kind == Kind.FlyingCat && detail)
            {
                // the dashed line is the path a flying cat patrols
                float fx = SX(v, w.X + w.W / 2, zz, ccx), fy = SY(v, w.Y + w.H / 2, zz, ccy);
                float tx = SX(v, p.Path.X, zz, ccx), ty = SY(v, p.Path.Y + w.H / 2, zz, ccy);
                float len = MathF.Sqrt((tx - fx) * (tx - fx) + (ty - fy) * (ty - fy));
                // Dashes are 14 px at zoom 0.5 and above, shrinking with zoom to no less than 6
                // px.
                float dash = Math.Max(6, 14 * Math.Min(1, zz * 2));
                for (float k = 0; k < len; k += dash * 2)
                {
                    float k0 = k / len, k1 = Math.Min(1, (k + dash) / len);
                    Gfx.Line(fx + (tx - fx) * k0, fy + (ty - fy) * k0,
                        fx + (tx - fx) * k1, fy + (ty - fy) * k1, Math.Max(1.5f, 3 * zz), Pal.PinkLight.WithAlpha(0.8f));
                }
            }
            if (p.FlipX)
                Gfx.ImageFlipX(p.Tex, s, p.Src);
            else Gfx.Image(p.Tex, s, p.Src);
        }

        // Markers over the art: bones glow in place of their pictures, cats get a dot,
        // and the start pulses.
        if (markers)
        {
            float pulse = 0.6f + 0.4f * MathF.Sin((float)now * 4);
            foreach (var p in pieces) if (p.Kind is Kind.Bone or Kind.Cat or Kind.FlyingCat or Kind.Start)
            {
                var w = p.World;
                if (w.X > wx1 || w.X + w.W < wx0 || w.Y > wy1 || w.Y + w.H < wy0) continue;
                float px = SX(v, w.X + w.W / 2, zz, ccx), py = SY(v, w.Y + w.H / 2, zz, ccy);
                switch (p.Kind)
                {
                    case Kind.Bone:
                        Gfx.Disc(px, py, 6 + 2 * pulse, Pal.Orange.WithAlpha(0.35f * pulse));
                        Gfx.Disc(px, py, 3.2f, Pal.BoneCream); break;
                    case Kind.Cat: case Kind.FlyingCat:
                        Gfx.Disc(px, py, 3.2f, Pal.Pink.WithAlpha(0.9f)); break;
                    case Kind.Start:
                        Gfx.Disc(px, py, 7, Pal.Ok.WithAlpha(0.5f * pulse)); break;
                }
            }
        }
    }

    /// <summary>Every piece the game draws, at a glance - bones as dots, the rest as a tint.</summary>
    private void DrawMini(Rect mini, Rect view, double now)
    {
        Gfx.Fill(mini.Inset(-2), Color.Black.WithAlpha(0.45f));
        float mz = MiniZoom(mini);
        Gfx.PushClip(mini);
        DrawWorld(mini, mz, WorldW / 2, WorldH / 2, now, detail: false, markers: false);
        foreach (var p in pieces)
            if (p.Kind == Kind.Bone)
                Gfx.Fill(new Rect(SX(mini, p.World.X, mz, WorldW / 2) - 1,
                                  SY(mini, p.World.Y, mz, WorldH / 2) - 1, 2, 2), Pal.BoneCream);
        // where the window is, on the tower
        float rx = SX(mini, cx - view.W / 2 / z, mz, WorldW / 2);
        float ry = SY(mini, cy + view.H / 2 / z, mz, WorldH / 2);
        // At least 3 px, so the view stays visible on the minimap when zoomed far in.
        var rect = new Rect(rx, ry, Math.Max(3, view.W / z * mz), Math.Max(3, view.H / z * mz));
        Gfx.Fill(rect, Color.White.WithAlpha(0.18f));
        Gfx.Frame(rect, 1, Pal.Pink);
        Gfx.PopClip();
        Gfx.Frame(mini.Inset(-2), 1, Color.White.WithAlpha(0.35f));
    }

    /// <summary>The height scale, in blocks up the tower, on the window's left edge.</summary>
    private void Ruler(Ui ui, Rect v)
    {
        // z*Block*50 is the screen height of 50 blocks. Under 60 px, labels go to every 100
        // blocks.
        int every = z * Block * 50 < 60 ? 100 : 50;        // far out: label every hundred blocks
        for (int b = 0; b <= WorldH / Block; b += 10)
        {
            float y = SY(v, b * Block, z, cy);
            if (y < v.Y - 2 || y > v.Bottom + 2) continue;
            bool major = b % every == 0;
            // Minor ticks (every 10 blocks) are dropped once they would be under 8 px apart.
            if (!major && z * Block * 10 < 8) continue;
            var tick = new Rect(v.X, y, major ? 14 : 7, major ? 2 : 1);
            Gfx.Fill(tick, Color.White.WithAlpha(major ? 0.8f : 0.45f));
            if (major) ui.Label(b.ToString(CultureInfo.InvariantCulture), v.X + 18, y - 10, 
                               ui.S, Color.White, Align.Left, shadow: true);
        }
    }

    private void Hud(Ui ui, Rect v, LauncherInput input, bool full)
    {
        hoverInfo = null;
        if (v.Contains(input.MouseX, input.MouseY) && !lastMini.Contains(input.MouseX, input.MouseY)
            && !dragging)
        {
            float zx = cx + (input.MouseX - v.CX) / z;
            float zy = cy - (input.MouseY - v.CY) / z;
            // The hover box is 8 screen px larger than the piece on every side, whatever the zoom.
            float slop = 8 / z;
            for (int i = pieces.Count - 1; i >= 0; i--)      // topmost piece first
            {
                var p = pieces[i];
                if (p.Info == null) continue;
                var w = p.World;
                if (zx >= w.X - slop && zx <= w.X + w.W + slop
                    && zy >= w.Y - slop && zy <= w.Y + w.H + slop)
                { hoverInfo = p.Info; break; }
            }
        }
        // The height shown is the camera centre's, in blocks.
        float height = Math.Clamp(cy / Block, 0, WorldH / Block);
        var status = $"height {height:0} of {WorldH / Block:0}   zoom {z * 100:0}%";
        float sw = ui.F.Measure(status, ui.S) + 16;
        float sx0 = v.X + 64;
        Gfx.Fill(new Rect(sx0, v.Y + 8, sw, 26), Color.Black.WithAlpha(0.5f));
        ui.Label(status, sx0 + 8, v.Y + 11, ui.S, Color.White, Align.Left, shadow: true);

        if (hoverInfo != null)
        {
            float hw = ui.F.Measure(hoverInfo, ui.S) + 16;
            // Kept left of the minimap so the label never covers it.
            float hx = Math.Min(input.MouseX + 14, lastMini.X - hw - 6);
            float hy = input.MouseY + 18;
            // Near the bottom edge the label goes above the cursor.
            if (hy + 26 > v.Bottom) hy = input.MouseY - 34;
            Gfx.Fill(new Rect(hx, hy, hw, 26), Pal.Band.WithAlpha(0.92f));
            Gfx.Frame(new Rect(hx, hy, hw, 26), 1, Pal.Pink);
            ui.Label(hoverInfo, hx + 8, hy + 3, ui.S, Color.White, Align.Left, shadow: true);
        }
        if (full)
        {
            var counts = $"{Bones} bones   {Cats} cats   {Flyers} flying cats   "
                       + $"{Spikes} spikes   {Springs} springs";
            float cw = ui.F.Measure(counts, ui.S) + 16;
            Gfx.Fill(new Rect(sx0, v.Bottom - 34, cw, 26), Color.Black.WithAlpha(0.5f));
            ui.Label(counts, sx0 + 8, v.Bottom - 31, ui.S, Pal.TextSoft, Align.Left, shadow: true);
        }
    }
}
