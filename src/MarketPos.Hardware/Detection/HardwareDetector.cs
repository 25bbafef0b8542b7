namespace MarketPos.Hardware.Detection;

/// <summary>
/// Donanim taramasi: PnP cihazlarini <see cref="DeviceClassifier"/> ile siniflar, sistemdeki
/// seri portlari tek tek yoklar. Ayarli cihazlarin portlari (terazi, musteri ekrani, cekmece)
/// acik olduklari icin yoklanmaz.
/// </summary>
public sealed class HardwareDetector
{
    /// <summary>Yoklama hizi: terazi ve musteri ekrani ayarlarinin varsayilani.</summary>
    private const int ProbeBaudRate = 9600;

    private readonly IPnpDeviceSource _devices;
    private readonly ISerialProbe _probe;
    private readonly ISerialPortList _ports;

    public HardwareDetector(IPnpDeviceSource devices, ISerialProbe probe, ISerialPortList ports)
    {
        _devices = devices;
        _probe = probe;
        _ports = ports;
    }

    /// <summary>
    /// Enumeration and probe errors become notes instead of exceptions, and the scan continues.
    /// </summary>
    public HardwareScanResult Scan(ScanOptions options)
    {
        var notes = new List<string>();

        IReadOnlyList<DeviceCandidate> devices;
        try
        {
            // If enumeration fails, the device list is empty but serial ports are still probed.
            devices = DeviceClassifier.Classify(_devices.Enumerate());
        }
        catch (Exception ex)
        {
            devices = Array.Empty<DeviceCandidate>();
            notes.Add("Cihaz listesi okunamadi: " + ex.Message);
        }

        var probes = new List<SerialProbeResult>();
        foreach (var port in _ports.Names())
        {
            // Port names are compared case-insensitively, so "com3" skips "COM3".
            if (options.SkipPorts.Contains(port, StringComparer.OrdinalIgnoreCase))
            {
                notes.Add($"{port} ayarli bir cihaz tarafindan kullaniliyor, yoklanmadi.");
                continue;
            }

            try
            {
                // Every port is tried only at the single fixed speed.
                probes.Add(_probe.Probe(port, ProbeBaudRate, ProbeMode.PassiveThenQuery));
            }
            catch (Exception ex)
            {
                // A port that fails adds a note and the loop moves on to the next port.
                notes.Add($"{port} acilamadi: {ex.Message}");
            }
        }

        return new HardwareScanResult(devices, probes, notes);
    }
}

/// <summary>Tarama secenekleri.</summary>
public sealed class ScanOptions
{
    /// <summary>Yoklanmayacak portlar (ayarli cihazlarin portlari).</summary>
    public IReadOnlyList<string> SkipPorts { get; init; } = Array.Empty<string>();
}

/// <summary>Tarama sonucu: siniflanan cihazlar, port yoklamalari ve kullaniciya notlar.</summary>
public sealed record HardwareScanResult(
    IReadOnlyList<DeviceCandidate> Devices,
    IReadOnlyList<SerialProbeResult> Probes,
    IReadOnlyList<string> Notes);
