// STAND-IN. Stands in for the driver of a Token-brand smart fiscal register (akilli yazarkasa / OKC), which the
// real program reaches through the vendor's local "akilli yazarkasa uygulamasi" (okc.surucuYolu). That driver and
// its protocol cannot be had here, so this class is a plain fiscal register in memory: on connect it reports a
// fiscal id and the usual VAT sections (%0, %1, %10, %20), it checks each basket against those sections and the
// payments against the total, and it answers every accepted basket with the next receipt number.
// It is compiled into MarketPos.App from here (the MarketPos.Fiscal types it implements live in MarketPos.Services).

namespace MarketPos.Fiscal;

public sealed class TokenOkcSurucu : IOkcSurucu
{
    private static readonly OkcSection[] DefaultSections =
    [
        new(1, 0),
        new(2, 100),
        new(3, 1000),
        new(4, 2000),
    ];

    private readonly object _gate = new();
    private readonly List<(string ReceiptNo, OkcBasket Basket)> _receipts = new();
    private int _receiptCounter;

    public bool IsConnected { get; private set; }

    public string? FiscalId { get; private set; }

    public IReadOnlyList<OkcSection> Sections { get; private set; } = [];

    /// <summary>Kesilen fişler (fiş numarası ve sepet), kesilme sırasıyla.</summary>
    public IReadOnlyList<(string ReceiptNo, OkcBasket Basket)> Receipts
    {
        get { lock (_gate) return _receipts.ToList(); }
    }

    public Task ConnectAsync(string companyName, string driverPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(driverPath))
            throw new OkcSurucuException("Yazarkasa surucu yolu tanimli degil (okc.surucuYolu).");
        FiscalId = "TK" + "00000001";
        Sections = DefaultSections;
        IsConnected = true;
        return Task.CompletedTask;
    }

    public Task<OkcDeviceResult?> SendBasketAndAwaitResultAsync(OkcBasket basket, TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsConnected)
            throw new OkcSurucuException("Yazarkasa bagli degil.");
        if (basket.Lines.Count == 0)
            return Task.FromResult<OkcDeviceResult?>(new OkcDeviceResult(false, null, "E01", "Sepet bos."));

        foreach (var line in basket.Lines)
        {
            if (Sections.All(s => s.SectionNo != line.SectionNo))
                return Task.FromResult<OkcDeviceResult?>(
                    new OkcDeviceResult(false, null, "E02", $"Kisim {line.SectionNo} tanimli degil ({line.Name})."));
        }

        var paid = basket.Payments.Sum(p => p.AmountCents);
        if (paid < basket.TotalCents)
            return Task.FromResult<OkcDeviceResult?>(
                new OkcDeviceResult(false, null, "E03", $"Odeme eksik: toplam {basket.TotalCents}, odenen {paid} kurus."));

        string receiptNo;
        lock (_gate)
        {
            _receiptCounter++;
            receiptNo = _receiptCounter.ToString("D4");
            _receipts.Add((receiptNo, basket));
        }
        return Task.FromResult<OkcDeviceResult?>(new OkcDeviceResult(true, receiptNo));
    }

    public void Shutdown()
    {
        IsConnected = false;
        FiscalId = null;
        Sections = [];
    }
}
