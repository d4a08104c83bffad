using static SroRemote.Tests.Assets.PackFile;

namespace SroRemote.Tests.Assets;

/// <summary>A client folder whose Media.pk2 holds a little of every table the store reads.</summary>
public static class ClientPack
{
    /// <summary>2x2 uncompressed 32-bit texture: red, green, blue, half-transparent white.</summary>
    public static readonly byte[] Icon = Ddj(2, 2, null, new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 255, 255, 128 },
        32, 0x00FF0000, 0x0000FF00, 0x000000FF, 0xFF000000);

    public static Dictionary<string, byte[]> Files() => new()
    {
        [Text + "textdata_object.txt"] = Rows(
            Row(10, (0, "1"), (1, "SN_ITEM_CH_SWORD_01_A"), (9, "Iron Sword")),
            Row(10, (0, "1"), (1, "SN_GATE_JANGAN"), (9, "Jangan Gate")),
            Row(10, (0, "1"), (1, "SN_NPC_CH_SMITH"), (9, "Blacksmith")),
            Row(10, (0, "1"), (1, "SN_TAB_WEAPON"), (9, "Weapons"))),
        [Text + "textdata_equip&skill.txt"] = Rows(Row(10, (0, "1"), (1, "SN_SKILL_CH_BUFF"), (9, "Iron Skin"))),
        [Text + "itemdata.txt"] = Rows(new[] { "itemdata_5000.txt" }),
        [Text + "itemdata_5000.txt"] = Rows(
            Row(120, (0, "1"), (1, "101"), (2, "ITEM_CH_SWORD_01_A_RARE"), (5, "SN_ITEM_CH_SWORD_01_A"), (10, "1"), (11, "6"), (12, "2"),
                (33, "8"), (54, "item\\sword.ddj"), (61, "2"), (95, "10"), (96, "12")),
            Row(62, (0, "1"), (1, "102"), (2, "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_B"), (5, "SN_X"), (10, "3"), (54, "xxx"))),
        [Text + "magicoption.txt"] = Rows(Row(5, (0, "1"), (1, "7"), (2, "MATTR_STR"), (4, "3"))),
        [Text + "skilldata.txt"] = Rows(new[] { "skilldata_5000.txt" }),
        [Text + "skilldata_5000.txt"] = Rows(Row(75, (0, "1"), (1, "201"), (3, "SKILL_CH_BUFF"), (61, "skill\\buff.ddj"),
            (62, "SN_SKILL_CH_BUFF"), (69, "1685418593"), (70, "30000"))),
        [Text + "leveldata.txt"] = Rows(new[] { "1", "0" }, new[] { "2", "120" }),
        [Text + "textzonename.txt"] = Rows(Row(10, (0, "1"), (1, "25000"), (9, "Jangan"))),
        [Text + "teleportdata.txt"] = Rows(Row(9, (0, "1"), (1, "5"), (2, "GATE_CH_JANGAN"), (4, "SN_GATE_JANGAN"), (5, "25000"),
            (6, "100.5"), (8, "200"))),
        [Text + "teleportlink.txt"] = Rows(Row(6, (0, "1"), (1, "4"), (2, "5"), (4, "20"), (5, "40"))),
        [Text + "characterdata.txt"] = Rows(
            Row(6, (0, "1"), (1, "300"), (2, "NPC_CH_SMITH"), (5, "SN_NPC_CH_SMITH")),
            Row(6, (0, "1"), (1, "301"), (2, "MOB_CH_TIGER"), (5, "SN_MOB_CH_TIGER"))),
        [Text + "npcpos.txt"] = Rows(new[] { "300", "25000", "10", "0", "20" }, new[] { "301", "25000", "1", "0", "2" }),
        [Text + "refshopgroup.txt"] = Rows(Row(5, (0, "1"), (2, "1"), (3, "GROUP_STORE_CH_SMITH"), (4, "NPC_CH_SMITH"))),
        [Text + "refshoptab.txt"] = Rows(Row(6, (0, "1"), (2, "1"), (3, "STORE_CH_SMITH_TAB1"), (4, "STORE_CH_SMITH"), (5, "SN_TAB_WEAPON"))),
        [Text + "refshopgoods.txt"] = Rows(Row(5, (0, "1"), (2, "STORE_CH_SMITH_TAB1"), (3, "PACKAGE_ITEM_CH_SWORD_01_A"), (4, "3"))),
        ["icon\\item\\sword.ddj"] = Icon,
        ["minimap\\100x90.ddj"] = Icon,
    };

    /// <summary>A new client folder with Media.pk2 written into it.</summary>
    public static string Folder()
    {
        var d = TempDir();
        Write(Path.Combine(d, "Media.pk2"), Files());
        return d;
    }
}
