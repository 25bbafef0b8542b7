using System.Text.Json.Serialization;

namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Seri cihaz sürücü ailesi.
/// </summary>
public enum DriverFamily
{
    /// <summary>Henüz belirlenmedi.</summary>
    Unknown = 0,

    /// <summary>
    /// USB–seri köprü yongası.
    /// </summary>
    SerialBridge = 1,

    /// <summary>
    /// USB CDC / ACM (<c>USB\Class_02&amp;SubClass_02</c>) sanal seri port.
    /// </summary>
    UsbCdc = 2,

    /// <summary>Genel USB sınıf sürücüsü.</summary>
    GenericUsbClass = 3
}
