/*
 * Holds a fixed in-memory list of USB-to-serial bridge driver packages keyed by USB vendor ID,
 * plus a lookup that returns the first package with a given vendor ID. Callers pass in the list to
 * search, so Default or any other list can be used.
 */
namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Bilinen USB-seri kopru yongalari icin yerel surucu katalogu.
/// </summary>
public static class DriverCatalog
{
    /// <summary>
    /// Four entries with distinct vendor IDs, so a lookup by any one of them yields exactly one
    /// package.
    /// </summary>
    public static readonly IReadOnlyList<DriverPackage> Default = new[]
    {
        new DriverPackage
        {
            ChipName = "FTDI",
            Vendor = "Future Technology Devices International",
            VendorId = 0x0403,
            Note = "VCP surucusu. Dagitim izni ve dosya ozeti doldurulmali.",
        },
        new DriverPackage
        {
            ChipName = "CP210x",
            Vendor = "Silicon Labs",
            VendorId = 0x10C4,
            Note = "CP2102/CP2104 VCP surucusu. Dagitim izni ve dosya ozeti doldurulmali.",
        },
        new DriverPackage
        {
            ChipName = "CH340",
            Vendor = "WCH (Jiangsu Qinheng)",
            VendorId = 0x1A86,
            Note = "CH340/CH341 surucusu. Dagitim izni ve dosya ozeti doldurulmali.",
        },
        new DriverPackage
        {
            ChipName = "PL2303",
            Vendor = "Prolific",
            VendorId = 0x067B,
            Note = "PL2303 surucusu. ⚠\uFE0F Sahte yongalarda resmi surucu cihazi bilerek devre disi birakir; bu yongada Windows Update yolu tercih edilmeli.",
        },
    };

    /// <summary>
    /// Compares only VendorId. Returns null when no entry matches, and the earliest entry when
    /// several share an ID.
    /// </summary>
    public static DriverPackage? Find(IReadOnlyList<DriverPackage> catalog, int vendorId) =>
        catalog.FirstOrDefault(package => package.VendorId == vendorId);
}
