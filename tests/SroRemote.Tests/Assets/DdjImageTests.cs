using SroRemote.Assets;
using Xunit;
using static SroRemote.Tests.Assets.PackFile;

namespace SroRemote.Tests.Assets;

public class DdjImageTests
{
    // One 4x4 colour block: c0 white (0xFFFF), c1 black, then 2-bit indices (all 0 unless set).
    private static byte[] Colour(ushort c0, ushort c1, uint idx) =>
        BitConverter.GetBytes(c0).Concat(BitConverter.GetBytes(c1)).Concat(BitConverter.GetBytes(idx)).ToArray();

    private static byte[] Px(RgbaImage img, int x, int y) => img.Pixels.Skip((y * img.Width + x) * 4).Take(4).ToArray();

    [Fact]
    public void DecodesDxt1WithThreeColourMode()
    {
        // c0 <= c1: index 2 is the midpoint, index 3 transparent black. Texel 0 -> 2, texel 1 -> 3.
        var img = DdjImage.Decode(Ddj(4, 4, "DXT1", Colour(0x0000, 0xFFFF, 0b1110)));
        Assert.Equal(new byte[] { 127, 127, 127, 255 }, Px(img, 0, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Px(img, 1, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Px(img, 2, 0));
    }

    [Fact]
    public void DecodesDxt3ExplicitAlpha()
    {
        var alpha = BitConverter.GetBytes(0x0000_0000_0000_00F5UL); // texel 0: 5*17, texel 1: 15*17
        var img = DdjImage.Decode(Ddj(4, 4, "DXT3", alpha.Concat(Colour(0xF800, 0, 0)).ToArray()));
        Assert.Equal(new byte[] { 255, 0, 0, 85 }, Px(img, 0, 0));
        Assert.Equal(255, Px(img, 1, 0)[3]);
        Assert.Equal(0, Px(img, 2, 0)[3]);
    }

    [Fact]
    public void DecodesDxt5InterpolatedAlpha()
    {
        // a0 200 > a1 100: index 2 is (6*200 + 100) / 7 = 185. Texel 0 -> index 1, texel 1 -> index 2.
        var block = new byte[] { 200, 100, 0b010_001, 0, 0, 0, 0, 0 }.Concat(Colour(0x001F, 0, 0)).ToArray();
        var img = DdjImage.Decode(Ddj(4, 4, "DXT5", block));
        Assert.Equal(new byte[] { 0, 0, 255, 100 }, Px(img, 0, 0));
        Assert.Equal(185, Px(img, 1, 0)[3]);
        Assert.Equal(200, Px(img, 2, 0)[3]);
    }

    [Fact]
    public void DecodesUncompressed565AndRefusesOthers()
    {
        // 16-bit R5G6B5 with no alpha mask: opaque; red field 16 of 31 scales to 132.
        var img = DdjImage.Decode(Ddj(1, 1, null, BitConverter.GetBytes((ushort)(16 << 11 | 63 << 5)), 16, 0xF800, 0x07E0, 0x001F));
        Assert.Equal(new byte[] { 132, 255, 0, 255 }, Px(img, 0, 0));
        Assert.Throws<InvalidDataException>(() => DdjImage.Decode(Ddj(4, 4, "ATI2", new byte[16])));
        Assert.Throws<InvalidDataException>(() => DdjImage.Decode(new byte[200]));
    }
}
