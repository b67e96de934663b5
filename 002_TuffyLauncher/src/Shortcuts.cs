using System.Text;

namespace TuffyLauncher;

/// <summary>
/// Desktop and Start-menu shortcuts, written as Shell Link (.lnk) files in the documented
/// [MS-SHLLINK] format, and the .ico they show.
/// </summary>
public static class Shortcuts
{
    private const string Name = "Tuffy the Corgi.lnk";

    public static string Desktop =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name);

    /// <summary>The user's Start-menu programs folder (under the roaming application data).</summary>
    public static string StartMenu =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", Name);

    public static bool Exists(string lnk) => File.Exists(lnk);

    public static void Remove(string lnk) => File.Delete(lnk);

    public static void Create(string lnk, string target, string args, string workDir, string icon, string description)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // ShellLinkHeader: size, the ShellLink CLSID, then HasLinkInfo | HasName | HasWorkingDir |
        // HasArguments | HasIconLocation | IsUnicode.
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x2 | 0x4 | 0x10 | 0x20 | 0x40 | 0x80);
        w.Write(0x20);                     // FILE_ATTRIBUTE_ARCHIVE
        w.Write(new byte[24]);             // creation, access and write times: unknown
        w.Write(0);                        // file size
        w.Write(0);                        // icon index
        w.Write(1);                        // SW_SHOWNORMAL
        w.Write(new byte[10]);             // hot key and reserved

        // LinkInfo: a local path, in the ANSI and the Unicode form (header size 0x24).
        var ansi = Encoding.ASCII.GetBytes(target + "\0");
        var unicode = Encoding.Unicode.GetBytes(target + "\0");
        const int header = 0x24, volume = 0x11;
        int basePath = header + volume, suffix = basePath + ansi.Length;
        int baseUnicode = suffix + 1, suffixUnicode = baseUnicode + unicode.Length;
        var size = suffixUnicode + 2;
        w.Write(size); w.Write(header); w.Write(1);
        w.Write(header); w.Write(basePath); w.Write(0); w.Write(suffix);
        w.Write(baseUnicode); w.Write(suffixUnicode);
        // VolumeID: fixed drive, no serial, an empty label right after it.
        w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
        w.Write(ansi); w.Write((byte)0);
        w.Write(unicode); w.Write((short)0);

        foreach (var s in new[] { description, workDir, args, icon })
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                        // TerminalBlock
        w.Flush();
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        File.WriteAllBytes(lnk, ms.ToArray());
    }

    /// <summary>An .ico holding the PNG as its one size-by-size image.</summary>
    public static void WriteIcoFromPng(byte[] png, int size, string path)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        // 256 is written as 0 in the one-byte width and height.
        w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size));
        w.Write((byte)0); w.Write((byte)0);
        w.Write((short)1); w.Write((short)32);
        w.Write(png.Length); w.Write(22);
        w.Write(png);
        w.Flush();
        File.WriteAllBytes(path, ms.ToArray());
    }
}
