namespace MarketPos.Domain;

/// <summary>
/// Kalemlerin KDV orani ozetini cikarir: her oran icin KDV-dahil toplam,
/// matrah ve KDV birlikte hesaplanir.
/// </summary>
public static class VatSummary
{
    /// <summary>
    /// (oran, tutar) kalemleri ayni oranda birlestirilir, oran artan siraya konur.
    /// <paramref name="discountCents"/> KDV-dahil pozitif iskonto tutaridir;
    /// oran gruplarina brut tutarlariyla orantili dagitilir. Iskonto sifirin
    /// altina inmez ve brut toplami asmaz.
    /// </summary>
    public static List<VatGroup> Build(
        IEnumerable<(int VatRate, long Cents)> lines, long discountCents = 0)
    {
        var groups = lines
            .GroupBy(l => l.VatRate)
            .Select(g => (Rate: g.Key, Gross: g.Sum(l => l.Cents)))
            .OrderBy(g => g.Rate)
            .ToList();
        var gross = groups.Sum(g => g.Gross);
        // A non-positive gross total gives no discount. Otherwise the discount is clamped to
        // 0..gross, so the discounted total never drops below zero.
        var discount = gross <= 0 ? 0 : Math.Clamp(discountCents, 0, gross);
        var result = new List<VatGroup>(groups.Count);
        var allocations = Allocation.Distribute(discount, groups.Select(g => g.Gross).ToList());
        for (var i = 0; i < groups.Count; i++)
        {
            var (rate, grossCents) = groups[i];
            var effectiveGross = grossCents - allocations[i];
            // VAT is taken out of a VAT-inclusive amount. For example, 11800 cents at 18% gives
            // 11800×18/118 = 1800 VAT and 10000 net.
            var vat = (long)Math.Round(
                (decimal)effectiveGross * rate / (100 + rate),
                MidpointRounding.AwayFromZero);
            // Net is group total minus rounded VAT, so net plus VAT always equals the group total.
            result.Add(new VatGroup(rate, effectiveGross - vat, vat, effectiveGross));
        }
        return result;
    }
}
