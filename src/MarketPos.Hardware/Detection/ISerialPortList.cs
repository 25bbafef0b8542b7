namespace MarketPos.Hardware.Detection;

/// <summary>Sistemde görünen seri port adlarını (ör. <c>COM3</c>) listeler.</summary>
public interface ISerialPortList
{
    /// <summary>
    /// Returns port names such as COM3, not open ports.
    /// </summary>
    IReadOnlyList<string> Names();
}
