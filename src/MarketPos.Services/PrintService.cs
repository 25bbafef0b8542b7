using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Yazdırma operasyonları: ayarlardaki yazıcıyı okur, ESC/POS çıktısı üretip gönderir,
/// raf etiketi verisini hazırlar.
///
/// Yazıcı ayarlanmamışsa yazdırma başarısız sonuç döner; satış yazıcısız çalışabilmelidir —
/// fiş basılamıyor diye satışın durması kabul edilemez.
/// </summary>
public sealed class PrintService(SettingsRepository settings, ILogger<PrintService> logger,
    IReceiptLogoLoader? logoLoader = null)
{

    /// <summary>
    /// Runs once per type, so the transport event is bridged only once. The lambda reads Gecikmis
    /// when it fires, so handlers added later still receive notices.
    /// </summary>
    static PrintService()
    {
        // Taşıma katmanının gecikmiş iş bildirimlerini tek kez bu sınıfın olayına bağla
        PrinterTransport.Gecikmis += (yazici, hata) => Gecikmis?.Invoke(yazici, hata);
    }
    private static event Action<string, string?>? Gecikmis;

    /// <summary>
    /// Gecikmiş (sonradan biten) yazdırma işlerinin sonucunun bu örnek üzerinden
    /// loglanmasını sağlar. Birden çok çağrıda yalnızca bir kez bağlanır.
    /// </summary>
    public void GecikmisleriKaydet()
    {
        // Removing before adding keeps one subscription per instance however often this is called,
        // since delegate equality matches both target and method. The static event keeps a
        // subscribed instance reachable, and each separate instance gets its own handler.
        Gecikmis -= Kaydet;
        Gecikmis += Kaydet;
    }

    /// <summary>Yazıcı bağlantısı tanımlı mı (bağlantı tipi ayarlanmış mı).</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(
        settings.Get("yazici.baglanti"));

    /// <summary>Ayarlardaki kağıt genişliği (varsayılan 80).</summary>
    public int PaperWidth => settings.GetInt("yazici.kagit", 80);

    /// <summary>
    /// Fişe basılacak logoyu ayarlardaki yoldan yükler. Yol boşsa veya loader yoksa
    /// <c>null</c> döner; satış çıktısı logo olmadan devam eder.
    /// </summary>
    public LabelRaster? LoadReceiptLogo()
    {
        if (logoLoader is null)
            return null;
        var path = settings.Get("fis.logo_yolu");
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // The logo is sized to the dot width derived from the current paper width, so a paper
        // change resizes it on the next load.
        return logoLoader.Load(path, EscPosBuilder.NoktaGenisligi(PaperWidth));
    }

    /// <summary>Ayarlar ekranının seçim anındaki önizleme/doğrulama çağrısı.</summary>
    public bool ValidateReceiptLogo(string? path)
        => logoLoader?.Load(path, EscPosBuilder.NoktaGenisligi(PaperWidth)) is not null;

    /// <summary>Satış fişi basar.</summary>
    public async Task<PrintResult> PrintReceiptAsync(ReceiptPayload receipt, CancellationToken ct = default)
        => await SendAsync(() => EscPosBuilder.Build(receipt), "fis", ct);

    /// <summary>Raf etiketi basar. Yazıcı ayarlanmamışsa başarısız sonuç döner.</summary>
    public async Task<PrintResult> PrintShelfLabelAsync(ShelfLabelPayload label, CancellationToken ct = default)
        => await SendAsync(() => EscPosBuilder.BuildShelfLabel(label), "etiket", ct);

    /// <summary>Düzenleyicide dizayn edilmiş şablonla raf etiketi basar (yer tutucular doldurulmuş).</summary>
    public async Task<PrintResult> PrintShelfLabelFromTemplateAsync(
        LabelTemplateDocument sablon, ShelfLabelPayload label,
        Func<string, string>? yerTutucuCoz = null, CancellationToken ct = default)
        => await SendAsync(() => EscPosBuilder.BuildLabelFromTemplate(sablon, label, yerTutucuCoz),
            "etiket (sablon)", ct);

    /// <summary>İmha tutanağını yazıcıdan basar.</summary>
    public async Task<PrintResult> PrintDestructionReportAsync(DestructionReport report,
        IReadOnlyList<DestructionLine> lines, string storeName, string? address, string? taxNumber,
        CancellationToken ct = default)
    {
        // The payload is built before sending. Donem shows a single date when the period starts
        // and ends on the same day, otherwise a "from - to" range.
        var payload = new DestructionPayload
        {
            Kagit = PaperWidth,
            TutanakNo = report.ReportNo,
            Tarih = report.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            Donem = report.FromDate == report.ToDate
                ? report.FromDate.ToString("dd.MM.yyyy")
                : $"{report.FromDate:dd.MM.yyyy} - {report.ToDate:dd.MM.yyyy}",
            MagazaAdi = storeName,
            Adres = address,
            VergiNo = taxNumber,
            Yer = report.Place,
            Sekil = report.Method,
            Imza1 = report.Witness1,
            Imza2 = report.Witness2,
            Not = report.Note,
            Toplam = Money.FormatWithUnit(report.TotalCents),
            Kalemler = lines.Select(line => new DestructionItem
            {
                Ad = line.ProductName,
                Miktar = Quantity.Format(line.QuantityMilli, line.Unit) + " " + Quantity.UnitSuffix(line.Unit),
                Neden = WasteReason.Label(line.Reason),
                Tutar = Money.Format(line.CostCents)
            }).ToList()
        };
        return await SendAsync(() => EscPosBuilder.BuildDestructionReport(payload), "imha tutanagi", ct);
    }

    /// <summary>
    /// Kasa çekmecesini açma komutu gönderir. Yazıcı ayarlanmamışsa başarısız sonuç
    /// döner; satış akışı etkilenmez.
    /// </summary>
    public async Task<PrintResult> OpenDrawerAsync(CancellationToken ct = default)
        => await SendAsync(() => EscPosBuilder.Build(new ReceiptPayload { Tip = "kasa" }),
            "cekmece", ct);

    /// <summary>
    /// The payload is passed as a factory so no bytes are built when no printer is configured, and
    /// build errors fall inside the try below.
    /// </summary>
    private async Task<PrintResult> SendAsync(Func<byte[]> build, string what, CancellationToken ct)
    {
        var connection = settings.Get("yazici.baglanti");
        // The setting is read on every call, so a printer chosen in settings takes effect without
        // recreating the service.
        if (string.IsNullOrWhiteSpace(connection))
            return new PrintResult(false, "Yazici tanimlanmamis. Ayarlar > Yazici bolumunden secin.");

        // One address setting fills both the Windows printer name and the IP field. The port is
        // always 9100.
        var target = new PrinterTarget
        {
            Ad = "Kasa yazicisi",
            BaglantiTip = connection,
            WindowsYazici = settings.Get("yazici.adres"),
            Ip = settings.Get("yazici.adres"),
            Port = 9100
        };
        try
        {
            // Any failure, including cancellation or an exception from build(), becomes a failed
            // result instead of propagating, so a sale never stops on printing.
            await PrinterTransport.SendAsync(target, build(), ct);
            return new PrintResult(true);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "{What} yazdirilamadi.", what);
            return new PrintResult(false, "Yazdirilamadi: " + e.Message);
        }
    }

    /// <summary>Ürün ve fiyat bilgisinden barkodlu raf etiketi verisi hazırlar.</summary>
    public ShelfLabelPayload BuildLabel(Product product, long? previousPriceCents,
        DateTime? priceValidFrom)
        => new()
        {
            Kagit = PaperWidth,
            UrunAdi = product.Name,
            Ozellik = product.Attributes,
            FiyatCents = product.PriceCents,
            BirimFiyatCents = product.PriceCents,
            BirimEk = Quantity.UnitSuffix(product.Unit),
            Mensei = product.Origin,
            YerliUretim = product.Domestic,
            DepozitoCents = product.DepositCents,
            EskiFiyatCents = previousPriceCents is long old && old > product.PriceCents
                ? previousPriceCents : null,
            GecerlilikTarihi = priceValidFrom?.ToLocalTime().ToString("dd.MM.yyyy"),
            Barkod = product.Barcode
        };

    /// <summary>
    /// Gecikmiş bir yazdırma işinin nihai sonucunu loglar: hata yoksa sonradan
    /// tamamlandığını, varsa hatayı yazar.
    /// </summary>
    private void Kaydet(string yazici, string? hata)
    {
        // A null error means the job finished late after the caller may already have reported
        // failure.
        if (hata is null)
            logger.LogInformation("Gecikmis yazdirma '{Yazici}' uzerinde SONRADAN TAMAMLANDI; kullaniciya basilamadi denmis olabilir.", yazici);
        else
            logger.LogWarning("Gecikmis yazdirma '{Yazici}' uzerinde hata ile bitti: {Hata}", yazici, hata);
    }

    /// <summary>Yazdırma sonucu.</summary>
    public sealed record PrintResult(bool Ok, string? Error = null);
}
