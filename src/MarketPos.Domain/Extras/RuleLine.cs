namespace MarketPos.Domain;

/// <summary>Fiyat kurali motoruna verilen sepet satiri. Miktar milli, tutarlar kurus.</summary>
public sealed record RuleLine(
    long ProductId,
    long? CategoryId,
    long QuantityMilli,
    long UnitPriceCents,
    long LineTotalCents);
