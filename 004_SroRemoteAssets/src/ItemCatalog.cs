/*
 * Builds a lookup of items and magic options by id, either from textdata tables inside a PK2
 * archive or from a JSON cache written earlier. Load first maps name keys to display text using
 * two text tables. It then reads every item file that itemdata.txt lists, turning each row into an
 * ItemInfo through Parse, Classify and the Column/StatPair readers. Last it reads magicoption.txt.
 * Save and TryLoadCache write and read the two dictionaries as a pair of JSON files. The static
 * helpers turn option codes and TypeID triples into labels and slot numbers for display.
 */
using System.Text;
using System.Text.Json;
using SroRemote.Security;

namespace SroRemote.Assets;

/// <summary>The PK2-backed item + magic-option tables, keyed by id. Both come from the
/// game's own textdata.</summary>
public sealed class ItemCatalog
{
    /// <summary>
    /// Every archive path read through Lines, Expanded and Load is this folder plus a file name.
    /// </summary>
    private const string TextData = @"server_dep\silkroad\textdata\";

    /// <summary>
    /// Keyed by the row's id column; a later row with the same id replaces the earlier one, in both
    /// dictionaries.
    /// </summary>
    private readonly Dictionary<int, ItemInfo> _items = new();
    private readonly Dictionary<int, MagicOptionInfo> _options = new();

    public int Count => _items.Count;

    public ItemInfo? Get(int id) => _items.GetValueOrDefault(id);

    public MagicOptionInfo? GetOption(int id) => _options.GetValueOrDefault(id);

    /// <summary>A magic option's name (its code), or "" when the option is unknown.</summary>
    public string OptName(long id) => GetOption((int)id)?.Code ?? "";

    /// <summary>A magic option's readable value (see OptionText); the bare number when the option
    /// is unknown.</summary>
    public string OptValue(long id, long value) => GetOption((int)id) is { } o ? OptionText(o.Code, value) : value.ToString();

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>`MATTR_*` code + roll value → readable label; `DEC_*` codes negate the
    /// sign.</summary>
    public static string OptionText(string code, long value)
    {
        // Matches the exact key or the key followed by "_". For example, "HP" and "HP_X" match HP,
        // but "HPRATE" does not.
        bool Is(string k, string p) => k == p || k.StartsWith(p + "_");
        // Example: "MATTR_DEC_STR" with value 5 becomes k0 "DEC_STR", then neg is true and k0 is
        // "STR", so the result is "Str -5". The DEC_ test runs after upper-casing, so it ignores
        // case.
        var k0 = code.StartsWith("MATTR_", StringComparison.OrdinalIgnoreCase) ? code[6..].ToUpperInvariant() : code.ToUpperInvariant();
        var neg = k0.StartsWith("DEC_"); if (neg) k0 = k0[4..];
        var sign = neg ? "-" : "+";
        var key = k0;
        // The first matching test wins. Immortal, Lucky, Steady and Astral print no sign. An
        // unknown key falls back to the stripped key with its sign and value.
        return Is(key, "STR") ? $"Str {sign}{value}"
            : Is(key, "INT") ? $"Int {sign}{value}"
            : Is(key, "MAXDUR") || Is(key, "DUR") ? $"Dayanıklılık {sign}%{value}"
            : Is(key, "HR") ? $"İsabet oranı {sign}%{value}"
            : Is(key, "ER") ? $"Parry oranı {sign}%{value}"
            : Is(key, "EVADE_BLOCK") ? $"Blok oranı {sign}{value}"
            : Is(key, "EVADE_CRITICAL") ? $"Kritik engelleme {sign}{value}"
            : Is(key, "HP") ? $"HP {sign}{value}"
            : Is(key, "MP") ? $"MP {sign}{value}"
            : Is(key, "FROSTBITE") ? $"Donma direnci {sign}{value}"
            : Is(key, "ESHOCK") ? $"Elektrik şoku direnci {sign}{value}"
            : Is(key, "BURN") ? $"Yanma direnci {sign}{value}"
            : Is(key, "POISON") ? $"Zehir direnci {sign}{value}"
            : Is(key, "ZOMBIE") ? $"Zombi direnci {sign}{value}"
            : Is(key, "ATHANASIA") ? $"Immortal (ölümsüz) {value}"
            : Is(key, "LUCK") ? $"Lucky (şans) {value}"
            : Is(key, "SOLID") ? $"Steady (sağlam) {value}"
            : Is(key, "ASTRAL") ? $"Astral {value}"
            : $"{key} {sign}{value}";
    }

    public static ItemCatalog Load(Pk2Archive media)
    {
        var c = new ItemCatalog();

        // Name key -> display text, from both the equipment/skill table and the object table.
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both tables write into the same map, so when a key appears in both, textdata_object.txt
        // wins.
        foreach (var f in new[] { "textdata_equip&skill.txt", "textdata_object.txt" })
        {
            foreach (var line in Expanded(media, f))
            {
                var p = line.Split('\t');
                // Here and in the item and option loops, only rows whose first cell is "1" are
                // used.
                if (p.Length < 2 || p[0] != "1") continue;
                // equip/skill rows have an extra numeric code ID after the region byte;
                // object rows don't.
                var extra = p.Length > 2 && int.TryParse(p[1], out _) && p[2].StartsWith("SN_", StringComparison.OrdinalIgnoreCase);
                var name2 = extra ? 2 : 1;
                // The text is taken from column 13 (extra) or 9 when that cell is non-empty and
                // not "0". Otherwise it is the first such cell after the name key. Example: an
                // object row with an empty p[9] and p[3] "Sword" gives "Sword".
                var code = p.Length > (extra ? 13 : 9) && p[extra ? 13 : 9].Length > 0 && p[extra ? 13 : 9] != "0"
                    ? p[extra ? 13 : 9] : p.Skip(name2 + 1).FirstOrDefault(x => x.Length > 0 && x != "0") ?? "";
                // Rows with no usable text add nothing, so Parse falls back to the item's code
                // name for them.
                if (code.Length > 0) codes[p[name2]] = code;
            }
        }

        // itemdata.txt is read as a plain list of item file names, one per non-blank line. Each
        // listed file is then read directly, not through Expanded.
        foreach (var file in Lines(media, TextData + "itemdata.txt")
                     .Select(l => l.Trim()).Where(l => l.Length > 0).ToList())
        foreach (var raw in Lines(media, TextData + file))
        {
            var p = raw.Split('\t');
            // Rows need at least 62 cells, because Parse indexes cells 1 to 61 directly. Higher
            // columns are read through Column or a length check.
            if (p.Length < 62 || p[0] != "1" || !int.TryParse(p[1], out var id)) continue;
            var item = Parse(p, codes);
            if (item != null) c._items[id] = item;
        }

        foreach (var line in Expanded(media, "magicoption.txt"))
        {
            var p = line.Split('\t');
            if (p.Length <= 4 || p[0] != "1" || !int.TryParse(p[1], out var id)) continue;
            // Column 2 becomes the option code and column 4 the third value, with 0 used when
            // column 4 is not an integer.
            c._options[id] = new MagicOptionInfo(id, p[2], Int(p[4]));
        }
        return c;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same under any locale. A missing or
    /// unparsable cell gives 0.
    /// </summary>
    private static double Column(int i, ref Row a) => i < a.Cells.Length && double.TryParse(a.Cells[i], System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Null only when both cells read 0; a pair with one zero side still produces a range.
    /// </summary>
    private static StatRange? StatPair(int lo, int hi, ref Row a) => Column(lo, ref a) == 0 && Column(hi, ref a) == 0 ? null : new StatRange(Column(lo, ref a), Column(hi, ref a));

    /// <summary>A textdata file may be an index that only lists part files; then read
    /// across every part the index lists.</summary>
    internal static IEnumerable<string> Expanded(Pk2Archive media, string file)
    {
        // A file counts as an index only if it has at least one non-blank line and every non-blank
        // line ends in ".txt" with no tab. Anything else, including an empty file, is returned as
        // its own lines. The listed parts are read lazily, in the order listed.
        var all = Lines(media, TextData + file).ToList();
        var names = all.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (names.Count == 0 || !names.All(l => l.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !l.Contains('\t')))
            return all;
        return names.SelectMany(part => Lines(media, TextData + part));
    }

    // Itemdata columns 10-12 are TypeID2-4; ItemClass (61) goes to Classify, which turns it
    // into the grade for equipment.
    static ItemInfo? Parse(string[] c, Dictionary<string, string> names)
    {
        var row = new Row { Cells = c };
        // The caller has already checked this, but Parse also returns null on its own for a
        // non-numeric id.
        if (!int.TryParse(c[1], out var id)) return null;
        var codeName = c[2];
        // Unparsable TypeID or class cells become 0, which Classify and the slot helpers treat as
        // "not matched".
        int td2 = Int(c[10]), td3 = Int(c[11]), td4 = Int(c[12]), cls = Int(c[61]);
        var (kind, grade, target) = Classify(codeName, td2, td3, cls);
        // An empty icon cell or "xxx" gives no icon path.
        var icon = c[54].Length > 0 && c[54] != "xxx" ? @"icon\" + c[54] : "";
        // Column 5 is the name key looked up in the map Load built; the code name is used when the
        // key is absent.
        var i = new ItemInfo(id, codeName, names.GetValueOrDefault(c[5]) ?? codeName, icon,
            td2, td3, td4, cls, kind, grade, target)
        {
            SellPrice = (long)Column(31, ref row), ReqLevel = (int)Column(33, ref row),
            MaxStack = Math.Max(1, (int)Column(57, ref row)), ReqGender = (int)Column(58, ref row),
            DurMax = (int)Column(64, ref row), TwoHanded = c.Length > 93 && c[93] == "1", Range = (int)Column(94, ref row),
            PhyAtkMin = StatPair(95, 96, ref row), PhyAtkMax = StatPair(97, 98, ref row),
            MagAtkMin = StatPair(100, 101, ref row), MagAtkMax = StatPair(102, 103, ref row),
            HitRate = StatPair(113, 114, ref row), Critical = StatPair(116, 117, ref row),
            PhyDef = StatPair(65, 66, ref row), Parry = StatPair(68, 69, ref row),
            PhyAbsorb = StatPair(71, 72, ref row), BlockRatio = StatPair(74, 75, ref row),
            MagDef = StatPair(76, 77, ref row), MagAbsorb = StatPair(79, 80, ref row),
        };
        return i;
    }

    // Stat columns; absent or unparsable = 0.
    struct Row { public string[] Cells; }

    /// <summary>What dresses an item in the Inventory pane: alchemy stones, reinforce
    /// elixirs and lucky powder by code name, equipment by TypeID2 1. Anything else is
    /// Other.</summary>
    public static (ItemKind Kind, int Grade, ReinforceTarget Target) Classify(string code, int typeId2, int typeId3, int itemClass)
    {
        // The code-name prefixes are checked, ignoring case, before TypeID2. A stone or powder is
        // classified by its name even if its TypeIDs say otherwise.
        if (code.StartsWith("ITEM_ETC_ARCHEMY_MAGICSTONE_", StringComparison.OrdinalIgnoreCase))
            return (ItemKind.MagicStone, itemClass, ReinforceTarget.None);
        if (code.StartsWith("ITEM_ETC_ARCHEMY_ATTRSTONE_", StringComparison.OrdinalIgnoreCase))
            return (ItemKind.AttrStone, itemClass, ReinforceTarget.None);
        if (code.StartsWith("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_", StringComparison.OrdinalIgnoreCase))
        {
            // The target comes from the text after the recipe prefix; unrecognised text gives
            // None. Elixirs always get grade 0.
            var t = code["ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_".Length..].ToUpperInvariant();
            var target = t.StartsWith("WEAPON") ? ReinforceTarget.Weapon
                       : t.StartsWith("SHIELD") ? ReinforceTarget.Shield
                       : t.StartsWith("ARMOR") ? ReinforceTarget.Armor
                       : t.StartsWith("ACCESSARY") ? ReinforceTarget.Accessory : ReinforceTarget.None;
            return (ItemKind.Elixir, 0, target);
        }
        if (code.StartsWith("ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_", StringComparison.OrdinalIgnoreCase))
            return (ItemKind.LuckyPowder, itemClass, ReinforceTarget.None);

        if (typeId2 == 1)
        {
            // Grade = (ItemClass - 1) / 3 + 1 (1 Low, 2 Mid, 3 High).
            var grade = itemClass > 0 ? (itemClass - 1) / 3 + 1 : 0;
            return (ItemKind.Equipment, grade, typeId3 switch
            {
                6 => ReinforceTarget.Weapon,
                4 => ReinforceTarget.Shield,
                5 or 12 => ReinforceTarget.Accessory,
                1 or 2 or 3 or 9 or 10 or 11 => ReinforceTarget.Armor,
                _ => ReinforceTarget.None,
            });
        }
        return (ItemKind.Other, 0, ReinforceTarget.None);
    }

    /// <summary>Worn slot index for an equipment item, or -1.</summary>
    public static int EquipSlotFor(int typeId2, int typeId3, int typeId4)
    {
        // Slots run from 0 to 11. Example: TypeID3 1 with TypeID4 5 gives slot 3. An unmatched
        // TypeID3 or TypeID4 gives -1.
        if (typeId2 != 1) return -1;
        return typeId3 switch
        {
            6 => 6,                                  // weapon
            4 => 7,                                  // shield
            7 => 8,
            1 or 2 or 3 or 9 or 10 or 11 => typeId4 switch
            {
                1 => 0, 3 => 1, 2 => 2, 5 => 3, 4 => 4, 6 => 5,   // helmet..boots
                _ => -1,
            },
            5 or 12 => typeId4 switch
            {
                1 => 9, 2 => 10, 3 => 11,                // earring, necklace, ring
                _ => -1,
            },
            _ => -1,
        };
    }

    /// <summary>Readable type name for a worn item; empty for anything that isn't
    /// equipment.</summary>
    public static string TypeNameFor(int typeId2, int typeId3, int typeId4)
    {
        if (typeId2 != 1) return "";
        // For an unknown TypeID4 the part name is empty, so an armor type comes out with nothing
        // after the separator.
        var a = typeId4 switch { 1 => "Kask", 2 => "Omuzluk", 3 => "Göğüs", 4 => "Pantolon", 5 => "Eldiven", 6 => "Ayakkabı", _ => "" };
        return typeId3 switch
        {
            1 => "Garment · " + a, 2 => "Protector · " + a, 3 => "Armor · " + a,
            9 => "Robe · " + a, 10 => "Light armor · " + a, 11 => "Heavy armor · " + a,
            4 => "Kalkan",
            5 or 12 => typeId4 switch { 1 => "Küpe", 2 => "Kolye", 3 => "Yüzük", _ => "Aksesuar" },
            6 => typeId4 switch { 2 => "Kılıç", 3 => "Blade", 4 => "Mızrak (Spear)", 5 => "Glaive", 6 => "Yay", _ => "Silah" },
            7 => "Meslek kıyafeti", 13 => "Avatar",
            _ => "Ekipman",
        };
    }

    /// <summary>
    /// Example: "cache/items.json" becomes "cache/items.options.json", so the two files always sit
    /// side by side.
    /// </summary>
    private static string OptionsPath(string itemsPath) => Path.ChangeExtension(itemsPath, ".options.json");

    public void Save(string path)
    {
        // Creates the parent folder, then writes the items file and then the options file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(_items.Values.ToList(), JsonOpts));
        File.WriteAllText(OptionsPath(path), JsonSerializer.Serialize(_options.Values.ToList(), JsonOpts));
    }

    public static ItemCatalog? TryLoadCache(string path)
    {
        try
        {
            // A missing or empty items file or invalid JSON returns null so the caller can
            // rebuild. The options file is optional. Only JsonException is caught, so I/O errors
            // still propagate.
            if (!File.Exists(path)) return null;
            var list = JsonSerializer.Deserialize<List<ItemInfo>>(File.ReadAllText(path), JsonOpts);
            if (list == null || list.Count == 0) return null;
            var c = new ItemCatalog();
            foreach (var i in list) c._items[i.Id] = i;
            if (File.Exists(OptionsPath(path)))
                foreach (var o in JsonSerializer.Deserialize<List<MagicOptionInfo>>(File.ReadAllText(OptionsPath(path)), JsonOpts) ?? [])
                    c._options[o.Id] = o;
            return c;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns 0 for any text that isn't an integer.
    /// </summary>
    private static int Int(string s) => int.TryParse(s, out var v) ? v : 0;

    private static IEnumerable<string> Lines(Pk2Archive media, string path)
    {
        var b = media.TryReadFile(path);
        if (b == null) yield break;
        // A UTF-16 LE byte-order mark selects Unicode decoding and is skipped; anything else is
        // decoded as UTF-8. A file the archive cannot supply yields no lines.
        var text = b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE ? Encoding.Unicode.GetString(b, 2, b.Length - 2) : Encoding.UTF8.GetString(b);
        // Splits on "\n" and trims a trailing "\r", so both LF and CRLF files give the same lines.
        foreach (var line in text.Split('\n')) yield return line.TrimEnd('\r');
    }
}
