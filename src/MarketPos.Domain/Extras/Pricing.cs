namespace MarketPos.Domain;

/// <summary>
/// Fiyat ve dahili barkot hesapları (saf; test edilebilir).
/// </summary>
public static class Pricing
{
    /// <summary>Alış + marj → satış (kuruş, bankacı yuvarlamasız n.5 yukarı).</summary>
    public static long PriceFromMargin(long costCents, int marginPercent)
    {
        if (costCents <= 0L) return 0L;
        // Decimal keeps n.5 exact. Cost 1005 at 50% margin gives 1507.5, which rounds to 1508.
        return (long)Math.Round(costCents * (100m + marginPercent) / 100m,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Dahili barkot GTIN-13: "29" + {10 haneli sıra no} + kontrol hanesi (toplam 13; "29" =
    /// mağaza içi alan, gerçek imal barkotlarıyla çakışmaz).
    /// </summary>
    public static string InternalBarcode(long sequence, string prefix = "29")
    {
        string body = prefix + sequence.ToString("D10");
        // Throws when the sequence is 10^10 or more, when it is negative (the minus sign adds a
        // character), or when the prefix is not two characters.
        if (body.Length != 12) throw new ArgumentOutOfRangeException(nameof(sequence), "Sira numarasi cok buyuk.");
        return body + Ean13CheckDigit(body);
    }

    /// <summary>12 haneli gövdeden EAN-13 kontrol hanesi (standart ağırlık 1-3).</summary>
    public static char Ean13CheckDigit(string twelveDigits)
    {
        if (twelveDigits.Length != 12) throw new ArgumentException("12 hane olmali.", nameof(twelveDigits));
        int sum = 0;
        for (int index = 0; index < 12; index++)
        {
            int digit = twelveDigits[index] - '0';
            if (digit is < 0 or > 9) throw new ArgumentException("Yalniz rakam olmali.", nameof(twelveDigits));
            // soldan 0-indeksli: konum 1,3,5 ağırlık 3.
            sum += (index % 2 == 0) ? digit : digit * 3;
        }
        // The outer % 10 turns a sum ending in 0 into check digit '0' rather than 10. Sum 87 gives
        // 3, and sum 90 gives 0.
        return (char)('0' + (10 - sum % 10) % 10);
    }
}
