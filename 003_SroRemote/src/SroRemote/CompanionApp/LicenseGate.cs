using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using SroRemote.Companion;

namespace SroRemote.CompanionApp;

// Lisans kapısı — uygulama açılınca çalışır. Çevrimdışı doğrulama:
// lisans açık anahtarla doğrulanır ve bu makineye bağlıdır.
public static class LicenseGate
{
    // Lisansları doğrulayan açık anahtar. ŞÖYLE KALMALI: anahtar değişirse
    // önceki tüm lisanslar geçersiz olur.
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE53q2Z1LY6dZN/qHWAAUopE5KSqf8Gl9hXprkrq9xWSubbVGQ" +
        "D0hMJygmg/Xza3vzB0DzPJPiIXDyuRgKF8JXEQ==";

    // Müşteri sorun olursa / satıcıyla iletişim için görünen bilgi.
    public const string Contact = "Discord: Calbezo";

    /// <summary>
    /// Computed once per process, so the ID shown in the form matches the one every check uses.
    /// </summary>
    private static string? _machine;

    public static LicenseData? Current { get; private set; }

    /// <summary>Bu makinenin kimliği (gizlilik için özetlenmiş).</summary>
    public static string MachineId() => _machine ??= LicenseCodec.MachineIdFrom(ReadMachineGuid() ?? Environment.MachineName);

    /// <summary>
    /// The 64-bit view is opened explicitly so a 32-bit process reads the same MachineGuid as a
    /// 64-bit one. When this returns null, the computer name is hashed instead and gives a
    /// different ID.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try // Yönetici olmadan da okunur (yalnız okuma).
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>
    /// The key is parsed again on every check and is not cached.
    /// </summary>
    private static ECDsa PublicKeyKey() => LicenseCodec.PublicKeyFromBase64(PublicKey);

    public static (LicenseData? Lic, string? Error) Check(string text) => LicenseCodec.Verify(text, PublicKeyKey(), MachineId(), DateTime.UtcNow);

    /// <summary>Kaydedilmiş lisansı yeniden doğrular; sonucu
    /// <see cref="Current"/> üzerine yazar.</summary>
    public static bool StillValid(string dataDir)
    {
        var (lic, err) = Check(ReadSaved(dataDir)!);
        // Current is cleared on any failure, so it never holds a licence that no longer verifies.
        Current = err is null ? lic : null;
        return err is null;
    }

    /// <summary>Kaydedilmiş lisans düz metin olarak.</summary>
    public static string? SavedText(string dataDir) => ReadSaved(dataDir)?.Trim();

    private static string LicensePath(string dataDir) => Path.Combine(dataDir, "license.key");
    private static string? ReadSaved(string dataDir)
    {
        try { return File.ReadAllText(LicensePath(dataDir)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Geçerli lisans yoksa STA bir iş parçacığında lisans penceresini gösterir;
    /// etkinleştirilince true.</summary>
    public static bool EnsureLicensed(string dataDir)
    {
        if (StillValid(dataDir)) return true;
        // Checked again only to get the error text for the form. With no saved file, the form
        // shows no reason.
        var reason = ReadSaved(dataDir) is { } saved ? Check(saved).Error : null;
        var ok = false;
        var t = new Thread(() =>
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            using var f = new LicenseForm(reason, text =>
            {
                var (lic, err) = Check(text);
                if (err is not null) return err;
                // Saved only after it verifies, and trimmed the same way SavedText returns it.
                File.WriteAllText(LicensePath(dataDir), text.Trim());
                // Set on the dialog thread. The caller reads it only after Join returns.
                Current = lic;
                return null;
            });
            ok = f.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        });
        // Windows Forms dialogs and the clipboard need a single-threaded apartment. The caller
        // blocks until the dialog closes.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return ok;
    }
}
