namespace MarketPos.Domain;

/// <summary>
/// Satış satırı.
/// </summary>
public sealed class SaleLine
{
    public long Id { get; init; }
    public long SaleId { get; set; }
    public long ProductId { get; set; }
    /// <summary>Denormalize: ürün silinse de fiş okunur kalsın.</summary>
    public required string Name { get; set; }
    public string? Barcode { get; set; }
    public Unit Unit { get; set; }
    /// <summary>Miktar (thousandths).</summary>
    public long QuantityMilli { get; set; }
    /// <summary>Birim fiyat (kuruş). Tutara yuvarlama <see cref="Quantity.LineTotal"/> ile uygulanır.</summary>
    public long UnitPriceCents { get; set; }
    /// <summary>Satır iskontosu (kuruş).</summary>
    public long DiscountCents { get; set; }
    /// <summary>Satış anındaki maliyet (zararına satış kontrolü için).</summary>
    public long? CostCents { get; set; }
    /// <summary>
    /// Neither CostUnknown nor SellsAtLoss reads this; both use only CostCents and CostSource.
    /// </summary>
    public long? CostBasisMilli { get; set; }
    /// <summary>Maliyet kaynağı; "yok" iken satır maliyetsiz sayılır.</summary>
    public string? CostSource { get; set; }
    /// <summary>
    /// Whole percent such as 18. VatAmountCents divides by 100 + VatRate, and a rate of 0 gives
    /// zero VAT.
    /// </summary>
    public int VatRate { get; set; }
    /// <summary>Miktar tartıdan mı geldi.</summary>
    public bool FromScale { get; set; }
    public long? AddedByUserId { get; set; }
    public string? AddedByName { get; set; }
    /// <summary>Fiyat bu satırda elle değiştirildi mi.</summary>
    public bool PriceOverridden { get; set; }
    /// <summary>Elle değiştirme öncesi fiyat.</summary>
    public long? PriceBeforeOverrideCents { get; set; }
    /// <summary>Dara (paket/kap ağırlığı), binde bir.</summary>
    public long TareMilli { get; set; }
    /// <summary>İadenin kaynak satırı.</summary>
    public long? RefundOfLineId { get; set; }
    /// <summary>Bu satırın kazandırdığı sadakat puanı.</summary>
    public int LoyaltyPoints { get; set; }

    // ---- Türetilmiş (kalıcılaştırılmıyor) ----
    /// <summary>Satır tutarı (KDV dahil, iskonto sonrası).</summary>
    public long LineTotalCents =>
        Quantity.LineTotal(UnitPriceCents, QuantityMilli) - DiscountCents;

    /// <summary>
    /// VAT contained in the VAT-inclusive total, rounded half away from zero. For example, 11800 at
    /// 18% gives 11800*18/118 = 1800, and 1000 at 8% gives 74.07, which rounds to 74. A negative
    /// total gives negative VAT.
    /// </summary>
    public long VatAmountCents =>
        (long)Math.Round(LineTotalCents * (decimal)VatRate / (100 + VatRate), MidpointRounding.AwayFromZero);

    /// <summary>Maliyet bilinmiyor: maliyet yok ya da kaynağı "yok".</summary>
    public bool CostUnknown => CostCents is null || CostSource == "yok";

    /// <summary>Zararına satış: KDV hariç satır tutarı maliyetin altında.</summary>
    public bool SellsAtLoss => CostCents is { } c && CostSource != "yok" && LineTotalCents - VatAmountCents < c;
}
