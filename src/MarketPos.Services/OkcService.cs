using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Fiscal;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Akıllı yazarkasa servisi: yazarkasa fişi kesen ödemelerin ortak akışını yürütür.
/// Cihazla konuşma işi <see cref="IOkcSurucu"/> nesnesine bırakılır.
///
/// Satış modülü bu servisi ödemeyi tamamlamadan önce çağırır; fiş kesilemezse
/// satış tamamlanmamalıdır.
/// </summary>
public sealed class OkcService(IOkcSurucu surucu, SettingsRepository settings,
    ILogger<OkcService> logger)
{
    /// <summary>Yazarkasa entegrasyonu etkinse "1".</summary>
    public const string KeyEnabled = "okc.etkin";

    /// <summary>Sürücünün (akıllı yazarkasa uygulaması) tam yolu.</summary>
    public const string KeyDriverPath = "okc.surucuYolu";

    /// <summary>Bağlanırken sürücüye bildirilen işyeri adı.</summary>
    public const string KeyCompanyName = "okc.firmaAdi";

    /// <summary>Fiş sonucunun beklendiği süre (saniye).</summary>
    public const string KeyTimeoutSeconds = "okc.zamanAsimiSn";
    /// <summary>
    /// 600 seconds is 10 minutes, the time allowed for the customer to pay on the device.
    /// </summary>
    public const int DefaultTimeoutSeconds = 600;

    /// <summary>Yazarkasa entegrasyonu etkinse <c>true</c>.</summary>
    public bool IsEnabled => settings.GetOrDefault(KeyEnabled, "0") == "1";

    /// <summary>Sürücüye bağlı mı.</summary>
    public bool IsConnected => surucu.IsConnected;

    /// <summary>Yazarkasanın bildirdiği mali kimlik (FiscalID).</summary>
    public string? FiscalId => surucu.FiscalId;

    /// <summary>Cihazın bildirdiği kısımlar (KDV tablosu).</summary>
    public IReadOnlyList<OkcSection> Sections => surucu.Sections;

    /// <summary>
    /// Yazarkasa sürücüsüne (akıllı yazarkasa uygulaması) bağlanır.
    /// Entegrasyon etkin değilse veya bağlantı kurulamazsa false döner — uygulama yine
    /// de çalışmayı sürdürür.
    /// </summary>
    public async Task<bool> TryConnectAsync(CancellationToken ct = default)
    {
        // When disabled, the driver is never touched.
        if (!IsEnabled)
            return false;
        try
        {
            var name = settings.GetOrDefault(KeyCompanyName, "MARKETPOS");
            var driver = settings.GetOrDefault(KeyDriverPath, "");
            // Any exception, including OkcSurucuException and cancellation of ct, is logged and
            // turned into false.
            await surucu.ConnectAsync(name, driver, ct);
            logger.LogInformation("OKC baglandi. Mali kimlik: {FiscalId}",
                surucu.FiscalId ?? "(bildirilmedi)");
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "OKC baglanamadi");
            return false;
        }
    }

    /// <summary>Bağlantıyı kapatır (uygulama çıkışı).</summary>
    public void Shutdown()
    {
        // When the integration is off, the driver is never touched, even on shutdown.
        if (!IsEnabled)
            return;
        surucu.Shutdown();
    }

    /// <summary>
    /// Sepetteki ürünler yazarkasa tablosuyla eşleşiyor mu? Ödemeden ÖNCE çağrılır:
    /// eşleşmeyen satır varsa hata metni döner, aksi halde <c>null</c>.
    /// </summary>
    public string? ValidateBasket(Sale sale)
    {
        if (!IsEnabled)
            return null;
        // An empty table would make every line fail, so one message about the table is returned
        // first.
        if (Sections.Count == 0)
            return "Yazarkasa henuz kisim (KDV) tablosunu bildirmedi. Cihaz baglantisini kontrol edin veya yazarkasayi gecici olarak kapatin.";

        return OkcBasketBuilder.Validate(sale, Sections);
    }

    /// <summary>
    /// Satışı yazarkasadan geçirir ve fiş numarasını döndürür. Bağlı değilse önce
    /// bağlanmayı dener.
    ///
    /// Başarısızlık halinde satış kaydedilmemelidir; yazarkasa hata dönerse veya
    /// sonuç gelmezse fiş kesilmemiştir.
    /// </summary>
    public async Task<OkcOutcome> SendSaleAsync(Sale sale, CancellationToken ct = default)
    {
        if (!IsEnabled)
            return OkcOutcome.Disabled;
        try
        {
            // A dropped connection gets one reconnect attempt per sale.
            if (!surucu.IsConnected && !await TryConnectAsync(ct))
                return new OkcOutcome(false, null, "Yazarkasa bagli degil.");
            if (Sections.Count == 0)
                return new OkcOutcome(false, null, "Cihaz kisim (KDV) tablosunu henuz bildirmedi.");

            // This throws InvalidOperationException for an unmatched section. That is caught
            // below, before anything is sent.
            var basket = OkcBasketBuilder.Build(sale, Sections);
            var timeout = TimeSpan.FromSeconds(settings.GetInt(KeyTimeoutSeconds,
                DefaultTimeoutSeconds));

            var result = await surucu.SendBasketAndAwaitResultAsync(basket, timeout, ct);
            // Null means a timeout or an undelivered basket; both are treated as no receipt.
            if (result is null)
                return new OkcOutcome(false, null, "Cihazdan sonuc gelmedi (zaman asimi ya da sepet iletilemedi).");
            if (!result.Ok)
                return new OkcOutcome(false, null, result.Explain());

            logger.LogInformation("OKC fisi kesildi. Fis no {ReceiptNo}, satis {SaleId}",
                result.ReceiptNo, sale.Id);
            return new OkcOutcome(true, result.ReceiptNo, null);
        }
        catch (InvalidOperationException e)
        {
            // Sepet kurulamadı — hiçbir şey gönderilmedi
            logger.LogWarning(e, "OKC sepeti olusturulamadi");
            return new OkcOutcome(false, null, e.Message);
        }
        catch (OkcSurucuException e)
        {
            logger.LogWarning(e, "OKC gonderimi basarisiz");
            return new OkcOutcome(false, null, e.Message);
        }
        catch (Exception e)
        {
            // Anything else, including cancellation of ct during the send, becomes a failed
            // outcome instead of propagating to the sale flow.
            logger.LogError(e, "OKC gonderiminde beklenmeyen hata");
            return new OkcOutcome(false, null, e.Message);
        }
    }
}
