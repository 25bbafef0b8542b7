using System.Globalization;

namespace MarketPos.Domain;

/// <summary>
/// Ürün adlarını Türkçe kurallarıyla, her kelimenin ilk harfi büyük olacak biçime getirir.
/// </summary>
public static class ProductNameNormalizer
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // A null separator splits on any whitespace, so runs of spaces, tabs or newlines collapse
        // to one space.
        var parts = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            // Turkish casing maps 'I' to 'ı' and 'i' to 'İ', so "iSTANBUL" becomes "İstanbul".
            var lower = parts[i].ToLower(Turkish);
            parts[i] = char.ToUpper(lower[0], Turkish) + lower[1..];
        }
        return string.Join(' ', parts);
    }
}
