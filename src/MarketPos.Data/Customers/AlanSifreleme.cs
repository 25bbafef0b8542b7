using System.Security.Cryptography;
using System.Text;

namespace MarketPos.Data;

/// <summary>
/// Veri anahtarindan (32 bayt) turetilen alt anahtarlar: alan sifreleme
/// (AES-256-GCM; gizli ayarlar, musteri telefonu) ve telefon aramasi icin
/// HMAC anahtari (TelefonArama). Ayni veri anahtari her zaman ayni alt
/// anahtarlari verir; iki alt anahtar birbirinden bagimsizdir.
/// </summary>
public static class AlanSifreleme
{
    public static byte[] AlanSifrelemeAnahtari(byte[] veriAnahtari)
        => AltAnahtar(veriAnahtari, "MarketPos.AlanSifreleme.v1");

    public static byte[] TelefonHmacAnahtari(byte[] veriAnahtari)
        => AltAnahtar(veriAnahtari, "MarketPos.TelefonHmac.v1");

    private static byte[] AltAnahtar(byte[] veriAnahtari, string amac)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, veriAnahtari, 32, salt: null, info: Encoding.UTF8.GetBytes(amac));

    // Alan degeri sifreleme (SettingsRepository gizli ayarlari, CustomerRepository telefonu):
    // "enc:v1:" + base64(nonce 12 | tag 16 | sifreli metin), ek veri = baglam.
    internal const string SifreliOnek = "enc:v1:";

    internal static bool SifreliMi(string saklanan) => saklanan.StartsWith(SifreliOnek, StringComparison.Ordinal);

    internal static string Sifrele(byte[] anahtar, string deger, string baglam)
    {
        var plain = Encoding.UTF8.GetBytes(deger);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(anahtar, 16))
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(baglam));
        return SifreliOnek + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>Anahtar yanlis ya da deger bozuksa InvalidOperationException.</summary>
    internal static string Coz(byte[] anahtar, string saklanan, string baglam)
    {
        var bytes = Convert.FromBase64String(saklanan[SifreliOnek.Length..]);
        if (bytes.Length < 12 + 16)
            throw new InvalidOperationException($"'{baglam}' sifreli degeri bozuk.");
        var plain = new byte[bytes.Length - 12 - 16];
        try
        {
            using var aes = new AesGcm(anahtar, 16);
            aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(12 + 16), bytes.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(baglam));
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException($"'{baglam}' cozulemedi (anahtar yanlis veya deger bozuk).", ex);
        }
        return Encoding.UTF8.GetString(plain);
    }
}
