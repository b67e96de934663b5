/*
 * Provides the value types and the batched OpenGL renderer behind all launcher drawing. Init must
 * run once, with a current GL context, before any other Gfx call. BeginFrame then works out the
 * letterbox scale and offset and points drawing at the offscreen canvas. Shape and image calls
 * append triangles to one shared vertex list, which is flushed whenever the texture, render
 * target, clip or texture state changes. EndFrame copies the canvas into the window and then runs
 * any NativePass with the canvas-to-window transform. Color, Rect and Tex are plain holders passed
 * between these calls.
 */
using Silk.NET.OpenGL;
using StbImageSharp;

namespace TuffyLauncher.UI;

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    /// <summary>
    /// Takes 0xRRGGBB: 0xFF8000 gives R=1, G=128/255≈0.502, B=0, with alpha taken from a.
    /// </summary>
    public static Color Hex(uint rgb, float a = 1f) =>
        new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, a);
    public Color WithAlpha(float a) => new(R, G, B, a);
    /// <summary>
    /// Scales only the colour channels and leaves alpha as it is.
    /// </summary>
    public Color Mul(float k) => new(R * k, G * k, B * k, A);
    /// <summary>
    /// t is not clamped, so t=0 gives a, t=1 gives b, and values outside 0..1 extrapolate.
    /// </summary>
    public static Color Lerp(Color a, Color b, float t) =>
        new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
    public static readonly Color White = new(1, 1, 1);
    public static readonly Color Black = new(0, 0, 0);
    public static readonly Color Clear = new(0, 0, 0, 0);
}

public struct Rect
{
    public float X, Y, W, H;
    public Rect(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
    public float Right => X + W;
    public float Bottom => Y + H;
    public float CX => X + W / 2f;
    public float CY => Y + H / 2f;
    /// <summary>
    /// Half-open: a point exactly on the right or bottom edge is outside.
    /// </summary>
    public bool Contains(float px, float py) => px >= X && py >= Y && px < X + W && py < Y + H;
    public Rect Inset(float d) => new(X + d, Y + d, W - 2 * d, H - 2 * d);
    public Rect Inset(float dx, float dy) => new(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);
    public Rect Offset(float dx, float dy) => new(X + dx, Y + dy, W, H);
    /// <summary>
    /// Disjoint rectangles give zero width or height rather than a negative size: (0,0,10,10) with
    /// (20,0,5,5) gives (20,0,0,10), while (0,0,10,10) with (5,5,10,10) gives (5,5,5,5).
    /// </summary>
    public Rect Intersect(Rect o)
    {
        float x = Math.Max(X, o.X), y = Math.Max(Y, o.Y);
        float r = Math.Min(Right, o.Right), b = Math.Min(Bottom, o.Bottom);
        return new(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
    }
    public override string ToString() => $"({X},{Y} {W}x{H})";
}

public sealed class Tex
{
    public uint Id;
    public int W, H;
    /// <summary>
    /// Id 0 marks a texture that failed to load or was deleted, and every draw call skips it.
    /// </summary>
    public bool Valid => Id != 0;
    /// <summary>
    /// Rows stored bottom row first (LoadPngFileMipmapped), so source rectangles count Y from the
    /// bottom; other textures count it from the top.
    /// </summary>
    public bool BottomUp;
}

/// <summary>
/// The launcher's renderer: everything draws, batched, into a 960x544 canvas that EndFrame
/// letterboxes into the window. Rectangles and colours are in canvas units; clips are scissors.
/// </summary>
public static unsafe class Gfx
{
    public const int CanvasW = 960, CanvasH = 544;

    public static GL Gl { get; private set; } = null!;
    /// <summary>Where the canvas sits in the window, in framebuffer pixels, and its scale.</summary>
    public static float OffX, OffY, Scale = 1;
    /// <summary>Drawn once more over the window at its own resolution after the frame, then
    /// cleared.</summary>
    public static Action NativePass;

    /// <summary>
    /// white is a 1x1 opaque texture, so untextured shapes use the same shader and come out as
    /// texture times colour, which equals the colour.
    /// </summary>
    private static uint program, vao, vbo, fbo, white;
    private static Tex canvas;
    private static int sizeLoc, xfLoc;
    private static int fbW, fbH;
    /// <summary>Canvas units to target pixels: scale, then offset.</summary>
    private static float xs = 1, xx, xy;
    /// <summary>
    /// Height of the current target, used by ApplyClip to turn top-down Y into GL's bottom-up
    /// scissor Y.
    /// </summary>
    private static int targetH = CanvasH;
    /// <summary>
    /// Eight floats per vertex (x, y, u, v, r, g, b, a), matching the 32-byte stride set in Init.
    /// </summary>
    private static readonly List<float> verts = new();
    /// <summary>
    /// The texture every queued vertex is drawn with; Flush binds it just before drawing.
    /// </summary>
    private static uint batchTex;
    /// <summary>
    /// Each entry is already intersected with the one beneath it, so the top is the effective clip.
    /// </summary>
    private static readonly Stack<Rect> clips = new();

    public static Rect? CurrentClip => clips.Count > 0 ? clips.Peek() : null;

    /// <summary>
    /// pos is multiplied by xf.z and offset by xf.xy into target pixels, then mapped to clip space
    /// with Y flipped so Y grows downward; with size 960x544 the point (0,0) lands at (-1,1), the
    /// top-left corner.
    /// </summary>
    private const string VertexSrc = @"#version 330 core
layout(location = 0) in vec2 pos;
layout(location = 1) in vec2 uv;
layout(location = 2) in vec4 col;
uniform vec2 size;
uniform vec3 xf;
out vec2 vUv;
out vec4 vCol;
void main() {
    vec2 p = pos * xf.z + xf.xy;
    gl_Position = vec4(p.x / size.x * 2.0 - 1.0, 1.0 - p.y / size.y * 2.0, 0.0, 1.0);
    vUv = uv;
    vCol = col;
}";

    private const string FragmentSrc = @"#version 330 core
in vec2 vUv;
in vec4 vCol;
uniform sampler2D tex;
out vec4 color;
void main() { color = texture(tex, vUv) * vCol; }";

    public static void Init(GL gl)
    {
        Gl = gl;
        program = gl.CreateProgram();
        foreach (var (type, src) in new[] { (ShaderType.VertexShader, VertexSrc), (ShaderType.FragmentShader, FragmentSrc) })
        {
            var sh = gl.CreateShader(type);
            gl.ShaderSource(sh, src);
            gl.CompileShader(sh);
            gl.GetShader(sh, ShaderParameterName.CompileStatus, out var ok);
            if (ok == 0) throw new InvalidOperationException("shader: " + gl.GetShaderInfoLog(sh));
            gl.AttachShader(program, sh);
        }
        gl.LinkProgram(program);
        sizeLoc = gl.GetUniformLocation(program, "size");
        xfLoc = gl.GetUniformLocation(program, "xf");
        vao = gl.GenVertexArray();
        vbo = gl.GenBuffer();
        gl.BindVertexArray(vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        // Attribute 0 is the position at byte 0, 1 is the texture coordinate at byte 8, and 2 is
        // the colour at byte 16.
        for (uint i = 0; i < 3; i++) gl.EnableVertexAttribArray(i);
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 32, (void*)0);
        gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 32, (void*)8);
        gl.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, 32, (void*)16);
        white = CreateTexture(1, 1, new byte[] { 255, 255, 255, 255 }).Id;
        // Null data allocates storage without contents; nearest filtering keeps the canvas sharp
        // when EndFrame scales it.
        canvas = CreateTexture(CanvasW, CanvasH, null, linear: false);
        fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, canvas.Id, 0);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>Starts a frame on the canvas; the window's framebuffer is w x h pixels.</summary>
    public static void BeginFrame(int w, int h)
    {
        fbW = w;
        fbH = h;
        // Uniform scale that fits the whole canvas: a 1920x1080 window gives min(2, 1.985)=1.985,
        // so OffX=(1920-1905.9)/2≈7.06 and OffY=0, leaving thin bars at the sides.
        Scale = Math.Min((float)w / CanvasW, (float)h / CanvasH);
        OffX = (w - CanvasW * Scale) / 2;
        OffY = (h - CanvasH * Scale) / 2;
        clips.Clear();
        // Draws onto the canvas in canvas units, with scale 1 and no offset.
        Target(fbo, CanvasW, CanvasH, 1, 0, 0);
        Gl.ClearColor(0, 0, 0, 1);
        Gl.Clear(ClearBufferMask.ColorBufferBit);
    }

    /// <summary>Letterboxes the canvas into the window, then runs the native pass.</summary>
    public static void EndFrame()
    {
        Flush();
        Target(0, fbW, fbH, 1, 0, 0);
        Gl.Clear(ClearBufferMask.ColorBufferBit);
        // The canvas texture holds its bottom row first.
        canvas.BottomUp = true;
        // Blending is off so the canvas pixels replace the window's black instead of mixing with
        // it by their alpha; the Flush below draws the quad before blending is turned back on.
        Gl.Disable(EnableCap.Blend);
        Image(canvas, new Rect(OffX, OffY, CanvasW * Scale, CanvasH * Scale));
        Flush();
        Gl.Enable(EnableCap.Blend);
        if (NativePass != null)
        {
            // The pass is cleared before it runs, so it must be set again for every frame that
            // wants one; it draws in canvas units mapped straight to window pixels.
            var pass = NativePass;
            NativePass = null;
            Target(0, fbW, fbH, Scale, OffX, OffY);
            pass();
            Flush();
        }
    }

    /// <summary>
    /// Flushes first because queued vertices belong to the previous target and transform, and
    /// disables scissoring even if clips remain on the stack.
    /// </summary>
    private static void Target(uint framebuffer, int w, int h, float scale, float ox, float oy)
    {
        Flush();
        Gl.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        Gl.Viewport(0, 0, (uint)w, (uint)h);
        Gl.UseProgram(program);
        Gl.Uniform2(sizeLoc, (float)w, h);
        Gl.Uniform3(xfLoc, ox, oy, scale);
        Gl.Enable(EnableCap.Blend);
        // Colour uses ordinary alpha blending, while destination alpha builds up as src +
        // dst*(1-srcA).
        Gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        Gl.Disable(EnableCap.ScissorTest);
        targetH = h;
        xs = scale;
        xx = ox;
        xy = oy;
    }

    /// <summary>
    /// Draws every queued triangle with batchTex in one call; the vertex count is the float count
    /// divided by eight.
    /// </summary>
    public static void Flush()
    {
        if (verts.Count == 0) return;
        Gl.BindVertexArray(vao);
        Gl.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        Gl.BindTexture(TextureTarget.Texture2D, batchTex);
        var data = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(verts);
        Gl.BufferData<float>(BufferTargetARB.ArrayBuffer, data, BufferUsageARB.StreamDraw);
        Gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)(verts.Count / 8));
        verts.Clear();
    }

    /// <summary>The canvas as RGBA, top row first.</summary>
    public static byte[] ReadCanvas()
    {
        Flush();
        var px = new byte[CanvasW * CanvasH * 4];
        Gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        fixed (byte* p = px) Gl.ReadPixels(0, 0, CanvasW, CanvasH, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        var rows = new byte[px.Length];
        // ReadPixels returns the bottom row first, so row y is moved to row CanvasH-1-y: the
        // bottom row 0 becomes row 543.
        for (var y = 0; y < CanvasH; y++) Array.Copy(px, y * CanvasW * 4, rows, (CanvasH - 1 - y) * CanvasW * 4, CanvasW * 4);
        return rows;
    }

    // ---- clipping ----

    public static void PushClip(Rect r)
    {
        Flush();
        // A nested clip never grows past its parent; a rectangle disjoint from it gives an empty
        // area, so nothing draws until it is popped.
        clips.Push(clips.Count > 0 ? clips.Peek().Intersect(r) : r);
        ApplyClip();
    }

    public static void PopClip()
    {
        Flush();
        // Popping an empty stack does nothing and just leaves scissoring off.
        if (clips.Count > 0) clips.Pop();
        ApplyClip();
    }

    private static void ApplyClip()
    {
        if (clips.Count == 0)
        {
            Gl.Disable(EnableCap.ScissorTest);
            return;
        }
        var c = clips.Peek();
        Gl.Enable(EnableCap.ScissorTest);
        // Scissors count from the bottom of the target.
        int x = (int)MathF.Floor(c.X * xs + xx), y = (int)MathF.Floor(c.Y * xs + xy);
        int r = (int)MathF.Ceiling(c.Right * xs + xx), b = (int)MathF.Ceiling(c.Bottom * xs + xy);
        Gl.Scissor(x, targetH - b, (uint)Math.Max(0, r - x), (uint)Math.Max(0, b - y));
    }

    // ---- shapes ----

    private static void Vertex(float x, float y, float u, float v, Color c)
    {
        verts.Add(x); verts.Add(y); verts.Add(u); verts.Add(v);
        verts.Add(c.R); verts.Add(c.G); verts.Add(c.B); verts.Add(c.A);
    }

    /// <summary>
    /// Draws in a row with the same texture share one batch; changing texture draws what is queued
    /// first.
    /// </summary>
    private static void Use(uint tex)
    {
        if (tex != batchTex) Flush();
        batchTex = tex;
    }

    /// <summary>A quad given by its four corners (top left, top right, bottom right, bottom left)
    /// with texture coordinates for its top-left and bottom-right corners.</summary>
    private static void Quad(uint tex, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
        float u0, float v0, float u1, float v1, Color top, Color bottom)
    {
        Use(tex);
        // The two triangles are corners 0-1-2 and 0-2-3; the top colour goes on the first two
        // corners and the bottom colour on the last two, which is how VGradient gets its blend.
        Vertex(x0, y0, u0, v0, top); Vertex(x1, y1, u1, v0, top); Vertex(x2, y2, u1, v1, bottom);
        Vertex(x0, y0, u0, v0, top); Vertex(x2, y2, u1, v1, bottom); Vertex(x3, y3, u0, v1, bottom);
    }

    private static void Box(uint tex, Rect r, float u0, float v0, float u1, float v1, Color top, Color bottom) =>
        Quad(tex, r.X, r.Y, r.Right, r.Y, r.Right, r.Bottom, r.X, r.Bottom, u0, v0, u1, v1, top, bottom);

    public static void Fill(Rect r, Color c) => Box(white, r, 0, 0, 1, 1, c, c);

    public static void VGradient(Rect r, Color top, Color bottom) => Box(white, r, 0, 0, 1, 1, top, bottom);

    /// <summary>An outline of width t inside r.</summary>
    public static void Frame(Rect r, float t, Color c)
    {
        // The side strips run only between the top and bottom strips, so the corners are not drawn
        // twice, which would show with translucent colours.
        Fill(new Rect(r.X, r.Y, r.W, t), c);
        Fill(new Rect(r.X, r.Bottom - t, r.W, t), c);
        Fill(new Rect(r.X, r.Y + t, t, r.H - 2 * t), c);
        Fill(new Rect(r.Right - t, r.Y + t, t, r.H - 2 * t), c);
    }

    public static void Disc(float cx, float cy, float radius, Color c)
    {
        if (radius <= 0) return;
        Use(white);
        // The segment count grows with size but stays within 12 to 64: a radius of 4 gives 12, 20
        // gives 30, and 100 gives 64.
        var n = Math.Clamp((int)(radius * 1.5f), 12, 64);
        for (var i = 0; i < n; i++)
        {
            float a0 = MathF.Tau * i / n, a1 = MathF.Tau * (i + 1) / n;
            Vertex(cx, cy, 0, 0, c);
            Vertex(cx + MathF.Cos(a0) * radius, cy + MathF.Sin(a0) * radius, 0, 0, c);
            Vertex(cx + MathF.Cos(a1) * radius, cy + MathF.Sin(a1) * radius, 0, 0, c);
        }
    }

    public static void Line(float x1, float y1, float x2, float y2, float width, Color c)
    {
        float dx = x2 - x1, dy = y2 - y1, len = MathF.Sqrt(dx * dx + dy * dy);
        // A line of near-zero length has no direction to widen along, so nothing is drawn.
        if (len < 1e-4f) return;
        // A unit normal scaled to half the width, added to and subtracted from both ends to make
        // the quad.
        float nx = -dy / len * width / 2, ny = dx / len * width / 2;
        Quad(white, x1 + nx, y1 + ny, x2 + nx, y2 + ny, x2 - nx, y2 - ny, x1 - nx, y1 - ny, 0, 0, 1, 1, c, c);
    }

    // ---- images ----

    /// <summary>The texture coordinates of a source rectangle in the texture's own row order.</summary>
    private static (float u0, float v0, float u1, float v1) Uv(Tex t, Rect? src)
    {
        // For a 64x32 top-down texture, source (16,0,16,16) gives u 0.25 to 0.5 and v 0 to 0.5; if
        // the texture is bottom-up, v runs from 0.5 down to 0.
        var s = src ?? new Rect(0, 0, t.W, t.H);
        float u0 = s.X / t.W, u1 = s.Right / t.W;
        // Bottom-up sources count Y from the bottom, so the top of the picture is the far edge.
        return t.BottomUp
            ? (u0, s.Bottom / t.H, u1, s.Y / t.H)
            : (u0, s.Y / t.H, u1, s.Bottom / t.H);
    }

    public static void Image(Tex t, Rect dest, Rect? src = null, Color? tint = null)
    {
        if (t == null || !t.Valid) return;
        var (u0, v0, u1, v1) = Uv(t, src);
        var c = tint ?? Color.White;
        Box(t.Id, dest, u0, v0, u1, v1, c, c);
    }

    public static void ImageFlipX(Tex t, Rect dest, Rect? src = null, Color? tint = null)
    {
        if (t == null || !t.Valid) return;
        var (u0, v0, u1, v1) = Uv(t, src);
        var c = tint ?? Color.White;
        // Swapping u0 and u1 mirrors the picture horizontally within the same destination.
        Box(t.Id, dest, u1, v0, u0, v1, c, c);
    }

    /// <summary>The texture repeated over r at the given scale, starting at r's corner (the texture
    /// needs SetRepeat).</summary>
    public static void Tile(Tex t, Rect r, float scale, Color tint)
    {
        if (t == null || !t.Valid) return;
        // u and v count repeats: r.W 200 over a 50-pixel texture at scale 2 gives u=2, so two
        // copies across.
        float u = r.W / (t.W * scale), v = r.H / (t.H * scale);
        Box(t.Id, r, 0, 0, u, v, tint, tint);
    }

    // ---- textures ----

    public static Tex CreateTexture(int w, int h, byte[] rgba, bool linear = true)
    {
        // Flushes first because binding the new texture changes GL state the queued batch relies
        // on; rgba may be null for an empty texture.
        Flush();
        var id = Gl.GenTexture();
        Gl.BindTexture(TextureTarget.Texture2D, id);
        fixed (byte* p = rgba)
            Gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, p);
        var filter = (int)(linear ? TextureMinFilter.Linear : TextureMinFilter.Nearest);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        batchTex = 0;
        return new Tex { Id = id, W = w, H = h };
    }

    /// <summary>A PNG from disk; a file that can't be read gives an invalid texture.</summary>
    public static Tex LoadPngFile(string path) => Load(path, false);

    /// <summary>A PNG with mipmaps, for art drawn far smaller than its size; its rows are stored
    /// bottom row first.</summary>
    public static Tex LoadPngFileMipmapped(string path) => Load(path, true);

    private static Tex Load(string path, bool mipmapped)
    {
        ImageResult img;
        // Any read or decode failure gives a Tex with Id 0, which every draw call then ignores.
        try { img = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return new Tex(); }
        if (!mipmapped) return CreateTexture(img.Width, img.Height, img.Data);
        var rows = new byte[img.Data.Length];
        var stride = img.Width * 4;
        // Rows are reversed so the bottom row is stored first, which is what BottomUp tells Uv.
        for (var y = 0; y < img.Height; y++) Array.Copy(img.Data, y * stride, rows, (img.Height - 1 - y) * stride, stride);
        var t = CreateTexture(img.Width, img.Height, rows);
        t.BottomUp = true;
        Gl.GenerateMipmap(TextureTarget.Texture2D);
        // Only minification uses the mipmaps; magnification keeps the linear filter from
        // CreateTexture.
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
        return t;
    }

    public static void SetRepeat(Tex t, bool repeat)
    {
        if (t == null || !t.Valid) return;
        Flush();
        Gl.BindTexture(TextureTarget.Texture2D, t.Id);
        var mode = (int)(repeat ? TextureWrapMode.Repeat : TextureWrapMode.ClampToEdge);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, mode);
        Gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, mode);
        batchTex = 0;
    }

    public static void Delete(Tex t)
    {
        if (t == null || !t.Valid) return;
        Flush();
        Gl.DeleteTexture(t.Id);
        // Zeroing Id makes the Tex invalid, so later draws and repeated deletes skip it.
        t.Id = 0;
    }
}
