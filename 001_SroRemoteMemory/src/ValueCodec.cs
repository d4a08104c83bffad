using System;
using System.Globalization;
using System.Text;

namespace SroRemote.Memory;

public static class ValueCodec
{
    /// <summary>
    /// Matching ignores case, so "INT" and "Int32" both give Int32; any unknown name throws
    /// FormatException instead of falling back to a default.
    /// </summary>
    public static ValueKind ParseKind(string s) => s.ToLowerInvariant() switch
    {
        "byte" or "u8" => ValueKind.Byte,
        "int16" or "i16" => ValueKind.Int16,
        "u16" or "uint16" => ValueKind.UInt16,
        "int32" or "i32" or "int" => ValueKind.Int32,
        "u32" or "uint32" => ValueKind.UInt32,
        "int64" or "i64" => ValueKind.Int64,
        "float" or "f32" => ValueKind.Float,
        "f64" or "double" => ValueKind.Double,
        "ascii" or "string" => ValueKind.Ascii,
        "utf16" or "unicode" => ValueKind.Utf16,
        "wstring" or "msvc_wstring" => ValueKind.MsvcWString,
        _ => throw new FormatException($"Unknown value type '{s}'"),
    };

    /// <summary>
    /// MsvcWString is not counted here, so DefaultAlignment treats it like a number: Math.Min(4,
    /// 24) gives 4.
    /// </summary>
    public static bool IsString(ValueKind k) => k is ValueKind.Ascii or ValueKind.Utf16;

    /// <summary>
    /// For string kinds, length counts characters: length 10 gives 10 bytes for Ascii and 20 for
    /// Utf16, and the default 0 gives 0. MsvcWString is always the 24-byte header, never the text.
    /// </summary>
    public static int Size(ValueKind k, int length = 0) => k switch
    {
        ValueKind.Byte => 1,
        ValueKind.Int16 or ValueKind.UInt16 => 2,
        ValueKind.Int32 or ValueKind.UInt32 or ValueKind.Float => 4,
        ValueKind.Int64 or ValueKind.Double => 8,
        ValueKind.Ascii => length,
        ValueKind.Utf16 => length * 2,
        ValueKind.MsvcWString => 24,
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };

    /// <summary>
    /// Reads the contents of an MSVC std::wstring at <paramref name="address"/>
    /// (16-byte small-string buffer at offset 0, the size at offset 16 and the
    /// capacity at offset 20).
    /// Returns null if it does not look like a valid one.
    /// </summary>
    public static string? ReadMsvcWString(IMemoryReader r, ulong address, int maxChars = 256)
    {
        var header = new byte[24];
        if (!r.TryRead(address, header)) return null;
        uint size = BitConverter.ToUInt32(header, 16);
        uint cap = BitConverter.ToUInt32(header, 20);
        // Checking size against maxChars also bounds the body allocation: the default 256 allows
        // at most 512 bytes.
        if (size > cap || size > maxChars) return null;
        // A capacity under 8 means the text sits inline in the header, so at most 14 bytes are
        // decoded from offset 0. For example, size 5 decodes 10 bytes.
        if (cap < 8)
            return Encoding.Unicode.GetString(header, 0, (int)size * 2); // small-string buffer
        // Otherwise offset 0 holds a heap pointer whose width follows PointerSize; with 4, only
        // the low four bytes are used.
        ulong ptr = r.PointerSize == 4 ? BitConverter.ToUInt32(header, 0) : BitConverter.ToUInt64(header, 0);
        var body = new byte[size * 2];
        if (ptr == 0 || !r.TryRead(ptr, body)) return null;
        return Encoding.Unicode.GetString(body);
    }

    /// <summary>
    /// String kinds step one byte at a time. Numbers step by their size capped at 4, so Byte gives
    /// 1, Int16 gives 2, and Int64 and Double give 4.
    /// </summary>
    public static int DefaultAlignment(ValueKind k) => IsString(k) ? 1 : Math.Min(4, Size(k));

    /// <summary>
    /// Reads from the start of the span, which must hold at least Size(k) bytes or BitConverter
    /// throws. Int64 values beyond 2^53 lose precision as a double.
    /// </summary>
    public static double ToDouble(ValueKind k, ReadOnlySpan<byte> b) => k switch
    {
        ValueKind.Byte => b[0],
        ValueKind.Int16 => BitConverter.ToInt16(b),
        ValueKind.UInt16 => BitConverter.ToUInt16(b),
        ValueKind.Int32 => BitConverter.ToInt32(b),
        ValueKind.UInt32 => BitConverter.ToUInt32(b),
        ValueKind.Int64 => BitConverter.ToInt64(b),
        ValueKind.Float => BitConverter.ToSingle(b),
        ValueKind.Double => BitConverter.ToDouble(b),
        _ => throw new InvalidOperationException("Not a numeric type"),
    };

    /// <summary>String/primitive JSON-able value from raw bytes.</summary>
    public static object Decode(ValueKind k, ReadOnlySpan<byte> b)
    {
        switch (k)
        {
            case ValueKind.Ascii:
                // Latin1 maps each byte to one character; the text ends at the first zero byte, or
                // covers the whole span when there is none.
                int z = b.IndexOf((byte)0);
                return Encoding.Latin1.GetString(z < 0 ? b : b[..z]);
            case ValueKind.Utf16:
                // The whole span is decoded first, then cut at the first NUL character.
                string w = Encoding.Unicode.GetString(b);
                int zi = w.IndexOf('\0');
                return zi < 0 ? w : w[..zi];
            case ValueKind.Float: return BitConverter.ToSingle(b);
            case ValueKind.Double: return BitConverter.ToDouble(b);
            case ValueKind.Int64: return BitConverter.ToInt64(b);
            case ValueKind.UInt32: return BitConverter.ToUInt32(b);
            case ValueKind.Int32: return BitConverter.ToInt32(b);
            case ValueKind.UInt16: return BitConverter.ToUInt16(b);
            case ValueKind.Int16: return BitConverter.ToInt16(b);
            // Byte, and any kind not matched above, returns the first byte; an empty span throws.
            default: return b[0]; // Byte
        }
    }

    /// <summary>Raw little-endian bytes for a value of the given type.</summary>
    public static byte[] Encode(ValueKind k, string text)
    {
        // Invariant culture makes "1.5" parse the same in every locale. Text out of range, such as
        // "300" for Byte, throws. Strings are encoded without a terminator.
        var inv = CultureInfo.InvariantCulture;
        return k switch
        {
            ValueKind.Byte => [byte.Parse(text, inv)],
            ValueKind.Int16 => BitConverter.GetBytes(short.Parse(text, inv)),
            ValueKind.UInt16 => BitConverter.GetBytes(ushort.Parse(text, inv)),
            ValueKind.Int32 => BitConverter.GetBytes(int.Parse(text, inv)),
            ValueKind.UInt32 => BitConverter.GetBytes(uint.Parse(text, inv)),
            ValueKind.Int64 => BitConverter.GetBytes(long.Parse(text, inv)),
            ValueKind.Float => BitConverter.GetBytes(float.Parse(text, inv)),
            ValueKind.Double => BitConverter.GetBytes(double.Parse(text, inv)),
            ValueKind.Ascii => Encoding.Latin1.GetBytes(text),
            ValueKind.Utf16 => Encoding.Unicode.GetBytes(text),
            _ => throw new ArgumentOutOfRangeException(nameof(k)),
        };
    }

    public static long ParseNumber(string s)
    {
        s = s.Trim();
        bool neg = s.StartsWith('-');
        // The sign is removed first because HexNumber accepts no sign: "-0x10" becomes "0x10",
        // parses to 16 and returns -16.
        if (neg || s.StartsWith('+')) s = s[1..];
        // Hex text is read as two's complement, so "0xFFFFFFFFFFFFFFFF" gives -1.
        long v = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : long.Parse(s, CultureInfo.InvariantCulture);
        return neg ? -v : v;
    }
}
