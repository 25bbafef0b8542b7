namespace MarketPos.Domain;

/// <summary>Veresiye müşteri, tedarikçi veya ortak cari hesabı.</summary>
public sealed class Customer
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public PartyKind Kind { get; set; }
    public bool IsSettlementAccount { get; set; }
    /// <summary>
    /// New records start active unless a caller sets this to false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>Sadakat puanı.</summary>
    public int Points { get; set; }
    /// <summary>İletişim telefonu.</summary>
    public string? Phone { get; set; }
    /// <summary>SMS izni.</summary>
    public bool SmsConsent { get; set; }
    /// <summary>Vergi numarası.</summary>
    public string? TaxNumber { get; set; }
    public string? Address { get; set; }
    /// <summary>Cari bakiye (kuruş).</summary>
    public long BalanceCents { get; set; }
    /// <summary>
    /// Whole-number rate; neither limit check reads it, so it never changes BalanceCents
    /// comparisons here.
    /// </summary>
    public int DiscountRate { get; set; }
    /// <summary>Kredi limiti; 0 ise limitsiz.</summary>
    public long CreditLimitCents { get; set; }
    /// <summary>Uyarı limiti; 0 ise uyarı yok.</summary>
    public long CreditWarningLimitCents { get; set; }
    public string? Note { get; set; }
    public string? Custom1 { get; set; }
    public string? Custom2 { get; set; }
    public string? Custom3 { get; set; }
    /// <summary>
    /// Neither ExceedsLimit nor ExceedsWarningLimit reads these timestamps; both compare only
    /// BalanceCents plus the added amount against their limit.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Açık-hesap limit aşımı; <see cref="CreditLimitCents"/> 0 ise hep false (limitsiz).</summary>
    public bool ExceedsLimit(long additionalCents = 0) => CreditLimitCents > 0 && BalanceCents + additionalCents > CreditLimitCents;

    /// <summary>Soft uyarı: <see cref="CreditWarningLimitCents"/> 0 ise hep false (sınırsız).</summary>
    public bool ExceedsWarningLimit(long additionalCents = 0) => CreditWarningLimitCents > 0 && BalanceCents + additionalCents > CreditWarningLimitCents;
}
