using System.Globalization;

namespace MarketPos.Domain;

/// <summary>Fiyat listesi (price_list satiri). Istege bagli happy-hour penceresi
/// ("SS:DD" baslangic/bitis, gunler ISO numaralari "1,2,...7"; bos = her gun).</summary>
public sealed class PriceList
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? HappyHourBaslangic { get; set; }
    public string? HappyHourBitis { get; set; }
    public string? HappyHourGunler { get; set; }

    /// <summary>Happy-hour penceresi tanimliysa ve yerel an icindeyse true. Pencere
    /// [baslangic, bitis) araligidir; bitis baslangictan kucukse gece yarisini asar.
    /// Penceresi olmayan liste otomatik uygulanmaz (false).</summary>
    public bool HappyHourActiveNow(DateTime localNow)
    {
        // Both ends must be exact "HH:mm". A missing or malformed end disables the window instead
        // of throwing.
        if (!TryMinute(HappyHourBaslangic, out int from) || !TryMinute(HappyHourBitis, out int to)) return false;
        if (!string.IsNullOrWhiteSpace(HappyHourGunler))
        {
            // DayOfWeek numbers Sunday as 0, while ISO uses 7. Monday to Saturday already match
            // 1..6.
            int isoDay = localNow.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)localNow.DayOfWeek;
            // Entries are trimmed and compared as text, so " 3" matches Wednesday but "03" never
            // matches.
            bool today = HappyHourGunler.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Any(d => d == isoDay.ToString(CultureInfo.InvariantCulture));
            if (!today) return false;
        }
        // Minute of the day, 0..1439; seconds are ignored.
        int minute = localNow.Hour * 60 + localNow.Minute;
        // Equal start and end give an empty window, not a full day.
        if (from == to) return false;
        // For 22:00-02:00, from is 1320 and to is 120. Then 23:30 (1410) and 01:00 (60) are
        // inside, and 02:00 (120) is not.
        return from < to
            ? minute >= from && minute < to
            : minute >= from || minute < to;
    }

    /// <summary>
    /// Converts "HH:mm" to minutes since midnight, e.g. "13:45" gives 825. Null or bad text returns
    /// false with minute 0.
    /// </summary>
    private static bool TryMinute(string? hhmm, out int minute)
    {
        minute = 0;
        if (!TimeOnly.TryParseExact(hhmm, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return false;
        minute = time.Hour * 60 + time.Minute;
        return true;
    }
}
