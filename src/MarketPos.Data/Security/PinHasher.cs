/*
 * Hashes PINs with PBKDF2-SHA256 and stores each result as four '$'-separated fields: a tag, the
 * iteration count, a base64 salt and a base64 key. Hash always uses the current constants and a
 * fresh random salt. Verify and NeedsRehash read the fields back from the stored string rather
 * than the constants, so older hashes still check and can be flagged for upgrade.
 */
using System.Security.Cryptography;

namespace MarketPos.Data;

/// <summary>
/// PBKDF2 ile PIN özetleri. Biçim: <c>pbkdf2$yineleme$tuz$özet</c>
/// (tuz ve özet base64).
/// </summary>
public static class PinHasher
{
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int KeySize = 32;

    /// <summary>Düz metin PIN için saklanan özeti üretir.</summary>
    public static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        // With 16 salt bytes and 32 key bytes this gives "pbkdf2$600000$" followed by 24 base64
        // characters, a '$' and 44 more.
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    /// <summary>PIN saklanan özetle eşleşiyor mu (sabit zamanlı).</summary>
    public static bool Verify(string pin, string stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }

        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations))
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // The stored count and key length drive the derivation, so a hash made with fewer
        // iterations still verifies.
        var actual = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Saklanan özet güncel parametrelerin gerisinde mi.</summary>
    public static bool NeedsRehash(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }

        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2")
        {
            return false;
        }

        // A count that can't be parsed counts as outdated.
        return !int.TryParse(parts[1], out var iterations) || iterations < Iterations;
    }
}
