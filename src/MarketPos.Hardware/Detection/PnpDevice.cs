namespace MarketPos.Hardware.Detection;

/// <summary>
/// Windows'un PnP listesindeki tek bir cihaz kaydi (Win32_PnPEntity'den okunan alanlar).
/// </summary>
public sealed record PnpDevice
{
    /// <summary>Cihaz ornek kimligi (<c>USB\VID_0403&amp;PID_6001\A50285BI</c>).</summary>
    public required string InstanceId { get; init; }

    /// <summary>
    /// Filled from the WMI Name field and may be null. The COM port name is parsed from this text.
    /// </summary>
    public string? FriendlyName { get; init; }

    /// <summary>Windows cihaz sinifi: "Ports", "Printer", "PrintQueue", "USBDevice", "HIDClass" ...</summary>
    public string? DeviceClass { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null. The PowerShell source also drops null, empty and
    /// non-string IDs.
    /// </summary>
    public IReadOnlyList<string> HardwareIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CompatibleIds { get; init; } = Array.Empty<string>();

    /// <summary>Seri port adi ("COM3"); port degilse <c>null</c>.</summary>
    public string? PortName { get; init; }

    /// <summary>Surucusu kurulu degil (Windows hata kodu 28).</summary>
    public bool DriverMissing { get; init; }
}
