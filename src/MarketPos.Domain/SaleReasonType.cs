namespace MarketPos.Domain;

/// <summary>Satis kalemi/satis nedenlerinin kategorisi:
/// Ikram (hediye), Iptal, Indirim.</summary>
public static class SaleReasonType
{
    public const string Complimentary = "ikram";   // hediye verme
    public const string Cancellation = "iptal";    // satis iptali
    public const string Discount = "indirim";      // fiyat indirimi

    /// <summary>
    /// Ordinal comparison, so "Ikram" or "IKRAM" fails Gecerli; only the exact lowercase keys pass.
    /// </summary>
    private static readonly HashSet<string> Hepsi = new(StringComparer.Ordinal)
    {
        Complimentary, Cancellation, Discount,
    };

    public static bool Gecerli(string? tip) => tip is not null && Hepsi.Contains(tip);

    /// <summary>
    /// Exposes the same set through a read-only view.
    /// </summary>
    public static IReadOnlyCollection<string> Tumu => Hepsi;
}
