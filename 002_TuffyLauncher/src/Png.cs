/*
 * Turns a top-down RGBA pixel buffer into PNG file bytes in memory. Encode lays out the scanlines
 * and zlib-compresses them. It then writes the signature and the IHDR, IDAT and IEND chunks
 * through Chunk, which frames each chunk with its length and a Crc checksum.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace TuffyLauncher;

/// <summary>
/// A tiny PNG encoder for screenshots. Emits a standards-conforming image using
/// filter 0 scanlines and fastest-level deflate.
/// </summary>
internal static class Png
{
    public static byte[] Encode(byte[] rgba, int w, int h)
    {
        // Scanlines: one filter byte plus raw RGBA per row.
        var raw = new byte[(w * 4 + 1) * h];
        // Each row lands one byte after its start. With w=2 the stride is 9 bytes and row 1 goes
        // to offset 10, leaving the leading filter byte zero.
        for (int y = 0; y < h; y++) Array.Copy(rgba, y * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);

        using var idat = new MemoryStream();
        // Disposing the stream here flushes the compressed end before idat is read, and leaveOpen
        // keeps idat usable.
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true)) z.Write(raw);

        using var output = new MemoryStream();
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = 6;     // 8-bit RGBA
        Chunk(output, "IHDR", ihdr);
        Chunk(output, "IDAT", idat.ToArray());
        Chunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc ^ uint.MaxValue;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[data.Length + 8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
        data.CopyTo(head, 8);
        s.Write(head);
        var crc = new byte[4];
        // The CRC covers the type and data but not the length field, hence the offset of 4.
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(head.AsSpan(4)));
        s.Write(crc);
    }
}
