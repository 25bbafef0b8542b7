using System.Globalization;

namespace MarketPos.Domain;

internal static class ScaledNumber
{
    /// <summary>
    /// Computes 10^n; zero or a negative n gives 1.
    /// </summary>
    internal static long Pow10(int n)
    {
        long p = 1;
        for (int i = 0; i < n; i++) p *= 10;
        return p;
    }

    /// <summary>Metni <paramref name="decimals"/> ondalikli tam sayiya cevirir ("12,50", 2 → 1250).
    /// Ondalik ayirac ',' ya da '.'; ikisi birlikteyse sondaki ondalik, digeri binlik ayiractir
    /// (tr-TR "1.234,56"). Fazla ondalik yakina yuvarlanir; gecersiz metinde null.</summary>
    internal static long? TryParse(string? input, int decimals)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Ordinary and no-break spaces are removed, so "1 250" reads as 1250.
        string s = input.Trim().Replace(" ", "").Replace("\u00A0", "");
        int comma = s.LastIndexOf(',');
        int dot = s.LastIndexOf('.');
        // With both separators present, the last one is the decimal: "1.234,56" and "1,234.56"
        // both give 1234.56. A lone comma is always decimal, so "1,250" is 1.25.
        if (comma >= 0 && dot >= 0)
            s = comma > dot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (comma >= 0)
            s = s.Replace(',', '.');
        else if (dot >= 0 && s.IndexOf('.') != dot)
            s = s.Replace(".", ""); // yalniz binlik ayiraclar: "1.250.000"
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;
        try
        {
            // Values too large for long throw OverflowException, which is turned into null.
            return (long)Math.Round(value * Pow10(decimals), MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
