using System.Threading;

namespace MarketPos.Hardware.Detection;

/// <summary>Seri portu açıp cihazın ne olduğunu pasif ve opsiyonel aktif kanıtla anlamaya çalışır.</summary>
public interface ISerialProbe
{
    /// <summary>
    /// The baud rate is given on each call, so callers can try several rates. The mode decides
    /// whether active queries are sent.
    /// </summary>
    SerialProbeResult Probe(string portName, int baudRate, ProbeMode mode, CancellationToken ct = default);
}

/// <summary>Yoklama derinliği.</summary>
public enum ProbeMode
{
    /// <summary>Yalnız pasif dinleme: bilinen satır var mı?</summary>
    PassiveOnly,

    /// <summary>Pasif dinleme yetmezse standart aktif sorgulara geç.</summary>
    PassiveThenQuery
}
