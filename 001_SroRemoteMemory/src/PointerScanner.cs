using System.Runtime.CompilerServices;

namespace SroRemote.Memory;

/// <summary>Aranan adresi (maxOffset kadar geriye dönük dahil) gösteren hizalı bir adres — "bu adresi kim gösteriyor"
/// sorusunu cevaplar. Bir modül imajı içinde duranlara <c>Module</c>+<c>ModuleOffset</c> yazılır.</summary>
public sealed record PointerHit(ulong Address, ulong PointsTo, long Offset, string? Module, ulong? ModuleOffset)
{
    /// <summary>True when this pointer lives in a module image: only those are walkable by pointer
    /// walks (module+RVA anchors). Heap pointers are kept for investigation and confirmation
    /// but cannot seed future chains.</summary>
    public bool IsStatic => Module is not null;
}

/// <summary>
/// Single level of PointerPathFinder's search: one pass over memory and no chains.
/// </summary>
public static class PointerScanner
{
    private const int ChunkSize = 1 << 20;

    /// <returns>Pointers whose value targets the given address; offset ≥ 0 and ≤ maxOffset.</returns>
    public static List<PointerHit> FindPointersTo(IMemoryReader r, ulong target, long maxOffset, bool staticOnly = false, int maxHits = 10_000, CancellationToken ct = default)
    {
        var ps = r.PointerSize;
        // Clamped at zero so a target below maxOffset cannot wrap around. Example: target 0x1000
        // with maxOffset 0x100 gives lo 0xF00.
        ulong lo = target >= (ulong)maxOffset ? target - (ulong)maxOffset : 0;
        var modules = r.GetModules();
        var results = new List<PointerHit>();
        var buf = new byte[ChunkSize];

        foreach (var region in r.GetReadableRegions())
        {
            if (staticOnly && !region.IsImage) continue;
            for (ulong va = region.Base; va < region.End; va += ChunkSize)
            {
                ct.ThrowIfCancellationRequested();
                var size = (int)Math.Min(ChunkSize, region.End - va);
                var data = size == buf.Length ? buf : new byte[size];
                if (!r.TryRead(va, data)) continue;

                for (int i = 0; i + ps <= size; i += ps)
                {
                    ulong v = ps == 4 ? BitConverter.ToUInt32(data, i) : BitConverter.ToUInt64(data, i);
                    if (v < lo || v > target) continue; // v ≤ target ⇒ offset ≥ 0

                    ulong holder = va + (uint)i;
                    // An image region that no listed module contains yields null here and is
                    // reported as a heap hit.
                    var mod = region.IsImage ? modules.FirstOrDefault(m => m.Contains(holder)) : null;
                    if (staticOnly && mod is null) continue;

                    results.Add(new PointerHit(holder, v, (long)(target - v), mod?.Name, mod is null ? null : holder - mod.Base));
                    // Returns as soon as maxHits is reached, in the order the hits were found.
                    if (results.Count >= maxHits) return results;
                }
            }
        }

        // Static hits come first, and each group is ordered by smallest offset.
        return results.OrderByDescending(h => h.IsStatic).ThenBy(h => h.Offset).ToList();
    }
}
