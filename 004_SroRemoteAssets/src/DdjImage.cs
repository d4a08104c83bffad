/*
 * Turns the bytes of a .ddj or plain DDS texture into an RgbaImage. Decode finds the DDS header,
 * reads the size and pixel format, then takes one of two paths. Block-compressed data goes through
 * DecodeBc, which hands each block to a DXT decoder. Uncompressed pixels are unpacked through
 * Channel using the header's bit masks. Block decoders fill a 16-texel tile of packed uints, with
 * R in the low byte and A in the high byte, which DecodeBc copies into the output.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace SroRemote.Assets;

/// <summary>An uncompressed true-colour image: width*height pixels of R,G,B,A.</summary>
public sealed record RgbaImage(int Width, int Height, byte[] Pixels);

/// <summary>Decoder for the SRO client's .ddj textures — DDS containers with a
/// 20-byte prefix; only the base surface is decoded.</summary>
public static class DdjImage
{
    /// <summary>Where the standard DDS header starts inside a DDJ file.</summary>
    private const int DdjHeader = 20;

    public static RgbaImage Decode(byte[] ddj)
    {
        // A file that starts with 'J' and has at least 24 bytes skips the 20-byte prefix; any
        // other input is read as plain DDS from offset 0. The 128 bytes required are the 4-byte
        // magic plus the 124-byte header, though only the first three magic bytes are checked.
        int hdr = ddj.Length >= 24 && ddj[0] == (byte)'J' ? DdjHeader : 0;
        if (ddj.Length < hdr + 128 || ddj[hdr] != 'D' || ddj[hdr + 1] != 'D' || ddj[hdr + 2] != 'S')
            throw new InvalidDataException("not a DDS/DDJ texture");

        var h = ddj.AsSpan(hdr);
        // Offsets count from the magic. The pixel-format block starts at 76, so its flags, fourCC,
        // bit count and R/G/B/A masks sit at 80 to 104.
        int height = BinaryPrimitives.ReadInt32LittleEndian(h[12..]);
        int width = BinaryPrimitives.ReadInt32LittleEndian(h[16..]);
        uint pfFlags = BinaryPrimitives.ReadUInt32LittleEndian(h[80..]);
        uint fourCc = BinaryPrimitives.ReadUInt32LittleEndian(h[84..]);
        int bitCount = BinaryPrimitives.ReadInt32LittleEndian(h[88..]);
        uint mr = BinaryPrimitives.ReadUInt32LittleEndian(h[92..]);
        uint mg = BinaryPrimitives.ReadUInt32LittleEndian(h[96..]);
        uint mb = BinaryPrimitives.ReadUInt32LittleEndian(h[100..]);
        uint ma = BinaryPrimitives.ReadUInt32LittleEndian(h[104..]);

        // The 8192 cap keeps width*height*4 within int: 8192*8192*4 = 268,435,456.
        if (height <= 0 || width <= 0 || height > 8192 || width > 8192)
            throw new InvalidDataException($"bad size {width}x{height}");
        var data = ddj.AsSpan(hdr + 128);
        var px = new byte[width * height * 4];

        if ((pfFlags & 4) != 0) // FOURCC — block compressed
        {
            // On a little-endian machine the four bytes come back in file order, e.g. "DXT1".
            string cc = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fourCc));
            switch (cc)
            {
                // DXT1 blocks are 8 bytes; DXT2 to DXT5 add 8 bytes of alpha, making 16.
                case "DXT1": DecodeBc(data, width, height, px, 8, DecodeDxt1Block); break;
                case "DXT2": case "DXT3": DecodeBc(data, width, height, px, 16, DecodeDxt3Block); break;
                case "DXT4": case "DXT5": DecodeBc(data, width, height, px, 16, DecodeDxt5Block); break;
                default: throw new InvalidDataException($"unsupported fourCC '{cc}'");
            }
            return new RgbaImage(width, height, px);
        }

        // uncompressed: raw channel bit-fields
        int bpp = bitCount / 8;
        if (bpp is < 1 or > 4) throw new InvalidDataException($"unsupported bit count {bitCount}");
        // Alpha is read only when flag 1 is set and the alpha mask is non-zero; otherwise every
        // pixel gets 255.
        bool hasAlpha = (pfFlags & 1) != 0 && ma != 0;
        if (data.Length < width * height * bpp) throw new InvalidDataException("texture data truncated");
        for (int i = 0; i < width * height; i++)
        {
            uint v = 0;
            // Bytes are assembled little-endian: a 24-bit pixel 0x10,0x20,0x30 gives v = 0x302010.
            for (int k = 0; k < bpp; k++) v |= (uint)data[i * bpp + k] << (8 * k);
            px[i * 4 + 0] = Channel(v, mr);
            px[i * 4 + 1] = Channel(v, mg);
            px[i * 4 + 2] = Channel(v, mb);
            px[i * 4 + 3] = hasAlpha ? Channel(v, ma) : (byte)255;
        }
        return new RgbaImage(width, height, px);
    }

    private static byte Channel(uint v, uint mask)
    {
        // This scales the masked field to 0..255 with rounding. For mask 0xF800 the shift is 11
        // and m is 31, so x=16 gives (4080+15)/31 = 132 and x=31 gives 255.
        if (mask == 0) return 0;
        int shift = BitOperations.TrailingZeroCount(mask);
        uint m = mask >> shift;
        uint x = (v & mask) >> shift;
        return (byte)(m == 255 ? x : (x * 255 + m / 2) / m);
    }

    private delegate void BlockDecoder(ReadOnlySpan<byte> block, Span<uint> outRgba16);

    private static void DecodeBc(ReadOnlySpan<byte> data, int w, int h, byte[] px, int blockSize, BlockDecoder dec)
    {
        Span<uint> tile = stackalloc uint[16];
        // Block counts round up, so a width of 10 needs 3 blocks; texels past the edge are skipped
        // below.
        int bx = (w + 3) / 4, by = (h + 3) / 4;
        for (int y = 0; y < by; y++)
        for (int x = 0; x < bx; x++)
        {
            int off = (y * bx + x) * blockSize;
            // Short data ends decoding early, and pixels not yet written stay 0 (transparent
            // black).
            if (off + blockSize > data.Length) return;
            dec(data.Slice(off, blockSize), tile);
            for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
            {
                int px_x = x * 4 + c, px_y = y * 4 + r;
                if (px_x >= w || px_y >= h) continue;
                uint p = tile[r * 4 + c];
                int o = (px_y * w + px_x) * 4;
                px[o + 0] = (byte)(p & 255);
                px[o + 1] = (byte)(p >> 8);
                px[o + 2] = (byte)(p >> 16);
                px[o + 3] = (byte)(p >> 24);
            }
        }
    }

    private static uint Rgb565(ushort c, byte a = 255)
    {
        // Each 5- or 6-bit field is widened to 0..255 and placed to match the R,G,B,A byte order
        // of px.
        uint r = (uint)((c >> 11) & 31) * 255 / 31;
        uint g = (uint)((c >> 5) & 63) * 255 / 63;
        uint b = (uint)(c & 31) * 255 / 31;
        return r | (g << 8) | (b << 16) | ((uint)a << 24);
    }

    private static uint Lerp(uint a, uint b, int wa, int wb, int div)
    {
        uint o = 0;
        for (int s = 0; s < 32; s += 8)
            o |= ((uint)(((long)((a >> s) & 255) * wa + (long)((b >> s) & 255) * wb) / div)) << s;
        return o;
    }

    private static void ColorBlock(ReadOnlySpan<byte> b, Span<uint> o, bool dxt1)
    {
        ushort c0 = BinaryPrimitives.ReadUInt16LittleEndian(b);
        ushort c1 = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
        Span<uint> c = stackalloc uint[4];
        c[0] = Rgb565(c0);
        c[1] = Rgb565(c1);
        // Only DXT1 with c0 <= c1 uses the three-colour mode, where index 3 is transparent black.
        if (!dxt1 || c0 > c1) { c[2] = Lerp(c[0], c[1], 2, 1, 3); c[3] = Lerp(c[0], c[1], 1, 2, 3); }
        else { c[2] = Lerp(c[0], c[1], 1, 1, 2); c[3] = 0; }
        uint bits = BinaryPrimitives.ReadUInt32LittleEndian(b[4..]);
        // Two bits per texel, texel 0 in the lowest bits, row by row.
        for (int i = 0; i < 16; i++) o[i] = c[(int)(bits >> (2 * i)) & 3];
    }

    private static void DecodeDxt1Block(ReadOnlySpan<byte> b, Span<uint> o) => ColorBlock(b, o, true);

    private static void DecodeDxt3Block(ReadOnlySpan<byte> b, Span<uint> o)
    {
        ColorBlock(b[8..], o, false);
        ulong alpha = BinaryPrimitives.ReadUInt64LittleEndian(b);
        for (int i = 0; i < 16; i++)
            o[i] = (o[i] & 0x00FFFFFF) | ((uint)(((alpha >> (4 * i)) & 15) * 17) << 24);
    }

    private static void DecodeDxt5Block(ReadOnlySpan<byte> b, Span<uint> o)
    {
        ColorBlock(b[8..], o, false);
        byte a0 = b[0], a1 = b[1];
        Span<byte> al = stackalloc byte[8];
        al[0] = a0; al[1] = a1;
        // With a0=200 and a1=60 the eight-step ramp gives al[2] = (6*200+60)/7 = 180.
        if (a0 > a1)
            for (int i = 1; i < 7; i++) al[i + 1] = (byte)(((7 - i) * a0 + i * a1) / 7);
        else
        {
            for (int i = 1; i < 5; i++) al[i + 1] = (byte)(((5 - i) * a0 + i * a1) / 5);
            al[6] = 0; al[7] = 255;
        }
        ulong bits = 0;
        // Bytes 2 to 7 form 48 bits of 3-bit indices, one per texel.
        for (int i = 0; i < 6; i++) bits |= (ulong)b[2 + i] << (8 * i);
        for (int i = 0; i < 16; i++)
            o[i] = (o[i] & 0x00FFFFFF) | ((uint)al[(int)((bits >> (3 * i)) & 7)] << 24);
    }
}
