namespace MarketPos.Hardware.Detection;

/// <summary>
/// <see cref="DeviceClassifier"/>'in bir PnP kaydi icin verdigi karar: rol, guven ve gerekce.
/// </summary>
public sealed class DeviceCandidate
{
    /// <summary>
    /// Device and Reason are both required, so every candidate carries its device and the text
    /// shown to the user.
    /// </summary>
    public required PnpDevice Device { get; init; }

    public DeviceRole Role { get; init; }

    public DetectionConfidence Confidence { get; init; }

    /// <summary>Kullaniciya gosterilen gerekce ("neden terazi sandin?").</summary>
    public required string Reason { get; init; }

    public UsbIdentity? Usb { get; init; }

    /// <summary>Taninan USB-seri kopru yongasi (<see cref="Drivers.DriverCatalog"/> adlariyla).</summary>
    public string? ChipName { get; init; }

    public bool NeedsDriver { get; init; }

    public string? PortName { get; init; }

    /// <summary>Gosterim adi: Windows'un verdigi ad, yoksa ornek kimligi.</summary>
    public string Name => Device.FriendlyName ?? Device.InstanceId;
}
