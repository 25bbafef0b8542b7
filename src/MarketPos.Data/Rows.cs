/*
 * Declares the row types the repositories return or accept, grouped by area: shifts and cash,
 * stores and staff, stock and purchasing, production, cold chain and delivery, templates, audit
 * and SMS, and reports. Most are positional records whose parameter order matches the order the
 * producing repository passes to new(...). Reordering two parameters of the same type would
 * therefore still compile but shift data between fields. Money is held in whole cents and
 * quantities as fixed-point integers in fields ending in Milli. A few records add computed
 * properties derived only from their own fields.
 */
using MarketPos.Domain;

namespace MarketPos.Data;

// Depolarin dondurdugu / aldigi satir tipleri. Uye sirasi, ureten deponun
// new(...) cagrisindaki siradir.

// ---------- Vardiya ve kasa ----------

public sealed record Shift(
    long Id, string TerminalId, long? UserId, string? UserName, DateTime OpenedAt, DateTime? ClosedAt,
    long OpeningCents, long? CountedCents, long? ExpectedCents, string? Note);

/// <summary>Z-raporu ozeti. RefundCents iade fislerinin toplamidir (eksi); net = Gross + Refund.</summary>
public sealed record ShiftReport(
    Shift Shift, int SaleCount, int RefundCount, long GrossCents, long RefundCents,
    long CashSalesCents, long CashRefundCents, long CashInCents, long CashOutCents, long ExpectedCashCents,
    IReadOnlyList<(PaymentKind Kind, long GrossCents, int Count)> ByPaymentKind,
    IReadOnlyList<(int RatePercent, long BaseCents, long VatCents)> ByVatRate);

/// <summary>
/// GrossProfitCents is nullable, so a consumer must handle a missing profit figure;
/// UnknownCostLineCount sits beside it.
/// </summary>
public sealed record CashStatus(
    long CarriedOverCents, long CashSalesCents, long CardSalesCents, long CreditSalesCents, long CashRefundsCents,
    long CashInCents, long CashOutCents, long ExpenseCashCents, long ExpenseOtherCents, long TransferCents,
    long ExpectedCashCents, long CustomerReceivableCents, long SupplierDebtCents, long StockValueCents,
    int CustomerCount, long? GrossProfitCents, int UnknownCostLineCount);

public sealed record ExpenseRow(string Category, long AmountCents, int Count);

public sealed record PaymentMethod(
    long Id, string Code, string Name, PaymentKind Kind, bool IsActive, int SortOrder, bool OpensDrawer,
    bool CountsAsCash, bool BlocksRestricted, int CommissionBasisPoints, long? SettlementCustomerId);

public sealed record ParkedSaleSummary(long Id, string? Label, int LineCount, long TotalCents, DateTime ParkedAt);

public sealed record ReceiptSummary(
    long Id, long ReceiptNo, SaleKind Kind, DateTime CompletedAt, long TotalCents, long DiscountCents,
    string? UserName, string? CustomerName, int LineCount, string PaymentSummary, bool HasRefund);

public sealed record ExpiryRow(
    long ProductId, string Name, string? Barcode, DateTime ExpiryDate, long StockMilli, Unit Unit,
    long StockValueCents, int DaysLeft);

public sealed record QuickButton(
    long Id, int Page, int Position, long ProductId, string Name, string? Label, string? Color, string? Image,
    long PriceCents, Unit Unit);

public sealed record BackupInfo(string Path, DateTime CreatedAt, long SizeBytes);

// ---------- Magaza ve personel ----------

public sealed record Store(long Id, string Code, string Name, string? Region, string? City, string? Format, bool IsActive);

public sealed record StoreGroup(long Id, string Name, string? Note, int StoreCount);

public sealed record StoreStaff(
    long UserId, string Name, string StoreRole, string? JobTitle, string? StaffNo, DateTime? HiredOn,
    bool IsActive, long? StoreId, string? Region);

public sealed record StaffLeave(
    long Id, long UserId, string UserName, string Kind, DateTime StartsOn, DateTime EndsOn, int Days,
    string? Note, DateTime CreatedAt);

public sealed record RosterEntry(long UserId, DateTime WorkDate, int? StartMinute, int? EndMinute, string? Note);

public sealed record Announcement(
    long Id, string Title, string Body, int Priority, string TargetKind, string? TargetValue,
    DateTime? StartsOn, DateTime? EndsOn, string? CreatedBy, DateTime CreatedAt, bool IsRead);

public sealed record StaffShift(
    long Id, long UserId, string UserName, DateTime StartedAt, DateTime? EndedAt, string? Note,
    string TerminalId, int BreakMinutes);

public sealed record StaffDocument(
    long Id, long UserId, string UserName, string Kind, string? Number, DateTime? IssuedOn,
    DateTime? ExpiresOn, string? Note);

public sealed record SalaryHistoryEntry(long UserId, long SalaryCents, DateTime EffectiveFrom);

public sealed record StaffPayment(
    long Id, long UserId, string Kind, long AmountCents, string? Period, string? Note, string? CreatedBy,
    DateTime CreatedAt);

/// <summary>
/// NetCents combines the stored totals, for example paid 2000000 + advance 300000 + bonus 50000 -
/// deduction 100000 = 2250000 cents.
/// </summary>
public sealed record StaffSummary(
    long UserId, string Name, long SalaryCents, DateTime? HiredOn, long PaidCents, long AdvanceCents,
    long BonusCents, long DeductionCents)
{
    /// <summary>Donemde personele cikan net: maas + avans + prim - kesinti.</summary>
    public long NetCents => PaidCents + AdvanceCents + BonusCents - DeductionCents;
}

/// <summary>
/// WasteBasisPoints uses integer division, which truncates: waste 333 on sales 100000 gives 33, and
/// zero sales returns 0.
/// </summary>
public sealed record StoreMetric(
    string StoreCode, DateTime Date, long SalesCents, int ReceiptCount, long CostCents, long WasteCents,
    long RefundCents, int StaffTotal, int StaffOnLeave)
{
    /// <summary>
    /// Zero receipts gives 0 instead of dividing by zero. Otherwise the decimal quotient is rounded
    /// half away from zero, so 10001 cents over 2 receipts is 5000.5, which becomes 5001.
    /// </summary>
    public long AverageBasketCents => ReceiptCount == 0 ? 0 : (long)Math.Round((decimal)SalesCents / ReceiptCount, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Sales minus refunds minus cost, for example 100000 - 5000 - 60000 = 35000.
    /// </summary>
    public long GrossProfitCents => SalesCents - RefundCents - CostCents;

    /// <summary>Fire / ciro, on binde (10000 = %100).</summary>
    public long WasteBasisPoints => SalesCents == 0 ? 0 : WasteCents * 10000 / SalesCents;
}

// ---------- Stok, sayim, satin alma ----------

public sealed record StockCount(
    long Id, long? GroupId, string? Note, int Status, string TerminalId, long? UserId, string? UserName,
    DateTime CreatedAt, DateTime? CompletedAt)
{
    /// <summary>
    /// Only status 1 counts as completed; every other value is treated as not completed.
    /// </summary>
    public bool IsCompleted => Status == 1;
}

public sealed record StockCountLine(
    long Id, long ProductId, string Name, string? Barcode, Unit Unit, long ExpectedMilli, long? CountedMilli,
    long CostBasisMilli, int LineNo, DateTime? CountedAt)
{
    /// <summary>
    /// A line counts as counted once CountedMilli has a value, even when that value is zero.
    /// </summary>
    public bool Counted => CountedMilli.HasValue;

    /// <summary>Sayilan - beklenen; sayilmamis satirda 0.</summary>
    public long DifferenceMilli => Counted ? CountedMilli!.Value - ExpectedMilli : 0;

    /// <summary>
    /// The difference is priced by Quantity.LineCost using CostBasisMilli. An uncounted line passes
    /// a difference of 0.
    /// </summary>
    public long DifferenceCents => Quantity.LineCost(CostBasisMilli, DifferenceMilli);
}

/// <summary>
/// A class rather than a record, so instances compare by reference. Its get-only properties are
/// each set once from the primary constructor.
/// </summary>
public sealed class ProductStockLevel(
    long productId, long storeId, string storeCode, string storeName, long minMilli, long maxMilli, long optimalMilli)
{
    public long ProductId { get; } = productId;
    public long StoreId { get; } = storeId;
    public string StoreCode { get; } = storeCode;
    public string StoreName { get; } = storeName;
    public long MinStockMilli { get; } = minMilli;
    public long MaxStockMilli { get; } = maxMilli;
    public long OptimalStockMilli { get; } = optimalMilli;
}

public sealed record PurchaseOrder(
    long Id, long? SupplierId, string? SupplierName, OrderStatus Status, string? Note, DateTime? ExpectedAt,
    long? PurchaseId, string? UserName, DateTime CreatedAt, DateTime? ClosedAt, int LineCount, long TotalCents);

public sealed record PurchaseOrderLine(
    long Id, long ProductId, string Name, string? Barcode, Unit Unit, long QuantityMilli, long CostCents, int LineNo)
{
    /// <summary>
    /// The line total is computed on each read from unit cost and quantity through
    /// Quantity.LineTotal and is not stored.
    /// </summary>
    public long TotalCents => Quantity.LineTotal(CostCents, QuantityMilli);
}

public sealed record PriceHistoryEntry(long ProductId, long PriceCents, DateTime ValidFrom, string? Note);

public sealed record PriceListLine(long PriceListId, long ProductId, string ProductName, long PriceCents, DateTime UpdatedAt);

public sealed record WasteEntry(
    long Id, long ProductId, string ProductName, Unit Unit, long QuantityMilli, long CostCents, string Reason,
    string? Note, string? UserName, DateTime CreatedAt);

public sealed record WasteByReason(string Reason, long CostCents, int Count);

public sealed record WasteByProduct(long ProductId, string Name, Unit Unit, long QuantityMilli, long CostCents, int Count);

public sealed record DestructionReport(
    long Id, string ReportNo, DateTime FromDate, DateTime ToDate, int LineCount, long TotalCents, string? Place,
    string? Method, string Witness1, string? Witness2, string? Note, string? CreatedBy, DateTime CreatedAt);

public sealed record DestructionLine(
    long WasteId, string ProductName, Unit Unit, long QuantityMilli, long CostCents, string Reason, string? Note,
    DateTime WastedAt);

// ---------- Uretim ----------

public sealed record Recipe(long Id, string Name, string? Note, bool IsActive, int LineCount);

/// <summary>Recete satiri; Role 'girdi' ya da 'cikti'.</summary>
public sealed record RecipeLine(long ProductId, string Role, long QuantityMilli);

public sealed record ProductionItem(Product Product, long QuantityMilli);

public sealed record ProductionEntry(
    long Id, string? RecipeName, long InputCostCents, string? Note, string? UserName, DateTime CreatedAt, int LineCount);

public sealed record ProductionLine(
    long ProductId, string ProductName, Unit Unit, string Role, long QuantityMilli, long CostCents, long CostBasisMilli);

// ---------- Soguk zincir, teslimat ----------

public sealed record ColdPoint(long Id, string Name, int MinX10, int MaxX10, bool IsActive, int SortOrder);

/// <summary>
/// Carries its own MinAtReading, MaxAtReading and InRange values, separate from the ColdPoint's
/// current MinX10 and MaxX10.
/// </summary>
public sealed record ColdReading(
    long Id, long PointId, string PointName, int CelsiusX10, int MinAtReading, int MaxAtReading, bool InRange,
    string? Note, string? UserName, DateTime CreatedAt);

public sealed record ColdPointStatus(ColdPoint Point, ColdReading? Last, int TodayCount, int TodayBreaches);

public sealed record DeliveryOrder(
    long Id, string Provider, string ExternalNo, string Status, string? CustomerName, string? CustomerNote,
    long TotalCents, long? SaleId, DateTime? OrderedAt, DateTime CreatedAt, string? RawJson);

public sealed record DeliveryLine(
    long Id, long OrderId, string? ExternalSku, string Name, long QuantityMilli, long UnitPriceCents,
    long? ProductId, string? ProductName, string? Barcode)
{
    /// <summary>
    /// The note depends only on ProductId: a null ProductId gives the unmatched text even when
    /// ProductName has a value.
    /// </summary>
    public string MatchNote => ProductId is null ? "Urunle eslesmedi" : "Eslesen urun: " + ProductName;
}

// ---------- Etiket ve fis sablonlari ----------

public sealed record LabelTemplateSummary(string Id, string Ad, string Bicim, bool Hazir, bool IsDefault);

public sealed record LabelTemplateRow(long Id, string Name, string Bicim, string TemplateJson, bool IsDefault);

/// <summary>
/// Header and Footer are mutable List&lt;PrintBlock&gt; values, so record equality compares the
/// list references, not their contents.
/// </summary>
public sealed record PrintTemplate(long Id, string Name, string Kind, bool IsDefault, List<PrintBlock> Header, List<PrintBlock> Footer);

// ---------- Denetim, SMS, takvim, barkod katalogu ----------

public sealed record AuditEntry(
    DateTime At, string Action, string? UserName, string TerminalId, string? Entity, long? EntityId,
    string? OldValue, string? NewValue, string? Note, long? ReasonId, string? ReasonAd);

public sealed record SmsRow(
    long Id, string BatchId, long? CustomerId, string? CustomerName, string Phone, string Body, string Kind,
    int Parts, string Status, string? Error, string? UserName, DateTime CreatedAt, DateTime? SentAt);

public sealed record SmsBatchRow(
    string BatchId, string Kind, int Count, int Parts, int Sent, int Failed, string? UserName, DateTime CreatedAt);

public sealed record Holiday(DateTime Day, bool IsHalfDay, string Name);

public sealed record BarkodKatalogKaydi(string Barcode, string Ad, string Source, bool GecerliKontrolHane, DateTime UpdatedAt);

// ---------- Raporlar ----------

public sealed record SalesSummary(
    int SaleCount, int RefundCount, long GrossCents, long RefundCents, long DiscountCents, long CostCents,
    long KnownCostRevenueCents, int UnknownCostLineCount, long UnknownCostRevenueCents)
{
    /// <summary>
    /// Refunds are subtracted here, so this record's RefundCents is taken as a positive total,
    /// whereas ShiftReport adds its negative RefundCents.
    /// </summary>
    public long NetCents => GrossCents - RefundCents;

    /// <summary>Yalnizca maliyeti bilinen satirlarin kari.</summary>
    public long ProfitCents => KnownCostRevenueCents - CostCents;

    /// <summary>
    /// The average divides gross, not net, by SaleCount. Zero sales gives 0, and halves round away
    /// from zero.
    /// </summary>
    public long AverageBasketCents => SaleCount == 0 ? 0 : (long)Math.Round((decimal)GrossCents / SaleCount, MidpointRounding.AwayFromZero);
}

public sealed record ProductSalesRow(
    long ProductId, string Name, long QuantityMilli, Unit Unit, long RevenueCents, long CostCents, int UnknownCostLineCount);

public sealed record HourlyRow(int Hour, int SaleCount, long TotalCents);

public sealed record LowStockRow(long ProductId, string Name, long StockMilli, Unit Unit, long ThresholdMilli);

public sealed record StockMovementRow(
    long ProductId, string ProductName, Unit Unit, string Kind, long QuantityMilli, long BalanceMilli,
    string? Reference, string? Note, DateTime At);

/// <summary>
/// FromUtc and ToUtc name UTC bounds. The nullable product, category, user and terminal fields are
/// optional filters.
/// </summary>
public sealed record ReportFilter(
    DateTime FromUtc, DateTime ToUtc, long? ProductId, long? CategoryId, long? UserId, string? TerminalId);

/// <summary>
/// Values maps each ReportMetric to a long, so one row can carry several metrics at once.
/// </summary>
public sealed record ReportRow(string Key, string Label, IReadOnlyDictionary<ReportMetric, long> Values);

/// <summary>
/// Cells is keyed by row key, then column key, then metric, using the Key values listed in Rows and
/// Columns. The totals use the same metric dictionaries.
/// </summary>
public sealed record ReportPivotResult(
    IReadOnlyList<(string Key, string Label)> Rows,
    IReadOnlyList<(string Key, string Label)> Columns,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, IReadOnlyDictionary<ReportMetric, long>>> Cells,
    IReadOnlyDictionary<string, IReadOnlyDictionary<ReportMetric, long>> RowTotals,
    IReadOnlyDictionary<string, IReadOnlyDictionary<ReportMetric, long>> ColumnTotals,
    IReadOnlyDictionary<ReportMetric, long> GrandTotal);

/// <summary>
/// Rows and Pivot are both nullable, so a run result may carry a flat list, a pivot, or neither.
/// </summary>
public sealed record SavedReportRunResult(
    SavedReport Report, DateTime FromUtc, DateTime ToUtc, List<ReportRow>? Rows, ReportPivotResult? Pivot);
