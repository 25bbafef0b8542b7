/*
 * Classifies a detected device into a driver family and builds a Turkish status sentence. The
 * tests run in a fixed order: known chip name, generic USB class, CDC serial bridge, then unknown.
 * The first branch that fits decides the result, so a device with a chip name is never reported as
 * CDC.
 */
using MarketPos.Hardware.Detection;

namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Bir <see cref="DeviceCandidate"/>'in surucu durumunu kullanicinin okuyabilecegi
/// metne cevirir (donanimsiz test edilebilir).
/// </summary>
public static class DriverNeedInspector
{
    /// <summary>
    /// Cihazin surucu ailesini ve durumunu okunur bir aciklamayla dondurur.
    /// </summary>
    public static DriverNeed Describe(DeviceCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var stillNeeds = candidate.NeedsDriver;

        if (candidate.ChipName is { } chipName)
        {
            // The lookup uses only the USB vendor ID, read through Usb, which is assumed to be set
            // whenever ChipName is. A vendor with no catalog entry gets the not-in-catalog
            // sentence.
            var package = DriverCatalog.Find(DriverCatalog.Default, candidate.Usb!.Value.VendorId);
            var detail = !stillNeeds
                ? chipName + " USB-seri kopru surucusu kurulu ve calisiyor."
                : package is not null
                    ? chipName + " USB-seri kopru surucusu eksik. " + package.BlockedReason
                    : chipName + " USB-seri kopru surucusu eksik; kendi katalogumuzda kayitli degil.";
            return new DriverNeed(DriverFamily.SerialBridge, !stillNeeds, detail);
        }

        if (candidate.Device.DeviceClass is not null
            && DeviceClassifier.GenericUsbClasses.Contains(candidate.Device.DeviceClass, StringComparer.OrdinalIgnoreCase))
        {
            var detail = !stillNeeds
                ? "Dogrudan USB sinifi (libusbK/WinUSB) surucusu kurulu ve calisiyor."
                : "Dogrudan USB sinifi (libusbK/WinUSB) surucusu eksik. MarketPos bu aile icin genel bir paket barindirmiyor — cihaz ureticisinin kendi kurulumu gerekir.";
            return new DriverNeed(DriverFamily.GenericUsbClass, !stillNeeds, detail);
        }

        if (candidate.Role == DeviceRole.SerialBridge
            && UsbIdentityParser.DeclaresCdc(candidate.Device.CompatibleIds))
        {
            // This branch always reports the driver as present, whatever NeedsDriver says.
            return new DriverNeed(DriverFamily.UsbCdc, true, "USB CDC-ACM cihazi — Windows usbser.sys'i kendiliginden yukledi, ayri surucu gerekmiyor.");
        }

        // The installed flag still follows NeedsDriver; only the family is unknown.
        return new DriverNeed(DriverFamily.Unknown, !stillNeeds,
            !stillNeeds ? "Surucu durumu belirsiz ama cihaz calisir gorunuyor." : "Surucu eksik ama hangi aileden oldugu belirlenemedi.");
    }
}
