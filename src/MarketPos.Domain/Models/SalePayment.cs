namespace MarketPos.Domain;

/// <summary>Fiş ödeme satırı. Tek fişe karma ödeme (nakit + kredi kartı) girilebilir.</summary>
public sealed class SalePayment
{
    public long Id { get; init; }
    public long SaleId { get; set; }
    /// <summary>
    /// Kind is stored next to MethodId and MethodName, so a row keeps its kind even without a
    /// defined method.
    /// </summary>
    public PaymentKind Kind { get; set; }
    /// <summary>Tanımlı ödeme yöntemi.</summary>
    public long? MethodId { get; set; }
    /// <summary>Yöntem adının anlık kopyası.</summary>
    public string? MethodName { get; set; }
    /// <summary>
    /// This row's share of the receipt. Mixed payments put one row per kind on the same SaleId.
    /// </summary>
    public long AmountCents { get; set; }
    /// <summary>Nakitte verilen tutar (kuruş).</summary>
    public long? TenderedCents { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Hediye çeki kodu.</summary>
    public string? GiftVoucherCode { get; set; }
    /// <summary>Ödemenin düştüğü hediye çeki kaydı.</summary>
    public long? GiftVoucherId { get; set; }
}
