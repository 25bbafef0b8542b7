/*
 * Turns JSON request frames from the web front end into calls on the point-of-sale services and
 * returns the outcome in the same frame shape. HandleAsync reads the request id, the method name
 * and optional params. It then awaits DispatchAsync and wraps the result or error in a serialized
 * BridgeResponse. DispatchAsync handles the asynchronous printing, payment, SMS, delivery and
 * hardware methods itself and passes every other method name to Dispatch. The constructor stores
 * all repositories and services as readonly fields, and a few mutable fields keep state between
 * calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Hardware.Detection;
using MarketPos.Hardware.Drivers;
using MarketPos.Services;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

/// <summary>
/// Web arayüzü ile C# sistemi arasındaki köprü.
/// JS tarafı JSON çerçeveler atar; bu sınıf onu bir yöntem çağrısına çözer
/// ve aynı çerçeve biçimiyle yanıt döner.
/// </summary>
public sealed partial class PosBridge
{
    /// <summary>
    /// Each dependency arrives through the constructor and is never reassigned, so every bridge
    /// call on this instance works against the same repository and service objects.
    /// </summary>
    private readonly SaleService _sales;
    private readonly SaleRepository _saleStore;
    private readonly ProductRepository _products;
    private readonly ProductGroupRepository _groups;
    private readonly SettingsRepository _settings;
    private readonly ParkedSaleRepository _parked;
    private readonly ShiftRepository _shifts;
    private readonly UserRepository _users;
    private readonly CustomerRepository _customers;
    private readonly PurchaseRepository _purchases;
    private readonly ReportRepository _reports;
    private readonly BackupService _backups;
    private readonly SessionService _session;
    private readonly LabelQueueRepository _labelQueue;
    private readonly PriceHistoryRepository _priceHistory;
    private readonly PrintService _printer;
    private readonly LabelPrintOrchestrator _labelPrintOrchestrator;
    private readonly ProductImportService _importer;
    private readonly ScaleExportService _scaleExport;
    private readonly BarkodKatalogRepository _barkodKatalog;
    private readonly StockCountRepository _stockCounts;
    private readonly CashStatusRepository _cashStatus;
    private readonly ReceiptArchiveRepository _archive;
    private readonly QuickButtonRepository _quickButtons;
    private readonly PurchaseOrderRepository _orders;
    private readonly CampaignRepository _campaigns;
    private readonly PayrollRepository _payroll;
    private readonly ImageStore _images;
    private readonly PeripheralService _peripherals;
    private readonly CustomerScreenAdRepository _customerScreenAds;
    private readonly CustomerScreenAdStore _customerScreenAdStore;
    private readonly AttendanceRepository _attendance;
    private readonly PrintTemplateRepository _templates;
    private readonly LabelTemplateRepository _labelTemplates;
    private readonly LabelPlaceholderResolver _labelPlaceholders;
    private readonly PaymentMethodRepository _methods;
    private readonly GiftVoucherRepository _giftVouchers;
    private readonly PriceRuleRepository _priceRules;
    private readonly PriceListRepository _priceLists;
    private readonly StoreRepository _stores;
    private readonly CountImportService _countImport;
    private readonly SmsService _sms;
    private readonly SmsRepository _smsStore;
    private readonly ReplenishmentService _replenishment;
    private readonly ForecastRepository _forecasts;
    private readonly ChainRepository _chain;
    private readonly StoreMetricRepository _metrics;
    private readonly DestructionReportRepository _destruction;
    private readonly ColdChainRepository _coldChain;
    private readonly DeliveryRepository _delivery;
    private readonly DeliveryConnectorRegistry _connectors;
    private readonly DeliverySyncService _deliverySync;
    private readonly OkcService _okc;
    private readonly CardTerminalService _cardTerminal;
    private readonly Database _database;
    private readonly WasteRepository _waste;
    private readonly ProductionRepository _production;
    private readonly HttpClient _http;
    private readonly AuditLogRepository _audit;
    private readonly PosSebepRepository _sebeps;
    private readonly ProductStockLevelRepository _stockLevels;
    private readonly ILogger<PosBridge> _logger;
    private readonly SavedReportRepository _savedReports;
    private readonly HardwareDetector _hardwareDetector;
    /// <summary>
    /// Holds the recovery path given to the constructor; null means the KurtarmaZarfYolu property
    /// falls back to KurtarmaDeposu.DosyaYolu.
    /// </summary>
    private readonly string? _kurtarmaZarfYoluGecersiz;
    /// <summary>
    /// Optional key provider; when null, the KurtarmaVeriAnahtari property uses VeriAnahtari.Al
    /// instead.
    /// </summary>
    private readonly Func<byte[]?>? _kurtarmaVeriAnahtariSaglayici;
    private readonly DriverInstaller? _driverInstaller;
    /// <summary>
    /// Resolved on every read, so a null constructor argument always means the
    /// KurtarmaDeposu.DosyaYolu default.
    /// </summary>
    private string KurtarmaZarfYolu => _kurtarmaZarfYoluGecersiz ?? KurtarmaDeposu.DosyaYolu;
    /// <summary>
    /// The chosen provider is invoked on each property read rather than cached, so every access
    /// gets a fresh result, which may be null.
    /// </summary>
    private byte[]? KurtarmaVeriAnahtari => (_kurtarmaVeriAnahtariSaglayici ?? VeriAnahtari.Al).Invoke();

    /// <summary>
    /// Mutable state kept between bridge calls; it starts as an empty list and is not readonly, so
    /// later calls can replace it.
    /// </summary>
    private List<ProductImportService.ImportRow> _pendingImport = new();
    /// <summary>
    /// Nullable mutable state kept across calls; null until some call assigns it.
    /// </summary>
    private string? _pendingApproval;
    /// <summary>
    /// Nullable id kept across calls; null means no value has been set on this instance yet.
    /// </summary>
    private long? activeDeliveryOrderId;

    /// <summary>
    /// Only the last three parameters are optional; their null defaults are resolved lazily by the
    /// properties above, not here.
    /// </summary>
    public PosBridge(
        SaleService sales,
        SaleRepository saleStore,
        ProductRepository products,
        ProductGroupRepository groups,
        SettingsRepository settings,
        ParkedSaleRepository parked,
        ShiftRepository shifts,
        UserRepository users,
        CustomerRepository customers,
        PurchaseRepository purchases,
        ReportRepository reports,
        BackupService backups,
        SessionService session,
        LabelQueueRepository labelQueue,
        PriceHistoryRepository priceHistory,
        PrintService printer,
        LabelPrintOrchestrator labelPrintOrchestrator,
        ProductImportService importer,
        ScaleExportService scaleExport,
        BarkodKatalogRepository barkodKatalog,
        BarkodKatalogImportService barkodKatalogImport,
        StockCountRepository stockCounts,
        CashStatusRepository cashStatus,
        ReceiptArchiveRepository archive,
        QuickButtonRepository quickButtons,
        PurchaseOrderRepository orders,
        CampaignRepository campaigns,
        PayrollRepository payroll,
        ImageStore images,
        PeripheralService peripherals,
        CustomerScreenAdRepository customerScreenAds,
        CustomerScreenAdStore customerScreenAdStore,
        AttendanceRepository attendance,
        PrintTemplateRepository templates,
        LabelTemplateRepository labelTemplates,
        LabelPlaceholderResolver labelPlaceholders,
        PaymentMethodRepository methods,
        GiftVoucherRepository giftVouchers,
        PriceRuleRepository priceRules,
        PriceListRepository priceLists,
        StoreRepository stores,
        CountImportService countImport,
        SmsService sms,
        SmsRepository smsStore,
        ReplenishmentService replenishment,
        ForecastRepository forecasts,
        ChainRepository chain,
        StoreMetricRepository metrics,
        DestructionReportRepository destruction,
        ColdChainRepository coldChain,
        DeliveryRepository delivery,
        DeliveryConnectorRegistry connectors,
        DeliverySyncService deliverySync,
        OkcService okc,
        CardTerminalService cardTerminal,
        Database database,
        WasteRepository waste,
        ProductionRepository production,
        HttpClient http,
        AuditLogRepository audit,
        PosSebepRepository sebeps,
        MarketPos.Data.ProductStockLevelRepository stockLevels,
        ILogger<PosBridge> logger,
        SavedReportRepository savedReports,
        MarketPos.Hardware.Detection.HardwareDetector hardwareDetector,
        string? kurtarmaZarfYolu = null,
        Func<byte[]?>? kurtarmaVeriAnahtariSaglayici = null,
        DriverInstaller? driverInstaller = null)
    {
        // Plain one-to-one assignments; none of the arguments are checked for null here.
        _sales = sales;
        _saleStore = saleStore;
        _products = products;
        _groups = groups;
        _settings = settings;
        _parked = parked;
        _shifts = shifts;
        _users = users;
        _customers = customers;
        _purchases = purchases;
        _reports = reports;
        _backups = backups;
        _session = session;
        _labelQueue = labelQueue;
        _priceHistory = priceHistory;
        _printer = printer;
        _labelPrintOrchestrator = labelPrintOrchestrator;
        _importer = importer;
        _scaleExport = scaleExport;
        _barkodKatalog = barkodKatalog;
        _stockCounts = stockCounts;
        _cashStatus = cashStatus;
        _archive = archive;
        _quickButtons = quickButtons;
        _orders = orders;
        _campaigns = campaigns;
        _payroll = payroll;
        _images = images;
        _peripherals = peripherals;
        _customerScreenAds = customerScreenAds;
        _customerScreenAdStore = customerScreenAdStore;
        _attendance = attendance;
        _templates = templates;
        _labelTemplates = labelTemplates;
        _labelPlaceholders = labelPlaceholders;
        _methods = methods;
        _giftVouchers = giftVouchers;
        _priceRules = priceRules;
        _priceLists = priceLists;
        _stores = stores;
        _countImport = countImport;
        _sms = sms;
        _smsStore = smsStore;
        _replenishment = replenishment;
        _forecasts = forecasts;
        _chain = chain;
        _metrics = metrics;
        _destruction = destruction;
        _coldChain = coldChain;
        _delivery = delivery;
        _connectors = connectors;
        _deliverySync = deliverySync;
        _okc = okc;
        _cardTerminal = cardTerminal;
        _database = database;
        _waste = waste;
        _production = production;
        _http = http;
        _audit = audit;
        _sebeps = sebeps;
        _stockLevels = stockLevels;
        _logger = logger;
        _savedReports = savedReports;
        _hardwareDetector = hardwareDetector;
        // Stored as given, null included, so the properties can tell a missing value from a
        // supplied one.
        _kurtarmaZarfYoluGecersiz = kurtarmaZarfYolu;
        _kurtarmaVeriAnahtariSaglayici = kurtarmaVeriAnahtariSaglayici;
        _driverInstaller = driverInstaller;
    }

    /// <summary>Gelen bir mesajı çözer ve yanıt çerçevesini döner.</summary>
    public async Task<string> HandleAsync(string rawMessage)
    {
        // Declared outside the try so both catch blocks can echo the request id; it stays null if
        // parsing fails before the id is read.
        int? id = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(rawMessage);
            JsonElement root = document.RootElement;
            // A missing id gives null, but a non-numeric id makes GetInt32 throw, which lands in
            // the generic catch with id still null.
            id = root.TryGetProperty("id", out JsonElement idElement) ? idElement.GetInt32() : null;
            // A missing method property throws KeyNotFoundException, and a JSON null yields null
            // and the explicit throw. Both end in the generic catch, so the client sees a message
            // starting with "Beklenmeyen hata: ".
            string method = root.GetProperty("method").GetString()
                ?? throw new InvalidOperationException("method bos");
            // Without params, p is the default JsonElement (ValueKind Undefined), and the
            // parameter helpers receive that value.
            JsonElement parameters = root.TryGetProperty("params", out JsonElement p) ? p : default;

            // The await stays inside the using block, so p is still backed by a live JsonDocument
            // for the whole dispatch; keeping p after this call would read a disposed document.
            object? result = await DispatchAsync(method, parameters);

            // A successful response always carries a null ErrorMessage; Result may itself be null
            // for methods that return nothing.
            return Serialize(new BridgeResponse(
                Id: id,
                IsSuccessful: true,
                Result: result,
                ErrorMessage: null));
        }
        catch (BridgeException bridgeError)
        {
            // BridgeException is treated as an expected business error: it is logged only at Debug
            // and its message is sent to the client unchanged.
            _logger.LogDebug("Kopru is hatasi: {Message}", bridgeError.Message);
            return Serialize(new BridgeResponse(id, IsSuccessful: false, Result: null, ErrorMessage: bridgeError.Message));
        }
        catch (Exception error)
        {
            // Any other exception is logged at Error with the truncated raw request. The client
            // gets the exception message prefixed with "Beklenmeyen hata: ", for example
            // "Beklenmeyen hata: method bos".
            _logger.LogError(error, "Kopru mesaji islenemedi: {Raw}", Truncate(rawMessage));
            return Serialize(new BridgeResponse(id, IsSuccessful: false, Result: null, ErrorMessage: "Beklenmeyen hata: " + error.Message));
        }
    }

    /// <summary>Zaman uyumsuz yöntemleri burada, geri kalanları <c>Dispatch</c> üzerinden çalıştırır.</summary>
    private async Task<object?> DispatchAsync(string method, JsonElement p)
    {
        // Method names are matched exactly and case-sensitively. Any name not listed here,
        // including unknown ones, falls through to Dispatch.
        switch (method)
        {
            // Parameters are pulled from p by name here, before the call; urunId is read as a long
            // and bicim through the Trimmed helper.
            case "etiket.yazdir":
                return await PrintLabelAsync(Long(p, "urunId"), Trimmed(p, "bicim"));
            case "etiketSablon.yazdir":
                return await PrintLabelViaCustomTemplateAsync(Long(p, "urunId"), String(p, "sablonId"));
            case "etiket.tumunuYazdir":
                return await PrintAllPendingLabelsAsync();
            case "kasa.ac":
                return await OpenDrawerAsync();
            case "yazici.test":
                return await TestPrintAsync();
            case "sms.gonder":
                return await SendSmsAsync(String(p, "parti"));
            // Sale finalization, refund, card charging and the delivery calls receive the whole
            // params element and read their own fields.
            case "sepet.kapat":
                return await FinalizeSaleAsync(p);
            case "iade.yap":
                return await RefundSaleAsync(p);
            case "okc.dene":
                return await TestOkcAsync();
            case "odeme.kartCihaziTahsilat":
                return await ChargeCardTerminalAsync(p);
            case "imha.yazdir":
                return await PrintDestructionReportAsync(Long(p, "id"));
            case "teslimat.cek":
                return await FetchDeliveryOrdersAsync(p);
            case "teslimat.hazirlandiTekrar":
                return await RetryDeliveryInvoiceAsync(p);
            case "teslimat.sepeteAktar":
                return await DeliveryToCartAsync(p);
            case "teslimat.senkron":
                return await RunDeliverySyncAsync();
            // The hardware scan and driver search and install are synchronous calls. Task.Run
            // moves them to the thread pool so the awaiting caller is not blocked while they run.
            case "donanim.tara":
                return await Task.Run<object?>(() => HardwareScan());
            case "donanim.surucuAra":
                return await Task.Run<object?>(() => DriverSearch());
            case "donanim.surucuKur":
                return await Task.Run<object?>(() => DriverInstall(p));
            default:
                // Dispatch is called synchronously and its value is returned directly; any
                // exception it throws reaches HandleAsync's catch blocks like the async cases do.
                return Dispatch(method, p);
        }
    }
}
