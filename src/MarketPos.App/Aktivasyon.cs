/*
 * Stores a trial activation record as JSON, encrypted with Windows DPAPI at machine scope, and
 * reads it back. Oku returns the record only while its end time is still in the future. A missing,
 * expired, unreadable or undecryptable file all come back as null, so callers see them as the same
 * case. Yaz writes to a temporary file and then renames it over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MarketPos.App;

/// <summary>
/// Lisanssız kurulumda 30 gün ücretsiz kullanım için yerelde tutulan aktivasyon kaydı.
/// </summary>
internal static class Aktivasyon
{
    private const string KlasorAdi = "TorroDor";
    private const string DosyaAdi = "market-aktivasyon.bin";

    /// <summary>Ücretsiz aktivasyon süresi.</summary>
    internal static readonly TimeSpan Sure = TimeSpan.FromDays(30);

    /// <summary>DPAPI ile korunan kayıt için ek entropi.</summary>
    private static readonly byte[] Entropi = SHA256.HashData(
        Encoding.UTF8.GetBytes("TorroDor.MarketPos.Aktivasyon.v1"));

    internal static string DosyaYolu =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            KlasorAdi,
            DosyaAdi);

    internal static Kayit? Oku()
    {
        try
        {
            var dosya = DosyaYolu;
            if (!File.Exists(dosya))
                return null;
            // LocalMachine scope lets any account on this machine decrypt the file, but a copy
            // moved to another machine will not decrypt.
            var cozulmus = ProtectedData.Unprotect(
                File.ReadAllBytes(dosya),
                Entropi,
                DataProtectionScope.LocalMachine);
            var kayit = JsonSerializer.Deserialize<Kayit>(cozulmus);
            if (kayit is null)
                return null;
            // A record whose end time equals the current instant already counts as expired.
            return kayit.BitisUtc <= DateTimeOffset.UtcNow ? null : kayit;
        }
        catch
        {
            return null;
        }
    }

    internal static void Yaz(Kayit kayit)
    {
        ArgumentNullException.ThrowIfNull(kayit);
        var dosya = DosyaYolu;
        var klasor = Path.GetDirectoryName(dosya);
        if (!string.IsNullOrEmpty(klasor))
            Directory.CreateDirectory(klasor);
        var baytlar = JsonSerializer.SerializeToUtf8Bytes(kayit);
        var sifreli = ProtectedData.Protect(
            baytlar,
            Entropi,
            DataProtectionScope.LocalMachine);
        // If the process stops mid-write, the previous file stays intact instead of being left
        // truncated and failing to decrypt.
        var gecici = dosya + ".tmp";
        File.WriteAllBytes(gecici, sifreli);
        File.Move(gecici, dosya, overwrite: true);
    }

    internal sealed record Kayit(
        long StoreId,
        string StoreAd,
        string Eposta,
        DateTimeOffset BitisUtc,
        string? Token = null);
}
