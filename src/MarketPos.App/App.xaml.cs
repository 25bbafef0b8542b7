/*
 * Starts and stops the point-of-sale WPF application. Startup requires a stored activation,
 * showing the login dialog when none exists, then configures file logging and global error
 * handlers, builds and starts the generic host, and shows the main window plus an optional
 * customer display. Activation refresh runs in the background without delaying startup. OnExit
 * shuts down OkcService, stops the host with a timeout and flushes the log.
 */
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
    /// <summary>
    /// Stays null when activation fails or the host build throws, so OnExit must check it before
    /// use.
    /// </summary>
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Giris penceresi kapaninca uygulama kapanmasin; ana pencere acilinca ona baglanir.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Activation is read again after the dialog, so both the dialog's success flag and a
        // stored activation are required to continue.
        if (Aktivasyon.Oku() == null)
        {
            GirisPenceresi girisPenceresi = new();
            girisPenceresi.ShowDialog();
            if (!girisPenceresi.GirisBasarili || Aktivasyon.Oku() == null)
            {
                // An explicit call is needed because OnExplicitShutdown is active and no window
                // remains to end the app.
                Shutdown();
                return;
            }
        }

        AppPaths.EnsureCreated();
        // Rolls to a new file daily and keeps 14 files, each capped at 1 GiB; with
        // rollOnFileSizeLimit false, events past the cap are dropped until the next day's file.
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
            // Marking the exception handled keeps the app running after a UI-thread error instead
            // of terminating.
            args.Handled = true;
        };

        try
        {
            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices(services =>
                {
                    AppComposition.AddServices(services, AppPaths.DatabasePath, VeriAnahtari.Al);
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

            // Runs only after the host has started, because it depends on services resolved from
            // the running host.
            AppComposition.Prepare(_host.Services);
            AppComposition.Start(_host.Services);

            MainWindow mainWindow = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            // Switched only after MainWindow is assigned, so closing the main window ends the app
            // but closing the customer display does not.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();

            // Ikinci monitor varsa musteri ekrani orada acilir.
            try
            {
                // A failure here is only logged, so the main window stays usable.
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
            // Exit code 1 signals that startup failed.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Runs first, while the host and its services are still alive.
            _host.Services.GetRequiredService<OkcService>().Shutdown();
            IHost host = _host;
            // Task.Run keeps the blocking wait off the UI synchronization context, and the
            // 3-second limit bounds how long exit can hang.
            Task.Run(() => host.StopAsync(TimeSpan.FromSeconds(3))).GetAwaiter().GetResult();
            _host.Dispose();
        }
        Log.Information("Uygulama kapandi");
        // Runs last so the closing message above is written before the log closes.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
