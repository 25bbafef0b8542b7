namespace MarketPos.Domain;

/// <summary>
/// Calisma suresi hesaplari: gunluk 11 saat (660 dk), haftalik 45 saat
/// (2700 dk) ve yillik 270 saat (16200 dk) fazla calisma siniri, gece
/// calismasi, ara dinlenme ve fazla mesai ucreti.
/// </summary>
public static class WorkTime
{
    /// <summary>
    /// Calculate compares this limit with worked minutes after the break, not with the raw span.
    /// </summary>
    public const int DailyLimitMinutes = 660;
    public const int WeeklyNormalMinutes = 2700;
    public const int YearlyOvertimeLimitMinutes = 16200;

    /// <summary>
    /// Counts minutes inside 20:00–06:00 windows. For example, 22:00 to 07:00 the next day gives
    /// 480.
    /// </summary>
    public static int NightMinutes(DateTime start, DateTime end)
    {
        if (end <= start)
        {
            return 0;
        }
        var minutes = 0;
        // Each calendar day adds its window from 20:00 to 06:00 the next day. The last day's
        // window may start after end and add 0.
        for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
        {
            var nightFrom = day.AddHours(NightStartHour);
            var nightTo = day.AddDays(1).AddHours(NightEndHour);
            minutes += OverlapMinutes(start, end, nightFrom, nightTo);
            // The first day's 00:00–06:00 belongs to the previous night, which no loop day covers.
            // It is added once, here.
            if (day == start.Date)
            {
                minutes += OverlapMinutes(start, end, day, day.AddHours(NightEndHour));
            }
        }
        return minutes;
    }

    private static int OverlapMinutes(DateTime aFrom, DateTime aTo, DateTime bFrom, DateTime bTo)
    {
        var from = aFrom > bFrom ? aFrom : bFrom;
        var to = aTo < bTo ? aTo : bTo;
        // The overlap is rounded to whole minutes, half away from zero, so 30 seconds counts as 1
        // minute.
        return to > from ? (int)Math.Round((to - from).TotalMinutes, MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>Gece calismasi 20:00-06:00 arasidir; gece postasi 7.5 saati (450 dk) asamaz.</summary>
    public const int NightStartHour = 20;
    public const int NightEndHour = 6;
    public const int NightLimitMinutes = 450;

    /// <summary>
    /// Only night minutes are compared. A long shift stays within the limit if at most 450 of its
    /// minutes fall at night.
    /// </summary>
    public static bool ExceedsNightLimit(DateTime start, DateTime end) =>
        NightMinutes(start, end) > NightLimitMinutes;

    /// <summary>Aylik maas/saat katsayisi — 30 gun × 7.5 saat = 225 saat/ay.</summary>
    public const int MonthlyHours = 225;

    /// <summary>
    /// Fazla calisma %50 zamli odenir.
    /// </summary>
    public const decimal OvertimeMultiplier = 1.5m;

    /// <summary>
    /// Ara dinlenme: 4 saate kadar 15 dk, 7.5 saate kadar 30 dk, 7.5 saat
    /// ustu icin 60 dk.
    /// </summary>
    public static int RequiredBreakMinutes(int totalMinutes) =>
        totalMinutes switch
        {
            <= 0 => 0,
            <= 240 => 15,
            <= NightLimitMinutes => 30,
            _ => 60,
        };

    public static WorkDay Calculate(DateTime start, DateTime end, int? recordedBreakMinutes = null)
    {
        // The span is rounded to whole minutes before any check.
        var total = (int)Math.Round((end - start).TotalMinutes, MidpointRounding.AwayFromZero);
        // A zero or reversed span gives an empty day rather than negative time.
        if (total <= 0)
        {
            return new WorkDay(0, 0, 0, false);
        }
        // A missing or negative break counts as 0. The break is capped at the span, so worked is
        // never negative. RequiredBreakMinutes is not applied here.
        var breakMinutes = Math.Max(0, recordedBreakMinutes ?? 0);
        breakMinutes = Math.Min(breakMinutes, total);
        var worked = total - breakMinutes;
        // Exactly 660 worked minutes is still within the daily limit.
        return new WorkDay(total, breakMinutes, worked, worked > DailyLimitMinutes);
    }

    /// <summary>Haftanin baslangici: Pazartesi 00:00.</summary>
    public static DateTime StartOfIsoWeek(DateTime date)
    {
        // DayOfWeek puts Sunday at 0. Mapping it to 7 makes Sunday go back 6 days to Monday, and
        // Monday stays put.
        var day = date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
        return date.Date.AddDays(1 - day);
    }

    /// <summary>Haftalik fazla mesai — 45 saati asan kisim.</summary>
    public static int OvertimeMinutes(int weeklyWorkedMinutes) =>
        Math.Max(0, weeklyWorkedMinutes - WeeklyNormalMinutes);

    /// <summary>Bir sonraki yarim saate yukari yuvarlanir (10 dk → 30 dk, 40 dk → 60 dk).</summary>
    public static int RoundOvertimeMinutes(int minutes)
    {
        if (minutes <= 0)
        {
            return 0;
        }
        // Only the part past the last full hour is rounded. 70 becomes 90, 95 becomes 120, and 120
        // stays 120.
        var r = minutes % 60;
        return r == 0 ? minutes : r > 30 ? minutes - r + 60 : minutes - r + 30;
    }

    public static int OvertimeMinutesRounded(int weeklyWorkedMinutes) =>
        RoundOvertimeMinutes(OvertimeMinutes(weeklyWorkedMinutes));

    /// <summary>
    /// Haftalik (45 saati asan) ve gunluk (11 saati asan) fazla mesaiden
    /// buyuk olan kabul edilir; ikisi toplanmaz.
    /// </summary>
    public static int WeeklyOvertimeMinutes(int weeklyWorkedMinutes, IEnumerable<int> dailyWorkedMinutesInWeek)
    {
        // Example: a 2760-minute week gives 60, while days of 720 and 700 give 60 + 40 = 100. The
        // result is 100.
        var fromWeek = OvertimeMinutes(weeklyWorkedMinutes);
        var fromDays = dailyWorkedMinutesInWeek.Sum(worked => Math.Max(0, worked - DailyLimitMinutes));
        return Math.Max(fromWeek, fromDays);
    }

    public static int WeeklyOvertimeMinutesRounded(int weeklyWorkedMinutes, IEnumerable<int> dailyWorkedMinutesInWeek) =>
        RoundOvertimeMinutes(WeeklyOvertimeMinutes(weeklyWorkedMinutes, dailyWorkedMinutesInWeek));

    /// <summary>Gunluk 11 saati asan gun sayisi.</summary>
    public static int DailyLimitViolationDays(IEnumerable<(DateTime LocalDay, int WorkedMinutes)> shiftsByLocalDay) =>
        shiftsByLocalDay.GroupBy(x => x.LocalDay)
            .Count(g => g.Sum(x => x.WorkedMinutes) > DailyLimitMinutes);

    /// <summary>
    /// Yillik fazla calisma tavaninin (270 saat = 16200 dk) kullanilan yuzdesi.
    /// </summary>
    public static int YearlyOvertimeUsedPercent(int yearlyOvertimeMinutes) =>
        yearlyOvertimeMinutes <= 0
            ? 0
            : (int)Math.Round(yearlyOvertimeMinutes * 100.0 / YearlyOvertimeLimitMinutes);

    /// <summary>
    /// Exactly 16200 minutes is not an excess.
    /// </summary>
    public static bool ExceedsYearlyOvertime(int yearlyOvertimeMinutes) =>
        yearlyOvertimeMinutes > YearlyOvertimeLimitMinutes;

    /// <summary>270 saatlik fazla calisma tavanina kalan sure (dakika, 0'in altina inmez).</summary>
    public static int RemainingYearlyOvertimeMinutes(int yearlyOvertimeMinutes) =>
        Math.Max(0, YearlyOvertimeLimitMinutes - Math.Max(0, yearlyOvertimeMinutes));

    /// <summary>
    /// Fazla calisma ucreti — dakika × saatlik ucret × %50 zam / 60.
    /// Dakika veya saatlik ucret pozitif degilse 0.
    /// </summary>
    public static long OvertimePayCents(int overtimeMinutes, long hourlyRateCents)
    {
        if (overtimeMinutes <= 0 || hourlyRateCents <= 0)
        {
            return 0;
        }
        // For example, 120 minutes at 10000 cents per hour gives 120×10000×1.5/60 = 30000 cents.
        return (long)Math.Round(
            (decimal)overtimeMinutes * hourlyRateCents * OvertimeMultiplier / 60m,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>Donemdeki haftalarin fazla mesai ucretleri toplami.</summary>
    public static long OvertimePayCentsForPeriod(IEnumerable<(int WeeklyOvertimeMinutes, long HourlyRateCents)> weeks) =>
        weeks.Sum(week => OvertimePayCents(week.WeeklyOvertimeMinutes, week.HourlyRateCents));

    /// <summary>Aylik maastan saatlik ucret — 225 saat/ay (30 × 7.5).</summary>
    public static long HourlyRateCents(long monthlySalaryCents) =>
        monthlySalaryCents <= 0
            ? 0
            : (long)Math.Round(
                (decimal)monthlySalaryCents / MonthlyHours,
                MidpointRounding.AwayFromZero);
}
