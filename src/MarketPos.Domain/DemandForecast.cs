namespace MarketPos.Domain;

/// <summary>
/// Satis/talep tahmini ve stok siparis politikasi - SAF mantik: gunluk tuketim serisi girdi ->
/// seviye, belirsizlik, emniyet stogu, siparis noktasi, onerilen siparis, deger sinifi ve
/// tahmin guveni.
/// Emniyet stogu: SS = Z x sqrt(L x s^2 + D^2 x stdL^2) (L = teslim suresi, s = gunluk std,
/// D = gunluk seviye, stdL = teslim suresi std).
/// </summary>
public static class DemandForecast
{
    /// <summary>EWMA yumusatma katsayisi (alpha) = 2 / (pencere + 1); pencere en az 1.</summary>
    public static double SmoothingFactor(int window) => 2d / (Math.Max(1, window) + 1);

    /// <summary>Hizmet duzeyi %'den normal-dagilim z katsayisi (<=80, <=90, <=95, <=98, ustu).</summary>
    public static double ServiceFactor(int servicePercent) => servicePercent switch
    {
        <= 80 => 0.84d,
        <= 90 => 1.28d,
        <= 95 => 1.65d,
        <= 98 => 2.05d,
        _ => 2.33d,
    };

    /// <summary>Gunluk tuketim seviyesi: seri ortalamasindan baslayan ustel agirlikli ortalama.</summary>
    public static double Level(IReadOnlyList<long> daily, int window)
    {
        if (daily.Count == 0) return 0d;
        // Window 3 gives alpha 0.5. A window of 0 or less acts as 1, so alpha is 1 and the level
        // equals the last value.
        var alpha = SmoothingFactor(window);
        // The series must run oldest to newest, because the last element weighs most. Example:
        // [10, 20] with alpha 0.5 starts at 15, then goes to 12.5, then 16.25.
        var level = daily.Average(x => (double)x);
        foreach (var x in daily)
            level = alpha * x + (1d - alpha) * level;
        return level;
    }

    /// <summary>Gunluk tuketimin standart sapmasi (N-1 ile bolunur); 2'den az veride 0.</summary>
    public static double StdDev(IReadOnlyList<long> daily)
    {
        // With fewer than 2 values the N-1 divisor would be zero or less.
        if (daily.Count < 2) return 0;
        var mean = daily.Average(x => (double)x);
        return Math.Sqrt(daily.Sum(x => (x - mean) * (x - mean)) / (daily.Count - 1));
    }

    /// <summary>Degiskenlik katsayisi = std / ortalama; veri yoksa veya ortalama 0 ise 0.</summary>
    public static double CoefficientOfVariation(IReadOnlyList<long> daily)
    {
        if (daily.Count == 0) return 0;
        var mean = daily.Average(x => (double)x);
        // A zero mean returns 0 instead of dividing by it.
        return mean > 0 ? StdDev(daily) / mean : 0;
    }

    /// <summary>Hafta-gunu katsayilari: o gunun ortalama tuketimi / genel gunluk ortalama,
    /// gozlem sayisina gore 1.00'e dogru cekilir. Veri olmayan gunler 1.00 kalir; 14 gunden
    /// az veride hepsi 1.00.</summary>
    public static double[] WeekdayFactors(IReadOnlyList<(DayOfWeek Gun, long Tuket)> daily)
    {
        var f = Enumerable.Repeat(1d, 7).ToArray();
        // Fewer than 14 days leaves every factor at 1.00, and so does a zero or negative mean.
        if (daily.Count < 14) return f;
        var genel = daily.Average(x => (double)x.Tuket);
        if (genel <= 0) return f;
        for (int i = 0; i < 7; i++) // index 0 = Pzt ... 6 = Paz
        {
            // DayOfWeek has Sunday as 0, so i = 0 maps to Monday and i = 6 maps to Sunday.
            var hedef = (DayOfWeek)((i + 1) % 7);
            var deg = daily.Where(x => x.Gun == hedef).Select(x => (double)x.Tuket).ToList();
            if (deg.Count == 0) continue;
            var o = deg.Average() / genel;
            // Az gozlemde katsayi 1.00'e dogru cekilir: guven = n / (n + 4)
            var guven = deg.Count / (deg.Count + 4.0);
            f[i] = 1d + guven * (o - 1d);
        }
        return f;
    }

    /// <summary>Baslangic tarihinden itibaren <paramref name="days"/> gunluk ufuk talebi:
    /// her gun icin seviye x o gunun hafta-gunu katsayisi (0 = Pazartesi ... 6 = Pazar).</summary>
    public static double HorizonDemand(double dailyLevel, double[] weekdayFactors, DateTime startDate, int days)
    {
        double toplam = 0;
        for (var i = 0; i < days; i++)
        {
            var g = startDate.AddDays(i);
            // Converts DayOfWeek to the Monday-first index: Sunday 0 becomes 6 and Monday 1
            // becomes 0. weekdayFactors must hold 7 entries, and days of 0 or less returns 0.
            int idx = ((int)g.DayOfWeek + 6) % 7;
            toplam += dailyLevel * weekdayFactors[idx];
        }
        return toplam;
    }

    /// <summary>Emniyet stogu = Z x sqrt(L x s^2 + D^2 x stdL^2).</summary>
    public static double SafetyStock(double z, double leadTimeDays, double leadTimeStdDev,
        double dailyLevel, double dailyStdDev)
    {
        var gunluk = leadTimeDays * dailyStdDev * dailyStdDev;                // L x s^2
        var talep = dailyLevel * dailyLevel * leadTimeStdDev * leadTimeStdDev; // D^2 x stdL^2
        // Max(0, ...) keeps Sqrt from returning NaN on a negative sum. Example: z 1.65, L 4, s 3,
        // D 10, stdL 1 gives 36 + 100 = 136; the square root is about 11.66, so SS is about 19.24.
        return z * Math.Sqrt(Math.Max(0, gunluk + talep));
    }

    /// <summary>Siparis noktasi = teslim suresi x gunluk seviye + emniyet stogu.</summary>
    public static double ReorderPoint(double leadTimeDays, double dailyLevel, double safetyStock) =>
        leadTimeDays * dailyLevel + safetyStock;

    /// <summary>Onerilen siparis = ufuk talebi + emniyet stogu - elde - yolda (en az 0).</summary>
    public static double SuggestedOrder(double horizonDemand, double safetyStock,
        long onHandMilli, long onOrderMilli) =>
        Math.Max(0, horizonDemand + safetyStock - onHandMilli - onOrderMilli);

    /// <summary>Eldeki stogun kac gun yetecegi; gunluk seviye 0 veya negatifse null.</summary>
    public static double? DaysOfSupply(long onHandMilli, double dailyLevel) =>
        dailyLevel > 0 ? onHandMilli / dailyLevel : null;

    public enum DemandPattern { Duzenli, Dalgali, Duzensiz }

    /// <summary>CV'den tuketim deseni: CV &lt; 0.5 Duzenli, &lt; 1.0 Dalgali, diger Duzensiz.</summary>
    public static DemandPattern Pattern(double cv) =>
        cv < 0.5 ? DemandPattern.Duzenli :
        cv < 1.0 ? DemandPattern.Dalgali :
        DemandPattern.Duzensiz;

    public enum ValueClass { A, B, C }

    /// <summary>Azalan sirali ciro listesinden deger sinifi: kumulatif pay %70'e kadar A,
    /// %95'e kadar B, ustu C. Toplam ciro 0 veya negatifse hepsi C.</summary>
    public static ValueClass[] Classify(IReadOnlyList<long> revenueDescending)
    {
        var sonuc = new ValueClass[revenueDescending.Count];
        // The input must already be sorted by descending revenue, and the result follows the input
        // order.
        var toplam = revenueDescending.Sum();
        if (toplam <= 0)
        {
            Array.Fill(sonuc, ValueClass.C);
            return sonuc;
        }
        long kumulatif = 0;
        for (int i = 0; i < revenueDescending.Count; i++)
        {
            kumulatif += revenueDescending[i];
            var oran = 100.0 * kumulatif / toplam;
            // Example: 50, 30, 20 give cumulative shares of 50%, 80% and 100%, so A, B, C. An item
            // that crosses 70% is B even if it starts below 70%.
            sonuc[i] = oran <= 70 ? ValueClass.A : oran <= 95 ? ValueClass.B : ValueClass.C;
        }
        return sonuc;
    }

    /// <summary>Tahmin guveni (0-100): veri kapsami (28 gunde tam), tuketim duzeni (CV) ve
    /// stoksuz gun orani ile hesaplanir.</summary>
    public static int Confidence(int dayCount, double cv, int stockoutDays)
    {
        if (dayCount <= 0) return 0;
        var kapsam = Math.Min(1d, dayCount / 28d);                       // 28 gunde tam
        // A CV of 1.5 or more gives regularity 0, which leaves only the 0.35 floor.
        var duzen = Math.Max(0, 1d - cv / 1.5);                            // CV arttikca duser
        var stoksuzOran = dayCount > 0 ? Math.Min(1d, stockoutDays / (double)dayCount) : 0;
        // Example: 14 days, CV 0.3 and 2 stockout days give coverage 0.5 and regularity 0.8. Then
        // 100 x 0.5 x 0.87 x (1 - 0.5/7) is about 40.
        return (int)Math.Round(Math.Clamp(100d * kapsam * (0.35 + 0.65 * duzen) * (1 - 0.5 * stoksuzOran), 0, 100));
    }
}
