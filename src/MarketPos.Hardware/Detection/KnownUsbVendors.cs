namespace MarketPos.Hardware.Detection;

/// <summary>
/// Uretici kimligine (VID) gore bilinen USB-seri kopru yongalari ve barkod okuyucu ureticileri.
/// </summary>
public static class KnownUsbVendors
{
    // Adlar DriverCatalog'daki ChipName'lerle birebir ayni olmali: surucu katalogu bu adla aranir.
    private static readonly Dictionary<int, string> SerialBridges = new()
    {
        [0x0403] = "FTDI",
        [0x10C4] = "CP210x",
        [0x1A86] = "CH340",
        [0x067B] = "PL2303",
    };

    /// <summary>
    /// Matched on vendor ID only, so every product from these vendors is reported as a barcode
    /// scanner.
    /// </summary>
    private static readonly Dictionary<int, string> BarcodeScanners = new()
    {
        [0x05E0] = "Zebra (Symbol)",
        [0x0C2E] = "Honeywell (Metrologic)",
        [0x0536] = "Honeywell (Hand Held Products)",
        [0x05F9] = "Datalogic",
        [0x1EAB] = "Newland",
        [0x065A] = "Opticon",
    };

    /// <summary>
    /// Looks up by VendorId only, so any product ID from a listed vendor matches. A null identity
    /// or an unknown vendor gives null.
    /// </summary>
    public static string? SerialBridgeName(UsbIdentity? usb) =>
        usb is { } id && SerialBridges.TryGetValue(id.VendorId, out var name) ? name : null;

    public static string? BarcodeScannerName(UsbIdentity? usb) =>
        usb is { } id && BarcodeScanners.TryGetValue(id.VendorId, out var name) ? name : null;
}
