using System.Threading;

namespace MarketPos.Hardware.Detection;

/// <summary>
/// Sistemdeki PnP aygıtlarını listeleyen soyutlama.
/// </summary>
public interface IPnpDeviceSource
{
    /// <summary>Mevcut tüm aygıtların anlık görüntüsü.</summary>
    IReadOnlyList<PnpDevice> Enumerate(CancellationToken ct = default);
}
