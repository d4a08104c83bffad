/*
 * Finds the chat tab lists in the reader's memory and reads their lines as one merged history.
 * FindTabs first collects addresses in non-image regions that hold ListVtable. It then searches
 * for an array of TabCount pointers to those lists, spaced TabSpacing apart. StillValid checks
 * that every found anchor still begins with ListVtable. ReadLines walks each tab's linked list and
 * hands the per-tab lines to MergeTabs, which folds them into one ordered list.
 */
namespace SroRemote.Memory;

public sealed record ChatLine(uint Index, uint Color, string Text);

/// <summary>Offsets are relative to a chat tab instance.</summary>
public sealed class ChatDef
{
    /// <summary>Value stored at the start of every chat tab list instance.</summary>
    public ulong ListVtable { get; init; } = 0xD9E37C;

    public int ListHead { get; init; } = 0x3D8;
    public int ListSize { get; init; } = 0x3DC;          // element count (int32)
    public int TabCount { get; init; } = 5;
    /// <summary>
    /// Byte distance between consecutive tab instances; FindTabs requires tab[i] == tab[0] +
    /// i*TabSpacing.
    /// </summary>
    public int TabSpacing { get; init; } = 0x3EC;

    // node layout
    public int NodeText { get; init; } = 0x0c;           // std::wstring
    public int NodeIndex { get; init; } = 0x24;          // uint32 chat index
    public int NodeColor { get; init; } = 0x28;          // uint32 0xAARRGGBB

    /// <summary>
    /// Upper bound on the stored element count; a tab with a larger or non-positive count is
    /// skipped.
    /// </summary>
    public int MaxLines { get; init; } = 2000;
}

public static class ChatReader
{
    /// <summary>Locate the tab list anchors. Returns null if not found.</summary>
    public static ulong[]? FindTabs(IMemoryReader r, ChatDef d, CancellationToken ct = default)
    {
        int ps = r.PointerSize;
        // Image-backed regions are excluded from both scans, so lists and the anchor array are
        // only sought in non-image memory.
        var regions = r.GetReadableRegions().Where(x => !x.IsImage).ToList();

        var lists = new HashSet<ulong>();
        InventoryFinder.ScanWords(r, regions, ps, ct, (a, w) =>
        {
            if (w == d.ListVtable) lists.Add(a);
        });
        // With fewer distinct list addresses than tabs, no full anchor array can exist.
        if (lists.Count < d.TabCount) return null;

        // Candidate slots point at a list whose neighbour lies one spacing further;
        // tab[i] must equal tab[0] + i*spacing and be a known list.
        var hits = new List<ulong>();
        ulong sp = (ulong)d.TabSpacing;
        InventoryFinder.ScanWords(r, regions, ps, ct, (a, w) =>
        {
            // A word qualifies only if it points at a known list and another known list sits
            // exactly one spacing above it.
            if (!lists.Contains(w) || !lists.Contains(w + sp)) return;
            hits.Add(a);
        });

        foreach (var cand in hits)
        {
            var tabs = new ulong[d.TabCount];
            bool ok = true;
            for (int i = 0; i < d.TabCount && ok; i++)
            {
                // Each slot must be readable, lie exactly i*spacing above slot 0 and be a known
                // list; with spacing 0x3EC, tab[2] must equal tab[0]+0x7D8.
                ok = r.TryReadPointer(cand + (ulong)(i * ps), out tabs[i]) &&
                     (i == 0 || tabs[i] == tabs[0] + (ulong)(i * (long)sp)) &&
                     lists.Contains(tabs[i]);
            }
            // The pointer-sized word just before the candidate must also hold one of the tabs; the
            // first candidate that passes is returned.
            if (ok && r.TryReadPointer(cand - (ulong)ps, out var prev) && tabs.Contains(prev))
                return tabs;
        }
        return null;
    }

    public static bool StillValid(IMemoryReader r, ChatDef d, ulong[] tabs)
    {
        foreach (var t in tabs)
        {
            if (!r.TryReadPointer(t, out var p) || p != d.ListVtable) return false;
        }
        return true;
    }

    public static List<ChatLine> ReadLines(IMemoryReader r, ChatDef d, ulong[] tabs)
    {
        var panels = new List<List<ChatLine>>();
        // The buffer runs from the node start through the later of the index and color fields;
        // with the defaults that is 0x28+4 = 44 bytes.
        var node = new byte[Math.Max(d.NodeColor, d.NodeIndex) + 4];
        foreach (var tab in tabs)
        {
            var lines = new List<ChatLine>();
            if (r.TryReadPointer(tab + (ulong)d.ListHead, out var head) && head != 0)
            {
                var szb = new byte[4];
                if (r.TryRead(tab + (ulong)d.ListSize, szb) &&
                    BitConverter.ToInt32(szb) is var sz and > 0 && sz <= d.MaxLines &&
                    r.TryReadPointer(head, out var cur))
                {
                    var seen = new HashSet<ulong>();
                    // The walk stops after sz nodes, on returning to head, on a null link or on a
                    // revisited node, so a cyclic list cannot loop forever.
                    for (int n = 0; n < sz && cur != head && cur != 0 && seen.Add(cur); n++)
                    {
                        if (!r.TryRead(cur, node)) break;
                        var text = ValueCodec.ReadMsvcWString(r, cur + (ulong)d.NodeText, 1000);
                        uint idx = BitConverter.ToUInt32(node, d.NodeIndex);
                        uint col = BitConverter.ToUInt32(node, d.NodeColor);
                        // A node whose text fails to decode adds no line, but its link is still
                        // followed.
                        if (text is not null) lines.Add(new(idx, col, text));
                        // The next link is read as 32 bits whatever PointerSize is.
                        cur = BitConverter.ToUInt32(node, 0);   // node->next
                    }
                    // A tab adds a panel only when its head, count and first link were read;
                    // otherwise it is dropped rather than added empty.
                    panels.Add(lines);
                }
            }
        }
        return MergeTabs(panels);
    }

    /// <summary>
    /// Folds the panels together, longest first: each line not yet present
    /// after the last matched position is inserted right behind it.
    /// </summary>
    public static List<ChatLine> MergeTabs(IEnumerable<List<ChatLine>> tabs)
    {
        var merged = new List<ChatLine>();
        // The longest panel is placed first, and the shorter ones are aligned against it.
        foreach (var tab in tabs.OrderByDescending(t => t.Count))
        {
            int pos = -1;
            foreach (var line in tab)
            {
                // Matching compares text only. Example: merged [A,B,C] and tab [B,X,C]: B is found
                // at 1, X is inserted at 2, and C is found at 3, giving [A,B,X,C].
                int found = merged.FindIndex(pos + 1, m => m.Text == line.Text);
                if (found >= 0) pos = found;
                else { merged.Insert(pos + 1, line); pos++; }
            }
        }
        return merged;
    }
}
