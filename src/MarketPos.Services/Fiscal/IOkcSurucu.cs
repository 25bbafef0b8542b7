namespace MarketPos.Fiscal;

/// <summary>
/// Akilli yazarkasa (OKC) surucusu: cihaza baglanir, kisim (KDV) tablosunu bildirir, sepeti
/// gonderip musterinin cihazda odemesini bekler.
/// </summary>
public interface IOkcSurucu
{
    /// <summary>Surucuye bagli mi.</summary>
    bool IsConnected { get; }

    /// <summary>Cihazin bildirdigi mali kimlik; bagli degilken <c>null</c>.</summary>
    string? FiscalId { get; }

    /// <summary>Cihazin bildirdigi kisimlar (KDV tablosu).</summary>
    IReadOnlyList<OkcSection> Sections { get; }

    /// <summary>Surucuye baglanir; basarisizsa <see cref="OkcSurucuException"/> firlatir.</summary>
    Task ConnectAsync(string companyName, string driverPath, CancellationToken ct);

    /// <summary>
    /// Sepeti cihaza gonderir ve fis sonucunu bekler. Zaman asiminda ya da sepet iletilemediyse
    /// <c>null</c> doner.
    /// </summary>
    Task<OkcDeviceResult?> SendBasketAndAwaitResultAsync(OkcBasket basket, TimeSpan timeout, CancellationToken ct);

    /// <summary>Baglantiyi kapatir.</summary>
    void Shutdown();
}
