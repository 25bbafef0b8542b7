namespace MarketPos.Domain;

/// <summary>
/// Alış satırı: miktar, birim maliyet, satır iskontosu ve KDV oranı; maliyet KDV
/// dahil veya hariç girilebilir.
/// </summary>
public sealed class PurchaseLine
{
    public long ProductId { get; set; }
    public required string Name { get; set; }
    public string? Barcode { get; set; }
    public Unit Unit { get; set; }
    public long QuantityMilli { get; set; }
    /// <summary>Birim fiyat, kuruş cinsinden (KDV dahil/hariç <see cref="CostIsVatIncluded"/> ile).</summary>
    public long CostCents { get; set; }
    public bool CostIsVatIncluded { get; set; }
    public bool KeepCostBasis { get; set; }
    /// <summary>Satır indirimi yüzdesi (0-100).</summary>
    public int DiscountPercent { get; set; }
    public int VatRate { get; set; }
    /// <summary>Satış fiyatı, kuruş; boş olabilir.</summary>
    public long? SalePriceCents { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Gross after the line discount, in whatever VAT mode the cost was entered. Cost 1000 at 2000
    /// milli gives 2000; with 15% off it gives 1700.
    /// </summary>
    private long DiscountedGrossCents
    {
        get
        {
            var gross = Quantity.LineTotal(CostCents, QuantityMilli);
            return DiscountPercent > 0 ? (long)Math.Round((decimal)gross * (100 - DiscountPercent) / 100m, MidpointRounding.AwayFromZero) : gross;
        }
    }

    /// <summary>İskonto öncesi satır net tutarı.</summary>
    public long UndiscountedNetCents => CostIsVatIncluded && VatRate > 0
        ? (long)Math.Round((decimal)(Quantity.LineTotal(CostCents, QuantityMilli)) * 100 / (100 + VatRate), MidpointRounding.AwayFromZero)
        : Quantity.LineTotal(CostCents, QuantityMilli);

    /// <summary>
    /// In VAT-inclusive mode the net is backed out of the discounted gross. 1180 at 18% gives 1000.
    /// </summary>
    public long NetCents => CostIsVatIncluded && VatRate > 0
        ? (long)Math.Round(DiscountedGrossCents * 100m / (100 + VatRate), MidpointRounding.AwayFromZero)
        : DiscountedGrossCents;

    /// <summary>
    /// In inclusive mode VAT is the remainder, so net plus VAT equals the gross exactly. In
    /// exclusive mode VAT is rounded separately from the net.
    /// </summary>
    public long VatCents => CostIsVatIncluded && VatRate > 0
        ? DiscountedGrossCents - NetCents
        : (long)Math.Round((decimal)NetCents * VatRate / 100m, MidpointRounding.AwayFromZero);

    /// <summary>Birim başına net maliyet, kuruş (1000 mili = 1 birim).</summary>
    public long UnitNetCents => QuantityMilli <= 0 ? 0 : (long)Math.Round((decimal)NetCents * Quantity.Scale / QuantityMilli, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Percentage over unit net cost, rounded to a whole number. A sale price of 150 on a net of
    /// 100 gives 50. Null without a sale price or with a zero cost.
    /// </summary>
    public int? MarginPercent => SalePriceCents is { } sale && UnitNetCents > 0
        ? (int)Math.Round((sale - UnitNetCents) * 100d / UnitNetCents)
        : null;

    /// <summary>satış fiyatı net alış maliyetinden düşük mü</summary>
    public bool SellsAtLoss => SalePriceCents is { } sale && sale > 0 && sale < UnitNetCents;
}
