/*
 * Keeps a list of offers grouped by seller, held in memory and optionally persisted as JSON at the
 * given path. Record replaces all of a seller's rows with the latest slot list and drops any offer
 * older than seven days. It writes the file only when that seller's slots differ from the previous
 * call. The per-seller snapshots exist only in memory, so the first Record for each seller after
 * startup always counts as changed.
 */
using System.Text.Json;

namespace SroRemote.Companion;

public sealed record MarketOffer(string Seller, int Slot, int ItemId, int Count, ulong Price, DateTimeOffset Seen);

public sealed class MarketBook
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    readonly string? _path;
    readonly List<MarketOffer> _offers = new();
    readonly Dictionary<string, string> _lastSnapshot = new();

    public MarketBook(string? path = null)
    {
        _path = path;
        try
        {
            if (path != null && File.Exists(path))
                _offers.AddRange(JsonSerializer.Deserialize<List<MarketOffer>>(File.ReadAllText(path)) ?? new());
        }
        catch (Exception e) when (e is JsonException or IOException) { }  // corrupt file → start fresh
    }

    public int Count { get { lock (_offers) return _offers.Count; } }

    public bool Record(string seller, IEnumerable<(int Slot, int ItemId, int Count, ulong Price)> slots, DateTimeOffset now)
    {
        // Empty slots (item id 0) are dropped and rows are sorted by slot so the snapshot does not
        // depend on input order, e.g. slots 3 and 1 give "1,7,1,10;3,50,2,900".
        var rows = slots.Where(s => s.ItemId != 0).OrderBy(s => s.Slot).ToList();
        var snapshot = string.Join(";", rows.Select(s => $"{s.Slot},{s.ItemId},{s.Count},{s.Price}"));
        lock (_offers)
        {
            var changed = !_lastSnapshot.TryGetValue(seller, out var prev) || prev != snapshot;
            _lastSnapshot[seller] = snapshot;
            // Pruning runs on every call, but only a changed snapshot triggers Save.
            _offers.RemoveAll(o => o.Seller == seller || now - o.Seen > MaxAge);
            _offers.AddRange(rows.Select(s => new MarketOffer(seller, s.Slot, s.ItemId, s.Count, s.Price, now)));
            if (changed) Save();
            return changed;
        }
    }

    public List<MarketOffer> All() { lock (_offers) return _offers.ToList(); }

    public void Clear() { lock (_offers) { _offers.Clear(); _lastSnapshot.Clear(); Save(); } }

    void Save()
    {
        if (_path == null) return;
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_offers)); }
        catch (IOException) { }
    }
}
