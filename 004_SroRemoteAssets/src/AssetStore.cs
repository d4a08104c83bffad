using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SroRemote.Assets;

/// <summary>Reads item data and textures straight out of the Media.pk2 of a local SRO
/// client. Converted PNGs and the parsed tables are cached on disk.</summary>
public sealed class AssetStore : IDisposable
{
    private readonly Pk2Archive? _media;
    private readonly string _cacheDir;
    /// <summary>
    /// Keyed by the backslash path, case-insensitive. Null results are kept too, so a missing or
    /// undecodable texture is not looked up again while this store lives.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]?> _png = new(StringComparer.OrdinalIgnoreCase);

    public ItemCatalog Items { get; }
    public List<TeleportPoint> Teleports { get; } = new();
    /// <summary>Skill catalogue for the buff bar (durations, icons).</summary>
    public GameTables Tables { get; } = new();
    public string? MediaPath { get; }
    /// <summary>The client folder this store was opened for (Open), or null.</summary>
    public string? ClientRoot { get; private set; }
    /// <summary>The item catalogue a text-data import works on (ToolPorts.ApplyItems).</summary>
    public ItemCatalog Camp => Items;
    public bool MediaOk => _media != null;
    public string? MediaError { get; }

    /// <summary>
    /// If the archive opens and holds items, fresh tables are read and written to the cache folder.
    /// With no path or any listed failure, all tables come from the last cache, or empty ones.
    /// </summary>
    public AssetStore(string? mediaPk2Path, string cacheDir)
    {
        _cacheDir = cacheDir;
        Directory.CreateDirectory(Path.Combine(cacheDir, "png"));
        string itemCache = Path.Combine(cacheDir, "items.json");
        MediaPath = mediaPk2Path;

        if (mediaPk2Path != null)
        {
            try
            {
                _media = new Pk2Archive(mediaPk2Path, readOnly: false, "169841");
                Items = ItemCatalog.Load(_media);
                // An archive with no items counts as a failure, so the cached catalogue is used
                // rather than an empty one.
                if (Items.Count == 0)
                    throw new InvalidDataException("no items found in Media.pk2");
                // A failed cache write is ignored; the freshly read data is still used.
                try { Items.Save(itemCache); } catch (IOException) { }
                Teleports = TeleportPoints.Load(_media);
                // Only non-empty results are saved, so an empty read never overwrites a good
                // cache.
                if (Teleports.Count > 0)
                    try { TeleportPoints.Save(Teleports, Path.Combine(cacheDir, "teleports.json")); } catch (IOException) { }
                Tables = GameTables.Load(_media);
                if (Tables.Skills.Count > 0)
                    try { Tables.Save(Path.Combine(cacheDir, "tables.json")); } catch (IOException) { }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                // Disposing releases the archive. Null then makes MediaOk false and sends the
                // constructor to the cache fallback below.
                _media?.Dispose();
                _media = null;
                MediaError = e.Message;
            }
        }
        else MediaError = "client folder not set";

        // A failure after the archive opened discards what was already read, so all three tables
        // come from the cache together rather than half from each.
        if (_media == null)
        {
            Items = ItemCatalog.TryLoadCache(itemCache) ?? new ItemCatalog();
            Teleports = TeleportPoints.TryLoadCache(Path.Combine(cacheDir, "teleports.json")) ?? new List<TeleportPoint>();
            Tables = GameTables.TryLoadCache(Path.Combine(cacheDir, "tables.json")) ?? new GameTables();
        }
    }

    /// <summary>The store for a client folder: its Media.pk2, with the cache in the data folder
    /// (SRO_DATA or LocalApplicationData\SroRemote) under assets\&lt;folder hash&gt;.</summary>
    public static AssetStore Open(string? clientDir)
    {
        string data = Environment.GetEnvironmentVariable("SRO_DATA") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroRemote");
        // One cache per folder: the hash of the full path, lower-cased, names it.
        string key = clientDir is null ? "none" : Convert.ToHexString(System.Security.Cryptography.SHA256.Create()
            .ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(clientDir).ToLowerInvariant())))[..16];
        return new AssetStore(MediaIn(clientDir), Path.Combine(data, "assets", key)) { ClientRoot = clientDir };
    }

    /// <summary>Textures are served only from inside the client's data folders, as .ddj —
    /// never an arbitrary path out of the archive.</summary>
    public static bool IsAllowedPath(string path)
    {
        // Both slash styles are judged alike. Rejecting ".." and ':' blocks parent steps and
        // drive-rooted paths.
        string p = path.Replace('/', '\\');
        if (p.Contains("..") || p.Contains(':') || !p.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase))
            return false;
        return p.StartsWith("interface\\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("icon\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A texture as PNG bytes, or null when it's unknown or undecodable.</summary>
    public byte[]? GetPng(string path)
    {
        if (!IsAllowedPath(path)) return null;
        var key = path.Replace('/', '\\');
        // Under concurrent calls for one key the factory can run more than once, but only one
        // result is stored.
        return _png.GetOrAdd(key, _ =>
        {
            // "icon\a\b.ddj" is cached as "icon_a_b.ddj.png".
            string cached = Path.Combine(_cacheDir, "png", key.Replace('\\', '_').ToLowerInvariant() + ".png");
            // The archive wins over the disk copy. The disk copy is used when there is no archive
            // or reading or decoding fails.
            if (_media != null)
            {
                try
                {
                    byte[]? ddj = _media.TryReadFile(key);
                    if (ddj != null)
                    {
                        byte[] png = PngWriter.Encode(DdjImage.Decode(ddj));
                        try { File.WriteAllBytes(cached, png); } catch (IOException) { }
                        return png;
                    }
                }
                catch (Exception e) when (e is InvalidDataException or IOException) { }
            }
            try { return File.Exists(cached) ? File.ReadAllBytes(cached) : null; }
            catch (IOException) { return null; }
        });
    }

    /// <summary>A minimap tile by region x/y.
    /// Empty (unexplored) regions have no tile — those return null.</summary>
    public byte[]? GetMinimapPng(int x, int y)
    {
        // Valid regions are 0..255 by 0..127.
        if (x is < 0 or > 255 || y is < 0 or > 127) return null;
        string name = x + "x" + y;
        string dir = Path.Combine(_cacheDir, "minimap");
        string cachedPng = Path.Combine(dir, name + ".png");
        // The ".none" marker persists an archive miss, so later calls return null without touching
        // the archive.
        string noneMarker = Path.Combine(dir, name + ".none");
        try
        {
            // A cache read error falls through to the archive.
            if (File.Exists(cachedPng)) return File.ReadAllBytes(cachedPng);
            if (File.Exists(noneMarker)) return null;
        }
        catch (IOException) { }
        if (_media == null) return null;
        try
        {
            Directory.CreateDirectory(dir);
            byte[]? ddj = _media.TryReadFile("minimap\\" + name + ".ddj");
            if (ddj == null)
            {
                // Only a missing tile writes the marker. Decode failures do not, so they are
                // retried on the next call.
                try { File.WriteAllText(noneMarker, ""); } catch (IOException) { }
                return null;
            }
            byte[] png = PngWriter.Encode(DdjImage.Decode(ddj));
            try { File.WriteAllBytes(cachedPng, png); } catch (IOException) { }
            return png;
        }
        catch (Exception e) when (e is InvalidDataException or IOException) { return null; }
    }

    /// <summary>Media.pk2 inside the client folder,
    /// or null when the folder has no Media.pk2.</summary>
    public static string? MediaIn(string? clientDir)
    {
        if (string.IsNullOrWhiteSpace(clientDir)) return null;
        string p = Path.Combine(clientDir, "Media.pk2");
        return File.Exists(p) ? p : null;
    }

    /// <summary>Probe Media.pk2 next to the client's executable.</summary>
    public static string? FindMediaNextTo(string? clientExePath)
    {
        if (string.IsNullOrEmpty(clientExePath)) return null;
        return MediaIn(Path.GetDirectoryName(clientExePath));
    }

    public void Dispose() => _media?.Dispose();
}
