using StbTrueTypeSharp;

namespace TuffyLauncher.UI;

/// TrueType text via StbTrueTypeSharp's port of stb_truetype, rasterised into one
/// RGBA atlas per pixel size.
public sealed class Font
{
    public string Name { get; }
    private readonly byte[] data;
    private readonly StbTrueType.stbtt_fontinfo info;
    private readonly bool pixel;
    private readonly Dictionary<int, Atlas> atlases = new();

    public Font(byte[] ttf, string name, bool pixelFont)
    {
        data = ttf;
        Name = name;
        pixel = pixelFont;
        // Index 0 selects the first font in the file. Data that stb can't parse gives null.
        info = StbTrueType.CreateFont(ttf, 0) ?? throw new InvalidDataException("bad font " + name);
    }

    private sealed class Glyph
    {
        public Rect Src;                 // where it lives in the atlas
        public int X0, Y0, W, H;         // bitmap box relative to pen (y-down)
        public float Advance;
    }

    private sealed class Atlas
    {
        public Tex Tex;
        public byte[] Pixels;            // RGBA8 so GL_LINEAR sampling doesn't bleed RGB
        /// <summary>
        /// The pen starts at 1 and every glyph is followed by a 1-pixel gap, so linear sampling
        /// never reads a neighbour. W and H must match the 512*512 buffer allocated in Get.
        /// </summary>
        public int W = 512, H = 512, PenX = 1, PenY = 1, RowH;
        public bool Dirty;
        public float Scale;
        public int Ascent, Descent, LineGap;
        public Dictionary<int, Glyph> Glyphs = new();
    }

    /// <summary>
    /// Atlases are created lazily, one per pixel size, and this class never removes them.
    /// </summary>
    private unsafe Atlas Get(int size)
    {
        if (atlases.TryGetValue(size, out var a)) return a;
        a = new Atlas { Pixels = new byte[512 * 512 * 4] };
        a.Scale = StbTrueType.stbtt_ScaleForPixelHeight(info, size);
        int ascent, descent, gap;
        StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &gap);
        a.Ascent = (int)Math.Round(ascent * a.Scale);
        // stb reports descent as a negative value. Negating it makes Ascent + Descent the line
        // height: ascent 800, descent -200 and scale 0.02 give 16 + 4 = 20.
        a.Descent = (int)Math.Round(-descent * a.Scale);
        a.LineGap = (int)Math.Round(gap * a.Scale);
        // Pixel fonts are sampled nearest, so their hard edges stay crisp.
        a.Tex = Gfx.CreateTexture(a.W, a.H, a.Pixels, linear: !pixel);
        atlases[size] = a;
        return a;
    }

    public bool HasGlyph(int cp) => StbTrueType.stbtt_FindGlyphIndex(info, cp) != 0;

    /// <summary>
    /// Glyphs with an empty box, such as space, cache only their advance and take no atlas space.
    /// </summary>
    private unsafe Glyph GlyphOf(Atlas a, int cp)
    {
        if (a.Glyphs.TryGetValue(cp, out var g)) return g;
        int adv, lsb;
        StbTrueType.stbtt_GetCodepointHMetrics(info, cp, &adv, &lsb);
        int x0, y0, x1, y1;
        StbTrueType.stbtt_GetCodepointBitmapBox(info, cp, a.Scale, a.Scale, &x0, &y0, &x1, &y1);
        g = new Glyph { X0 = x0, Y0 = y0, W = x1 - x0, H = y1 - y0, Advance = adv * a.Scale };
        // A whole-pixel advance keeps every glyph of a pixel font on the pixel grid.
        if (pixel) g.Advance = MathF.Round(g.Advance);
        if (g.W > 0 && g.H > 0)
        {
            // Row full: start a new shelf. No shelf room: clear and carry on.
            if (a.PenX + g.W + 1 > a.W) { a.PenX = 1; a.PenY += a.RowH + 1; a.RowH = 0; }
            // Clearing drops every cached glyph of this size, and each is rasterised again the
            // next time it is requested.
            if (a.PenY + g.H + 1 > a.H)
            {
                a.Glyphs.Clear();
                a.PenX = a.PenY = 1; a.RowH = 0;
                Array.Clear(a.Pixels);
            }
            var cov = new byte[g.W * g.H];
            fixed (byte* pbuf = cov)
                StbTrueType.stbtt_MakeCodepointBitmap(info, pbuf, g.W, g.H, g.W, a.Scale, a.Scale, cp);
            for (int y = 0; y < g.H; y++)
                for (int x = 0; x < g.W; x++)
                {
                    int c = cov[y * g.W + x];
                    // Coverage of 110 or more out of 255 becomes fully opaque.
                    if (pixel) c = c >= 110 ? 255 : 0;     // hard edges for pixel fonts
                    // For example, pen (1,1) with x = y = 0 gives index (1*512 + 1)*4 = 2052.
                    int i = ((a.PenY + y) * a.W + a.PenX + x) * 4;
                    // RGB stays white and only alpha carries coverage, so the draw colour supplies
                    // the hue.
                    a.Pixels[i] = a.Pixels[i + 1] = a.Pixels[i + 2] = 255;
                    a.Pixels[i + 3] = (byte)c;
                }
            g.Src = new Rect(a.PenX, a.PenY, g.W, g.H);
            a.PenX += g.W + 1;
            a.RowH = Math.Max(a.RowH, g.H);
            a.Dirty = true;
        }
        a.Glyphs[cp] = g;
        return g;
    }

    private unsafe void Upload(Atlas a)
    {
        if (!a.Dirty) return;
        // Queued draws are flushed first, so they are submitted before the atlas texture is
        // overwritten. The whole atlas is re-sent each time.
        Gfx.Flush();
        Gfx.Gl.BindTexture(Silk.NET.OpenGL.TextureTarget.Texture2D, a.Tex.Id);
        fixed (byte* p = a.Pixels)
            Gfx.Gl.TexSubImage2D(Silk.NET.OpenGL.TextureTarget.Texture2D, 0, 0, 0,
                (uint)a.W, (uint)a.H, Silk.NET.OpenGL.PixelFormat.Rgba,
                Silk.NET.OpenGL.PixelType.UnsignedByte, p);
        Gfx.Image(a.Tex, new Rect(-10, -10, 0, 0));   // force the queue to rebind
        a.Dirty = false;
    }

    /// <summary>
    /// LineHeight leaves out LineGap.
    /// </summary>
    public int LineHeight(int size) { var a = Get(size); return a.Ascent + a.Descent; }
    public int Ascent(int size) => Get(size).Ascent;

    // ---- Measurement, wrapping, drawing --------------------------------------
    // Everything that displays a string goes through Fix() first. Characters the
    // font has no glyph for are swapped for ASCII look-alikes, so nothing paints a
    // missing-glyph box and Measure and Draw stay in agreement.
    private string Fix(string s)
    {
        if (s == null) return s;
        // Fast path: ASCII up through '~' needs nothing.
        if (s.All(c => c <= '~')) return s;
        var b = new System.Text.StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            // ASCII is tested first so that it skips the font lookup. Control characters pass
            // through unchanged.
            if (r.Value <= '~' || HasGlyph(r.Value)) b.Append(r.ToString());
            else b.Append(r.Value switch
            {
                183 or 8226 => "-",          // middot, bullet
                8230 => "...",
                8211 or 8212 => "-",
                8216 or 8217 => "'",
                8220 or 8221 => "\"",
                215 => "x",
                224 or 225 => "a", 232 or 233 => "e",
                _ => "?",                    // last-ditch
            });
        }
        return b.ToString();
    }

    public float Measure(string s, int size)
    {
        s = Fix(s);
        if (string.IsNullOrEmpty(s)) return 0;
        var a = Get(size);
        float w = 0;
        foreach (var r in s.EnumerateRunes()) w += GlyphOf(a, r.Value).Advance;
        return w;
    }

    public void Draw(string s, float x, float y, int size, Color c)
    {
        s = Fix(s);
        if (string.IsNullOrEmpty(s)) return;
        var a = Get(size);
        // Every glyph is rasterised before the single Upload, so the whole string reaches the GPU
        // in one transfer. A glyph that an atlas clear dropped partway through is rasterised and
        // uploaded again as it is drawn.
        foreach (var r in s.EnumerateRunes()) GlyphOf(a, r.Value);
        Upload(a);
        // y is the top of the line. The baseline sits Ascent below it, and both are snapped to
        // whole pixels.
        float pen = MathF.Round(x), baseline = MathF.Round(y) + a.Ascent;
        foreach (var r in s.EnumerateRunes())
        {
            var g = GlyphOf(a, r.Value);
            Upload(a);
            if (g.W > 0)
                Gfx.Image(a.Tex, new Rect(pen + g.X0, baseline + g.Y0, g.W, g.H), g.Src, c);
            pen += g.Advance;
        }
    }

    /// <summary>
    /// This makes (2t+1)² − 1 outline passes, which is 8 when t = 1. The fill is drawn last so it
    /// sits on top.
    /// </summary>
    public void DrawOutlined(string s, float x, float y, int size, Color c, Color outline, int t = 1)
    {
        for (int oy = -t; oy <= t; oy++)
            for (int ox = -t; ox <= t; ox++)
                if (ox != 0 || oy != 0) Draw(s, x + ox, y + oy, size, outline);
        Draw(s, x, y, size, c);
    }

    public List<string> Wrap(string text, int size, float width)
    {
        var lines = new List<string>();
        // Removing "\r" makes CRLF split the same way as LF. Null text gives a single empty line.
        foreach (var src in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var words = src.Split(' ');
            string cur = "";
            foreach (var w in words)
            {
                string test = cur.Length == 0 ? w : cur + " " + w;
                // A word wider than the width still gets a line of its own instead of being split.
                // Repeated spaces produce empty words.
                if (Measure(test, size) <= width || cur.Length == 0) cur = test;
                else { lines.Add(cur); cur = w; }
            }
            lines.Add(cur);
        }
        return lines;
    }
}
