/*
 * Pins down ValueCodec's parsing, encoding, sizes and alignments, and how ReadMsvcWString tells a
 * valid string header from a bad one.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class ValueCodecTests
{
    [Fact]
    public void ParsesEncodesAndDecodes()
    {
        Assert.Equal(ValueKind.Int32, ValueCodec.ParseKind("I32"));
        Assert.Throws<FormatException>(() => ValueCodec.ParseKind("bogus"));
        // Leading spaces, a sign and a 0x prefix are accepted together.
        Assert.Equal((-16L, 42L), (ValueCodec.ParseNumber(" -0x10"), ValueCodec.ParseNumber("+42")));
        Assert.Equal(1.5f, ValueCodec.Decode(ValueKind.Float, ValueCodec.Encode(ValueKind.Float, "1.5")));
        Assert.Equal((short)-2, ValueCodec.Decode(ValueKind.Int16, ValueCodec.Encode(ValueKind.Int16, "-2")));
        // ASCII decoding stops at the first zero byte and maps 0xE9 to é, so the trailing x is
        // dropped.
        Assert.Equal("Hé", ValueCodec.Decode(ValueKind.Ascii, new byte[] { (byte)'H', 0xE9, 0, (byte)'x' }));
        Assert.Equal("Ab", ValueCodec.Decode(ValueKind.Utf16, ValueCodec.Encode(ValueKind.Utf16, "Ab\0zz")));
        // Ten UTF-16 characters take 20 bytes, and a wstring header takes 24.
        Assert.Equal((20, 24), (ValueCodec.Size(ValueKind.Utf16, 10), ValueCodec.Size(ValueKind.MsvcWString)));
        Assert.Equal((1, 4), (ValueCodec.DefaultAlignment(ValueKind.Ascii), ValueCodec.DefaultAlignment(ValueKind.Double)));
    }

    [Fact]
    public void ReadsMsvcWStringsInlineAndOnTheHeap()
    {
        var m = new FakeMemory();
        m.Region(0x40000, 0x200);
        m.WString(0x40000, "Inline7");
        m.WString(0x40020, "Eight chars+", heap: 0x40100);
        // The header at 0x40040 has size 9 at +16, which exceeds its capacity of 7 at +20.
        m.U32(0x40050, 9); m.U32(0x40054, 7);      // size above capacity: not a string
        Assert.Equal("Inline7", ValueCodec.ReadMsvcWString(m, 0x40000));
        Assert.Equal("Eight chars+", ValueCodec.ReadMsvcWString(m, 0x40020));
        Assert.Null(ValueCodec.ReadMsvcWString(m, 0x40040));
        // A 12-character string is refused when maxChars is 5.
        Assert.Null(ValueCodec.ReadMsvcWString(m, 0x40020, maxChars: 5));
    }
}
