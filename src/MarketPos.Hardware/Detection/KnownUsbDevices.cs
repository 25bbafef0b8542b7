namespace MarketPos.Hardware.Detection;

/// <summary>
/// VID/PID'si ile kesin taninan cihazlar (genel USB sinifinda gorunseler bile rolleri bellidir).
/// </summary>
public static class KnownUsbDevices
{
    /// <summary>
    /// Keyed by exact VID and PID. The record struct compares by value, so a newly built
    /// UsbIdentity finds its entry.
    /// </summary>
    private static readonly Dictionary<UsbIdentity, (string displayName, DeviceRole role)> Devices = new()
    {
        [new UsbIdentity(0x0922, 0x8003)] = ("DYMO M10 terazi", DeviceRole.Scale),
        [new UsbIdentity(0x0922, 0x8004)] = ("DYMO M25 terazi", DeviceRole.Scale),
        [new UsbIdentity(0x0EB8, 0xF000)] = ("Mettler Toledo PS60 terazi", DeviceRole.Scale),
        [new UsbIdentity(0x0416, 0x5011)] = ("POS-58/POS-80 termal fis yazicisi", DeviceRole.ReceiptPrinter),
        [new UsbIdentity(0x04B8, 0x0202)] = ("Epson TM serisi fis yazicisi", DeviceRole.ReceiptPrinter),
    };

    /// <summary>
    /// A null identity or an unlisted VID/PID pair returns null. A matching vendor alone is not
    /// enough here.
    /// </summary>
    public static (string displayName, DeviceRole role)? Find(UsbIdentity? usb) =>
        usb is { } id && Devices.TryGetValue(id, out var device) ? device : null;
}
