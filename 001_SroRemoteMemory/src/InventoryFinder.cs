namespace SroRemote.Memory;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

public sealed record InventoryCandidate(
    ulong ArrayBegin,            // address of the first slot of the run
    int Count,                   // number of slots in the run
    int NonNull,                 // slots observed non-null at this moment
    IReadOnlyList<ulong> StructFields); // addresses that hold a pointer to ArrayBegin

public static class InventoryFinder
{
    /// <summary>
    /// Linear-scan heap search for an inventory array.
    ///
    /// First every address whose value equals the item vtable is collected as an item
    /// object. Then runs of pointer-sized slots that hold only nulls or such item
    /// objects are reported as candidates, most non-null slots first.
    /// </summary>
    public static List<InventoryCandidate> Find(
        IMemoryReader r,
        ulong vtable,
        int minNonNull = 3,
        int minRun = 8,
        int maxSlots = 256,
        CancellationToken ct = default)
    {
        int ps = r.PointerSize;

        // Image regions are skipped, so only non-image memory is searched for items and arrays.
        var regions = r.GetReadableRegions().Where(x => !x.IsImage).ToList();

        // Pass 1: every address whose value is the vtable.
        var itemBases = new HashSet<ulong>();
        ScanWords(r, regions, ps, ct, (addr, word) =>
        {
            if (word == vtable) itemBases.Add(addr);
        });
        // Pass 2 is skipped when no item object exists, because no slot could then count as
        // non-null.
        if (itemBases.Count == 0) return new List<InventoryCandidate>();

        // Pass 2: scan for runs of item-base addresses interleaved with nulls.
        var cands = new List<InventoryCandidate>();
        ulong runStart = 0;
        int runLen = 0, nonNull = 0;
        void Close()
        {
            // A run longer than maxSlots is dropped whole, not cut down to maxSlots.
            if (runLen >= minRun && runLen <= maxSlots && nonNull >= minNonNull)
            {
                cands.Add(new InventoryCandidate(runStart, runLen, nonNull,
                    Array.Empty<ulong>()));
            }
            runLen = 0; nonNull = 0;
        }

        foreach (var region in regions)
        {
            // Closing here keeps a run from spanning two regions; chunk boundaries inside one
            // region do not close it.
            Close();
            ForEachChunk(r, region, ps, ct, (chunkBase, buf, len) =>
            {
                // An unreadable chunk ends the run, so a run never bridges unread memory.
                if (buf is null) { Close(); return; }
                for (int i = 0; i + ps <= len; i += ps)
                {
                    ulong word = ReadWord(buf, i, ps);
                    ulong a = chunkBase + (ulong)i;
                    if (word == 0 || itemBases.Contains(word))
                    {
                        if (runLen == 0) runStart = a;
                        runLen++;
                        if (word != 0) nonNull++;
                    }
                    else
                    {
                        Close();
                    }
                }
            });
        }
        Close();
        // The most non-null slots come first; on a tie, the shorter run comes first.
        return cands.OrderByDescending(c => c.NonNull).ThenBy(c => c.Count).ToList();
    }

    /// <summary>Resolve which member offset(s) of the owning struct hold this array.</summary>
    public static InventoryCandidate ResolveStructFields(IMemoryReader r, InventoryCandidate c, CancellationToken ct = default)
    {
        int ps = r.PointerSize;
        var regions = r.GetReadableRegions().Where(x => !x.IsImage).ToList();
        var hits = new List<ulong>();
        ScanWords(r, regions, ps, ct, (addr, word) =>
        {
            // Only the first 8 referring addresses are kept, but the whole scan still runs.
            if (word == c.ArrayBegin && hits.Count < 8) hits.Add(addr);
        });
        return c with { StructFields = hits };
    }

    /// <summary>
    /// Trim .begin forward to its true vector start.
    ///
    /// A run found by Find may start with null slots that lie before the real vector.
    /// This looks for a {begin, end} pointer pair whose begin is the run start or one of
    /// its leading null slots, and whose end lies on a slot boundary not far past the
    /// run. The first such pair moves the candidate's start to that begin.
    /// </summary>
    public static InventoryCandidate AlignToVector(IMemoryReader r, InventoryCandidate c, CancellationToken ct = default)
    {
        int ps = r.PointerSize;

        // Contiguous-null prefix.
        int prefixNulls = 0;
        byte[] b = new byte[ps];
        // The counted null prefix is capped at 16 slots and at Count, and a failed read stops it.
        while (prefixNulls < Math.Min(c.Count, 16)
            && r.TryRead(c.ArrayBegin + (ulong)(prefixNulls * ps), b)
            && ReadWord(b, 0, ps) == 0)
        {
            prefixNulls++;
        }

        var starts = new HashSet<ulong>();
        // The bound is inclusive, so the first slot after the null prefix is also tried as a
        // begin.
        for (int i = 0; i <= prefixNulls; i++)
        {
            starts.Add(c.ArrayBegin + (ulong)(i * ps));
        }

        ulong runEnd = c.ArrayBegin + (ulong)(c.Count * ps);
        ulong found = 0;
        ulong foundEnd = 0;
        var regions = r.GetReadableRegions().Where(x => !x.IsImage).ToList();
        byte[] pair = new byte[ps * 2];
        ScanWords(r, regions, ps, ct, (a, v) =>
        {
            // Only the first match in scan order is used, and later words are ignored.
            if (found != 0 || !starts.Contains(v)) return;
            if (!r.TryRead(a, pair)) return;
            // The word after the begin pointer is taken as the vector's end pointer.
            ulong k = ReadWord(pair, ps, ps);
            // The end must lie past begin, no more than 64 slots past the run, at a whole number
            // of slots from begin.
            if (k > v && k <= runEnd + 64UL * (ulong)ps && (k - v) % (ulong)ps == 0)
            {
                found = v;
                foundEnd = k;
            }
        });

        if (found == 0 || found == c.ArrayBegin)
        {
            return c;
        }
        // With ps 8, begin two slots in and end 0x40 past the run, the end is clamped to runEnd,
        // giving len = Count - 2.
        int len = (int)((Math.Min(foundEnd, runEnd) - found) / (ulong)ps);
        // Count never drops below 1.
        return c with { ArrayBegin = found, Count = Math.Max(len, 1) };
    }

    /// <summary>Find all addresses whose pointer-sized value equals `value`. Useful for
    /// locating the static root that points at our discovered inventory.</summary>
    public static List<ulong> FindWord(IMemoryReader r, ulong value, int max = 64, CancellationToken ct = default)
    {
        var hits = new List<ulong>();
        var regions = r.GetReadableRegions().Where(x => !x.IsImage).ToList();
        ScanWords(r, regions, r.PointerSize, ct, (a, w) =>
        {
            // Hits are capped at max, but the scan still reads every region.
            if (w == value && hits.Count < max) hits.Add(a);
        });
        return hits;
    }

    // ---- shared scanning ----

    private const int ChunkSize = 1 << 20; // 1 MB

    internal static void ScanWords(IMemoryReader r, List<MemoryRegion> regions, int ps, CancellationToken ct,
        Action<ulong, ulong> onWord)
    {
        foreach (var region in regions)
        {
            ForEachChunk(r, region, ps, ct, (chunkBase, buf, len) =>
            {
                if (buf is null) return;
                for (int i = 0; i + ps <= len; i += ps)
                    onWord(chunkBase + (ulong)i, ReadWord(buf, i, ps));
            });
        }
    }

    internal static void ForEachChunk(IMemoryReader r, MemoryRegion region, int ps, CancellationToken ct,
        Action<ulong, byte[]?, int> onChunk)
    {
        var buf = new byte[ChunkSize];
        for (ulong p = region.Base; p < region.End; p += ChunkSize)
        {
            // Cancellation is checked once per chunk, which is up to 1 MB.
            ct.ThrowIfCancellationRequested();
            int want = (int)Math.Min(ChunkSize, region.End - p);
            // The length is rounded down to whole words. A tail shorter than one word gives 0 and
            // ends the region.
            want -= want % ps;
            if (want <= 0) break;
            // Full chunks reuse one buffer, so callbacks must not keep buf after they return.
            var b = want == ChunkSize ? buf : new byte[want];
            onChunk(p, r.TryRead(p, b) ? b : null, want);
        }
    }

    internal static ulong ReadWord(byte[] buf, int off, int ps) =>
        ps == 4 ? BitConverter.ToUInt32(buf, off) : BitConverter.ToUInt64(buf, off);
}
