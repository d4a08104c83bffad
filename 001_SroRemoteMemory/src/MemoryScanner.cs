namespace SroRemote.Memory;

/// <summary>Value scans over the readable memory: a first scan over every region, then next scans over the hits.</summary>
public static class MemoryScanner
{
    private const int ChunkSize = 1 << 20;

    /// <summary>
    /// Numbers match within tol (0 means exactly); strings match by their bytes. align defaults to
    /// ValueCodec.DefaultAlignment; the scan stops at maxHits.
    /// </summary>
    public static List<ScanHit> FirstScan(IMemoryReader r, ValueKind kind, byte[] value, double tol = 0,
        int maxHits = 100_000, int? align = null)
    {
        var hits = new List<ScanHit>();
        int size = value.Length, step = Math.Max(1, align ?? ValueCodec.DefaultAlignment(kind));
        if (size == 0) return hits;
        double want = ValueCodec.IsString(kind) ? 0 : ValueCodec.ToDouble(kind, value);
        foreach (var g in r.GetReadableRegions())
        {
            // Chunks overlap by size-1 bytes so a value across a chunk border is still seen.
            for (ulong at = g.Base; at < g.End; at += ChunkSize)
            {
                int len = (int)Math.Min((ulong)ChunkSize + (ulong)size - 1, g.End - at);
                var buf = new byte[len];
                if (!r.TryRead(at, buf)) continue;
                int first = (int)((step - (long)(at % (ulong)step)) % step);
                for (int i = first; i + size <= len && i < ChunkSize; i += step)
                {
                    var cur = buf.AsSpan(i, size);
                    if (!Matches(kind, cur, value, want, tol)) continue;
                    hits.Add(new ScanHit(at + (ulong)i, cur.ToArray()));
                    if (hits.Count >= maxHits) return hits;
                }
            }
        }
        return hits;
    }

    /// <summary>
    /// Re-reads each hit and keeps it by mode: Equal against value (the new one), the others against
    /// the value stored in the hit. Kept hits carry the bytes read now; unreadable ones are dropped.
    /// </summary>
    public static List<ScanHit> NextScan(IMemoryReader r, List<ScanHit> hits, ValueKind kind, NextScanMode mode,
        byte[]? value, double tol = 0)
    {
        var kept = new List<ScanHit>();
        bool str = ValueCodec.IsString(kind);
        double want = mode == NextScanMode.Equal && value is not null && !str ? ValueCodec.ToDouble(kind, value) : 0;
        foreach (var h in hits)
        {
            var cur = new byte[mode == NextScanMode.Equal && value is not null ? value.Length : h.Value.Length];
            if (!r.TryRead(h.Address, cur)) continue;
            bool keep = mode switch
            {
                NextScanMode.Equal => value is not null && Matches(kind, cur, value, want, tol),
                NextScanMode.Changed => !Matches(kind, cur, h.Value, Num(kind, h.Value), tol),
                NextScanMode.Unchanged => Matches(kind, cur, h.Value, Num(kind, h.Value), tol),
                NextScanMode.Increased => !str && ValueCodec.ToDouble(kind, cur) > ValueCodec.ToDouble(kind, h.Value) + tol,
                NextScanMode.Decreased => !str && ValueCodec.ToDouble(kind, cur) < ValueCodec.ToDouble(kind, h.Value) - tol,
                _ => false,
            };
            if (keep) kept.Add(new ScanHit(h.Address, cur));
        }
        return kept;
    }

    private static double Num(ValueKind kind, byte[] b) => ValueCodec.IsString(kind) ? 0 : ValueCodec.ToDouble(kind, b);

    private static bool Matches(ValueKind kind, ReadOnlySpan<byte> cur, byte[] value, double want, double tol)
    {
        if (ValueCodec.IsString(kind) || tol <= 0) return cur.SequenceEqual(value);
        double v = ValueCodec.ToDouble(kind, cur);
        return !double.IsNaN(v) && Math.Abs(v - want) <= tol;
    }
}
