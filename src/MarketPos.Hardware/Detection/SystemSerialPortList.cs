using System.IO.Ports;

namespace MarketPos.Hardware.Detection;

/// <summary>Isletim sisteminin gordugu seri portlar.</summary>
public sealed class SystemSerialPortList : ISerialPortList
{
    /// <summary>
    /// Distinct removes names listed twice. Ordinal ordering puts COM10 before COM2.
    /// </summary>
    public IReadOnlyList<string> Names() =>
        SerialPort.GetPortNames().Distinct().Order(StringComparer.OrdinalIgnoreCase).ToArray();
}
