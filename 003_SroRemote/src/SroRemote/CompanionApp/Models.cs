using System.Text.Json;
using System.Text.Json.Serialization;

namespace SroRemote.CompanionApp;

/// <summary>Güvenlik olayı — yalnızca Güvenlik sekmesinde göstergelik, işlem yok.</summary>
public sealed class SecurityLog
{
    public enum Kind { Info, Connected, Request, Warning }
    public sealed record Entry(DateTimeOffset Time, Kind Kind, string Text);

    private readonly List<Entry> _items = new();
    // Token başına son görülme zamanı ve ip; 10 dk içinde aynı ip'den gelen
    // bağlantı yeniden loglanmaz.
    private readonly Dictionary<string, (DateTimeOffset Start, string Ip)> _seen = new();

    public event Action<Entry>? Added;

    public void Add(Kind k, string text)
    {
        var e = new Entry(DateTimeOffset.Now, k, text);
        lock (_items)
        {
            _items.Add(e);
            // Keeps only the newest 500 entries; at 501, the oldest one is dropped.
            if (_items.Count > 500) _items.RemoveRange(0, _items.Count - 500);
        }
        // Runs outside the lock, and handler exceptions are swallowed so Add never throws to its
        // caller.
        try { Added?.Invoke(e); } catch { }
    }

    public List<Entry> All() { lock (_items) return _items.ToList(); }

    /// <summary>Cihaz sunucuya bağlandı. Aynı (token, ip) son görülmeden sonraki
    /// 10 dk içinde tekrar loglanmaz.</summary>
    public void Seen(string token, string deviceName, string ip)
    {
        bool fresh;
        lock (_seen)
        {
            // Start is overwritten on every call, so the ten minutes count from the latest
            // connection: a device reconnecting every five minutes from one IP is logged only
            // once.
            fresh = !_seen.TryGetValue(token, out var s)
                    || DateTimeOffset.Now - s.Start > TimeSpan.FromMinutes(10)
                    || s.Ip != ip;
            _seen[token] = (DateTimeOffset.Now, ip);
        }
        // Called after the _seen lock is released, so the two locks are never held together.
        if (fresh) Add(Kind.Connected, $"Bağlandı: {deviceName} ({ip})");
    }

    public (DateTimeOffset At, string Ip)? LastSeen(string token)
    { lock (_seen) return _seen.TryGetValue(token, out var s) ? s : null; }
}

/// <summary>Kalıcı ayarlar: istemci klasörü + bir kez ayarlanan hesap PIN hash'i.</summary>
public sealed class Settings
{
    /// <summary>Son seçilen istemci klasörü.</summary>
    public string? ClientDir { get; set; }
    /// <summary>Seçilmiş tüm istemci klasörleri.</summary>
    public List<string> ClientDirs { get; set; } = new();
    /// <summary>ClientDir otomatik mi bulundu, yoksa elle mi seçildi.</summary>
    public bool AutoDetected { get; set; }
    /// <summary>Oyunu başlatırken kullanılacak istemci.</summary>
    public string? ClientExe { get; set; }
    /// <summary>PIN hash'i; null = henüz ayarlanmamış.</summary>
    public string? PinHash { get; set; }
    /// <summary>false (varsayılan) = yalnız bu bilgisayardan erişim;
    /// true = yerel ağdan da erişilebilir.</summary>
    public bool LanAccess { get; set; }

    /// <summary>
    /// Save writes here, so Load must set it first.
    /// </summary>
    [JsonIgnore] public string Path { get; private set; } = "";

    /// <summary>Klasör ClientDirs / ClientDir üzerinden seçili mi?</summary>
    public bool IsChosen(string dir)
    {
        var n = Norm(dir);
        return (ClientDir != null && Norm(ClientDir) == n) || ClientDirs.Any(d => Norm(d) == n);
    }

    public static string Norm(string d)
    { try { return System.IO.Path.GetFullPath(d).TrimEnd('\\').ToLowerInvariant(); } catch { return d.TrimEnd('\\').ToLowerInvariant(); } }

    public static Settings Load(string path)
    {
        Settings s;
        // A missing file or literal JSON null gives defaults, and so does malformed JSON. Other
        // I/O errors still propagate.
        try { s = File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new(); }
        catch (JsonException) { s = new(); }
        s.Path = path;
        return s;
    }

    public void Save() => File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
