namespace MarketPos.Fiscal;

/// <summary>Cihazin fis sonucu: kesildiyse fis numarasi, kesilmediyse hata kodu ve metni.</summary>
public sealed record OkcDeviceResult(bool Ok, string? ReceiptNo, string? ErrorCode = null, string? ErrorMessage = null)
{
    /// <summary>Kasiyere gosterilecek aciklama.</summary>
    public string Explain() => Ok
        ? "Fis kesildi" + (ReceiptNo is null ? "." : " (no " + ReceiptNo + ").")
        : "Yazarkasa fisi kesmedi" + (ErrorCode is null ? "" : " [" + ErrorCode + "]")
          + (string.IsNullOrWhiteSpace(ErrorMessage) ? "." : ": " + ErrorMessage);
}
