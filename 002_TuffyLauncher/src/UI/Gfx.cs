namespace TuffyLauncher.UI;

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    /// <summary>
    /// rgb is 0xRRGGBB and the top byte is ignored: 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    public static Color Hex(uint rgb, float a = 1f) =>
        new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, a);
    public Color WithAlpha(float a) => new(R, G, B, a);
    /// <summary>
    /// Only RGB is scaled; alpha is left unchanged.
    /// </summary>
    public Color Mul(float k) => new(R * k, G * k, B * k, A);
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
    /// The test is half-open, so the right and bottom edges are outside.
    /// </summary>
    public bool Contains(float px, float py) => px >= X && py >= Y && px < X + W && py < Y + H;
    /// <summary>
    /// If d is more than half the width or height, the result has a negative size.
    /// </summary>
    public Rect Inset(float d) => new(X + d, Y + d, W - 2 * d, H - 2 * d);
    public Rect Inset(float dx, float dy) => new(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);
    public Rect Offset(float dx, float dy) => new(X + dx, Y + dy, W, H);
    public Rect Intersect(Rect o)
    {
        float x = Math.Max(X, o.X), y = Math.Max(Y, o.Y);
        float r = Math.Min(Right, o.Right), b = Math.Min(Bottom, o.Bottom);
        // Rects that don't overlap give zero width or height rather than a negative size.
        return new(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
    }
    public override string ToString() => $"({X},{Y} {W}x{H})";
}

public sealed class Tex
{
    public uint Id;
    public int W, H;
    /// <summary>
    /// Id 0 means no GL texture name is assigned.
    /// </summary>
    public bool Valid => Id != 0;
}
