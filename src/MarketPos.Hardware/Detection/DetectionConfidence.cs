namespace MarketPos.Hardware.Detection;

/// <summary>Algılamaya duyulan güven düzeyi.</summary>
public enum DetectionConfidence
{
    /// <summary>Hiçbir işaret yok.</summary>
    None,

    /// <summary>Sınıf ile ilişkili ama tek başına emin değil.</summary>
    Possible,

    /// <summary>Birden fazla ipucu ama nihai karar aşamada verilmeli.</summary>
    Probable,

    /// <summary>VID/PID, bilinen satır veya açık sorgu kanıtı.</summary>
    Confirmed
}
