namespace MarketPos.Fiscal;

/// <summary>Yazarkasa gonderiminin sonucu: basarili ise fis numarasi, degilse hata metni.</summary>
public sealed record OkcOutcome(bool Ok, string? ReceiptNo, string? Error)
{
    /// <summary>Entegrasyon kapali: satis yazarkasasiz devam eder.</summary>
    public static OkcOutcome Disabled { get; } = new(true, null, null);
}
