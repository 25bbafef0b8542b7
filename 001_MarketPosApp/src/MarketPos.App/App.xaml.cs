using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MarketPos.App.Bridge;
using MarketPos.App.Printing;
using MarketPos.Data;
using MarketPos.Fiscal;
using MarketPos.Hardware.Detection;
using MarketPos.Hardware.Printing;
using MarketPos.Hardware.Drivers;
using MarketPos.Hardware.PaymentTerminal;
using MarketPos.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace MarketPos.App;

public partial class App : System.Windows.Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (Aktivasyon.Oku() == null)
        {
            GirisPenceresi girisPenceresi = new();
            girisPenceresi.ShowDialog();
            if (!girisPenceresi.GirisBasarili || Aktivasyon.Oku() == null)
            {
                Shutdown();
                return;
            }
        }

        AppPaths.EnsureCreated();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(AppPaths.LogDirectory, "marketpos-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                rollOnFileSizeLimit: false,
                shared: false,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Yakalanmamis hata");
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Arayuzde yakalanmamis hata");
            System.Windows.MessageBox.Show(
                "Beklenmeyen bir hata olustu. Ayrintilar gunluge yazildi.\n\n" + args.Exception.Message,
                "MarketPos", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        try
        {
            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices(services =>
                {
                    services.AddSingleton(_ => Database.Default());
                    services.AddSingleton<ProductRepository>();
                    services.AddSingleton<ProductStockLevelRepository>();
                    services.AddSingleton<ProductGroupRepository>();
                    services.AddSingleton<SaleRepository>();
                    services.AddSingleton(sp =>
                    {
                        SettingsRepository? settings = null;
                        settings = new SettingsRepository(
                            sp.GetRequiredService<Database>(),
                            AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(VeriAnahtari.Al()),
                            KesinMod: () => settings!.GetOrDefault("sifreleme.kesin_mod", "0") == "1");
                        return settings;
                    });
                    services.AddSingleton<ParkedSaleRepository>();
                    services.AddSingleton<ShiftRepository>();
                    services.AddSingleton<UserRepository>();
                    services.AddSingleton(sp => new CustomerRepository(
                        sp.GetRequiredService<Database>(),
                        AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(VeriAnahtari.Al()),
                        TelefonHmacAnahtari: () => AlanSifreleme.TelefonHmacAnahtari(VeriAnahtari.Al()),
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
                    services.AddSingleton(sp => new BackupService(
                        sp.GetRequiredService<Database>(),
                        VeriAnahtari.Al,
                        KurtarmaZarfiToplayici: () => KurtarmaDeposu.ZarfBaytlariniOkuVarsa(KurtarmaDeposu.DosyaYolu)));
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
                    services.AddSingleton(provider =>
                    {
                        PrintService printService = ActivatorUtilities.CreateInstance<PrintService>(provider);
                        printService.GecikmisleriKaydet();
                        return printService;
                    });
                    services.AddSingleton<MarketPos.Hardware.Printing.ILabelTextRenderer, GdiLabelTextRenderer>();
                    services.AddSingleton<MarketPos.Hardware.Printing.ILabelSpooler, GdiLabelSpooler>();
                    services.AddSingleton<LabelPrintOrchestrator>();
                    services.AddSingleton<IReceiptLogoLoader, GdiReceiptLogoLoader>();
                    services.AddSingleton<ProductImportService>();
                    services.AddSingleton<ScaleExportService>();
                    services.AddSingleton<BarkodKatalogRepository>();
                    services.AddSingleton<BarkodKatalogImportService>();
                    services.AddSingleton<PosBridge>();
                    services.AddSingleton<MainWindow>();
                    services.AddSingleton<CustomerDisplayWindow>();
                })
                .Build();

            await _host.StartAsync();

            // Aktivasyon arka planda sunucuyla tazelenir; acilisi bekletmez.
            _ = Task.Run(() => AktivasyonTazele.DeneAsync(
                _host.Services.GetRequiredService<System.Net.Http.HttpClient>(),
                GirisPenceresi.SunucuOku(),
                CancellationToken.None));

            _host.Services.GetRequiredService<Database>().Migrate();
            _host.Services.GetRequiredService<PaymentMethodRepository>().EnsureDefaults();
            Log.Information("Veritabani hazir: {Path}", AppPaths.DatabasePath);

            ShiftRepository shiftStore = _host.Services.GetRequiredService<ShiftRepository>();
            SettingsRepository settingsStore = _host.Services.GetRequiredService<SettingsRepository>();
            SaleService sales = _host.Services.GetRequiredService<SaleService>();
            sales.CurrentShiftId = () => shiftStore.CurrentShiftId(settingsStore.TerminalId());
            PosBridge bridgeForAuth = _host.Services.GetRequiredService<PosBridge>();
            sales.Authorize = bridgeForAuth.CheckPermission;
            SessionService sessionService = _host.Services.GetRequiredService<SessionService>();
            sales.CurrentUser = () => (sessionService.CurrentUserName, sessionService.CurrentUserId);
            ApplyBusinessRules(sales, settingsStore);
            ApplyCostMethod(_host.Services.GetRequiredService<PurchaseRepository>(), settingsStore);
            _host.Services.GetRequiredService<PeripheralService>().Connect();
            try
            {
                BackupInfo? backup = _host.Services.GetRequiredService<BackupService>().CreateDailyIfNeeded();
                if (backup is not null) Log.Information("Gunluk yedek alindi: {Path}", backup.Path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Gunluk yedek alinamadi");
            }
            _host.Services.GetRequiredService<DeliverySyncTimer>();

            SeedData.EnsureDemoData(
                _host.Services.GetRequiredService<ProductRepository>(),
                _host.Services.GetRequiredService<ProductGroupRepository>(),
                _host.Services.GetRequiredService<SettingsRepository>(),
                _host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SaleService>>());

            MainWindow mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();

            // Ikinci monitor varsa musteri ekrani orada acilir.
            try
            {
                MonitorHelper.MonitorInfo? secondary = MonitorHelper.SelectSecondary(MonitorHelper.AllMonitors());
                if (secondary is not null)
                {
                    CustomerDisplayWindow customerDisplay = _host.Services.GetRequiredService<CustomerDisplayWindow>();
                    customerDisplay.ShowOnMonitor(secondary.Value);
                    Log.Information("Musteri ekrani ikincil monitorde acildi.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Musteri ekrani acilamadi");
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Uygulama baslatilamadi");
            System.Windows.MessageBox.Show("Uygulama baslatilamadi:\n\n" + ex.Message, "MarketPos", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            await _host.StopAsync(TimeSpan.FromSeconds(3));
            _host.Dispose();
        }
        Log.Information("Uygulama kapandi");
        await Log.CloseAndFlushAsync();
        base.OnExit(e);
    }

    internal static void ApplyBusinessRules(SaleService sales, MarketPos.Data.SettingsRepository settings)
    {
        sales.AllowZeroPrice = settings.GetOrDefault("kural.sifir_fiyat", "0") == "1";
        sales.NegativeStockAction = SaleService.ParseNegativeStockAction(settings.Get("kural.eksi_stok"));
        sales.ResetTareAfterSale = settings.GetOrDefault("kural.dara_sifirla", "1") == "1";
        sales.AllowQrCodes = settings.GetOrDefault("kural.karekod", "1") == "1";
        sales.LimitAction = settings.GetOrDefault("kural.limit_asimi", "onay") switch
        {
            "engelle" => CreditLimitAction.Block,
            "uyar" => CreditLimitAction.Warn,
            _ => CreditLimitAction.RequireApproval,
        };
    }

    internal static void ApplyCostMethod(PurchaseRepository purchases, MarketPos.Data.SettingsRepository settings)
    {
        purchases.Method = settings.GetOrDefault("kural.maliyet_yontemi", "son") == "ortalama"
            ? CostMethod.WeightedAverage
            : CostMethod.LastPrice;
    }
}
