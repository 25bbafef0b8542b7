using System.Globalization;
using System.Text.RegularExpressions;

namespace MarketPos.Hardware.Detection;

/// <summary>
/// Windows cihaz kimliğinden USB VID/PID çıkarır (saf metin işleme).
/// </summary>
/// <remarks>
/// Windows; USB cihazlarda donanım kimliğini <c>USB\VID_xxxx&amp;PID_yyyy</c>, bileşik
/// cihazlarda <c>USB\VID_xxxx&amp;PID_yyyy&amp;MI_zz</c> (MI = çok arayüz indeksi) biçiminde
/// verir. Uyumlu kimlikler ise <c>Class_02&amp;SubClass_02</c> (CDC ACM)
/// gibi bir sınıf çiftiyle de geçebilir.
/// </remarks>
public static partial class UsbIdentityParser
{
    /// <summary>USB CDC sınıf kodu (ACM modem benzeri sanal seri port).</summary>
    public const int CdcClass = 0x02;

    /// <summary>CDC alt sınıfı: Abstract Control Model (ACM).</summary>
    public const int AcmSubClass = 0x02;

    /// <summary>Kimlik listesinden İLK geçerli VID/PID çiftini döndürür; yoksa <c>null</c>.</summary>
    public static UsbIdentity? FindIdentity(IEnumerable<string>? ids)
    {
        // A null list means there is no identity, not an error.
        if (ids is null) return null;
        foreach (var id in ids)
        {
            // Blank entries are skipped, and later entries still get checked.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var m = VidPidPattern().Match(id);
            // The first match in list order wins. For example, VID_1A2B&PID_3C4D gives (0x1A2B,
            // 0x3C4D).
            if (m.Success && TryHex(m.Groups["vid"].Value, out int vid) && TryHex(m.Groups["pid"].Value, out int pid))
                return new UsbIdentity(vid, pid);
        }
        return null;
    }

    /// <summary>Kimliklerdeki tüm <c>Class_xx&amp;SubClass_yy</c> arayüz sınıfları (yinelenenler atılmış).</summary>
    public static IReadOnlyList<UsbInterfaceClass> FindInterfaceClasses(IEnumerable<string>? ids)
    {
        // Null gives an empty list, so DeclaresCdc can call Any without a null check.
        if (ids is null) return Array.Empty<UsbInterfaceClass>();
        var found = new List<UsbInterfaceClass>();
        foreach (var id in ids)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            // Match reads only the first Class pair in each id.
            var m = ClassPattern().Match(id);
            if (!m.Success) continue;
            if (!TryHex(m.Groups["cls"].Value, out int cls) ||
                !TryHex(m.Groups["sub"].Value, out int sub)) continue;

            var entry = new UsbInterfaceClass(cls, sub);
            // Keeps first-seen order while dropping repeats.
            if (!found.Contains(entry)) found.Add(entry);
        }
        return found;
    }

    /// <summary>Kimliklerin arasında bir USB CDC (<c>Class_02&amp;SubClass_02</c>) ACM geçiyor mu?</summary>
    public static bool DeclaresCdc(IEnumerable<string>? compatibleIds) =>
        FindInterfaceClasses(compatibleIds).Any(e => e.Class == CdcClass && e.SubClass == AcmSubClass);

    /// <summary>
    /// The regex groups hold only 2 or 4 hex digits, so this cannot overflow.
    /// </summary>
    private static bool TryHex(string text, out int value) =>
        int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Unanchored and case-insensitive, so a trailing &amp;MI_zz or a lowercase vid_ still matches.
    /// </summary>
    [GeneratedRegex(@"VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VidPidPattern();

    [GeneratedRegex(@"Class_(?<cls>[0-9A-F]{2})&SubClass_(?<sub>[0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClassPattern();
}
