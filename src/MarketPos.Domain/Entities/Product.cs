/*
 * Holds one sellable item's catalogue, pricing, stock and restriction data, and derives margin,
 * loss, stock-level and expiry flags from it. Money fields are whole longs in cents and stock
 * fields in milli units, so each derived check compares integers of the same scale.
 */
namespace MarketPos.Domain;

public sealed class Product
{
    public long Id { get; init; }
    public string? Barcode { get; set; }
    public string? Code { get; set; }
    public required string Name { get; set; }
    public long? GroupId { get; set; }
    public Unit Unit { get; set; }
    public long PriceCents { get; set; }
    public long Price2Cents { get; set; }
    public long Price3Cents { get; set; }
    /// <summary>
    /// A purchase price of zero or below turns off both MarginPercent and SellsAtLoss. For example,
    /// a PriceCents of 1250 over 1000 gives 250 * 100 / 1000 = 25 percent. A PriceCents of 999
    /// gives -0.1, which rounds to 0, yet SellsAtLoss is true.
    /// </summary>
    public long PurchasePriceCents { get; set; }
    public long CostBasisMilli { get; set; }
    public string? CostSource { get; set; }
    public string? CartonBarcode { get; set; }
    public int CartonMultiplier { get; set; }
    public int VatRate { get; set; }
    public long StockMilli { get; set; }
    public string? Image { get; set; }
    public bool AgeRestricted { get; set; }
    public bool HourRestricted { get; set; }
    public long PosPriceCents { get; set; }
    public long MinStockMilli { get; set; }
    public long MaxStockMilli { get; set; }
    public long OptimalStockMilli { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int ShelfLifeDays { get; set; }
    public string? Origin { get; set; }
    public long DepositCents { get; set; }
    public bool Domestic { get; set; }
    public string? Printer { get; set; }
    public string? Attributes { get; set; }
    public string? Custom1 { get; set; }
    public string? Custom2 { get; set; }
    public string? Custom3 { get; set; }
    public string? Custom4 { get; set; }
    public string? Custom5 { get; set; }
    public int LoyaltyPoints { get; set; }
    public long? SupplierId { get; set; }
    /// <summary>
    /// Defaults to true; when it is false, IsLowStock and IsOverstocked are always false whatever
    /// the stock figures hold.
    /// </summary>
    public bool TracksStock { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Margin over the purchase price, null when there's no
    /// purchase price to compare against.</summary>
    public int? MarginPercent => PurchasePriceCents > 0
        ? (int)Math.Round((PriceCents - PurchasePriceCents) * 100d / PurchasePriceCents)
        : null;

    /// <summary>Below cost: the price doesn't cover what the stock cost.</summary>
    public bool SellsAtLoss => PurchasePriceCents > 0 && PriceCents > 0 && PriceCents < PurchasePriceCents;

    /// <summary>
    /// Stock equal to the minimum already counts as low (&lt;=), while IsOverstocked needs stock
    /// strictly above the maximum. A zero minimum turns the check off; MinStockMilli 5000 with
    /// StockMilli 5000 gives true.
    /// </summary>
    public bool IsLowStock => TracksStock && MinStockMilli > 0 && StockMilli <= MinStockMilli;

    /// <summary>Above max: too much of it on the shelf.</summary>
    public bool IsOverstocked => TracksStock && MaxStockMilli > 0 && StockMilli > MaxStockMilli;

    /// <summary>
    /// Compares calendar days only, so an item expiring on day D is not expired on D but is on D+1.
    /// With no ExpiryDate it is never expired.
    /// </summary>
    public bool IsExpired(DateTime localToday) =>
        ExpiryDate is { } d && d.Date < localToday.Date;
}
