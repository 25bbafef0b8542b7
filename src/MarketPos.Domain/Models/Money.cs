using System.Globalization;

namespace MarketPos.Domain;

/// <summary>
/// Tutar yardımcıları: tutarlar kuruş cinsinden long olarak tutulur.
/// </summary>
public static class Money
{
    /// <summary>
    /// Fixed tr-TR culture, so output uses "." for thousands and "," for decimals whatever the
    /// machine's current culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kuruşu binlik ayırıcı + 2 ondalıkla yazar ("12.500,00").</summary>
    public static string Format(long cents) => ((decimal)cents / 100m).ToString("N2", Tr);

    /// <summary>Birim eki ile ("12.500,00 TL").</summary>
    public static string FormatWithUnit(long cents) => Format(cents) + " TL";

    /// <summary>Ondalık tutarı kuruşa çevirir (banker's değil, klasik 5'te yukarı).</summary>
    public static long FromDecimal(decimal value) =>
        (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Plain division with no rounding: 1250 becomes 12.50m, and negative cents give a negative
    /// amount.
    /// </summary>
    public static decimal ToDecimal(long cents) => cents / 100m;

    /// <summary>
    /// Metni kuruşa çözer ("12,50" → 1250); geçersiz metinde null.
    /// </summary>
    public static long? TryParse(string? input) => ScaledNumber.TryParse(input, 2);
}
