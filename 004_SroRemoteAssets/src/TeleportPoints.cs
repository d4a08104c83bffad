using System.Text.Json;

namespace SroRemote.Assets;

/// <summary>A teleport destination: its id, code, name, where it sets you down, and the level
/// range the phone panel greys out against (0: no limit).</summary>
public sealed record TeleportPoint(int Id, string Code, string Name, int Region, float X, float Y, float Z)
{
    public int MinLevel { get; init; }
    public int MaxLevel { get; init; }
}

/// <summary>Teleport points from the pack's text data (teleportdata.txt, level limits from
/// teleportlink.txt), and their cache.</summary>
public static class TeleportPoints
{
    private const string Dir = "server_dep\\silkroad\\textdata\\";

    public static List<TeleportPoint> Load(Pk2Archive media)
    {
        var names = GameTables.Names(media);
        // teleportlink rows: service, from id, to id, … ; the two last numbers of a link row
        // are its minimum and maximum level. The lowest limits seen for a target win.
        var levels = new Dictionary<int, (int Min, int Max)>();
        foreach (var c in GameTables.Rows(media, Dir + "teleportlink.txt"))
            if (c.Length > 4 && c[0] == "1" && int.TryParse(c[2], out int to)
                && int.TryParse(c[c.Length - 2], out int mn) && int.TryParse(c[c.Length - 1], out int mx)
                && (!levels.TryGetValue(to, out var old) || mn < old.Min))
                levels[to] = (mn, mx);

        // teleportdata rows: service, id, code, object id, name key, region, x, y, z.
        var list = new List<TeleportPoint>();
        foreach (var c in GameTables.Rows(media, Dir + "teleportdata.txt"))
        {
            if (c.Length < 9 || c[0] != "1" || !int.TryParse(c[1], out int id)) continue;
            var lv = levels.GetValueOrDefault(id);
            list.Add(new TeleportPoint(id, c[2], names.GetValueOrDefault(c[4], c[2]), Int(c[5]), Float(c[6]), Float(c[7]), Float(c[8]))
                { MinLevel = lv.Min, MaxLevel = lv.Max });
        }
        return list;
    }

    public static void Save(List<TeleportPoint> points, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(points));

    /// <summary>Null for a missing or unreadable cache.</summary>
    public static List<TeleportPoint>? TryLoadCache(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<TeleportPoint>>(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    internal static int Int(string s) => int.TryParse(s, out var v) ? v : 0;
    internal static float Float(string s) => float.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}
