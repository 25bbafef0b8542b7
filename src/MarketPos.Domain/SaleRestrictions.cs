namespace MarketPos.Domain;

/// <summary>Satis kisitlari: alkollu icki 22:00-06:00 arasi satilamaz,
/// yas kisitli urunlerde yas kontrolu istenir. Kurallar 4250 sayili Kanun (m.6)
/// ile ayni pencereyi kullanir.</summary>
public static class SaleRestrictions
{
    /// <summary>Alkol yasagi baslangic saati (yerel, dahil). 4250/m.6.</summary>
    public const int NightBanStartHour = 22;
    /// <summary>Alkol yasagi bitis saati (yerel, dahil degil). 4250/m.6.</summary>
    public const int NightBanEndHour = 6;

    public static RestrictionCheck Check(Product product, DateTime localNow)
    {
        // The hour ban is checked first, so an age-restricted alcohol item at night is blocked
        // without an age prompt.
        if (product.HourRestricted && IsWithinNightBan(localNow))
        {
            return RestrictionCheck.Blocked(
                $"Alkollu icki {NightBanStartHour:00}:00-{NightBanEndHour:00}:00 arasi satilamaz " +
                "(4250 sayili Kanun m.6).");
        }
        return product.AgeRestricted
            ? RestrictionCheck.AgeOnly()
            : RestrictionCheck.Free;
    }

    /// <summary>
    /// The window wraps past midnight and only the hour is compared. 21:59 and 06:00 are allowed;
    /// 22:00 through 05:59 are banned.
    /// </summary>
    public static bool IsWithinNightBan(DateTime localNow) =>
        localNow.Hour >= NightBanStartHour || localNow.Hour < NightBanEndHour;
}
