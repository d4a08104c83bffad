using System.IO.Compression;
using SroRemote.Assets;
using Xunit;

namespace SroRemote.Tests.Assets;

public class AssetStoreTests
{
    private static AssetStore Store(out string dir, out string cache)
    {
        dir = ClientPack.Folder();
        cache = Path.Combine(dir, "cache");
        return new AssetStore(AssetStore.MediaIn(dir), cache);
    }

    [Fact]
    public void ReadsItemsAndMagicOptions()
    {
        using var s = Store(out _, out _);
        Assert.True(s.MediaOk);
        var sword = s.Items.Get(101)!;
        Assert.Equal("Iron Sword", sword.Name);
        Assert.Equal(@"icon\item\sword.ddj", sword.IconPath);
        Assert.Equal((ItemKind.Equipment, 1, ReinforceTarget.Weapon), (sword.Kind, sword.Degree, sword.Target));
        Assert.Equal(new StatRange(10, 12), sword.PhyAtkMin);
        Assert.Equal(8, sword.ReqLevel);
        var elixir = s.Items.Get(102)!;
        Assert.Equal((ItemKind.Elixir, ReinforceTarget.Weapon, ""), (elixir.Kind, elixir.Target, elixir.IconPath));
        Assert.Equal("MATTR_STR", s.Items.OptName(7));
        Assert.Equal("Str +3", s.Items.OptValue(7, 3));
        Assert.Equal("5", s.Items.OptValue(99, 5));
    }

    [Fact]
    public void ReadsSkillsLevelsAndZones()
    {
        using var s = Store(out _, out _);
        var skill = s.Tables.Skills[201];
        Assert.Equal(("Iron Skin", @"icon\skill\buff.ddj", 30000L), (skill.Name, skill.Icon, skill.DurationMs));
        Assert.Equal(120, s.Tables.LevelExp[2]);
        Assert.Equal("Jangan", s.Tables.Zones[25000]);
    }

    [Fact]
    public void ReadsTeleportsAndNpcsWithShops()
    {
        using var s = Store(out _, out _);
        var t = Assert.Single(s.Teleports);
        Assert.Equal((5, "Jangan Gate", 25000, 100.5f, 20, 40), (t.Id, t.Name, t.Region, t.X, t.MinLevel, t.MaxLevel));
        var npc = Assert.Single(s.Tables.Npcs);
        Assert.Equal(new NpcInfo(300, "NPC_CH_SMITH", "Blacksmith", 25000, 10, 0, 20, true), npc);
        var tab = Assert.Single(s.Tables.Shops["STORE_CH_SMITH"]);
        Assert.Equal("Weapons", tab.Name);
        Assert.Equal(new ShopGood("PACKAGE_ITEM_CH_SWORD_01_A", 3), Assert.Single(tab.Goods));
    }

    [Fact]
    public void UsesCacheWhenPackIsBrokenOrMissing()
    {
        Store(out var dir, out var cache).Dispose();
        File.WriteAllText(Path.Combine(dir, "Media.pk2"), "not a pack");
        using (var broken = new AssetStore(Path.Combine(dir, "Media.pk2"), cache))
        {
            Assert.False(broken.MediaOk);
            Assert.NotNull(broken.MediaError);
            Assert.Equal("Iron Sword", broken.Items.Get(101)!.Name);
            Assert.Equal("Str +3", broken.Items.OptValue(7, 3));
            Assert.Equal(5, Assert.Single(broken.Teleports).Id);
            Assert.Equal(30000, broken.Tables.Skills[201].DurationMs);
            Assert.True(Assert.Single(broken.Tables.Npcs).HasShop);
        }
        using var none = new AssetStore(null, cache);
        Assert.Equal("client folder not set", none.MediaError);
        Assert.Equal(1, none.Tables.Zones.Count);
    }

    [Fact]
    public void ServesIconAsPngAndRefusesOtherPaths()
    {
        using var s = Store(out _, out var cache);
        var png = s.GetPng("icon/item/sword.ddj")!;
        var (w, h, px) = ReadPng(png);
        Assert.Equal((2, 2), (w, h));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 128 }, px);
        Assert.True(File.Exists(Path.Combine(cache, "png", "icon_item_sword.ddj.png")));
        Assert.Null(s.GetPng(@"server_dep\silkroad\textdata\itemdata.txt"));
        Assert.Null(s.GetPng(@"icon\..\minimap\100x90.ddj"));
        Assert.Null(s.GetPng(@"icon\item\none.ddj"));
    }

    [Fact]
    public void ServesMinimapTileAndRemembersMissingOne()
    {
        using var s = Store(out _, out var cache);
        Assert.Equal(2, ReadPng(s.GetMinimapPng(100, 90)!).W);
        Assert.True(File.Exists(Path.Combine(cache, "minimap", "100x90.png")));
        Assert.Null(s.GetMinimapPng(101, 90));
        Assert.True(File.Exists(Path.Combine(cache, "minimap", "101x90.none")));
        Assert.Null(s.GetMinimapPng(256, 0));
    }

    [Fact]
    public void OpenTakesTheClientFolder()
    {
        var dir = ClientPack.Folder();
        using var s = AssetStore.Open(dir);
        Assert.Equal(dir, s.ClientRoot);
        Assert.True(s.MediaOk);
        Assert.Same(s.Items, s.Camp);
        Assert.Equal(Path.Combine(dir, "Media.pk2"), s.MediaPath);
    }

    /// <summary>Width, height and RGBA pixels of a PNG as PngWriter writes it (filter 0 rows).</summary>
    internal static (int W, int H, byte[] Px) ReadPng(byte[] png)
    {
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8).ToArray());
        int Be(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
        int w = Be(16), h = Be(20);
        var idat = new MemoryStream();
        for (int p = 8; p < png.Length; p += 12 + Be(p))
            if (System.Text.Encoding.ASCII.GetString(png, p + 4, 4) == "IDAT") idat.Write(png, p + 8, Be(p));
        var z = idat.ToArray();
        var raw = new MemoryStream();
        using (var d = new DeflateStream(new MemoryStream(z, 2, z.Length - 6), CompressionMode.Decompress)) d.CopyTo(raw);
        var r = raw.ToArray();
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++) { Assert.Equal(0, r[y * (w * 4 + 1)]); Buffer.BlockCopy(r, y * (w * 4 + 1) + 1, px, y * w * 4, w * 4); }
        return (w, h, px);
    }
}
