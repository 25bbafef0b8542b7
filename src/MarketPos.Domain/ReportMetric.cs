/*
 * Report metrics; each name's suffix, Cents, Milli or Count, names the unit its values are kept
 * in, and GrossCents is the zero default.
 */
namespace MarketPos.Domain;

public enum ReportMetric
{
    GrossCents,
    RefundCents,
    DiscountCents,
    SaleCount,
    RefundCount,
    QuantityMilli,
    LineRevenueCents,
    CostCents,
    ProfitCents,
    LineCount,
    PaymentAmountCents,
    PaymentRefundCents,
    PaymentCount,
    WasteQuantityMilli,
    WasteCostCents,
    WasteCount,
    CountDiffMilli,
    CountDiffCostCents,
    CountedLineCount,
}
