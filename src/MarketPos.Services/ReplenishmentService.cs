/*
 * Builds a per-product restocking report from sales history. Build reads every input it needs from
 * the forecast repository once: window demand, an earlier baseline period, revenue, open orders,
 * stockout days, last supplier and lead times. For each product it fills a daily demand series and
 * uses DemandForecast to derive level, safety stock, horizon need and an order size. Decide then
 * picks one action, and a summary counts actions and totals costs. Build uses both repositories
 * with the null-forgiving operator, so the instance must come from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>Ne kadar sipariş edilmeli — gelecegi tahmin eden karar destek motoru.</summary>
public sealed class ReplenishmentService
{
    /// <summary>
    /// Declared nullable, but the only constructor assigns both, and Build relies on that.
    /// </summary>
    private readonly ForecastRepository? _forecasts;
    private readonly SettingsRepository? _settings;

    /// <summary>Teslimat suresi kaydi yokken kabul edilen varsayilan gun sayisi.</summary>
    public const double FallbackLeadTimeDays = 3;

    /// <summary>Stok bu kadar gunden fazla yetiyorsa "fazla stok" sayilir, ayar: <c>oneri.fazlaStokGun</c>.</summary>
    public const int DefaultOverstockDays = 45;

    public ReplenishmentService(ForecastRepository forecasts, SettingsRepository settings)
    {
        _forecasts = forecasts;
        _settings = settings;
    }

    /// <summary>Her aktif urun icin aksiyon, miktar ve nedenini hesaplar.</summary>
    public ReplenishmentResult Build(int windowDays = 28, int horizonDays = 10,
        int servicePercent = 95, long? groupId = null, DateTime? nowLocal = null)
    {
        // Out-of-range inputs are pulled into range instead of rejected, so windowDays 3 becomes 7
        // and horizonDays 0 becomes 1.
        windowDays = Math.Clamp(windowDays, 7, 365);
        horizonDays = Math.Clamp(horizonDays, 1, 90);
        var now = nowLocal ?? DateTime.Now;
        var today = now.Date;
        var fromDate = today.AddDays(-windowDays);
        // If the first sale is newer than the window start, the window shrinks to it. A first sale
        // 5 days ago turns a 28-day window into 5 history days. Max(1, ...) keeps a first sale
        // today from giving 0.
        var firstSale = _forecasts!.FirstSaleDate();
        if (firstSale is { } earliest && earliest > fromDate) fromDate = earliest;
        var historyDays = Math.Max(1, (int)(today - fromDate).TotalDays); // bugun kapanmadi
        var rows = _forecasts.Products(groupId);
        var demand = _forecasts.DailyDemand(fromDate, today.AddDays(1));
        // Karsilastirma icin bir onceki esit uzunluktaki donem; gecmis bu
        // donemi kapsamiyorsa bos kalir.
        var baseStart = fromDate.AddDays(-historyDays);
        // True when there is no sales history or when history reaches back to the baseline start.
        // Otherwise the baseline stays empty instead of counting days before any sale as zero
        // demand.
        var observed = firstSale is not { } histStart || baseStart >= histStart;
        var demandBase = observed
            ? _forecasts.DailyDemand(baseStart, fromDate)
            : new Dictionary<long, List<DemandDay>>();
        var revenue = _forecasts.RevenueByProduct(fromDate, today.AddDays(1));
        var onOrder = _forecasts.OnOrder();
        var stockoutDays = _forecasts.StockoutDays(fromDate, today.AddDays(1));
        var lastSupplier = _forecasts.LastSupplier();
        var leadTimes = BuildLeadTimes(_forecasts.LeadTimes());
        var zFactor = DemandForecast.ServiceFactor(servicePercent);
        // The overstock threshold can be changed through settings and falls back to 45 days.
        var overstockDays = _settings!.GetInt("oneri.fazlaStokGun", DefaultOverstockDays);

        // Classify gets revenues sorted from highest to lowest. The next line repeats the same
        // stable ordering, so index i there matches classes[i], including ties.
        var classes = DemandForecast.Classify(rows.OrderByDescending(p => revenue.GetValueOrDefault(p.ProductId, 0L)).Select(p => revenue.GetValueOrDefault(p.ProductId, 0L)).ToList());
        var classByProduct = rows.OrderByDescending(p => revenue.GetValueOrDefault(p.ProductId, 0L)).Select((p, i) => (p.ProductId, cls: classes[i])).ToDictionary(x => x.ProductId, x => x.cls);

        var output = new List<ReplenishmentRow>();
        foreach (var product in rows)
        {
            // The series runs from fromDate through today inclusive, so it has one more entry than
            // historyDays.
            var daily = FillDays(demand.GetValueOrDefault(product.ProductId), fromDate, today);
            var sold = daily.Sum(x => x.qty);

            // Unlike the window series, the baseline sums raw daily quantities, so negative
            // return-heavy days are not clamped to zero here.
            var baseline = demandBase.GetValueOrDefault(product.ProductId)?.Sum(x => x.QuantityMilli) ?? 0L;
            var series = daily.Select(x => x.qty).ToList();
            var level = DemandForecast.Level(series, windowDays);
            var stdDev = DemandForecast.StdDev(series);
            var cv = DemandForecast.CoefficientOfVariation(series);
            var factors = DemandForecast.WeekdayFactors(daily);

            // Teslimat süresi: geçmişten ölçüldüyse o, yoksa sabit varsayım.
            var (leadTime, leadStdDev) = leadTimes.GetValueOrDefault(product.ProductId, (FallbackLeadTimeDays, 0d));
            var safety = DemandForecast.SafetyStock(zFactor, leadTime, leadStdDev, level, stdDev);
            // The horizon is lengthened by the lead time rounded up. Horizon 10 with a 2.4-day
            // lead time covers 13 days.
            var horizonNeed = DemandForecast.HorizonDemand(level, factors, today, horizonDays + (int)Math.Ceiling(leadTime));
            var reorder = DemandForecast.ReorderPoint(leadTime, level, safety);
            var pending = onOrder.GetValueOrDefault(product.ProductId, 0L);
            var suggested = DemandForecast.SuggestedOrder(horizonNeed, safety, product.StockMilli, pending);
            // Piece products are rounded up to whole pieces in stored scale: 2.3 pieces becomes 3.
            // Other units are only rounded up to a whole stored quantity.
            var roundedOrder = product.Unit == Unit.Piece ? (long)(Math.Ceiling(suggested / Quantity.Scale) * Quantity.Scale) : (long)Math.Ceiling(suggested);
            var supply = DemandForecast.DaysOfSupply(product.StockMilli, level);
            var stockouts = stockoutDays.GetValueOrDefault(product.ProductId, 0);

            // Decide sees the order after rounding, so an order that rounds to 0 or below counts
            // as nothing to order.
            var (action, reason) = Decide(product, sold, product.StockMilli, pending, roundedOrder, safety, supply, overstockDays, today);
            // Fazla ya da olu stokta siparis onerilmez.
            if (action is "fazla" or "olu") roundedOrder = 0;

            var (lastSupplierId, lastSupplierName) = lastSupplier.GetValueOrDefault(product.ProductId);
            output.Add(new ReplenishmentRow(
                product.ProductId, product.Name, product.Barcode, product.Code, product.Unit, product.GroupName, product.Image,
                product.StockMilli, pending, sold, baseline,
                observed, level, horizonNeed,
                safety, reorder, roundedOrder,
                supply, leadTime, leadStdDev, stockouts,
                DemandForecast.Confidence(historyDays, cv, stockouts),
                DemandForecast.Pattern(cv), classByProduct.GetValueOrDefault(product.ProductId, DemandForecast.ValueClass.C),
                action, reason,
                Quantity.LineCost(product.CostBasisMilli, roundedOrder),
                action is "fazla" or "olu" ? Quantity.LineCost(product.CostBasisMilli, product.StockMilli) : 0L,
                lastSupplierId, lastSupplierName));
        }
        // The last count is products with no sales in the window, whatever their action.
        var summary = new ReplenishmentSummary(
            output.Count(r => r.Action == "acil"),
            output.Count(r => r.Action == "siparis"),
            output.Count(r => r.Action == "fazla"),
            output.Count(r => r.Action == "olu"),
            output.Sum(r => r.SuggestedCostCents),
            output.Sum(r => r.IdleCapitalCents),
            historyDays,
            output.Count(r => r.SoldMilli == 0));
        // FallbackLeadTimeDays is returned so callers can show the assumed lead time.
        return new ReplenishmentResult(output, summary, windowDays, horizonDays, servicePercent, FallbackLeadTimeDays);
    }

    /// <summary>Stok, gecmisle olusan talep, son kullanma tarihi ve gelecegi
    /// hesaba katarak tek bir aksiyon secer.</summary>
    private static (string action, string? reason) Decide(ForecastProduct product, long sold, long stock,
        long onOrder, long suggested, double safety, double? daysOfSupply, int overstockDays, DateTime today)
    {
        // Later checks overwrite earlier ones, so an expired date replaces the shelf-life warning.
        string? caution = null;
        // Raf omru: son kullanma tarihine kalan gun, yoksa urun kaydindaki raf omru.
        double? shelfDays = product.ExpiryDate is { } expiry ? (expiry.Date - today).TotalDays
            : product.ShelfLifeDays > 0 ? (double?)product.ShelfLifeDays
            : null;

        // Stok raf omrunden uzun yetiyorsa bozulma uyarisi eklenir.
        if (daysOfSupply is {} supply && shelfDays is {} shelf && supply > shelf)
            caution = product.ExpiryDate is not null
                ? $"Eldeki stok {supply:N0} gun yetiyor ama son kullanma tarihine {shelf:N0} gun var."
                : $"Eldeki stok {supply:N0} gun yetiyor ama raf omru {shelf:N0} gun — bozulma riski.";

        if (product.ExpiryDate is { } hardExpiry && hardExpiry.Date < today)
            caution = "Son kullanma tarihi GECMIS.";

        // Donemde hic satmayan ama stokta olan urun olu stoktur.
        if (sold == 0 && stock > 0) return ("olu", caution ?? "Bu donemde hic satmadi; rafta para bagli.");
        // Sold 0 with stock 0 or below is reported as sufficient, since there is no demand to
        // forecast.
        if (sold == 0) return ("yeterli", caution);
        if (daysOfSupply is {} coverage && coverage > overstockDays)
            return ("fazla", caution ?? $"Eldeki stok yaklasik {coverage:N0} gun yetiyor.");
        if (suggested <= 0) return ("yeterli", caution);
        // Stock plus open orders at or below safety stock is urgent. Stock 0 gives the stock-out
        // message.
        if (stock + onOrder <= safety) return ("acil", caution ?? (stock <= 0 ? "Stok bitti." : "Emniyet stokunun altinda."));

        return ("siparis", caution);
    }

    /// <summary>Teslimat suresi gozlemlerini urun basina olcer; tek gozlemli urunlerde
    /// sapma olarak tum gozlemlerden hesaplanan degeri kullanir.</summary>
    private static Dictionary<long, (double leadTime, double leadStdDev)> BuildLeadTimes(List<LeadTimeObservation> observations)
    {
        var result = new Dictionary<long, (double, double)>();
        // With no observations every product uses the fixed 3-day lead time with zero deviation.
        if (observations.Count == 0) return result;
        var overallStdDev = StdDev(observations.Select(x => x.Days).ToList());
        foreach (var group in observations.GroupBy(x => x.ProductId))
        {
            var days = group.Select(x => x.Days).ToList();
            // Tek gozlemle sapma hesaplanamaz; genel sapma kullanilir.
            result[group.Key] = days.Count >= 2 ? (days.Average(), StdDev(days)) : (days.Average(), overallStdDev);
        }
        return result;
    }

    /// <summary>Ornek standart sapmasi; ikiden az veriyle sifir doner.</summary>
    private static double StdDev(List<double> values)
    {
        if (values.Count < 2) return 0;
        var mean = values.Average();
        // Divides by n-1. For 2 and 4: mean 3, squared deviations sum to 2, divided by 1, giving
        // about 1.41.
        return Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / (values.Count - 1));
    }

    /// <summary>Satis olmayan gunleri sifirla doldurarak gunluk seriyi olusturur.</summary>
    private static List<(DayOfWeek day, long qty)> FillDays(List<DemandDay>? found, DateTime fromDate, DateTime toDate)
    {
        // Assumes at most one entry per calendar day, since ToDictionary throws on a duplicate
        // key.
        var values = found?.ToDictionary(x => x.Day.Date, x => x.QuantityMilli) ?? new Dictionary<DateTime, long>();
        var output = new List<(DayOfWeek, long)>();
        // Both ends are inclusive, so every day in the range gets an entry even without sales.
        for (var day = fromDate.Date; day <= toDate.Date; day = day.AddDays(1))
        {
            // Iadelerin agir bastigi gun negatif talep sayilmaz.
            var qty = Math.Max(0L, values.GetValueOrDefault(day, 0));
            output.Add((day.DayOfWeek, qty));
        }
        return output;
    }
}
