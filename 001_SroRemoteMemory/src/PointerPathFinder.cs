using System.Runtime.CompilerServices;

namespace SroRemote.Memory;

/// <summary>WPE-tarzı "pointer chain" bulucu: bir modül statik'inden başlayarak hedef adrese hizalı
/// (pointer boyutunda) kaç-katlı pointer + ofset zinciriyle varılabildiğini bulur. Her katman için tüm
/// hafıza taranır, bu yüzden tercihen kısa ofsetler seçkili — böylece oyun yeniden başlayıp
/// heap yeniden ayrıldığında adres değişse bile yol çalışmaya devam eder.</summary>
public static class PointerPathFinder
{
    /// <summary>
    /// Offsets run outermost first: the offset taken at the static holder comes first, and the
    /// offset that lands on the target comes last.
    /// </summary>
    private sealed record Node(ulong Address, IReadOnlyList<long> Offsets);

    /// <summary>
    /// 1 MiB read window. Region bases are page aligned, so an aligned pointer slot never straddles
    /// two chunks.
    /// </summary>
    private const int ChunkSize = 1 << 20;

    public static List<PointerPath> Find(
        IMemoryReader r, ulong target, long maxOffset, int maxDepth,
        string staticModule, int maxFrontier = 4000, int maxResults = 200,
        Action<string>? log = null, CancellationToken ct = default, Func<ulong, bool>? acceptStaticRva = null)
    {
        var mod = r.FindModule(staticModule) ?? throw new ArgumentException($"module '{staticModule}' not loaded");
        // Keeps heap and other non-image regions plus the chosen module's own image. Images of
        // other modules are never searched for holders.
        var regions = r.GetReadableRegions().Where(g => !g.IsImage || mod.Contains(g.Base)).ToList();
        var results = new List<PointerPath>();
        var frontier = new List<Node> { new(target, Array.Empty<long>()) };
        // Addresses already expanded, so two heap objects pointing at each other cannot keep
        // growing the frontier.
        var visited = new HashSet<ulong> { target };
        var ps = r.PointerSize;

        var buf = new byte[ChunkSize];
        for (int depth = 1; depth <= maxDepth && frontier.Count > 0 && results.Count < maxResults; depth++)
        {
            // Sorted so that a binary search finds every target lying within maxOffset above a
            // read value.
            var targets = frontier.OrderBy(n => n.Address).ToArray();
            var targetAddrs = targets.Select(n => n.Address).ToArray();
            var newFound = new Dictionary<ulong, Node>();

            foreach (var region in regions)
            for (ulong va = region.Base; va < region.End; va += ChunkSize)
            {
                ct.ThrowIfCancellationRequested();
                var size = (int)Math.Min(ChunkSize, region.End - va);
                // TryRead fills exactly data.Length bytes, so the shorter tail of a region needs
                // an array of its own size.
                var data = size == buf.Length ? buf : new byte[size];
                if (!r.TryRead(va, data)) continue;

                for (int i = 0; i + ps <= size; i += ps)
                {
                    var v = ps == 4 ? BitConverter.ToUInt32(data, i) : BitConverter.ToUInt64(data, i);
                    if (v == 0) continue;
                    // Smallest target >= v (targets sorted; offsets within maxOffset above v).
                    var ti = Array.BinarySearch(targetAddrs, v);
                    // The complement gives the insertion index, which is the smallest target at or
                    // above v.
                    if (ti < 0) ti = ~ti;
                    for (int j = ti; j < targets.Length && targetAddrs[j] - v <= (ulong)maxOffset; j++)
                    {
                        var holder = va + (ulong)i;
                        // Example: v = 0x5000 and target 0x5010 put 0x10 in front of that target's
                        // existing offsets.
                        var offs = new List<long>(targets[j].Offsets.Count + 1) { (long)(targetAddrs[j] - v) };
                        offs.AddRange(targets[j].Offsets);
                        if (mod.Contains(holder))
                        {
                            // Its module offset (PointerPath.ModuleOffset) is holder's RVA
                            // within mod, while Module's Base is chosen later at scan time.
                            if (acceptStaticRva is null || acceptStaticRva(holder - mod.Base))
                            {
                                results.Add(new PointerPath(mod.Name, holder - mod.Base, offs));
                                // goto leaves all three loops at once, so the depth log line is
                                // skipped on this exit.
                                if (results.Count >= maxResults) goto done;
                            }
                        }
                        else if (!visited.Contains(holder) && !newFound.ContainsKey(holder))
                            newFound[holder] = new Node(holder, offs);
                    }
                }
            }
            log?.Invoke($"depth {depth}: {results.Count} static paths so far, {newFound.Count} new heap nodes");
            // Marked visited only after the whole depth is done. A holder seen twice in one pass
            // keeps its first node.
            foreach (var k in newFound.Keys) visited.Add(k);
            // Keeps the maxFrontier heap nodes with the smallest total absolute offset, so chains
            // with short offsets survive trimming.
            frontier = newFound.Values.OrderBy(n => n.Offsets.Sum(o => Math.Abs(o))).Take(maxFrontier).ToList();
        }
        done:
        return results.Distinct(PathComparer.Instance)
            .OrderBy(p => p.Offsets.Count).ThenBy(p => p.Offsets.Sum(o => Math.Abs(o))).ToList();
    }

    private sealed class PathComparer : IEqualityComparer<PointerPath>
    {
        public static readonly PathComparer Instance = new();
        public bool Equals(PointerPath? a, PointerPath? b) =>
            a is not null && b is not null && a.ModuleOffset == b.ModuleOffset && a.Offsets.SequenceEqual(b.Offsets);
        /// <summary>
        /// Hashes only ModuleOffset, count and first offset. Equals still compares every offset, so
        /// a collision costs speed, not correctness.
        /// </summary>
        public int GetHashCode(PointerPath p) => HashCode.Combine(p.ModuleOffset, p.Offsets.Count, p.Offsets.FirstOrDefault());
    }

    /// <summary>True positive = the path resolves to the target right now. Same-module candidates
    /// can still be coincidence (a float that happens to sit next to N module pointers in a struct).</summary>
    public static List<PointerPath> Validate(IMemoryReader r, IEnumerable<PointerPath> paths, ulong target) =>
        paths.Where(p => AddressResolver.Resolve(r, p.ToSpec()).Address == target).ToList();
}
