using System.IO;
using System.Text.Json;

namespace SroRemote.CompanionApp;

/// <summary>
/// Feature sayfasının ayarları; JSON dosyasında tutulur.
/// </summary>
public sealed class FeatureSettings
{
    public List<string> Keywords { get; set; } = new();        // duyuru anahtar kelimeleri
    public List<string> KeywordChannels { get; set; } = new();   // sadece bu kanallarda ara (boş = hepsinde)
    public int BagPercent { get; set; } = 85;
    public int HpPots { get; set; } = 200;
    public int MpPots { get; set; } = 200;
    public int StuckMinutes { get; set; } = 8;
    public List<string> DropKeywords { get; set; } = new();

    /// <summary>Dosya yoksa/okunamazsa varsayılanlarla yeni bir ayar döner.</summary>
    public static FeatureSettings Load(string path)
    {
        try
        {
            // A missing file or a JSON "null" yields defaults. Access errors other than
            // IOException are not caught and propagate.
            return File.Exists(path) ? JsonSerializer.Deserialize<FeatureSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return new(); }
    }

    /// <summary>
    /// Rewrites the whole file every time, with indented JSON.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
