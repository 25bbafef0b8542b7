/*
 * Maps a sale onto a fiscal register basket. Each sale line is paired with the first device
 * section whose TaxPercent equals the line's VAT rate times 100, and its quantity, unit price and
 * line total are copied. The receipt discount and the payments are carried over. Validate returns
 * a cashier message for the first unmatched line. Build throws on the same condition, so calling
 * Validate first avoids the exception.
 */
using MarketPos.Domain;

namespace MarketPos.Fiscal;

/// <summary>
/// Satisi yazarkasa sepetine cevirir. Her satirin KDV orani cihazin bir kismiyla eslesmeli
/// (<c>TaxPercent == VatRate * 100</c>).
/// </summary>
public static class OkcBasketBuilder
{
    /// <summary>Eslesmeyen satir varsa hata metni, yoksa <c>null</c>.</summary>
    public static string? Validate(Sale sale, IReadOnlyList<OkcSection> sections)
    {
        // Stops at the first line without a matching section, so later lines are not reported; an
        // empty sale yields null.
        foreach (var line in sale.Lines)
        {
            if (FindSection(line, sections) is null)
                return $"'{line.Name}' urununun KDV orani (%{line.VatRate}) yazarkasada tanimli degil. Urunun KDV oranini ya da yazarkasa kisimlarini kontrol edin.";
        }
        return null;
    }

    /// <summary>Sepeti kurar; eslesmeyen satirda <see cref="InvalidOperationException"/>.</summary>
    public static OkcBasket Build(Sale sale, IReadOnlyList<OkcSection> sections)
    {
        var lines = sale.Lines.Select(line =>
        {
            // Select is deferred, so this throw happens inside ToList, before any payment is
            // mapped.
            var section = FindSection(line, sections)
                ?? throw new InvalidOperationException(
                    $"'{line.Name}' icin yazarkasada %{line.VatRate} KDV kismi yok; sepet gonderilmedi.");
            return new OkcBasketLine(line.Name, line.Unit, line.QuantityMilli, line.UnitPriceCents,
                line.LineTotalCents, section.SectionNo);
        }).ToList();

        var payments = sale.Payments
            .Select(p => new OkcBasketPayment(p.Kind, p.MethodName, p.AmountCents))
            .ToList();

        return new OkcBasket(lines, sale.DiscountCents, payments);
    }

    /// <summary>
    /// Exact integer match: VatRate 20 matches a section with TaxPercent 2000 but not one stored as
    /// 20. If several sections share a rate, the first in the device's list wins.
    /// </summary>
    private static OkcSection? FindSection(SaleLine line, IReadOnlyList<OkcSection> sections) =>
        sections.FirstOrDefault(s => s.TaxPercent == line.VatRate * 100);
}
