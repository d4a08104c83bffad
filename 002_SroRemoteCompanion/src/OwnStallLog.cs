/*
 * Stores each character's current stall listings and one shared stall-sale history in a single
 * JSON document at an optional path. List overwrites a slot, Closed drops a character's listings,
 * and Sale appends a sale while keeping only the newest 1000. Every change rewrites the whole file
 * while holding the lock on the data object. For returns new lists filtered to one character.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SroRemote.Companion;

public sealed class OwnStallLog
{
    public sealed record Listed(int StallSlot, int ItemId, int Count, ulong Price, DateTimeOffset Time);

    sealed class Data
    {
        public Dictionary<string, List<Listed>> Listed { get; set; } = new();
        public List<StallSale> Sales { get; set; } = new();
    }

    readonly string? _path;
    readonly Data _d = new();

    public OwnStallLog(string? path = null)
    {
        _path = path;
        try
        {
            if (path != null && File.Exists(path))
                _d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException) { }
    }

    public void List(string ch, int stallSlot, int itemId, int count, ulong price, DateTimeOffset now)
    {
        lock (_d)
        {
            if (!_d.Listed.TryGetValue(ch, out var l)) l = _d.Listed[ch] = new();
            // A slot holds one listing, so listing the same slot again replaces it.
            l.RemoveAll(i => i.StallSlot == stallSlot);
            l.Add(new Listed(stallSlot, itemId, count, price, now));
            Save();
        }
    }

    public void Closed(string ch)
    {
        lock (_d) { if (_d.Listed.Remove(ch)) Save(); }
    }

    public void Sale(StallSale s)
    {
        lock (_d)
        {
            _d.Sales.Add(s);
            // Trims from the front, so with 1001 sales only the oldest one is removed.
            if (_d.Sales.Count > 1000) _d.Sales.RemoveRange(0, _d.Sales.Count - 1000);
            Save();
        }
    }

    public (List<Listed> Listed, List<StallSale> Sales) For(string ch)
    {
        // Listings come back sorted by slot, while sales keep insertion order.
        lock (_d)
            return (_d.Listed.TryGetValue(ch, out var l) ? l.OrderBy(i => i.StallSlot).ToList() : new(),
                    _d.Sales.Where(s => s.Char == ch).ToList());
    }

    void Save()
    {
        if (_path == null) return;
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_d)); }
        catch (IOException) { }
    }
}
