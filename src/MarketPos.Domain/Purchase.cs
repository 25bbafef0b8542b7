namespace MarketPos.Domain;

/// <summary>
/// Tedarikçiden mal girişi faturası; satır toplamları, iskonto, KDV ve ödeme
/// <see cref="Recalculate"/> ile hesaplanır. Tedarikçisiz fatura peşin sayılır.
/// </summary>
public sealed class Purchase
{
    public long Id { get; set; }
    public long? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public PurchaseKind Kind { get; set; }
    public string? DocumentNo { get; set; }
    /// <summary>
    /// Defaults to the local date at the moment the object is created.
    /// </summary>
    public DateTime DocumentDate { get; set; } = DateTime.Today;
    public bool VatIncluded { get; set; }
    public long SubtotalCents { get; set; }
    public long DiscountCents { get; set; }
    public long VatCents { get; set; }
    public long TotalCents { get; set; }
    /// <summary>Fatura başına peşin ödenen kısım.</summary>
    public long PaidCents { get; set; }
    /// <summary>
    /// true olduğunda <see cref="PaidCents"/> çağıranın girdiği tutardır; tedarikçisiz
    /// faturada toplamla eşleşmesi gerekir.
    /// </summary>
    public bool PaymentEntered { get; set; }
    public string? Note { get; set; }
    public required string TerminalId { get; set; }
    public long? UserId { get; set; }
    public string? UserName { get; set; }
    public List<PurchaseLine> Lines { get; } = [];

    /// <summary>Tedarikçiye kalan borç = toplam − ödenen; Recalculate sonrası.</summary>
    public long RemainingCents => TotalCents - PaidCents;

    /// <summary>
    /// Kaydetmeden önce çağrılır: satır toplamlarını ve fatura toplamlarını yeniden hesaplar.
    /// </summary>
    public void Recalculate()
    {
        foreach (var line in Lines)
        {
            // A bad line throws before any totals are written. Lines before it already carry the
            // new VAT flag.
            if (line.DiscountPercent is < 0 or > 100)
                throw new InvalidOperationException($"'{line.Name}' satirinda iskonto %{line.DiscountPercent} — 0 ile 100 arasinda olmali.");
            if (line.QuantityMilli <= 0)
                throw new InvalidOperationException($"'{line.Name}' satirinda miktar sifirdan buyuk olmali.");
            if (line.CostCents < 0) throw new InvalidOperationException($"'{line.Name}' satirinda alis fiyati negatif olamaz.");
            if (line.VatRate is < 0 or > 100)
                throw new InvalidOperationException($"'{line.Name}' satirinda KDV %{line.VatRate} — 0 ile 100 arasinda olmali.");
            if (line.SalePriceCents is { } sale && sale < 0) throw new InvalidOperationException($"'{line.Name}' satirinda satis fiyati negatif olamaz.");
            // Line amounts read CostIsVatIncluded, so the invoice mode must be copied to every
            // line before the sums below.
            line.CostIsVatIncluded = VatIncluded;
        }
        SubtotalCents = Lines.Sum(line => line.UndiscountedNetCents);
        // Taking the discount as a difference of sums makes Subtotal minus Discount equal the
        // exact sum of line nets, whatever each line rounded.
        DiscountCents = SubtotalCents - Lines.Sum(line => line.NetCents);
        VatCents = Lines.Sum(line => line.VatCents);
        // Equals the sum of line nets plus line VAT. One line with net 1000 and VAT 200 gives
        // 1200.
        TotalCents = SubtotalCents - DiscountCents + VatCents;
        // Payment is checked only after the totals, because the cap uses the newly computed
        // TotalCents.
        if (PaidCents < 0) throw new InvalidOperationException("Odenen tutar negatif olamaz.");
        // Without a supplier and without an entered payment, an overpayment is not rejected here.
        // It is replaced by the total below.
        if (PaidCents > TotalCents && (SupplierId is not null || PaymentEntered)) throw new InvalidOperationException(
            $"Odenen tutar fatura toplamini asamaz (toplam {Money.Format(TotalCents)}, odenen {Money.Format(PaidCents)}).");
        if (SupplierId is null)
        {
            // Tedarikçi yoksa borç kaydı tutulamaz; fatura peşin sayılır.
            if (PaymentEntered && PaidCents != TotalCents)
                throw new InvalidOperationException(
                    $"Tedarikci secilmemis fatura pesin olmali; girilen odeme ({Money.Format(PaidCents)} / {Money.Format(TotalCents)}) icin tedarikci secin.");
            // A supplier-less invoice always leaves here with PaidCents equal to TotalCents, so
            // RemainingCents is 0.
            PaidCents = TotalCents;
        }
    }
}
