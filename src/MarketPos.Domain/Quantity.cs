using System.Globalization;
using System.Numerics;

namespace MarketPos.Domain;

/// <summary>
/// Miktarlar mili ölçeğinde tutulur (1 birim = 1000); adet, kilogram, litre ve metre
/// aynı ölçeği kullanır. Birim maliyet de kuruş x 1000 ölçeğindedir; kuruşa yuvarlama
/// MidpointRounding.AwayFromZero ile yapılır.
/// </summary>
public static class Quantity
{
    /// <summary>Miktar ölçeği: 1 birim = 1000 mili.</summary>
    public const long Scale = 1_000L;

    /// <summary>Maliyet ölçeği: 1 kuruş = 1000.</summary>
    public const long CostScale = 1_000L;

    /// <summary>
    /// Pieces become milli units, so 3 pieces give 3000.
    /// </summary>
    public static long FromPieces(int pieces) => pieces * Scale;

    /// <summary>
    /// One gram is one milli-kilogram, so 1050 g becomes 1050, i.e. 1.050 kg.
    /// </summary>
    public static long FromGrams(int grams) => grams;

    /// <summary>
    /// 1.2345 gives 1234.5 before rounding, which becomes 1235 (a midpoint goes away from zero).
    /// </summary>
    public static long FromDecimal(decimal value) => (long)Math.Round(value * Scale, MidpointRounding.AwayFromZero);

    public static decimal ToDecimal(long milli) => (decimal)milli / Scale;

    /// <summary>Adet tam sayı, diğer birimler üç ondalıkla gösterilir.</summary>
    public static string Format(long milli, Unit unit) => unit == Unit.Piece
        ? (milli / Scale).ToString(CultureInfo.GetCultureInfo("tr-TR"))
        : ToDecimal(milli).ToString("N3", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>Üç ondalıklı miktarı okur; adet birimi tam sayıya yuvarlanır.</summary>
    public static long? TryParse(string input, Unit unit)
    {
        // Read with three decimals, so "1,5" gives 1500.
        var milli = ScaledNumber.TryParse(input, 3);
        if (milli is null) return null;
        var value = milli.Value;
        // Pieces round to a whole unit: 2500 becomes 3000 and 2400 becomes 2000.
        if (unit == Unit.Piece) return (long)Math.Round((decimal)value / Scale, MidpointRounding.AwayFromZero) * Scale;
        return value;
    }

    /// <summary>Birimin kısa eki.</summary>
    public static string UnitSuffix(Unit unit) => unit switch
    {
        Unit.Kilogram => "kg",
        Unit.Litre => "lt",
        Unit.Metre => "m",
        _ => "ad"
    };

    /// <summary>Satır net tutarından birim maliyet (kuruş x 1000).</summary>
    public static long CostBasis(long lineNetCents, long quantityMilli) => quantityMilli <= 0
        ? 0
        : (long)Math.Round((decimal)lineNetCents * CostScale * Scale / quantityMilli, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Inverse of CostBasis. A basis of 500000 at 2000 milli gives 1000 cents.
    /// </summary>
    public static long LineCost(long costBasisMilli, long quantityMilli) =>
        (long)Math.Round((decimal)costBasisMilli * quantityMilli / Scale / CostScale, MidpointRounding.AwayFromZero);

    /// <summary>Mevcut stok ile gelen malın miktar ağırlıklı ortalama birim maliyeti.</summary>
    public static long AverageCostBasis(long stockBeforeMilli, long currentBasisMilli, long incomingMilli, long incomingNetCents)
    {
        // Basis of the incoming goods alone. It becomes the result when prior stock is zero or
        // negative, which discards the old basis.
        var incomingBasis = CostBasis(incomingNetCents, incomingMilli);
        if (stockBeforeMilli <= 0 || incomingMilli <= 0) return incomingBasis;
        var totalMilli = stockBeforeMilli + incomingMilli;
        // BigInteger keeps stock times basis from overflowing long. Adding half the total rounds
        // half up. Example: 2000 milli at 500000 plus 1000 milli at 800000 gives 600000.
        return (long)(((BigInteger)stockBeforeMilli * currentBasisMilli + (BigInteger)incomingMilli * incomingBasis + totalMilli / 2) / totalMilli);
    }

    /// <summary>
    /// A basis of 600000 shows as 600 cents.
    /// </summary>
    public static long CostToDisplayCents(long costBasisMilli) =>
        (long)Math.Round((decimal)costBasisMilli / CostScale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A price of 1250 at 1500 milli gives 1875.
    /// </summary>
    public static long LineTotal(long unitPriceCents, long quantityMilli) =>
        (long)Math.Round((decimal)unitPriceCents * quantityMilli / Scale, MidpointRounding.AwayFromZero);
}
