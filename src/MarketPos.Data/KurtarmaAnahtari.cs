/*
 * Wraps a 32-byte data key under a randomly generated recovery code and unwraps it again. Uret
 * draws a 25-character code and derives a key-encryption key from it with PBKDF2-SHA256 over a
 * fresh salt. It then seals the data key with AES-GCM into a fixed 82-byte envelope. GeriYukle
 * reads the salt, iteration count and nonce back from that envelope and reverses the steps. Both
 * sides use Turet, so a code typed with different case, spaces or dashes yields the same key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MarketPos.Data;

/// <summary>
/// Veri anahtarinin kurtarma kodu ile sarilmasi. Uret bir kurtarma kodu ve
/// 82 baytlik bir zarf verir; zarf yedeklere (MPBAK2) gomulur, kod yalnizca
/// kullaniciya gosterilir. GeriYukle kod ve zarftan veri anahtarini cozer.
///
/// Zarf: sihir "MK" (2) + tuz (16) + PBKDF2 tekrar sayisi (4, big-endian)
///     + nonce (12) + sifreli veri anahtari (32) + etiket (16) = 82 bayt.
/// </summary>
public static class KurtarmaAnahtari
{
    public const int ZarfBoyutu = 82;
    private const int AnahtarBoyutu = 32;
    private const int TuzBoyutu = 16;
    private const int NonceBoyutu = 12;
    private const int EtiketBoyutu = 16;
    /// <summary>
    /// This count is written into each envelope, and GeriYukle uses the stored value rather than
    /// this constant.
    /// </summary>
    private const int TekrarSayisi = 210_000;
    private const int KodHaneSayisi = 25;
    // Karistirilabilen harfler (0/O, 1/I/L, U) yok.
    private const string Alfabe = "ABCDEFGHJKMNPQRSTVWXYZ23456789";
    private static readonly byte[] Sihir = "MK"u8.ToArray();

    public static (string Kod, byte[] Zarf) Uret(byte[] veriAnahtari)
    {
        if (veriAnahtari is null || veriAnahtari.Length != AnahtarBoyutu)
            throw new ArgumentException("Veri anahtari 32 bayt olmali.", nameof(veriAnahtari));

        var hane = new char[KodHaneSayisi];
        // Each character comes from RandomNumberGenerator.GetInt32, which picks uniformly from the
        // 30 characters of Alfabe.
        for (var i = 0; i < hane.Length; i++)
            hane[i] = Alfabe[RandomNumberGenerator.GetInt32(Alfabe.Length)];
        // Splits the 25 characters into five blocks of five joined by dashes, 29 characters in
        // all. Turet strips the dashes again before derivation.
        var kod = string.Join("-", Enumerable.Range(0, KodHaneSayisi / 5).Select(g => new string(hane, g * 5, 5)));

        var zarf = new byte[ZarfBoyutu];
        var span = zarf.AsSpan();
        Sihir.CopyTo(span);
        var tuz = span.Slice(2, TuzBoyutu);
        RandomNumberGenerator.Fill(tuz);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(18, 4), TekrarSayisi);
        var nonce = span.Slice(22, NonceBoyutu);
        RandomNumberGenerator.Fill(nonce);

        var kek = Turet(kod, tuz, TekrarSayisi);
        using (var aes = new AesGcm(kek, EtiketBoyutu))
            aes.Encrypt(nonce, veriAnahtari, span.Slice(34, AnahtarBoyutu), span.Slice(66, EtiketBoyutu), span[..22]);
        return (kod, zarf);
    }

    public static byte[] GeriYukle(string kod, byte[] zarf)
    {
        if (zarf is null || zarf.Length != ZarfBoyutu || !zarf.AsSpan(0, 2).SequenceEqual(Sihir))
            throw new InvalidDataException("Kurtarma zarfi gecersiz.");
        var span = zarf.AsSpan();
        var tekrar = BinaryPrimitives.ReadInt32BigEndian(span.Slice(18, 4));
        // Rejects a zero or negative stored count before it reaches PBKDF2.
        if (tekrar <= 0) throw new InvalidDataException("Kurtarma zarfi gecersiz.");

        // A null code is treated as empty. It then fails at the tag check instead of raising a
        // null-reference error.
        var kek = Turet(kod ?? "", span.Slice(2, TuzBoyutu), tekrar);
        var veriAnahtari = new byte[AnahtarBoyutu];
        try
        {
            using var aes = new AesGcm(kek, EtiketBoyutu);
            aes.Decrypt(span.Slice(22, NonceBoyutu), span.Slice(34, AnahtarBoyutu), span.Slice(66, EtiketBoyutu), veriAnahtari, span[..22]);
        }
        catch (CryptographicException ex)
        {
            // AES-GCM cannot tell a wrong code from a damaged envelope, so both surface as one
            // InvalidDataException.
            throw new InvalidDataException("Kurtarma kodu yanlis veya zarf bozuk.", ex);
        }
        return veriAnahtari;
    }

    // Kod buyuk/kucuk harf, bosluk ve tire farklarindan bagimsiz okunur.
    private static byte[] Turet(string kod, ReadOnlySpan<byte> tuz, int tekrar)
    {
        // Keeps only letters and digits and upper-cases them, so 'abcde fghjk' and 'ABCDE-FGHJK'
        // derive the same key.
        var normal = new string(kod.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normal), tuz, tekrar, HashAlgorithmName.SHA256, AnahtarBoyutu);
    }
}
