using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>Bir urun icin siparis onerisi ve nedenleri (<see cref="ReplenishmentService.Build"/>).</summary>
/// <param name="Action">acil | siparis | fazla | olu | yeterli</param>
public sealed record ReplenishmentRow(
    long ProductId,
    string Name,
    string? Barcode,
    string? Code,
    Unit Unit,
    string? GroupName,
    string? Image,
    long StockMilli,
    long OnOrderMilli,
    long SoldMilli,
    long PreviousSoldMilli,
    bool PreviousComparable,
    double DailyDemandMilli,
    double HorizonDemandMilli,
    double SafetyStockMilli,
    double ReorderPointMilli,
    long SuggestedMilli,
    double? DaysOfSupply,
    double LeadTimeDays,
    double LeadTimeStdDev,
    int StockoutDays,
    int Confidence,
    DemandForecast.DemandPattern Pattern,
    DemandForecast.ValueClass ValueClass,
    string Action,
    string? Warning,
    long SuggestedCostCents,
    long IdleCapitalCents,
    long? SupplierId,
    string? SupplierName);

/// <summary>Oneri listesinin ozet sayilari.</summary>
/// <param name="DataDays">Hesaba giren gecmis gun sayisi.</param>
public sealed record ReplenishmentSummary(
    int UrgentCount,
    int OrderCount,
    int OverstockCount,
    int DeadCount,
    long SuggestedCostCents,
    long IdleCapitalCents,
    int DataDays,
    int ProductsWithoutHistory);

/// <summary>Siparis onerisi sonucu ve hesapta kullanilan parametreler.</summary>
public sealed record ReplenishmentResult(
    List<ReplenishmentRow> Rows,
    ReplenishmentSummary Summary,
    int WindowDays,
    int HorizonDays,
    int ServicePercent,
    double FallbackLeadTimeDays);
