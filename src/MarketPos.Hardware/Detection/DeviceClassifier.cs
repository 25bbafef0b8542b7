using System.Diagnostics.CodeAnalysis;

namespace MarketPos.Hardware.Detection;

/// <summary>
/// Turns raw Windows device records into ranked candidates — pure rules over
/// the identity parsed out by <see cref="UsbIdentityParser"/>, so every
/// decision is explainable ("why did you think this is a scale?").
/// </summary>
/// <remarks>
/// <para>
/// This is a heuristic, not a probe — it never pokes at the device. A match is
/// reported with <see cref="DetectionConfidence.Probable"/> where the device is
/// specific enough to be nearly certain (a known VID/PID or printer family)
/// and <see cref="DetectionConfidence.Possible"/> where it could only be a weak
/// signal (just "some USB seri cihaz"). Nothing here replaces actually speaking
/// to the device afterwards.
/// </para>
/// <para>
/// A missing driver (code 28) blocks the port from existing at all, so it's
/// treated apart from everything else: it's never guessed at as a serial port.
/// </para>
/// <para>
/// What it reports instead is <b>which chip is sitting there even though its
/// driver is missing</b> (<see cref="DeviceCandidate.ChipName"/>). Windows never
/// numbers such a port, so the user would otherwise see an empty port
/// list with no hint about <i>why</i> — and the tedious chase for the right
/// driver should happen here, by the tool that knows the chip,
/// not be left to the seller.
/// </para>
/// </remarks>
public static class DeviceClassifier
{
    /// <summary>
    /// Hardware-ID fragment of a keyboard-class HID function. Barcode scanners
    /// in keyboard-emulation mode carry it just like real keyboards.
    /// </summary>
    private const string HidKeyboardMarker = "HID_DEVICE_SYSTEM_KEYBOARD";

    // Vendor-specific printer markers. A match lifts the printer candidate to
    // Probable confidence, because these brands ship this family and little
    // else. Kept conservative: adding a generic word here would make ordinary
    // office printers look like receipt printers.
    private static readonly string[] LabelPrinterHints =
    [
        "TSC", "ZEBRA", "ARGOX", "GODEX", "SATO", "BIXOLON SLP", "LABEL",
        "ETIKET", "TLP", "ZD2", "GK420",
    ];

    /// <summary>
    /// Consulted only after the label hints have failed; entries must be upper case for the ordinal
    /// match.
    /// </summary>
    private static readonly string[] ReceiptPrinterHints =
    [
        "POS-58", "POS-80", "POS58", "POS80", "TM-T", "TM-U", "RP80", "RP58",
        "THERMAL RECEIPT", "FIS YAZICI", "EPSON TM",
    ];

    /// <summary>
    /// Classes Windows uses for "no more specific driver" USB functions. Being
    /// in one of these with a known VID/PID is what proves it's a USB device at
    /// all (a serial port or printer would be listed under its proper class).
    /// </summary>
    internal static readonly string[] GenericUsbClasses =
    [
        "libusbk devices",
        "USBDevice",
        "HIDClass",
        "WinUsb Device",
    ];

    public static IReadOnlyList<DeviceCandidate> Classify(IEnumerable<PnpDevice> devices)
    {
        // A null sequence yields an empty list instead of throwing, unlike ClassifyOne.
        if (devices is null) return Array.Empty<DeviceCandidate>();

        var results = new List<DeviceCandidate>();
        // Output keeps input order; devices that classify to null are dropped.
        foreach (PnpDevice device in devices)
        {
            DeviceCandidate? candidate = ClassifyOne(device);
            if (candidate is not null) results.Add(candidate);
        }

        return results;
    }

    /// <summary>
    /// Branch order decides the result: the first matching branch wins. A device with missing
    /// drivers is handled before its class is even looked at.
    /// </summary>
    public static DeviceCandidate? ClassifyOne(PnpDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Identity first, because everything below is fairly meaningless
        // without it — a generic class + VID/PID is what proves "USB".
        UsbIdentity? usb = UsbIdentityParser.FindIdentity(device.HardwareIds)
            ?? UsbIdentityParser.FindIdentity(device.CompatibleIds);

        // Computed before any branch because both the driver-missing and serial-port branches need
        // the chip name.
        string? knownChipName = KnownUsbVendors.SerialBridgeName(usb);
        (string displayName, DeviceRole role)? knownDevice = KnownUsbDevices.Find(usb);

        // ---- Driver missing — short-circuit everything else ---------------

        if (device.DriverMissing)
        {
            // A known device's own role wins; otherwise a recognised bridge
            // chip is at least a serial bridge.
            var specificRole = knownDevice?.role
                ?? (knownChipName is null ? DeviceRole.Unknown : DeviceRole.SerialBridge);

            // Text precedence is known device name, then bridge chip name, then the generic
            // message.
            string specificInfo = knownDevice is { } d
                ? $"{d.displayName} tanindi (VID/PID eslesmesi) ama suruculu degil."
                : knownChipName is null
                    ? "Hangi cihaz oldugu surucu kurulmadan anlasilamaz."
                    : $"{knownChipName} USB-seri kopru yongasi — terazi/musteri ekrani icin kullanilir.";

            // Confidence stays Possible even with a VID/PID match, and PortName is never set,
            // because Windows assigns no port number without a driver.
            return new DeviceCandidate
            {
                Device = device,
                Role = specificRole,
                Confidence = DetectionConfidence.Possible,
                Reason = $"Surucusu kurulu degil (kod 28). {specificInfo}",
                Usb = usb,
                ChipName = knownChipName,
                NeedsDriver = true,
            };
        }

        // ---- A working serial port ----------------------------------------

        if (string.Equals(device.DeviceClass, "Ports", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(device.PortName))
        {
            // The CDC check only changes the reason text; the role is SerialBridge either way.
            bool isCdcDevice = UsbIdentityParser.DeclaresCdc(device.CompatibleIds);

            string reason = knownChipName is not null
                ? $"{knownChipName} USB-seri kopru, {device.PortName} olarak baglandi."
                : isCdcDevice
                    ? $"USB CDC cihaz ({device.PortName}) — Windows usbser.sys ile kendiliginden baglandi, surucu gerekmiyor."
                    : $"Seri port {device.PortName} kullanilabilir. Ucundaki cihaz yoklanmadan bilinemez.";

            // Always Possible, even for a recognised bridge chip, because what hangs off the port
            // is unknown until it is probed.
            return new DeviceCandidate
            {
                Device = device,
                Role = DeviceRole.SerialBridge,
                Confidence = DetectionConfidence.Possible,
                Reason = reason,
                PortName = device.PortName,
                Usb = usb,
                ChipName = knownChipName,
            };
        }

        // ---- Generic USB function with a known identity --------------------

        if (device.DeviceClass is { } cls &&
            GenericUsbClasses.Contains(cls, StringComparer.OrdinalIgnoreCase) &&
            !LooksLikeHidKeyboard(device))
        {
            // Only a VID/PID table hit earns Probable here; ChipName is left unset on this path.
            if (knownDevice is { } known)
            {
                return new DeviceCandidate
                {
                    Device = device,
                    Role = known.role,
                    Confidence = DetectionConfidence.Probable,
                    Reason = $"{known.displayName} tanindi (VID/PID eslesmesi, {usb}).",
                    Usb = usb,
                };
            }

            // Identity was parsed but is not in the table; it is still reported so the user sees
            // the VID/PID.
            if (usb is not null)
            {
                return new DeviceCandidate
                {
                    Device = device,
                    Role = DeviceRole.Unknown,
                    Confidence = DetectionConfidence.Possible,
                    Reason = $"Bilinmeyen USB cihazi ({cls}), {usb}. Tanimlanamadi.",
                    Usb = usb,
                };
            }

            // A "USBDevice"-class function with no parseable identity at all
            // carries nothing decision-useful — host chipset internals, root
            // hubs' sub-nodes, etc. Stay silent rather than filling the report
            // with Unknown noise that helps nobody.
            return null;
        }

        // ---- Printers --------------------------------------------------------

        if (string.Equals(device.DeviceClass, "Printer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(device.DeviceClass, "PrintQueue", StringComparison.OrdinalIgnoreCase))
        {
            // A missing friendly name becomes empty, matches no hint and ends as an Unknown,
            // Possible printer.
            string name = (device.FriendlyName ?? "").ToUpperInvariant();

            // Label hints are tried before receipt hints, so a name matching both lists becomes a
            // label printer. The name is upper-cased and compared ordinally, so every hint must be
            // written in upper case.
            if (LabelPrinterHints.Any(hint => name.Contains(hint, StringComparison.Ordinal)))
                return Printer(device, usb, DeviceRole.LabelPrinter, "Yazici adi bilinen bir etiket yazicisi ailesiyle esleşiyor.", DetectionConfidence.Probable);

            if (ReceiptPrinterHints.Any(hint => name.Contains(hint, StringComparison.Ordinal)))
                return Printer(device, usb, DeviceRole.ReceiptPrinter, "Yazici adi bilinen bir termal fis yazicisi ailesiyle esleşiyor.", DetectionConfidence.Probable);

            return Printer(device, usb, DeviceRole.Unknown, "Yazici bulundu ama fis mi etiket mi oldugu addan anlasilamadi — elle secilmeli.", DetectionConfidence.Possible);
        }

        // ---- Barkod okuyucu — HID klavye taklidi ----------------------------

        if (LooksLikeHidKeyboard(device))
        {
            // Keyboard-class HID functions only get here because the generic-class branch skips
            // them, even though "HIDClass" is listed as generic.
            string? scannerName = KnownUsbVendors.BarcodeScannerName(usb);
            // A scanner from a vendor missing from the scanner table looks exactly like a
            // keyboard, so it is not reported either.
            if (scannerName is null) return null; // a real keyboard — nothing to report

            return new DeviceCandidate
            {
                Device = device,
                Role = DeviceRole.BarcodeScanner,
                Confidence = DetectionConfidence.Probable,
                Reason = $"{scannerName} barkod okuyucu, klavye taklidi (HID) modunda. Kesin dogrulama icin bir barkod okutulmali.",
                Usb = usb,
            };
        }

        // Devices in any other class are never reported.
        return null;
    }

    /// <summary>
    /// Shared by all printer outcomes; printers never carry PortName or ChipName.
    /// </summary>
    private static DeviceCandidate Printer(PnpDevice device, UsbIdentity? usb, DeviceRole role, string reason, DetectionConfidence confidence) => new()
    {
        Device = device,
        Role = role,
        Confidence = confidence,
        Reason = reason,
        Usb = usb,
    };

    /// <summary>
    /// Matches the marker anywhere in any hardware ID, ignoring case.
    /// </summary>
    private static bool LooksLikeHidKeyboard(PnpDevice device) =>
        device.HardwareIds.Any(id => id.Contains(HidKeyboardMarker, StringComparison.OrdinalIgnoreCase));
}
