/*
 * Lays out the fixed set of report templates as one static list that is built once, when the class
 * is first used. Each entry gives a key, a display title and an ordered list of metrics, and may
 * add one or two grouping dimensions and a default day span. Entries keep metrics from the same
 * source together. Sale totals are grouped by cashier, customer, hour or weekday. Line revenue,
 * quantity and profit are grouped by product or category. Payments are grouped by method, waste by
 * reason, and count differences stand alone. Two-dimension pivots close the list.
 */
namespace MarketPos.Domain;

/// <summary>
/// The list is a collection expression aimed at IReadOnlyList, so callers get a read-only view, and
/// the static readonly field cannot be reassigned. All keys are distinct lowercase snake_case
/// strings, and a new entry should not reuse one. Entries that pass no named dimension take
/// ReportPreset's default. Only the three presets grouped by Weekday pass defaultDays: 90, and the
/// rest fall back to the default day span. Every pivot entry passes both dimensions positionally
/// and carries exactly one metric. For example, gun_x_odeme_yontemi groups PaymentAmountCents by
/// Day and PaymentMethod.
/// </summary>
public static class ReportPresetCatalog
{
    /// <summary>Hazir sablonlar. Kullanici bunlardan birini secip
    /// gerekirse uzerinde duzenleme yapar.</summary>
    public static readonly IReadOnlyList<ReportPreset> All =
    [
        new("gunluk_ciro", "Gunluk Ciro", [ReportMetric.GrossCents, ReportMetric.SaleCount]),
        new("saatlik_ciro", "Saatlik Ciro (Yogunluk)", [ReportMetric.GrossCents, ReportMetric.SaleCount], dimension: ReportDimension.Hour),
        new("haftanin_gunu_ciro", "Haftanin Gunu Ciro", [ReportMetric.GrossCents, ReportMetric.SaleCount], dimension: ReportDimension.Weekday, defaultDays: 90),
        new("kasiyer_ciro", "Kasiyer Bazli Ciro", [ReportMetric.GrossCents, ReportMetric.SaleCount, ReportMetric.DiscountCents], dimension: ReportDimension.User),
        new("musteri_ciro", "Musteri Bazli Ciro", [ReportMetric.GrossCents, ReportMetric.SaleCount], dimension: ReportDimension.Customer),

        new("gunluk_iade", "Gunluk Iade", [ReportMetric.RefundCents, ReportMetric.RefundCount]),
        new("kasiyer_iade", "Kasiyer Bazli Iade", [ReportMetric.RefundCents, ReportMetric.RefundCount], dimension: ReportDimension.User),

        new("kasiyer_indirim", "Kasiyer Bazli Indirim", [ReportMetric.DiscountCents, ReportMetric.SaleCount], dimension: ReportDimension.User),

        new("urun_ciro", "Urun Bazli Ciro (Cok Satanlar)", [ReportMetric.LineRevenueCents, ReportMetric.QuantityMilli, ReportMetric.LineCount], dimension: ReportDimension.Product),
        new("kategori_ciro", "Kategori Bazli Ciro", [ReportMetric.LineRevenueCents, ReportMetric.QuantityMilli], dimension: ReportDimension.Category),

        new("urun_kar", "Urun Bazli Kar", [ReportMetric.ProfitCents, ReportMetric.CostCents, ReportMetric.LineRevenueCents], dimension: ReportDimension.Product),
        new("kategori_kar", "Kategori Bazli Kar", [ReportMetric.ProfitCents, ReportMetric.CostCents, ReportMetric.LineRevenueCents], dimension: ReportDimension.Category),

        new("gunluk_urun_cirosu", "Gunluk Urun Cirosu", [ReportMetric.LineRevenueCents, ReportMetric.QuantityMilli]),
        new("saatlik_satis_miktari", "Saatlik Satis Miktari", [ReportMetric.QuantityMilli, ReportMetric.LineCount], dimension: ReportDimension.Hour),
        new("haftanin_gunu_urun_cirosu", "Haftanin Gunu Urun Cirosu", [ReportMetric.LineRevenueCents], dimension: ReportDimension.Weekday, defaultDays: 90),

        new("odeme_yontemi_dagilimi", "Odeme Yontemi Dagilimi", [ReportMetric.PaymentAmountCents, ReportMetric.PaymentCount], dimension: ReportDimension.PaymentMethod),
        new("gunluk_tahsilat", "Gunluk Tahsilat", [ReportMetric.PaymentAmountCents, ReportMetric.PaymentCount]),
        new("saatlik_tahsilat", "Saatlik Tahsilat", [ReportMetric.PaymentAmountCents], dimension: ReportDimension.Hour),
        new("odeme_iadesi", "Odeme Yontemi Bazli Iade", [ReportMetric.PaymentRefundCents, ReportMetric.PaymentCount], dimension: ReportDimension.PaymentMethod),

        new("fire_nedeni_dagilimi", "Fire Nedeni Dagilimi", [ReportMetric.WasteCostCents, ReportMetric.WasteQuantityMilli, ReportMetric.WasteCount], dimension: ReportDimension.Reason),
        new("urun_fire", "Urun Bazli Fire", [ReportMetric.WasteCostCents, ReportMetric.WasteQuantityMilli], dimension: ReportDimension.Product),
        new("gunluk_fire", "Gunluk Fire", [ReportMetric.WasteCostCents, ReportMetric.WasteCount]),
        new("terminal_fire", "Terminal (Kasa) Bazli Fire", [ReportMetric.WasteCostCents, ReportMetric.WasteCount], dimension: ReportDimension.Terminal),
        new("kasiyer_fire", "Kasiyer Bazli Fire", [ReportMetric.WasteCostCents, ReportMetric.WasteCount], dimension: ReportDimension.User),

        new("urun_sayim_farki", "Urun Bazli Sayim Farki", [ReportMetric.CountDiffCostCents, ReportMetric.CountDiffMilli], dimension: ReportDimension.Product),
        new("gunluk_sayim_farki", "Gunluk Sayim Farki", [ReportMetric.CountDiffCostCents, ReportMetric.CountedLineCount]),
        new("terminal_sayim_farki", "Terminal Bazli Sayim Farki", [ReportMetric.CountDiffCostCents], dimension: ReportDimension.Terminal),
        new("kasiyer_sayim_farki", "Kasiyer Bazli Sayim Farki", [ReportMetric.CountDiffCostCents, ReportMetric.CountedLineCount], dimension: ReportDimension.User),

        new("gun_x_odeme_yontemi", "Gun x Odeme Yontemi (Pivot)", [ReportMetric.PaymentAmountCents], ReportDimension.Day, ReportDimension.PaymentMethod),
        new("kategori_x_urun", "Kategori x Urun (Pivot)", [ReportMetric.LineRevenueCents], ReportDimension.Category, ReportDimension.Product),
        new("haftanin_gunu_x_kasiyer", "Haftanin Gunu x Kasiyer (Pivot)", [ReportMetric.GrossCents], ReportDimension.Weekday, ReportDimension.User, defaultDays: 90),
        new("gun_x_kategori", "Gun x Kategori (Pivot)", [ReportMetric.LineRevenueCents], ReportDimension.Day, ReportDimension.Category),
        new("saat_x_odeme_yontemi", "Saat x Odeme Yontemi (Pivot)", [ReportMetric.PaymentAmountCents], ReportDimension.Hour, ReportDimension.PaymentMethod),
        new("fire_nedeni_x_urun", "Fire Nedeni x Urun (Pivot)", [ReportMetric.WasteCostCents], ReportDimension.Reason, ReportDimension.Product),
    ];
}
