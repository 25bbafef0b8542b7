using System.Windows;
using MarketPos.App.Bridge;
using MarketPos.Services;

namespace MarketPos.App;

/// <summary>Musteri ekrani: ikinci monitorde musteri sayfasi (sepet ve reklamlar).</summary>
public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow(PosBridge bridge, CustomerScreenAdStore adStore)
    {
        InitializeComponent();
        Loaded += async (_, _) => await MainWindow.SayfayiAcAsync(Web, "musteri.html", bridge, adStore);
    }

    /// <summary>Pencereyi verilen monitore tasir ve tam ekran acar.</summary>
    public void ShowOnMonitor(MonitorHelper.MonitorInfo monitor)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = monitor.Left;
        Top = monitor.Top;
        Width = monitor.Width;
        Height = monitor.Height;
        Show();
        WindowState = WindowState.Maximized;
    }
}
