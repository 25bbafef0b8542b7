using MarketPos.App.Bridge;
using MarketPos.App.Printing;
using MarketPos.Data;
using MarketPos.Fiscal;
using MarketPos.Hardware.Detection;
using MarketPos.Hardware.Drivers;
using MarketPos.Hardware.PaymentTerminal;
using MarketPos.Hardware.Printing;
using MarketPos.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace MarketPos.App;

/// <summary>
/// Servis kayitlari ve host kurulduktan sonraki acilis adimlari. WPF turu icermez;
/// App.OnStartup ve testler host'u bunlarla kurar.
/// </summary>
public static class AppComposition
{
    /// <param name="databasePath">Veritabani dosyasi (uygulamada AppPaths.DatabasePath).</param>
    /// <param name="dataKey">Veri anahtari kaynagi (uygulamada VeriAnahtari.Al).</param>
    public static void AddServices(IServiceCollection services, string databasePath, Func<byte[]> dataKey)
    {
        // Every registration is a singleton, so all repositories share one Database instance over
        // databasePath.
        services.AddSingleton(_ => new Database(databasePath));
        services.AddSingleton<ProductRepository>();
        services.AddSingleton<ProductStockLevelRepository>();
        services.AddSingleton<ProductGroupRepository>();
        services.AddSingleton<SaleRepository>();
        services.AddSingleton(sp =>
        {
            // The local is captured by the KesinMod lambda so that it reads this same instance.
            // The lambda runs only when called, after the assignment, so settings is non-null by
            // then.
            SettingsRepository? settings = null;
            settings = new SettingsRepository(
                sp.GetRequiredService<Database>(),
                AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(dataKey()),
                KesinMod: () => settings!.GetOrDefault("sifreleme.kesin_mod", "0") == "1");
            return settings;
        });
        services.AddSingleton<ParkedSaleRepository>();
        services.AddSingleton<ShiftRepository>();
        services.AddSingleton<UserRepository>();
        // Strict mode is read from the container's SettingsRepository at call time. Only the exact
        // value "1" enables it, the same rule SettingsRepository uses for itself.
        services.AddSingleton(sp => new CustomerRepository(
            sp.GetRequiredService<Database>(),
            AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(dataKey()),
            TelefonHmacAnahtari: () => AlanSifreleme.TelefonHmacAnahtari(dataKey()),
            KesinMod: () => sp.GetRequiredService<SettingsRepository>().GetOrDefault("sifreleme.kesin_mod", "0") == "1"));
        services.AddSingleton<PurchaseRepository>();
        services.AddSingleton<ProductBatchRepository>();
        services.AddSingleton<StockCountRepository>();
        services.AddSingleton<CashStatusRepository>();
        services.AddSingleton<ReceiptArchiveRepository>();
        services.AddSingleton<QuickButtonRepository>();
        services.AddSingleton<PurchaseOrderRepository>();
        services.AddSingleton<CampaignRepository>();
        services.AddSingleton<PayrollRepository>();
        services.AddSingleton<AttendanceRepository>();
        services.AddSingleton<PrintTemplateRepository>();
        services.AddSingleton<LabelTemplateRepository>();
        services.AddSingleton<LabelPlaceholderResolver>();
        services.AddSingleton<PaymentMethodRepository>();
        services.AddSingleton<GiftVoucherRepository>();
        services.AddSingleton<StoreRepository>();
        services.AddSingleton<PriceRuleRepository>();
        services.AddSingleton<PriceListRepository>();
        services.AddSingleton<CountImportService>();
        services.AddSingleton<SmsRepository>();
        services.AddSingleton<SmsService>();
        // One shared HttpClient with a 30-second timeout. App.OnStartup also resolves it for the
        // background activation refresh.
        services.AddSingleton(new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        services.AddSingleton<ImageStore>();
        services.AddSingleton<PeripheralService>();
        services.AddSingleton<CustomerScreenAdRepository>();
        services.AddSingleton<CustomerScreenAdStore>();
        services.AddSingleton<ReportRepository>();
        services.AddSingleton<SavedReportRepository>();
        services.AddSingleton<IPnpDeviceSource, PowerShellPnpDeviceSource>();
        services.AddSingleton<ISerialProbe, SerialPortProbe>();
        services.AddSingleton<ISerialPortList, SystemSerialPortList>();
        services.AddSingleton<HardwareDetector>();
        services.AddSingleton<IWindowsUpdateSource, PowerShellWindowsUpdateSource>();
        services.AddSingleton<DriverInstaller>();
        services.AddSingleton<ForecastRepository>();
        services.AddSingleton<ReplenishmentService>();
        services.AddSingleton<WasteRepository>();
        services.AddSingleton<ProductionRepository>();
        services.AddSingleton<ChainRepository>();
        services.AddSingleton<StoreMetricRepository>();
        services.AddSingleton<DestructionReportRepository>();
        services.AddSingleton<ColdChainRepository>();
        services.AddSingleton<DeliveryRepository>();
        services.AddSingleton<TgoConnector>();
        services.AddSingleton<DeliveryConnectorRegistry>(provider => new DeliveryConnectorRegistry(
            provider.GetRequiredService<TgoConnector>()));
        services.AddSingleton<DeliverySyncService>();
        services.AddSingleton<DeliverySyncTimer>();
        services.AddSingleton<IOkcSurucu, TokenOkcSurucu>();
        services.AddSingleton<OkcService>();
        // BackupService receives the dataKey delegate itself, not a key value. The recovery
        // envelope is likewise read only when the provider is invoked.
        services.AddSingleton(sp => new BackupService(
            sp.GetRequiredService<Database>(),
            AppPaths.BackupDirectory,
            databasePath,
            dataKey,
            recoveryEnvelopeProvider: () => KurtarmaDeposu.ZarfBaytlariniOkuVarsa(KurtarmaDeposu.DosyaYolu)));
        services.AddSingleton<ICardTerminal, FakeCardTerminal>();
        services.AddSingleton<CardTerminalService>();
        services.AddSingleton<SessionService>();
        services.AddSingleton<PriceHistoryRepository>();
        services.AddSingleton<LabelQueueRepository>();
        services.AddSingleton<PosSebepRepository>();
        services.AddSingleton<AuditLogRepository>();
        services.AddSingleton<AuthorizationLogRepository>();
        services.AddSingleton<CalendarRepository>();
        services.AddSingleton<SaleService>();
        // GecikmisleriKaydet runs once, when PrintService is first resolved, not when it is
        // registered.
        services.AddSingleton(provider =>
        {
            PrintService printService = ActivatorUtilities.CreateInstance<PrintService>(provider);
            printService.GecikmisleriKaydet();
            return printService;
        });
        services.AddSingleton<ILabelTextRenderer, GdiLabelTextRenderer>();
        services.AddSingleton<ILabelSpooler, GdiLabelSpooler>();
        services.AddSingleton<LabelPrintOrchestrator>();
        services.AddSingleton<IReceiptLogoLoader, GdiReceiptLogoLoader>();
        services.AddSingleton<ProductImportService>();
        services.AddSingleton<ScaleExportService>();
        services.AddSingleton<BarkodKatalogRepository>();
        services.AddSingleton<BarkodKatalogImportService>();
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<PosBridge>(sp, (Func<byte[]?>)dataKey));
    }

    /// <summary>Veritabanini hazirlar ve satis servisini kasaya baglar.</summary>
    public static void Prepare(IServiceProvider services)
    {
        // Migrate must precede every repository call, including EnsureDefaults directly below.
        services.GetRequiredService<Database>().Migrate();
        services.GetRequiredService<PaymentMethodRepository>().EnsureDefaults();
        Log.Information("Veritabani hazir: {Path}", services.GetRequiredService<Database>().Path);

        ShiftRepository shiftStore = services.GetRequiredService<ShiftRepository>();
        SettingsRepository settingsStore = services.GetRequiredService<SettingsRepository>();
        SaleService sales = services.GetRequiredService<SaleService>();
        // These are delegates, so the terminal id, current shift and session user are looked up on
        // each call rather than fixed at startup.
        sales.CurrentShiftId = () => shiftStore.CurrentShiftId(settingsStore.TerminalId());
        PosBridge bridgeForAuth = services.GetRequiredService<PosBridge>();
        // Resolving PosBridge here means it is constructed during Prepare, before Start runs.
        sales.Authorize = bridgeForAuth.CheckPermission;
        SessionService sessionService = services.GetRequiredService<SessionService>();
        sales.CurrentUser = () => (sessionService.CurrentUserName, sessionService.CurrentUserId);
        // Rule values are copied into SaleService once. A later settings change takes effect only
        // when ApplyBusinessRules is called again.
        ApplyBusinessRules(sales, settingsStore);
        ApplyCostMethod(services.GetRequiredService<PurchaseRepository>(), settingsStore);
    }

    /// <summary>Cevre birimleri, gunluk yedek, teslimat zamanlayicisi ve ornek veri.</summary>
    public static void Start(IServiceProvider services)
    {
        services.GetRequiredService<PeripheralService>().Connect();
        try
        {
            // A backup failure is logged and startup continues.
            BackupInfo? backup = services.GetRequiredService<BackupService>().CreateDailyIfNeeded();
            if (backup is not null) Log.Information("Gunluk yedek alindi: {Path}", backup.Path);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gunluk yedek alinamadi");
        }
        // The timer is resolved only for its construction; the container keeps the singleton
        // instance.
        services.GetRequiredService<DeliverySyncTimer>();
        // Yazarkasa etkinse acilista baglanilir; baglanamazsa uygulama calismayi surdurur (OkcService).
        _ = services.GetRequiredService<OkcService>().TryConnectAsync();

        // Demo data is seeded last, after migrations and the default payment methods exist.
        SeedData.EnsureDemoData(
            services.GetRequiredService<ProductRepository>(),
            services.GetRequiredService<ProductGroupRepository>(),
            services.GetRequiredService<SettingsRepository>(),
            services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SaleService>>());
    }

    internal static void ApplyBusinessRules(SaleService sales, MarketPos.Data.SettingsRepository settings)
    {
        // Only the exact string "1" turns a flag on. The defaults are: zero price off, tare reset
        // on, QR codes on.
        sales.AllowZeroPrice = settings.GetOrDefault("kural.sifir_fiyat", "0") == "1";
        sales.NegativeStockAction = SaleService.ParseNegativeStockAction(settings.Get("kural.eksi_stok"));
        sales.ResetTareAfterSale = settings.GetOrDefault("kural.dara_sifirla", "1") == "1";
        sales.AllowQrCodes = settings.GetOrDefault("kural.karekod", "1") == "1";
        // Any value other than "engelle" or "uyar", including a missing setting, falls back to
        // Approve.
        sales.LimitAction = settings.GetOrDefault("kural.limit_asimi", "onay") switch
        {
            "engelle" => CreditLimitAction.Block,
            "uyar" => CreditLimitAction.Warn,
            _ => CreditLimitAction.Approve,
        };
    }

    internal static void ApplyCostMethod(PurchaseRepository purchases, MarketPos.Data.SettingsRepository settings)
    {
        // Only the exact value "ortalama" selects Average. Anything else, including a missing
        // setting, uses Last.
        purchases.Method = settings.GetOrDefault("kural.maliyet_yontemi", "son") == "ortalama"
            ? CostMethod.Average
            : CostMethod.Last;
    }
}
