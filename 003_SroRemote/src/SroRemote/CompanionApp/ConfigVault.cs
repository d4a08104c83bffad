using System.Security.Cryptography;
using System.Text;

namespace SroRemote.CompanionApp;

/// <summary>
/// Lisanslı sunucudan ÇEKİLEN config dosyaları (assets.json, offsets.json …) — diske
/// yazılmaz, AES-GCM ile şifreli bellekte tutulur.
/// </summary>
public sealed class ConfigVault
{
    /// <summary>
    /// The key is random per process, so stored entries can only be decrypted by this instance and
    /// are lost on restart.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, (byte[] Nonce, byte[] Cipher, byte[] Tag)> _files =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Gelen dosyaları şifreleyip belleğe koyar, sonra <see cref="Filled"/> olayını tetikler.</summary>
    public void Put(IReadOnlyDictionary<string, string> files)
    {
        lock (_lock)
        {
            foreach (var (name, json) in files)
            {
                var plain = Encoding.UTF8.GetBytes(json);
                // Each entry gets a fresh 12-byte nonce, because AES-GCM must never reuse a nonce
                // under the same key.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[plain.Length];
                var tag = new byte[16];
                using var g = new AesGcm(_key, 16);
                g.Encrypt(nonce, plain, cipher, tag);
                // The plaintext copy is wiped once encrypted, so only ciphertext stays in the
                // dictionary.
                CryptographicOperations.ZeroMemory(plain);
                // Names compare case-insensitively, so "Assets.json" replaces an existing
                // "assets.json".
                _files[name] = (nonce, cipher, tag);
            }
        }
        // Dosyalar şifrelenip yerleştirildikten SONRA — tüketici olayda okuyunca
        // "config yok" hatası almaz.
        Filled?.Invoke();
    }

    /// <summary>Dosyalar kasaya konduktan sonra tetiklenir.</summary>
    public event Action? Filled;

    /// <summary>"assets.json" gibi adlara çözer.</summary>
    public string Get(string name)
    {
        (byte[] Nonce, byte[] Cipher, byte[] Tag) v;
        lock (_lock)
            if (!_files.TryGetValue(name, out v))
                throw new FileNotFoundException("config yok: " + name);
        var plain = new byte[v.Cipher.Length];
        using var g = new AesGcm(_key, 16);
        // Throws CryptographicException if the stored cipher or tag no longer match.
        g.Decrypt(v.Nonce, v.Cipher, v.Tag, plain);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public bool Has(string name) { lock (_lock) return _files.ContainsKey(name); }
    public bool Empty { get { lock (_lock) return _files.Count == 0; } }
}
