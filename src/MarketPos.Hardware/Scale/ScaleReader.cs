using System.Globalization;
using System.IO.Ports;
using System.Text;
using MarketPos.Domain;

namespace MarketPos.Hardware.Scale;

/// <summary>Teraziden okunan agirlik: mili-kilogram (gram) ve kararli olup olmadigi.</summary>
public sealed record ScaleReading(long WeightMilli, bool Stable);

/// <summary>
/// Seri porttan teraziyi dinler ve son okunan agirligi <see cref="Current"/>'te tutar.
/// </summary>
/// <remarks>
/// Terazi her okumada bir satir gonderir (CR ve/veya LF ile biter):
/// <c>DURUM,TUR,AGIRLIK</c>; ornek <c>ST,GS,+001.250kg</c>.
/// DURUM: <c>ST</c> kararli, <c>US</c> kararsiz (baska durumlar, ornegin <c>OL</c> asiri yuk, okunmaz).
/// TUR: <c>GS</c> brut, <c>NT</c> net. AGIRLIK: isaretli ondalik sayi ve birim <c>kg</c> ya da <c>g</c>.
/// </remarks>
public sealed class ScaleReader : IDisposable
{
    private readonly SerialPort _port;
    private readonly StringBuilder _buffer = new();
    /// <summary>
    /// Volatile so a reader on another thread sees the newest reading the serial event thread
    /// stored; readings are replaced whole and never changed.
    /// </summary>
    private volatile ScaleReading? _current;

    public ScaleReader(string portName, int baud)
    {
        _port = new SerialPort(portName, baud) { Encoding = Encoding.ASCII };
        _port.DataReceived += OnDataReceived;
    }

    public bool IsOpen => _port.IsOpen;

    /// <summary>Son cozulen okuma; henuz okuma yoksa <c>null</c>.</summary>
    public ScaleReading? Current => _current;

    public void Open() => _port.Open();

    /// <summary>Tek bir terazi satirini cozer; tanimadigi satirda <c>null</c>.</summary>
    public static ScaleReading? Parse(string line)
    {
        // Exactly three comma-separated fields are accepted; a line with extra or missing fields
        // is ignored.
        var parts = line.Trim().Split(',');
        if (parts.Length != 3) return null;
        bool stable;
        switch (parts[0].Trim())
        {
            case "ST": stable = true; break;
            case "US": stable = false; break;
            default: return null;
        }

        var weight = parts[2].Trim();
        // "kg" is tested first because it also ends in 'g'; the suffix removed is then 2 or 1
        // characters.
        var kg = weight.EndsWith("kg", StringComparison.OrdinalIgnoreCase);
        if (!kg && !weight.EndsWith('g')) return null;
        var number = weight[..^(kg ? 2 : 1)].Trim();
        if (!decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;

        // Mili-kilogram: kg x 1000; gram zaten mili-kilogramdir.
        var milli = kg ? value * Quantity.Scale : value;
        // Example: "+001.250kg" gives 1250 milli. Halves round away from zero, so "-0.5g" becomes
        // -1.
        return new ScaleReading((long)Math.Round(milli, MidpointRounding.AwayFromZero), stable);
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        string text;
        // Reading after the port has closed throws; that event is dropped.
        try { text = _port.ReadExisting(); }
        catch (InvalidOperationException) { return; } // port kapandi

        // DataReceived runs off the UI thread, so the buffer is only touched under this lock.
        lock (_buffer)
        {
            _buffer.Append(text);
            var all = _buffer.ToString();
            // Only text up to the last CR/LF is complete; the unfinished tail stays in the buffer
            // for the next event.
            var end = all.LastIndexOfAny(['\r', '\n']);
            if (end < 0) return;
            _buffer.Remove(0, end + 1);
            foreach (var line in all[..end].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines that do not parse, such as overload, leave Current at the last good
                // reading.
                if (Parse(line) is { } reading) _current = reading;
            }
        }
    }

    public void Dispose()
    {
        _port.DataReceived -= OnDataReceived;
        _port.Dispose();
    }
}
