using System.Security.Cryptography;
using System.Text;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>Telefon hash'i ve aramasına özel, herkese açık OLMAYAN yardımcı sınıf.</summary>
internal static class TelefonArama
{
    /// <summary>
    /// Telefon numarasının HMAC-SHA256 özeti. Normalizasyon yapılamıyorsa
    /// (geçersiz girdi) null döner; böylece "geçersiz girilen telefon" ile
    /// "hiç telefonu olmayan kayıt" birbirinden ayırt edilebilir.
    /// </summary>
    internal static string? Ozet(byte[] hmacAnahtari, string telefon)
    {
        var normallesen = SmsText.NormalizePhone(telefon);
        if (normallesen is null)
        {
            return null;
        }

        using var hmac = new HMACSHA256(hmacAnahtari);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(normallesen));
        return Convert.ToHexString(bytes);
    }
}
