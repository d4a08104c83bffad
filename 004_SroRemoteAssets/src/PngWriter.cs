using System.IO.Compression;

namespace SroRemote.Assets;

/// <summary>Writes an RgbaImage as a PNG: 8-bit RGBA, no filter, zlib from the framework's
/// deflate.</summary>
public static class PngWriter
{
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static byte[] Encode(RgbaImage img)
    {
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13];
        Be(ihdr, 0, (uint)img.Width); Be(ihdr, 4, (uint)img.Height);
        ihdr[8] = 8; ihdr[9] = 6; // bit depth 8, colour type RGBA
        Chunk(ms, "IHDR", ihdr);

        // Each row starts with filter byte 0; zlib = 2-byte header, deflate, Adler-32.
        int stride = img.Width * 4;
        var raw = new byte[(stride + 1) * img.Height];
        for (int y = 0; y < img.Height; y++) Buffer.BlockCopy(img.Pixels, y * stride, raw, y * (stride + 1) + 1, stride);
        var z = new MemoryStream();
        z.WriteByte(0x78); z.WriteByte(0x9C);
        using (var d = new DeflateStream(z, CompressionLevel.Optimal, leaveOpen: true)) d.Write(raw, 0, raw.Length);
        uint a = 1, b = 0;
        foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var ad = new byte[4]; Be(ad, 0, (b << 16) | a); z.Write(ad, 0, 4);
        Chunk(ms, "IDAT", z.ToArray());
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        Be(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head, 0, 8); s.Write(data, 0, data.Length);
        uint c = 0xFFFFFFFF;
        for (int i = 4; i < 8; i++) c = Crc[(c ^ head[i]) & 255] ^ (c >> 8);
        foreach (var x in data) c = Crc[(c ^ x) & 255] ^ (c >> 8);
        var tail = new byte[4]; Be(tail, 0, ~c); s.Write(tail, 0, 4);
    }

    private static void Be(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
}
