/*
 * Prints a product's pending queued label. It fetches the product's pending queue row, builds a
 * ShelfLabelPayload from the product and that row's price, renders it through LabelPdfBuilder, and
 * spools the raster to the named printer. Only a shelf-format print then closes the row, and only
 * if its price is still the one printed. Render and spool failures are logged and come back as a
 * Result with Ok false; after a spool failure the rendered PDF is still returned. Preview renders
 * a template without reading or changing the queue.
 */
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Kuyruktaki etiketi basmanin uygulama katmanindaki birlestiricisi: uygun satiri
/// bulur, payload kurar, etiketi uretir ve spool eder. UI yok.
/// </summary>
public sealed class LabelPrintOrchestrator
{
    private readonly LabelQueueRepository _labelQueue;
    private readonly ILabelTextRenderer _renderer;
    private readonly ILabelSpooler _spooler;
    private readonly ILogger<LabelPrintOrchestrator> _logger;
    private readonly SettingsRepository? _settings;
    private readonly IReceiptLogoLoader? _logoLoader;

    public LabelPrintOrchestrator(
        LabelQueueRepository labelQueue,
        ILabelTextRenderer renderer,
        ILabelSpooler spooler,
        ILogger<LabelPrintOrchestrator> logger,
        SettingsRepository? settings = null,
        IReceiptLogoLoader? logoLoader = null)
    {
        _labelQueue = labelQueue;
        _renderer   = renderer;
        _spooler    = spooler;
        _logger     = logger;
        _settings   = settings;
        _logoLoader = logoLoader;
    }

    /// <summary>Etikette barkod gosterilsin mi ("etiket.barkod" ayari, varsayilan acik).</summary>
    private bool EtiketBarkodGoster => (_settings?.GetOrDefault("etiket.barkod", "1") ?? "1") == "1";

    /// <summary>
    /// Stays null unless both settings and a logo loader were given. Otherwise the delegate reads
    /// "fis.logo_yolu" on each call, so a changed logo path applies to the next label. A blank path
    /// yields no logo.
    /// </summary>
    private System.Func<int, LabelRaster?>? LogoCoz => _settings is null || _logoLoader is null
        ? null
        : maxWidthPx =>
        {
            var yol = _settings.Get("fis.logo_yolu");
            return string.IsNullOrWhiteSpace(yol) ? null : _logoLoader.Load(yol, maxWidthPx);
        };

    /// <summary>
    /// Ürün için kuyrukta bekleyen etiketi basar: etiket üretir, spool eder;
    /// raf etiketiyse kuyruktaki satırı kapatır.
    /// </summary>
    public LabelPrintOrchestrator.Result PrintQueued(Product product, LabelFormat format, LabelTemplate template, string printerName)
    {
        // A null result means nothing is queued for this product, so nothing is rendered or
        // spooled.
        var pending = _labelQueue.FindPending(product.Id);
        if (pending is null)
            return new LabelPrintOrchestrator.Result(false, "Kuyrukta bekleyen etiket yok.");

        var payload = BuildPayload(product, pending.Value, format);
        LabelPrintArtifact artifact;
        try
        {
            artifact = LabelPdfBuilder.Build(payload, template, _renderer);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Etiket uretimi basarisiz (urun {Product}).", product.Id);
            return new LabelPrintOrchestrator.Result(false, "Etiket uretilemedi: " + ex.Message);
        }

        // Only LabelFormat.Shelf closes the queue row. Other formats print but leave the row
        // pending.
        return SpoolAndClose(artifact, product, pending.Value, printerName, format == LabelFormat.Shelf);
    }

    /// <summary>
    /// Kullanıcı tasarımı şablonla (<see cref="LabelTemplateDocument"/>) kuyruktaki etiketi basar.
    /// Kuyruk satırı yalnız raf biçimli şablonda (<c>Bicim == "raf"</c>) kapanır.
    /// </summary>
    public LabelPrintOrchestrator.Result PrintQueued(
        Product product,
        LabelTemplateDocument sablon,
        string printerName,
        Func<string, string?>? yerTutucuCoz = null)
    {
        var pending = _labelQueue.FindPending(product.Id);
        if (pending is null)
            return new LabelPrintOrchestrator.Result(false, "Kuyrukta bekleyen etiket yok.");

        // No format is passed here, so the payload's Bicim falls back to the LabelFormat default
        // value.
        var payload = BuildPayload(product, pending.Value);

        LabelPrintArtifact artifact;
        try
        {
            artifact = LabelPdfBuilder.BuildFromTemplate(
                sablon, payload, _renderer, yerTutucuCoz, LogoCoz, EtiketBarkodGoster);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sablonlu etiket uretimi basarisiz (urun {Product}).", product.Id);
            return new LabelPrintOrchestrator.Result(false, "Etiket uretilemedi: " + ex.Message);
        }

        return SpoolAndClose(artifact, product, pending.Value, printerName, sablon.Bicim == "raf");
    }

    /// <summary>Şablon önizlemesi — ürün seçilmemişse örnek veriyle.</summary>
    public byte[] Preview(Product? product, LabelTemplateDocument sablon, Func<string, string?>? yerTutucuCoz = null)
    {
        // Without a queue row, the payload from a product has no old price and no validity date,
        // and its price is the product's current PriceCents.
        var payload = product is null ? SamplePayload() : BuildPayloadFromProduct(product);
        return LabelPdfBuilder.BuildFromTemplate(sablon, payload, _renderer, yerTutucuCoz, LogoCoz, EtiketBarkodGoster).Pdf;
    }

    private static ShelfLabelPayload SamplePayload() => new()
    {
        UrunAdi = "Ornek Urun", FiyatCents = 19_99, BirimFiyatCents = 19_99, BirimEk = "ad",
        Mensei = "Turkiye", Barkod = "8690000000012", Bicim = LabelFormat.Shelf,
    };

    private static ShelfLabelPayload BuildPayloadFromProduct(Product product) => new()
    {
        UrunAdi = product.Name, Ozellik = product.Attributes, FiyatCents = product.PriceCents,
        BirimFiyatCents = product.PriceCents, BirimEk = Quantity.UnitSuffix(product.Unit),
        Mensei = product.Origin, YerliUretim = product.Domestic, DepozitoCents = product.DepositCents,
        Barkod = product.Barcode, Bicim = LabelFormat.Shelf,
    };

    /// <summary>
    /// Prices come from the queue row, not from product.PriceCents, so the label shows the price
    /// that was captured when the row was queued.
    /// </summary>
    private static ShelfLabelPayload BuildPayload(Product product, (long QueueId, string Reason, long Price, long? OldPrice, DateTime QueuedUtc) row, LabelFormat? format = null)
    {
        var payload = new ShelfLabelPayload
        {
            UrunAdi         = product.Name,
            Ozellik         = product.Attributes,
            FiyatCents      = row.Price,
            BirimFiyatCents = row.Price,

            BirimEk         = Quantity.UnitSuffix(product.Unit),
            Mensei          = product.Origin,
            YerliUretim     = product.Domestic,
            DepozitoCents   = product.DepositCents,
            Barkod          = product.Barcode,
        };

        // The old price is kept only when it is strictly higher than the new one. With OldPrice
        // 2499 and Price 1999 it is 2499; with OldPrice 1999 and Price 2499, or no old price at
        // all, it is null.
        payload.EskiFiyatCents    = row.OldPrice is long oldPrice && oldPrice > row.Price
            ? oldPrice
            : null;
        // The time the row was queued is converted from UTC to local time and written in
        // day.month.year form.
        payload.GecerlilikTarihi = row.QueuedUtc.ToLocalTime().ToString("dd.MM.yyyy");

        // A null format gives the enum's default value.
        payload.Bicim = format.GetValueOrDefault();
        return payload;
    }

    private LabelPrintOrchestrator.Result SpoolAndClose(
        LabelPrintArtifact artifact,
        Product product,
        (long QueueId, string Reason, long Price, long? OldPrice, DateTime QueuedUtc) row,
        string printerName,
        bool closesQueue)
    {
        try
        {
            // If the spool fails, the method returns before the queue is touched, so the row stays
            // pending for a retry.
            _spooler.Spool(artifact.Raster, printerName, $"Etiket - {product.Name}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Etiket spool basarisiz (urun {Product}); kuyrukta kaldi.", product.Id);
            return new LabelPrintOrchestrator.Result(false, "Yazdirilamadi: " + ex.Message, artifact.Pdf);
        }

        // Raf etiketi degilse kuyruk satiri acik kalir.
        if (!closesQueue)
            return new LabelPrintOrchestrator.Result(true, null, artifact.Pdf);

        // The row is marked printed only if it still carries the price that was printed. A false
        // result means the price changed again, so the newer label is left queued and the print
        // still counts as a success.
        if (!_labelQueue.MarkPrintedIf(product.Id, row.Price, DateTime.UtcNow))
        {
            _logger.LogInformation("Etiket basildi ama kuyruk satiri degismis (urun {Product}); fiyat yeniden degistigi icin yeni etiket kuyrukta kaldi.", product.Id);
        }

        return new LabelPrintOrchestrator.Result(true, null, artifact.Pdf);
    }

    /// <summary>
    /// Pdf is set once rendering has succeeded, whether or not spooling worked, so callers can
    /// still save or show the label.
    /// </summary>
    public sealed record Result(bool Ok, string? Error, byte[]? Pdf = null);
}
