namespace MarketPos.Domain;

/// <summary>
/// Bir alış faturası satırından üretilen parti: parti numarası, son tüketim tarihi
/// ve miktar.
/// </summary>
public sealed class ProductBatch
{
    public long Id { get; init; }
    public long ProductId { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Null means the batch has no expiry date.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public long QuantityMilli { get; set; }
    /// <summary>
    /// Null when the batch is not tied to a purchase.
    /// </summary>
    public long? PurchaseId { get; set; }
    public DateTime ReceivedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
