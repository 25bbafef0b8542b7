namespace MarketPos.Domain;

/// <summary>
/// QR/karekod okuyucu verisinden barkod kodunu ayıklar: GS1 (01) GTIN alanı,
/// FNC1 (GS, U+001D) ayırıcılı ham akış ya da URL'deki barkod parametresi veya son
/// yol parçası. Hiçbiri bulunamazsa ham okuma döner.
/// </summary>
public static class QrPayload
{
    private const char GroupSeparator = (char)0x1D;

    public static string ExtractCode(string payload)
    {
        var payloadText = payload.Trim();
        if (payloadText.Length == 0) return payloadText;
        // GS1 data wins over a URL. The raw text is returned when neither yields a code.
        return TryGs1(payloadText) ?? TryUrl(payloadText) ?? payloadText;
    }

    private static string? TryGs1(string text)
    {
        var at = text.IndexOf("(01)", StringComparison.Ordinal);
        // Once "(01)" is present, a missing 14-digit GTIN returns null without trying the FNC1
        // split.
        if (at >= 0) return Digits(text[(at + 4)..], 14) is { } code ? Normalize(code) : null;
        // FNC1 ayırıcılı ham akış: 01 ile başlayan parça GTIN'dir.
        foreach (var part in text.Split(GroupSeparator))
        {
            // The first part starting with "01" and followed by 14 digits wins. Characters beyond
            // those 14 are ignored.
            if (part.StartsWith("01", StringComparison.Ordinal) && Digits(part[2..], 14) is { } gtin) return Normalize(gtin);
        }
        return null;
    }

    private static string? TryUrl(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            // Parameter names are matched case-insensitively after unescaping, and the first valid
            // one wins.
            if (kv.Length == 2 && Uri.UnescapeDataString(kv[0]).ToLowerInvariant() is "gtin" or "barkod" or "barcode" or "ean" or "sku"
                && Uri.UnescapeDataString(kv[1]).Trim() is { } value && LooksLikeBarcode(value)) return Normalize(value);
        }
        var tail = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return tail is not null && LooksLikeBarcode(tail) ? Normalize(tail) : null;
    }

    // 14 haneli GTIN sıfırla başlıyorsa baştaki sıfır atılarak EAN-13 elde edilir.
    private static string Normalize(string code)
    {
        var trimmed = code.TrimStart('0');
        // For example, "00012345678905" becomes "0012345678905", because only one zero is dropped.
        // An all-zero code is returned unchanged.
        return trimmed.Length == 0 ? code : code.Length == 14 && trimmed.Length <= 13 ? code[1..] : code;
    }
    private static string? Digits(string text, int length) =>
        text.Length < length || !text[..length].All(char.IsAsciiDigit) ? null : text[..length];
    /// <summary>
    /// Accepts only 8 to 14 ASCII digits.
    /// </summary>
    private static bool LooksLikeBarcode(string text) => text.Length is >= 8 and <= 14 && text.All(char.IsAsciiDigit);
}
