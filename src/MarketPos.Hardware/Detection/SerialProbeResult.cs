namespace MarketPos.Hardware.Detection;

/// <summary>
/// Bir seri portun yoklama sonucu: hangi hizla dinlendigi, ne sanildigi ve gelen ornek satir.
/// </summary>
public sealed record SerialProbeResult(string PortName, int BaudRate, DeviceRole Role, string? Sample);
