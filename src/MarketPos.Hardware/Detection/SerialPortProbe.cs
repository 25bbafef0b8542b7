using System.IO.Ports;
using System.Text;
using MarketPos.Hardware.Scale;

namespace MarketPos.Hardware.Detection;

/// <summary>
/// Seri portu acip once pasif dinler: surekli agirlik gonderen bir terazi bilinen bir satir
/// (<see cref="ScaleReader"/> cercevesi) yollar. Bir sey duyulmazsa ve istenmisse standart
/// agirlik sorgusu ("W") gonderip yanit bekler.
/// </summary>
public sealed class SerialPortProbe : ISerialProbe
{
    /// <summary>
    /// With these windows, a probe takes about 1.5 s, or 2.5 s with the query, for each port and
    /// baud rate.
    /// </summary>
    private static readonly TimeSpan PassiveWindow = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan QueryWindow = TimeSpan.FromMilliseconds(1000);

    /// <summary>Istek modundaki terazilerin ortak agirlik sorgusu.</summary>
    private const string WeightQuery = "W\r\n";

    public SerialProbeResult Probe(string portName, int baudRate, ProbeMode mode, CancellationToken ct = default)
    {
        // Open throws when the port is busy or absent, and the exception reaches the caller.
        using var port = new SerialPort(portName, baudRate) { WriteTimeout = 500 };
        port.Open();

        var text = Listen(port, PassiveWindow, ct);
        // The query is sent only when passive listening found no scale line, so a scale that is
        // already streaming is never written to.
        if (RoleOf(text) == DeviceRole.Unknown && mode == ProbeMode.PassiveThenQuery)
        {
            port.Write(WeightQuery);
            // Appended rather than replaced, so a frame that began before the query can still join
            // into whole lines.
            text += Listen(port, QueryWindow, ct);
        }

        return new SerialProbeResult(portName, baudRate, RoleOf(text), Sample(text));
    }

    private static string Listen(SerialPort port, TimeSpan window, CancellationToken ct)
    {
        var received = new StringBuilder();
        var until = DateTime.UtcNow + window;
        // Polls every 50 ms until the window ends and does not stop early when data arrives.
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            received.Append(port.ReadExisting());
            Thread.Sleep(50);
        }
        return received.ToString();
    }

    private static string[] Lines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static DeviceRole RoleOf(string text) =>
        Lines(text).Any(line => ScaleReader.Parse(line) is not null) ? DeviceRole.Scale : DeviceRole.Unknown;

    /// <summary>
    /// Takes the first non-empty trimmed line, shows control characters as '.', and cuts it to 40
    /// characters. Returns null when nothing arrived.
    /// </summary>
    private static string? Sample(string text)
    {
        var line = Lines(text).FirstOrDefault();
        if (line is null) return null;
        var printable = new string(line.Select(ch => char.IsControl(ch) ? '.' : ch).ToArray());
        return printable.Length > 40 ? printable[..40] : printable;
    }
}
