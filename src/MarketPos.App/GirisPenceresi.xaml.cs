using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace MarketPos.App;

/// <summary>
/// Aktivasyon kaydi yokken acilan giris penceresi: e-posta ve parola aktivasyon sunucusuna
/// gonderilir; kaydi yalniz sunucunun olumlu cevabi yazar.
/// </summary>
public partial class GirisPenceresi : Window
{
    private const string Yol = "/api/desktop/v1/giris.php";
    private const string SunucuDosyaAdi = "market-sunucu.txt";

    public GirisPenceresi()
    {
        InitializeComponent();
    }

    public bool GirisBasarili => DialogResult == true;

    /// <summary>
    /// Aktivasyon sunucusunun adresi: aktivasyon kaydinin yanindaki market-sunucu.txt dosyasindan
    /// okunur; dosya yoksa null (varsayilan adres kullanilir).
    /// </summary>
    public static string? SunucuOku()
    {
        try
        {
            var dosya = Path.Combine(Path.GetDirectoryName(Aktivasyon.DosyaYolu)!, SunucuDosyaAdi);
            if (!File.Exists(dosya))
                return null;
            var adres = File.ReadAllText(dosya).Trim();
            return adres.Length == 0 ? null : adres;
        }
        catch
        {
            return null;
        }
    }

    private async void Giris_Click(object sender, RoutedEventArgs e)
    {
        var eposta = EpostaKutusu.Text.Trim();
        var parola = ParolaKutusu.Password;
        if (eposta.Length == 0 || parola.Length == 0)
        {
            DurumMetni.Text = "E-posta ve parola gerekli.";
            return;
        }

        GirisDugmesi.IsEnabled = false;
        DurumMetni.Text = "Sunucuya baglaniliyor...";
        try
        {
            var sunucu = SunucuOku() ?? "https://market.example";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var cevap = await http.PostAsJsonAsync(
                sunucu.TrimEnd('/') + Yol, new { eposta, sifre = parola });
            var govde = await cevap.Content.ReadAsStringAsync();
            var sonuc = govde.Length == 0
                ? null
                : JsonSerializer.Deserialize<GirisCevabi>(govde, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (!cevap.IsSuccessStatusCode || sonuc is null || !sonuc.Basarili || string.IsNullOrWhiteSpace(sonuc.Token))
            {
                DurumMetni.Text = sonuc?.Mesaj ?? "Giris reddedildi (" + (int)cevap.StatusCode + ").";
                return;
            }

            Aktivasyon.Yaz(new Aktivasyon.Kayit(
                sonuc.StoreId,
                sonuc.StoreAd ?? "",
                eposta,
                DateTimeOffset.UtcNow + Aktivasyon.Sure,
                sonuc.Token));
            DialogResult = true;
        }
        catch (Exception ex)
        {
            DurumMetni.Text = "Sunucuya ulasilamadi: " + ex.Message;
        }
        finally
        {
            GirisDugmesi.IsEnabled = true;
        }
    }

    private sealed record GirisCevabi(bool Basarili, long StoreId, string? StoreAd, string? Token, string? Mesaj);
}
