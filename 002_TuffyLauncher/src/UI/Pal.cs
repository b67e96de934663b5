namespace TuffyLauncher.UI;

/// <summary>
/// TuffyWorld palette.
/// </summary>
public static class Pal
{
    public static readonly Color SkyDeep = Color.Hex(0x5191D0, 1f);
    public static readonly Color Sky = Color.Hex(0x80BAE4, 1f);
    public static readonly Color SkyLight = Color.Hex(0xDFF1FF, 1f);
    /// <summary>
    /// Panel draws Band at reduced alpha as the body, with Floor1, Floor2 and Floor3 as its striped
    /// top edge.
    /// </summary>
    public static readonly Color Band = Color.Hex(0x342A39, 1f);
    public static readonly Color Floor1 = Color.Hex(0xF9A5FA, 1f);
    public static readonly Color Floor2 = Color.Hex(0xB36AC3, 1f);
    public static readonly Color Floor3 = Color.Hex(0x6D2E8B, 1f);
    public static readonly Color Floor4 = Color.Hex(0x502C62, 1f);
    /// <summary>
    /// RoundButton draws Pink as the focus ring behind a focused button.
    /// </summary>
    public static readonly Color Pink = Color.Hex(0xF5478D, 1f);
    public static readonly Color PinkLight = Color.Hex(0xF76EA5, 1f);
    public static readonly Color PinkMid = Color.Hex(0xB4386A, 1f);
    public static readonly Color PinkShade = Color.Hex(0x923158, 1f);
    public static readonly Color PinkOutline = Color.Hex(0x712B47, 1f);
    public static readonly Color Tower = Color.Hex(0xB16295, 1f);
    public static readonly Color Blue = Color.Hex(0x2766D3, 1f);
    public static readonly Color Red = Color.Hex(0xD32764, 1f);
    public static readonly Color BoneCream = Color.Hex(0xE5E6C9, 1f);
    public static readonly Color BoneMagenta = Color.Hex(0xAC0E5F, 1f);
    public static readonly Color BoneNavy = Color.Hex(0x040058, 1f);
    /// <summary>
    /// Brick is the lower end of PageBackground's gradient when the brick texture is missing.
    /// </summary>
    public static readonly Color Brick = Color.Hex(0x151B62, 1f);
    public static readonly Color BrickLight = Color.Hex(0x322A65, 1f);
    public static readonly Color Text = Color.White;
    public static readonly Color TextSoft = Color.Hex(0xC3DEF2, 1f);
    public static readonly Color TextDim = Color.Hex(0x8C86A0, 1f);
    public static readonly Color Ok = Color.Hex(0x43E687, 1f);
    public static readonly Color Error = Color.Hex(0xFF4B4B, 1f);
    /// <summary>
    /// Fills the rectangle that Tuffy draws in place of the sprite when the sheet is not loaded.
    /// </summary>
    public static readonly Color Orange = Color.Hex(0xF8B449, 1f);
}
