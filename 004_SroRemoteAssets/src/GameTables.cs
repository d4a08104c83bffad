using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SroRemote.Assets;

// skill and EXP tables for the buff bar and level ring,
// read out of the text data files inside Media.pk2.
public sealed record SkillInfo(int Id, string Code, string Name, string Icon, long DurationMs);

public sealed class GameTables
{
    /// <summary>
    /// Every text data path is relative to this folder.
    /// </summary>
    private const string Dir = "server_dep\\silkroad\\textdata\\";

    /// <summary>The skill parameter tag ("dura" read as a 32-bit number) whose next
    /// column holds the skill's duration.</summary>
    private const int Dura = 1685418593;

    public Dictionary<int, SkillInfo> Skills { get; init; } = new();
    public Dictionary<int, long> LevelExp { get; init; } = new();
    public Dictionary<int, string> Zones { get; init; } = new();
    /// <summary>NPC names and roles (teleport guides, store keepers…).</summary>
    public List<NpcInfo> Npcs { get; init; } = new();
    /// <summary>Everything an NPC sells, keyed by store code then tab.</summary>
    public Dictionary<string, List<ShopTab>> Shops { get; init; } = new();

    public static GameTables Load(Pk2Archive media)
    {
        var names = Names(media);
        var t = new GameTables();

        // the skill text is split over files (skilldata_5000.txt … _35000.txt);
        // skilldata.txt lists them.
        var files = Rows(media, Dir + "skilldata.txt")
            .Select(c => c[0].Trim()).Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToList();
        // This fixed list is used when the index file is missing or names no .txt file.
        if (files.Count == 0)
            files = new List<string> { "skilldata_5000.txt", "skilldata_10000.txt", "skilldata_15000.txt",
                "skilldata_20000.txt", "skilldata_25000.txt", "skilldata_30000.txt", "skilldata_35000.txt" };

        foreach (var file in files)
            foreach (var c in Rows(media, Dir + file))
            {
                // Needs 70 columns because icon (61), name key (62) and parameters (from 69) are
                // read. Only rows starting with "1" are taken.
                if (c.Length < 70 || c[0] != "1" || !int.TryParse(c[1], out int id)) continue;

                long dura = 0;
                // Searches parameter columns 69..119 for the tag; the column after it is the
                // duration.
                for (int j = 69; j + 1 < c.Length && j < 120; j++)
                    if (int.TryParse(c[j], out int key) && key == Dura &&
                        long.TryParse(c[j + 1], out long v)) { dura = (uint)(int)v; break; }

                string icon = c[61].Trim();
                // The name falls back to the code when no text exists. An empty or "xxx" icon
                // becomes "", meaning no icon.
                t.Skills[id] = new SkillInfo(id, c[3], names.GetValueOrDefault(c[62], c[3]),
                    icon == "" || icon == "xxx" ? "" : "icon\\" + icon, dura);
            }

        // A repeated level overwrites the earlier row.
        foreach (var c in Rows(media, Dir + "leveldata.txt"))
            if (c.Length > 1 && int.TryParse(c[0], out int lv) && long.TryParse(c[1], out long exp))
                t.LevelExp[lv] = exp;

        // region id -> place name; only rows enabled with a leading "1".
        foreach (var c in Rows(media, Dir + "textzonename.txt"))
            if (c.Length > 9 && c[0] == "1" && int.TryParse(c[1], out int region) &&
                c[9].Trim() is { Length: > 0 } zn)
                t.Zones[region] = zn;

        NpcShops.Load(media, names, t);
        return t;
    }

    /// <summary>Code -> name for skills and items, from the equip&amp;skill and object
    /// text tables: column 9, or else the first non-empty field after the code.</summary>
    internal static Dictionary<string, string> Names(Pk2Archive media)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // textdata_object.txt is read last and wins where both sources name a code
        foreach (string file in new[] { "textdata_equip&skill.txt", "textdata_object.txt" })
            foreach (var c in Rows(media, Dir + file))
            {
                if (c.Length < 2 || c[0] != "1") continue;
                // Column 9 is preferred; shorter rows use the first non-empty field after the
                // code.
                string nm = c.Length > 9 && c[9].Length > 0
                    ? c[9]
                    : c.Skip(2).FirstOrDefault(s => s.Length > 0) ?? "";
                if (nm.Length > 0) names[c[1]] = nm;
            }

        return names;
    }

    /// <summary>Tab-separated rows from a text data file inside the pack.</summary>
    internal static IEnumerable<string[]> Rows(Pk2Archive media, string path)
    {
        byte[]? raw = media.TryReadFile(path);
        if (raw == null) yield break;
        // An FF FE mark means UTF-16 LE, decoded after skipping the mark; anything else is read as
        // UTF-8.
        string text = raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE
            ? Encoding.Unicode.GetString(raw, 2, raw.Length - 2)
            : Encoding.UTF8.GetString(raw);
        // fields are split on tabs only
        foreach (var line in text.Split('\n'))
        {
            string l = line.TrimEnd('\r');
            // Blank and "//" lines are skipped. Fields are not trimmed, so callers trim where
            // needed.
            if (l.Length == 0 || l.StartsWith("//")) continue;
            yield return l.Split('\t');
        }
    }

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this));

    /// <summary>
    /// Returns null for a missing or unreadable file so the caller falls back to empty tables.
    /// </summary>
    public static GameTables? TryLoadCache(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<GameTables>(File.ReadAllText(path))
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }
}
