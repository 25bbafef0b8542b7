using System.Windows;
using MarketPos.App.Bridge;
using MarketPos.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace MarketPos.App;

/// <summary>Kasa ekrani: uygulama klasorundeki sayfayi gosteren WebView2; sayfanin mesajlarini PosBridge'e iletir.</summary>
public partial class MainWindow : Window
{
    internal const string UygulamaAdresi = "https://uygulama.marketpos.local/";

    public MainWindow(PosBridge bridge, CustomerScreenAdStore adStore)
    {
        InitializeComponent();
        Loaded += async (_, _) => await SayfayiAcAsync(Web, "index.html", bridge, adStore);
    }

    /// <summary>
    /// WebView2'yi hazirlar: sayfa (uygulama klasoru/wwwroot) ve musteri ekrani reklamlari
    /// (ekran-reklam.marketpos.local) sanal adreslerden sunulur; her web mesaji
    /// PosBridge.HandleAsync'e gider, cevabi sayfaya doner.
    /// </summary>
    internal static async Task SayfayiAcAsync(
        WebView2 web, string sayfa, PosBridge bridge, CustomerScreenAdStore adStore)
    {
        try
        {
            web.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MarketPos", "webview2"),
            };
            await web.EnsureCoreWebView2Async();
            CoreWebView2 core = web.CoreWebView2;
            Directory.CreateDirectory(adStore.Folder);
            core.SetVirtualHostNameToFolderMapping("uygulama.marketpos.local",
                Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping("ekran-reklam.marketpos.local",
                adStore.Folder, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += async (_, args) =>
            {
                string reply = await bridge.HandleAsync(args.TryGetWebMessageAsString());
                core.PostWebMessageAsString(reply);
            };
            core.Navigate(UygulamaAdresi + sayfa);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebView2 acilamadi");
            System.Windows.MessageBox.Show("Ekran acilamadi (WebView2):\n\n" + ex.Message, "MarketPos",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
