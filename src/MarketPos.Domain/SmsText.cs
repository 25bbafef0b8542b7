namespace MarketPos.Domain;

/// <summary>
/// SMS karakter ve parca hesabi: GSM-7 (160 / 153) veya UCS-2 (70 / 67).
/// GSM-7'nin kacis tablosundaki semboller (^ { } \ [ ~ ] | €) iki karakter
/// yer tutar. Metinde GSM-7 disi bir karakter varsa mesaj UCS-2 sayilir.
/// </summary>
public static class SmsText
{
    public const int Gsm7Single = 160;
    public const int Gsm7Multi = 153;
    public const int Ucs2Single = 70;
    public const int Ucs2Multi = 67;

    // GSM 03.38 7-bit temel karakter tablosu.
    private const string Gsm7 =
        "@£$¥èéùìòÇØøÅå_ÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§ΔΦΓΛΩΠΨΣΘΞ¿abcdefghijklmnopqrstuvwxyzäöñüà\n\r";

    // GSM-7 kacis tablosundaki semboller; her biri iki karakter yer tutar.
    private const string Gsm7Escaped = "^{}\\[~]|€";

    /// <summary>
    /// Characters in neither table make the whole text UCS-2. That includes ç, ğ, ı and ş, so run
    /// ToGsm7 first to keep the GSM-7 limits.
    /// </summary>
    public static bool IsGsm7(string text) =>
        text.All(ch => Gsm7.Contains(ch) || Gsm7Escaped.Contains(ch));

    /// <summary>
    /// GSM-7 metinde kacisli semboller 2, digerleri 1 sayilir. GSM-7 disi
    /// metinde string uzunlugu doner (surrogate cifti 2 sayilir).
    /// </summary>
    public static int Length(string text) =>
        IsGsm7(text)
            ? text.Sum(ch => Gsm7Escaped.Contains(ch) ? 2 : 1)
            : text.Length;

    /// <summary>
    /// Empty or null text is 0 parts. For example, 161 GSM-7 characters give (161+152)/153 = 2
    /// parts, and 71 UCS-2 characters give (71+66)/67 = 2 parts.
    /// </summary>
    public static int PartCount(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var gsm = IsGsm7(text);
        var len = Length(text);
        var single = gsm ? Gsm7Single : Ucs2Single;
        if (len <= single) return 1;
        // Each part of a multipart message gives up room to the concatenation header, hence 153
        // and 67 instead of 160 and 70.
        var multi = gsm ? Gsm7Multi : Ucs2Multi;
        return (len + multi - 1) / multi;
    }

    public static string ToGsm7(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Only the Turkish letters in Replacements are mapped. Other non-GSM-7 characters pass
            // through, so the result can still count as UCS-2.
            sb.Append(Replacements.TryGetValue(ch, out var mapped) ? mapped : ch);
        }
        return sb.ToString();
    }

    private static readonly Dictionary<char, char> Replacements = new()
    {
        ['ç'] = 'c', ['Ç'] = 'C',
        ['ğ'] = 'g', ['Ğ'] = 'G',
        ['ı'] = 'i', ['İ'] = 'I',
        ['ş'] = 's', ['Ş'] = 'S',
        ['ö'] = 'o', ['Ö'] = 'O',
        ['ü'] = 'u', ['Ü'] = 'U',
    };

    /// <summary>
    /// TR cep numarasini SMS gonderimi icin "90" + 5XXXXXXXXX bicimine getirir;
    /// rakam disi karakterler atilir. Gecerli bir cep numarasi cikmazsa null doner.
    /// </summary>
    public static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // The 00 international prefix is dropped so that 0090... is handled like 90....
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        // 5xxxxxxxxx gets "90" in front and 05xxxxxxxxx gets "9". Any other length or prefix
        // becomes empty.
        digits = digits.Length switch
        {
            10 when digits[0] == '5' => "90" + digits,
            11 when digits.StartsWith("05", StringComparison.Ordinal) => "9" + digits,
            12 when digits.StartsWith("90", StringComparison.Ordinal) => digits,
            _ => string.Empty,
        };
        // This check drops empty results and 90-prefixed numbers whose next digit is not 5.
        return digits.Length == 12 && digits[2] == '5' ? digits : null;
    }
}
