using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SroRemote.CompanionApp;

/// <summary>
/// A death event: the character, where they fell (region ID + local X/Z), a world position,
/// the zone name, and when.
/// </summary>
public sealed record DeathRecord(DateTimeOffset Time, string Char, int Region, float X, float Z,
                                 double WorldX, double WorldZ, string Zone);

/// <summary>
/// A small JSON-backed event log: keeps the newest <see cref="_max"/> items in memory,
/// each append rewrites the file to disk. The file format is just a JSON array.
/// </summary>
internal sealed class JsonLog<T>
{
    private readonly string? _path;
    private readonly int _max;
    private readonly List<T> _items = new();

    public JsonLog(string? path, int max)
    {
        _path = path;
        _max = max;
        try
        {
            // A null path keeps the log memory-only. Loaded items are trimmed only on the next
            // Add.
            if (path is not null && File.Exists(path))
                _items.AddRange(JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? new());
        }
        catch (Exception ex) when (ex is JsonException or IOException) { /* corrupt / unreadable: start fresh */ }
    }

    /// <summary>Appends an item (trimming to the newest <see cref="_max"/>) and persists.</summary>
    public void Add(T x)
    {
        // The lock also covers the file write, so concurrent Adds never interleave their writes.
        lock (_items)
        {
            _items.Add(x);
            // Drops the oldest entries from the front: with max 100, the 101st item removes one.
            if (_items.Count > _max) _items.RemoveRange(0, _items.Count - _max);
            if (_path is not null)
                try { File.WriteAllText(_path, JsonSerializer.Serialize(_items)); }
                catch (IOException) { /* disk full / locked: keep it in memory */ }
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while Add keeps changing the list.
    /// </summary>
    public List<T> All() { lock (_items) return _items.ToList(); }
}
