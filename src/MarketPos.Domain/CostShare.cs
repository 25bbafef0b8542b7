namespace MarketPos.Domain;

/// <summary>Bir ciktinin masraf payi: sira, pay (kurus) ve birim maliyet (kurus x 1000 / birim).</summary>
public sealed record CostShare(int Index, long CostCents, long CostBasisMilli);
