namespace SroRemote.Assets;

/// <summary>One ware of a shop tab: the package code it sells and its slot in the tab.</summary>
public sealed record ShopGood(string Package, int Slot);

/// <summary>NPCs with their positions and the shops they keep, from the pack's text data.</summary>
public static class NpcShops
{
    private const string Dir = "server_dep\\silkroad\\textdata\\";

    public static void Load(Pk2Archive media, Dictionary<string, string> names, GameTables t)
    {
        // characterdata rows: service, id, code, …, name key at 5; only NPC_ codes are kept.
        var chars = new Dictionary<int, (string Code, string Name)>();
        foreach (var line in ItemCatalog.Expanded(media, "characterdata.txt"))
        {
            var c = line.Split('\t');
            if (c.Length > 5 && c[0] == "1" && int.TryParse(c[1], out int id) && c[2].StartsWith("NPC_", StringComparison.OrdinalIgnoreCase))
                chars[id] = (c[2], names.GetValueOrDefault(c[5], c[2]));
        }

        // refshopgroup rows: service, country, id, group code, NPC code — an NPC listed keeps a shop.
        var keepers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in GameTables.Rows(media, Dir + "refshopgroup.txt"))
            if (c.Length > 4 && c[0] == "1") keepers.Add(c[4]);

        // npcpos rows: object id, region, x, y, z.
        foreach (var c in GameTables.Rows(media, Dir + "npcpos.txt"))
            if (c.Length > 4 && int.TryParse(c[0], out int id) && chars.TryGetValue(id, out var ch))
                t.Npcs.Add(new NpcInfo(id, ch.Code, ch.Name, TeleportPoints.Int(c[1]),
                    TeleportPoints.Float(c[2]), TeleportPoints.Float(c[3]), TeleportPoints.Float(c[4]), keepers.Contains(ch.Code)));

        // refshoptab rows: service, country, id, tab code, store (tab group) code, name key;
        // refshopgoods rows: service, country, tab code, package code, slot.
        var goods = new Dictionary<string, List<ShopGood>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in GameTables.Rows(media, Dir + "refshopgoods.txt"))
            if (c.Length > 4 && c[0] == "1")
            {
                if (!goods.TryGetValue(c[2], out var l)) goods[c[2]] = l = new();
                l.Add(new ShopGood(c[3], TeleportPoints.Int(c[4])));
            }
        foreach (var c in GameTables.Rows(media, Dir + "refshoptab.txt"))
        {
            if (c.Length < 6 || c[0] != "1") continue;
            if (!t.Shops.TryGetValue(c[4], out var tabs)) t.Shops[c[4]] = tabs = new();
            tabs.Add(new ShopTab(c[3], names.GetValueOrDefault(c[5], c[3]), goods.GetValueOrDefault(c[3]) ?? new()));
        }
    }
}
