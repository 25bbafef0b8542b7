/*
 * Maps each report metric to the one grain (sale, line, payment, waste or count) it is computed
 * from, decides whether a breakdown dimension makes sense on a grain, and checks pivot row and
 * column dimensions. The grain returned by GrainOf fits DimensionSupportsGrain directly: for
 * example, ProfitCents gives Line, and Product on Line is true while Customer on Line is false.
 * Time dimensions and None pass on every grain.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MarketPos.Domain;

/// <summary>
/// Hangi metrik hangi tabloya ait (grain) ve hangi boyut hangi grain uzerinde anlamli — tek kaynak.
/// </summary>
public static class ReportCatalog
{
    /// <summary>
    /// Each listed metric belongs to exactly one grain, and any metric not listed throws
    /// ArgumentOutOfRangeException, so a new metric needs a case here before it can be reported.
    /// </summary>
    public static ReportGrain GrainOf(ReportMetric metric) => metric switch
    {
        ReportMetric.GrossCents or ReportMetric.RefundCents or ReportMetric.DiscountCents
            or ReportMetric.SaleCount or ReportMetric.RefundCount => ReportGrain.Sale,
        ReportMetric.QuantityMilli or ReportMetric.LineRevenueCents or ReportMetric.CostCents
            or ReportMetric.ProfitCents or ReportMetric.LineCount => ReportGrain.Line,
        ReportMetric.PaymentAmountCents or ReportMetric.PaymentRefundCents or ReportMetric.PaymentCount => ReportGrain.Payment,
        ReportMetric.WasteQuantityMilli or ReportMetric.WasteCostCents or ReportMetric.WasteCount => ReportGrain.Waste,
        ReportMetric.CountDiffMilli or ReportMetric.CountDiffCostCents or ReportMetric.CountedLineCount => ReportGrain.Count,
        _ => throw new ArgumentOutOfRangeException(nameof(metric))
    };

    /// <summary>Boyut bu grain uzerinde anlamli mi?</summary>
    public static bool DimensionSupportsGrain(ReportDimension dimension, ReportGrain grain) => dimension switch
    {
        ReportDimension.None or ReportDimension.Day or ReportDimension.Hour or ReportDimension.Weekday => true,
        ReportDimension.Product => grain is ReportGrain.Line or ReportGrain.Waste or ReportGrain.Count,
        ReportDimension.Category => grain is ReportGrain.Line,
        ReportDimension.PaymentMethod => grain is ReportGrain.Payment,
        ReportDimension.User => grain is ReportGrain.Sale or ReportGrain.Waste or ReportGrain.Count,
        ReportDimension.Customer => grain is ReportGrain.Sale,
        ReportDimension.Reason => grain is ReportGrain.Waste,
        ReportDimension.Terminal => grain is ReportGrain.Waste or ReportGrain.Count,
        _ => throw new ArgumentOutOfRangeException(nameof(dimension))
    };

    /// <summary>
    /// Pivotun satir ve sutun boyutu birbirinden FARKLI ve "Toplam (yok)" (None) olamaz.
    /// </summary>
    public static void ValidatePivotDimensions(ReportDimension row, ReportDimension column)
    {
        // The None check runs first, so row None with column None reports the None error, not the
        // same-dimension one.
        if (row == ReportDimension.None || column == ReportDimension.None)
        {
            throw new ArgumentException("Pivotta satir ve sutun boyutunun ikisi de 'Toplam (yok)' DISINDA, gercek bir kirilim olmali.");
        }
        // Only reached with two real dimensions: Product with Product throws here, while Product
        // with Day passes.
        if (row == column)
        {
            throw new ArgumentException("Pivotun satir ve sutun boyutu AYNI olamaz.");
        }
    }
}
