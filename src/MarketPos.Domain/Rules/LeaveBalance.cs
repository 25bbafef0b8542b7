namespace MarketPos.Domain;

/// <summary>Annual leave entitlement by the year of service at a given date.</summary>
public static class LeaveBalance
{
    public static int Entitlement(DateTime hiredOn, DateTime asOf, DateTime? birthDate = null)
    {
        var h = hiredOn.Date;
        var at = asOf.Date;
        // Nothing is owed before the first anniversary.
        if (at < h.AddYears(1)) return 0;
        // On the fifth anniversary itself the entitlement is still 14. It is 20 from the next day
        // and 26 from the fifteenth anniversary.
        var days = at <= h.AddYears(5) ? 14 : at < h.AddYears(15) ? 20 : 26;

        if (birthDate is { } b)
        {
            var bd = b.Date;
            bool underAge = at < bd.AddYears(19);
            bool overAge = at >= bd.AddYears(50);
            // Staff under 19 or aged 50 and over get at least 20 days. This only applies after the
            // first year, because earlier dates have already returned 0.
            if (underAge || overAge) days = Math.Max(days, 20);
        }

        return days;
    }

    /// <summary>Whole years completed between the two dates; 0 when the end precedes the start.</summary>
    public static int CompletedYears(DateTime from, DateTime to)
    {
        if (to < from) return 0;
        var years = to.Year - from.Year;
        if (to.Month < from.Month || (to.Month == from.Month && to.Day < from.Day)) years--;
        return Math.Max(0, years);
    }

    /// <summary>
    /// Counts both ends, so the same day gives 1.
    /// </summary>
    public static int DayCount(DateTime startsOn, DateTime endsOn) =>
        endsOn.Date < startsOn.Date ? 0 : (endsOn.Date - startsOn.Date).Days + 1;
}
