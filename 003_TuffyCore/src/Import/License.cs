using System.IO.Compression;
using System.Text;

namespace Tuffy.Core.Import;

/// <summary>Something wrong with the user's copy or licence, in words the launcher can show.</summary>
public sealed class ImportException : Exception
{
    public ImportException(string message) : base(message) { }
}

/// <summary>A PSM licence (.rif): which content it unlocks and where it came from.</summary>
public sealed class License
{
    /// <summary>A PSM .rif is 1024 bytes, its content id at 0x50, NUL-padded to 0x30 bytes.</summary>
    private const int ContentIdAt = 0x50, ContentIdLength = 0x30;

    public string ContentId { get; private init; } = "";
    /// <summary>The .rif's path, or "zRIF" for a pasted one.</summary>
    public string Source { get; private init; } = "";

    public static License FromFile(string path)
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) { throw new ImportException("Can't read the license: " + e.Message); }
        return Parse(data, path);
    }

    /// <summary>A zRIF is the .rif, zlib-compressed and written in base64.</summary>
    public static License FromZRif(string text)
    {
        try
        {
            using var z = new ZLibStream(new MemoryStream(Convert.FromBase64String(text.Trim())), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            z.CopyTo(ms);
            return Parse(ms.ToArray(), "zRIF");
        }
        catch (Exception e) when (e is FormatException or InvalidDataException)
        {
            throw new ImportException("That isn't a valid zRIF.");
        }
    }

    private static License Parse(byte[] rif, string source)
    {
        if (rif.Length < ContentIdAt + ContentIdLength) throw new ImportException("That isn't a PSM license (.rif).");
        var id = Encoding.ASCII.GetString(rif, ContentIdAt, ContentIdLength).TrimEnd('\0');
        if (id.Length == 0 || id.Any(c => c < 0x20 || c > 0x7E)) throw new ImportException("That license has no content id.");
        return new License { ContentId = id, Source = source };
    }
}
