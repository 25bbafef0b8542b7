namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Windows Update üzerinden sürücü arama/kurma yetenekleri.
/// </summary>
public interface IWindowsUpdateSource
{
    /// <summary>Uygun sürücü güncellemelerini sorgular.</summary>
    IReadOnlyList<AvailableDriver> SearchDrivers(CancellationToken ct = default);

    /// <summary>Verilen güncellemeleri indirip kurar.</summary>
    WindowsUpdateInstallReport Install(IReadOnlyList<string> updateIds, CancellationToken ct = default);
}
