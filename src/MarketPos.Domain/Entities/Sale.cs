namespace MarketPos.Domain;

/// <summary>
/// A cash register receipt with its lines and payments.
/// </summary>
public sealed class Sale
{
    public long Id { get; set; }
    /// <summary>Receipt number.</summary>
    public long ReceiptNo { get; set; }
    public required string TerminalId { get; set; }
    public long? UserId { get; set; }
    public long? CustomerId { get; set; }
    public long? ShiftId { get; set; }
    /// <summary>Normal sale, or a void/refund receipt against an earlier one.</summary>
    public SaleKind Kind { get; set; }
    /// <summary>The receipt a refund reverses (null on normal sales).</summary>
    public long? OriginalSaleId { get; set; }
    /// <summary>Why it was voided/refunded.</summary>
    public string? Reason { get; set; }
    public SaleStatus Status { get; set; }
    /// <summary>Order-level discount in cents, separate from per-line discounts.</summary>
    public long DiscountCents { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>Client-generated id of the sale.</summary>
    public string? ClientUid { get; set; }

    /// <summary>
    /// The totals below are recomputed from these lists on every read.
    /// </summary>
    public List<SaleLine> Lines { get; } = [];
    public List<SalePayment> Payments { get; } = [];

    /// <summary>Sum of the lines, before the order-level discount.</summary>
    public long SubtotalCents => Lines.Sum(l => l.LineTotalCents);
    /// <summary>
    /// Nothing is clamped, so a discount above the subtotal gives a negative total.
    /// </summary>
    public long TotalCents => SubtotalCents - DiscountCents;
    public long PaidCents => Payments.Sum(p => p.AmountCents);
    /// <summary>
    /// This goes negative on overpayment. For example, a total of 800 with 1000 paid gives -200.
    /// </summary>
    public long RemainingCents => TotalCents - PaidCents;
}
