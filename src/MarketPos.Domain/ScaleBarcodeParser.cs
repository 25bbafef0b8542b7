using System.Globalization;

namespace MarketPos.Domain;

/// <summary>Tarti barkodu cozucu.
///
/// prefix || code(codeLength) || value(valueLength) ornegi:
///   "21" || "00001" || "01050" = "210000101050"
/// Agirlik: 1050 g. Fiyat: 1050 kurus = 10.50 TL odenecek tutar.</summary>
public static class ScaleBarcodeParser
{
    /// <summary>Verilen barkod istenen formata uyuyor mu? Uyuyorsa (code, value)
    /// ile bir ScaleBarcode; uymuyorsa null (cagiran normal barkod aramasina
    /// devam eder). Trim: tarti okuyucular sonuna satir sonu karakteri
    /// koyabilir.</summary>
    public static ScaleBarcode? TryParse(string barcode, ScaleBarcodeFormat format)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        string bc = barcode.Trim();
        // Length and prefix must match exactly. A mismatch returns null so ordinary barcodes can
        // still be looked up.
        if (bc.Length != format.TotalLength) return null;
        if (!bc.StartsWith(format.Prefix, StringComparison.Ordinal)) return null;
        // Only 0-9 pass, so the code is plain digits and the value parses with NumberStyles.None.
        if (!bc.All(char.IsAsciiDigit)) return null;
        if (format.ValidateCheckDigit)
        {
            // EAN-13 mod-10 kontrolu yalnizca 13 haneli barkodlarda gecerlidir.
            if (bc.Length != 13 || !IsValidEan13(bc)) return null;
        }
        int codeStart = format.Prefix.Length;
        string code = bc.Substring(codeStart, format.CodeLength);
        string valueText = bc.Substring(codeStart + format.CodeLength, format.ValueLength);
        if (!long.TryParse(valueText, NumberStyles.None, CultureInfo.InvariantCulture, out long value)) return null;
        // A zero weight or price yields null.
        if (value <= 0) return null;
        return new ScaleBarcode(code, value, format.ValueKind);
    }

    /// <summary>Cozulmus barkodu sepet satirina cevirir: (quantityMilli,
    /// lineTotalCents). Agirlikta miktar gramdan, tutar birim fiyattan; fiyatta
    /// tutar barkoddan, miktar = (fiyat * 1000) / birimFiyat (yakina yuvarlanir).</summary>
    public static (long quantityMilli, long lineTotalCents) Resolve(ScaleBarcode parsed, long unitPriceCents)
    {
        if (parsed.ValueKind == ScaleValueKind.Weight)
        {
            // Grams map one to one to milli units. A five-digit value fits the int cast.
            long milli = Quantity.FromGrams((int)parsed.Value);
            return (milli, Quantity.LineTotal(unitPriceCents, milli));
        }
        // Fiyat: lineTotal = value, qty = round(value * 1000 / unit).
        if (unitPriceCents <= 0) return (0, parsed.Value);
        // 1050 cents at a unit price of 2100 gives 500 milli.
        long qty = (long)Math.Round(
            (decimal)parsed.Value * Quantity.Scale / unitPriceCents,
            MidpointRounding.AwayFromZero);
        return (qty, parsed.Value);
    }

    /// <summary>EAN-13 mod-10 check digit kontrolu: ilk 12 hanenin agirlik
    /// 1,3,1,3,... kuralli toplamindan 10 - (toplam mod 10) degeri, son hane
    /// (13.) olmali.</summary>
    public static bool IsValidEan13(string code)
    {
        if (code.Length != 13) return false;
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int digit = code[i] - '0';
            if (digit < 0 || digit > 9) return false;
            // Even positions weigh 1 and odd positions weigh 3.
            sum += (i % 2 == 0) ? digit : digit * 3;
        }
        // The outer % 10 maps a sum ending in 0 to check digit 0 rather than 10.
        int calc = (10 - sum % 10) % 10;
        return calc == code[12] - '0';
    }
}
