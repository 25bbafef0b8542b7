/*
 * Tests for the hardware layer: classifying plug-and-play devices by USB identity, skipping
 * configured serial ports during a scan, reporting a driver install that needs a restart, building
 * ESC/POS receipt bytes and EAN-13 label rasters, and parsing serial scale frames. Small private
 * classes implement the device source, port list, probe, update source and text renderer
 * interfaces. Each test thereby controls exactly what the code under test sees and can record what
 * it was asked to do.
 */
using MarketPos.Domain;
using MarketPos.Hardware.Detection;
using MarketPos.Hardware.Drivers;
using MarketPos.Hardware.Printing;
using MarketPos.Hardware.Scale;
using Microsoft.Extensions.DependencyInjection;

namespace MarketPos.Tests;

public class DeviceDetectionTests
{
    [Theory]
    [InlineData(@"USB\VID_0403&PID_6001&REV_0600", "Ports", true, DeviceRole.SerialBridge, "FTDI")]
    [InlineData(@"USB\VID_0922&PID_8003", "HIDClass", false, DeviceRole.Scale, null)]
    [InlineData(@"HID\VID_0C2E&PID_0B61&HID_DEVICE_SYSTEM_KEYBOARD", "Keyboard", false, DeviceRole.BarcodeScanner, null)]
    public void UsbIdentity_GivesRole(string hardwareId, string deviceClass, bool driverMissing, DeviceRole role, string? chip)
    {
        // Role and chip name are expected to follow from the vendor and product pair in the
        // hardware ID together with the device class, while NeedsDriver mirrors DriverMissing.
        var device = new PnpDevice { InstanceId = "X", DeviceClass = deviceClass, HardwareIds = [hardwareId], DriverMissing = driverMissing };

        var candidate = DeviceClassifier.ClassifyOne(device)!;

        Assert.Equal(role, candidate.Role);
        Assert.Equal(chip, candidate.ChipName);
        Assert.Equal(driverMissing, candidate.NeedsDriver);
    }

    /// <summary>
    /// A keyboard whose identity matches no known scanner gives null, so ordinary keyboards are not
    /// offered as candidates.
    /// </summary>
    [Fact]
    public void OrdinaryKeyboard_IsNotReported() =>
        Assert.Null(DeviceClassifier.ClassifyOne(new PnpDevice
        {
            InstanceId = "X", DeviceClass = "Keyboard", HardwareIds = [@"HID\VID_046D&PID_C31C&HID_DEVICE_SYSTEM_KEYBOARD"],
        }));

    /// <summary>
    /// Every driver package's chip name must equal the name looked up from its vendor ID alone with
    /// product 0, keeping the catalog and the vendor table in step.
    /// </summary>
    [Fact]
    public void BridgeChipNames_MatchDriverCatalog() =>
        Assert.All(DriverCatalog.Default, package =>
            Assert.Equal(package.ChipName, KnownUsbVendors.SerialBridgeName(new UsbIdentity(package.VendorId, 0))));

    [Fact]
    public void Scan_DoesNotProbeConfiguredPorts()
    {
        var probe = new RecordingProbe();
        // No plug-and-play devices are returned, so only serial probing matters, and the probe
        // records each port it is asked to open.
        var detector = new HardwareDetector(new NoDevices(), probe, new Ports("COM1", "COM3"));

        // SkipPorts is matched without regard to case: lower-case com3 still excludes COM3.
        var result = detector.Scan(new ScanOptions { SkipPorts = ["com3"] });

        Assert.Equal(["COM1"], probe.Probed);
        // A skipped port is not dropped silently: exactly one note names COM3.
        Assert.Single(result.Notes, note => note.StartsWith("COM3"));
    }

    [Fact]
    public async Task DriverInstalledPendingReboot_IsSuccessButDeviceNotReady()
    {
        // The host's service setup registers an update source whose install reports a pending
        // restart.
        using var host = new BridgeHost(s => s.AddSingleton<IWindowsUpdateSource>(new RebootingUpdate()));

        var reply = await host.Ok("donanim.surucuKur", new { idler = new[] { "u1" } });

        // A driver that needs a restart counts as success, but the device is not reported ready.
        Assert.Equal("YenidenBaslatmaGerekli", reply.GetProperty("result").GetString());
        Assert.True(reply.GetProperty("isSuccess").GetBoolean());
        Assert.False(reply.GetProperty("deviceReady").GetBoolean());
    }

    /// <summary>
    /// Install returns a fixed report with a true flag and one chip name, and searching finds
    /// nothing.
    /// </summary>
    private sealed class RebootingUpdate : IWindowsUpdateSource
    {
        public IReadOnlyList<AvailableDriver> SearchDrivers(CancellationToken ct = default) => [];

        public WindowsUpdateInstallReport Install(IReadOnlyList<string> updateIds, CancellationToken ct = default) =>
            new(2, true, null, ["FTDI"]);
    }

    private sealed class NoDevices : IPnpDeviceSource
    {
        public IReadOnlyList<PnpDevice> Enumerate(CancellationToken ct = default) => [];
    }

    /// <summary>
    /// Port list that returns the given names in the order passed.
    /// </summary>
    private sealed class Ports(params string[] names) : ISerialPortList
    {
        public IReadOnlyList<string> Names() => names;
    }

    private sealed class RecordingProbe : ISerialProbe
    {
        public List<string> Probed { get; } = [];

        /// <summary>
        /// Returns Unknown for every port so the scan identifies nothing, leaving only the recorded
        /// names to check.
        /// </summary>
        public SerialProbeResult Probe(string portName, int baudRate, ProbeMode mode, CancellationToken ct = default)
        {
            Probed.Add(portName);
            return new SerialProbeResult(portName, baudRate, DeviceRole.Unknown, null);
        }
    }
}

public class EscPosTests
{
    /// <summary>
    /// One line of two pieces at 10,00 is paid with 50,00 in cash, so the receipt shows 20,00 and
    /// change of 30,00.
    /// </summary>
    private static ReceiptPayload Receipt(int paperMm, bool drawer = false) => new()
    {
        Kagit = paperMm,
        MagazaAdi = "MARKET",
        Tarih = "01.03.2025 10:00",
        FisNo = 7,
        Kalemler = [new ReceiptLine { Ad = "Ekmek", MiktarMilli = 2000, Birim = Unit.Piece, BirimFiyatCents = 1000, TutarCents = 2000, KdvOrani = 1 }],
        AraToplamCents = 2000,
        ToplamCents = 2000,
        Odemeler = [new ReceiptPayment { Tip = PaymentKind.Cash, TutarCents = 2000, AlinanCents = 5000 }],
        CekmeceAc = drawer,
    };

    [Theory]
    [InlineData(58, 32)]
    [InlineData(80, 48)]
    public void Receipt_FitsPaperWidth(int paperMm, int columns)
    {
        // ToPlainText leaves out control bytes so the layout can be checked as text lines.
        var lines = EscPosBuilder.ToPlainText(EscPosBuilder.Build(Receipt(paperMm))).Split('\n');

        // A 58 mm roll gives 32 columns and an 80 mm roll 48; the separator spans the full width.
        Assert.Contains(new string('-', columns), lines);
        // Amounts sit right-aligned in a five-character field: padding the label to columns − 5
        // makes each amount line exactly the paper width.
        Assert.Contains("  2 ad x 10,00".PadRight(columns - 5) + "20,00", lines);
        Assert.Contains("  PARA USTU".PadRight(columns - 5) + "30,00", lines);
        Assert.All(lines, line => Assert.True(line.Length <= columns, line));
    }

    [Fact]
    public void Receipt_StartsWithInitAndEndsWithCutThenDrawerKick()
    {
        var bytes = EscPosBuilder.Build(Receipt(80, drawer: true));

        // Output starts with ESC @ (initialize), then ESC t 13 to select a character table.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13 }, bytes[..5]);
        // Output ends with GS V 66 0, a feed-and-cut, followed by the ESC p drawer pulse, so the
        // drawer opens after the paper is cut.
        Assert.Equal(new byte[] { 0x1D, 0x56, 66, 0, 0x1B, 0x70, 0, 25, 250 }, bytes[^9..]);
    }

    /// <summary>
    /// A payload of kind kasa with no lines produces only initialization and the drawer pulse: no
    /// text and no cut.
    /// </summary>
    [Fact]
    public void DrawerOnly_PrintsNothing() =>
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 13, 0x1B, 0x70, 0, 25, 250 },
            EscPosBuilder.Build(new ReceiptPayload { Tip = "kasa" }));

    [Fact]
    public void LabelEan13_LeftHalfParityCarriesFirstDigit()
    {
        var template = new LabelTemplateDocument
        {
            Ad = "barkod", Bicim = "barkod", Kagit = new() { GenislikMm = 40 },
            Ogeler = [new LabelTemplateElement { Tip = "barkod", Alan = "barkod" }],
        };
        // The renderer gives every text a 1×1 raster, so text takes no room and the bars are
        // expected on row 0.
        var raster = LabelPdfBuilder.BuildFromTemplate(template, new ShelfLabelPayload { Barkod = "8690000000001" },
            new DotRenderer(), null, null, showBarcode: true).Raster;

        // 40 mm = 320 dots, 2 dots a module: the 95 modules (190 dots) are centred from x = 65.
        var parity = string.Concat(Enumerable.Range(0, 6).Select(digit =>
            Enumerable.Range(3 + digit * 7, 7).Count(m => raster[65 + m * 2, 0]) % 2 == 1 ? 'L' : 'G'));
        // After the 3-module start guard each left digit takes 7 modules; an odd number of dark
        // modules marks L coding and an even number G coding. For a leading 8, the EAN-13 parity
        // table gives LGLGGL.
        Assert.Equal("LGLGGL", parity);
    }

    private sealed class DotRenderer : ILabelTextRenderer
    {
        /// <summary>
        /// Every text becomes a 1×1 blank raster regardless of size or weight.
        /// </summary>
        public LabelRaster Render(string text, double fontSizePt, bool bold) => new(1, 1);
    }
}

public class ScaleReaderTests
{
    /// <summary>
    /// Each frame holds a status, a type field and a signed weight with its unit. kg values become
    /// grams (1.250 kg → 1250, 0.98 kg → 980), g values pass through, and a trailing carriage
    /// return is tolerated. ST frames are expected stable and US frames not.
    /// </summary>
    [Theory]
    [InlineData("ST,GS,+001.250kg", 1250L, true)]
    [InlineData("US,NT,+0.98kg\r", 980L, false)]
    [InlineData("ST,GS,+750g", 750L, true)]
    public void ScaleFrame_GivesWeightAndStability(string frame, long grams, bool stable) =>
        Assert.Equal(new ScaleReading(grams, stable), ScaleReader.Parse(frame));

    /// <summary>
    /// An OL frame gives null instead of a reading, even though it carries a number.
    /// </summary>
    [Fact]
    public void OverloadFrame_IsNotAReading() => Assert.Null(ScaleReader.Parse("OL,GS,+9999.99kg"));
}
