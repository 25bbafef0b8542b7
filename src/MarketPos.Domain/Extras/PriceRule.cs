namespace MarketPos.Domain;

/// <summary>Fiyat kurali (price_rule satiri). Tutarlar kurus, miktarlar milli.</summary>
public sealed class PriceRule
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public RuleKind Kind { get; set; }
    /// <summary>Percent: yuzde; Amount/FixedPrice: kurus.</summary>
    public long Value { get; set; }
    public int BuyQuantity { get; set; }
    public int PayQuantity { get; set; }
    public RuleTarget Target { get; set; } = RuleTarget.All;
    public long? TargetId { get; set; }
    public RuleScope Scope { get; set; }
    public string? ScopeValue { get; set; }
    /// <summary>Gecerlilik tarihleri (yerel, dahil); null = sinirsiz.</summary>
    public DateTime? StartsOn { get; set; }
    public DateTime? EndsOn { get; set; }
    /// <summary>Gun icindeki dakika penceresi [baslangic, bitis); bitis &lt; baslangic ise gece yarisini asar.</summary>
    public int? StartMinute { get; set; }
    public int? EndMinute { get; set; }
    /// <summary>Gun maskesi: bit 0 = Pazartesi ... bit 6 = Pazar (ISO sira); 0 = her gun.</summary>
    public int Weekdays { get; set; }
    public long MinQuantityMilli { get; set; }
    public long MinAmountCents { get; set; }
    /// <summary>
    /// PriceRuleEngine evaluates lower values first.
    /// </summary>
    public int Priority { get; set; }
    /// <summary>
    /// When false and this rule gives a discount, no later rule applies to the same line.
    /// </summary>
    public bool Stackable { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Kural verilen yerel anda gecerli mi: aktif, tarih araligi, gun maskesi, dakika penceresi.</summary>
    public bool AppliesNow(DateTime localNow)
    {
        if (!IsActive) return false;
        // Only the date parts are compared, so both bounds are inclusive whole days.
        if (StartsOn is { } starts && localNow.Date < starts.Date) return false;
        if (EndsOn is { } ends && localNow.Date > ends.Date) return false;

        if (Weekdays != 0)
        {
            // Maps Monday to Sunday onto 1 to 7. Example: mask 31 (bits 0 to 4) allows Monday to
            // Friday.
            int isoDay = localNow.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)localNow.DayOfWeek;
            if ((Weekdays & (1 << (isoDay - 1))) == 0) return false;
        }

        // The window is used only when both minutes are set and differ; equal minutes mean the
        // whole day.
        if (StartMinute is { } from && EndMinute is { } to && from != to)
        {
            int minute = localNow.Hour * 60 + localNow.Minute;
            // Example: 1320 to 120 (22:00 to 02:00) includes 23:30 and 01:59 but not 02:00.
            bool inside = from < to
                ? minute >= from && minute < to
                : minute >= from || minute < to; // gece yarisini asan pencere
            if (!inside) return false;
        }
        return true;
    }
}
