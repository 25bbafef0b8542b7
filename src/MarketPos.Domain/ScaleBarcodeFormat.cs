namespace MarketPos.Domain;

/// <summary>Tarti barkodu bicimi (terazi.barkod.* ayarlari): onek || kod || deger || kontrol hanesi.</summary>
public sealed class ScaleBarcodeFormat
{
    /// <summary>
    /// The defaults total 13 characters. While ValidateCheckDigit is on, any other total rejects
    /// every barcode.
    /// </summary>
    public string Prefix { get; init; } = "27";
    public int CodeLength { get; init; } = 5;
    public int ValueLength { get; init; } = 5;
    public bool ValidateCheckDigit { get; init; } = true;
    public ScaleValueKind ValueKind { get; init; } = ScaleValueKind.Weight;

    /// <summary>Toplam uzunluk EAN-13 kontrol hanesini de sayar ("27" + 5 + 5 + 1 = 13).</summary>
    public int TotalLength => Prefix.Length + CodeLength + ValueLength + 1;
}
