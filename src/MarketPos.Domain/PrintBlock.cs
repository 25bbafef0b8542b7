namespace MarketPos.Domain;

/// <summary>Musteri fisinin ust/alt bilgi blogu (metin, cizgi, bosluk, QR).</summary>
public sealed class PrintBlock
{
    public BlockKind Kind { get; set; }
    /// <summary>
    /// New blocks default to centred alignment and, for spacing, one line.
    /// </summary>
    public BlockAlign Align { get; set; } = BlockAlign.Center;
    public bool Bold { get; set; }
    public bool Large { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>Bosluk blogunda satir sayisi (1..10).</summary>
    public int Lines { get; set; } = 1;
}
