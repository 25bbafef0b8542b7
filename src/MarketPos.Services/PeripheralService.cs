using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Extensions.Logging;
using CustomerDisplay = MarketPos.Hardware.Display.CustomerDisplay;
using ScaleReader = MarketPos.Hardware.Scale.ScaleReader;
using ScaleReading = MarketPos.Hardware.Scale.ScaleReading;

namespace MarketPos.Services;

/// <summary>
/// Kasa tartısı ve müşteri ekranı yönetimi: COM portlarını ayarlardan okur,
/// bağlanır ve müşteri ekranına satış bilgilerini yazar.
///
/// Cihazların hangi port ve hız ile bağlı olduğu kasa kurulumunda değişir;
/// sabit değer yerine ayarlardaki anahtarlar okunur.
/// </summary>
public sealed class PeripheralService : IDisposable
{
    private readonly SettingsRepository _settings;
    private readonly ILogger<PeripheralService> _logger;

    private ScaleReader? _scale;
    private CustomerDisplay? _display;

    public PeripheralService(SettingsRepository settings, ILogger<PeripheralService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Terazi portu açık mı.</summary>
    public bool ScaleConnected => _scale?.IsOpen ?? false;

    /// <summary>Müşteri ekranı portu açık mı.</summary>
    public bool DisplayConnected => _display?.IsOpen ?? false;

    /// <summary>Teraziden son okunan ağırlık.</summary>
    public ScaleReading? LastWeight => _scale?.Current;

    /// <summary>
    /// Ayarlardaki port ve hızla tartı ve müşteri ekranını bağlar.
    /// Zaten bağlı cihaz varsa önce kapatır. Port tanımlı değilse o cihaz bağlanmaz.
    /// </summary>
    public void Connect()
    {
        // Closing first means reconnecting with changed settings never leaves an old port open.
        Disconnect();

        var scalePort = _settings.Get("terazi.port");
        if (!string.IsNullOrWhiteSpace(scalePort))
        {
            try
            {
                // The baud rate falls back to 9600 when the setting is missing.
                _scale = new ScaleReader(scalePort,
                    _settings.GetInt("terazi.baud", 9600));
                _scale.Open();
                _logger.LogInformation("Terazi baglandi: {Port}", scalePort);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Terazi baglanamadi: {Port}", scalePort);
                // If the constructor threw, _scale is still null from Disconnect; if Open threw,
                // the reader is disposed. Either way, ScaleConnected reports false afterwards.
                _scale?.Dispose();
                _scale = null;
            }
        }

        // The display is tried even when the scale failed, so each device connects on its own.
        var displayPort = _settings.Get("musteri_ekran.port");
        if (!string.IsNullOrWhiteSpace(displayPort))
        {
            try
            {
                _display = new CustomerDisplay(displayPort,
                    _settings.GetInt("musteri_ekran.baud", 9600));
                _display.Open();
                // A failure here also drops the display, even though the port opened.
                _display.ShowIdle(_settings.GetOrDefault("magaza.ad", "MARKET"));
                _logger.LogInformation("Musteri ekrani baglandi: {Port}", displayPort);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Musteri ekrani baglanamadi: {Port}", displayPort);
                _display?.Dispose();
                _display = null;
            }
        }
    }

    /// <summary>Tüm COM portlarını kapatır.</summary>
    public void Disconnect()
    {
        // Fields are nulled, so a second call does nothing; Connect and Dispose both rely on this.
        _scale?.Dispose();
        _scale = null;
        _display?.Dispose();
        _display = null;
    }

    /// <summary>Müşteri ekranı satır gösterimi. Cihaz takılı değilse sessizce atlar.</summary>
    public void ShowLine(string productName, long amountCents)
        => _display?.Show(productName, Money.Format(amountCents).PadLeft(20));

    /// <summary>Müşteri ekranı toplam gösterimi.</summary>
    public void ShowTotal(long totalCents)
        => _display?.Show("TOPLAM", Money.Format(totalCents).PadLeft(20));

    /// <summary>Müşteri ekranı para üstü gösterimi.</summary>
    public void ShowChange(long changeCents)
        => _display?.Show("PARA USTU", Money.Format(changeCents).PadLeft(20));

    /// <summary>Müşteri ekranı boşta gösterimi (mağaza adı).</summary>
    public void ShowIdle()
        => _display?.ShowIdle(_settings.GetOrDefault("magaza.ad", "MARKET"));

    /// <summary>Tüm COM portlarını kapatır.</summary>
    public void Dispose()
    {
        Disconnect();
        GC.SuppressFinalize(this);
    }
}
