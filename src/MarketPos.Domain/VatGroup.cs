namespace MarketPos.Domain;

/// <summary>Bir KDV oraninin ozeti: matrah, KDV ve KDV-dahil toplam (kurus).</summary>
public sealed record VatGroup(int Rate, long BaseCents, long VatCents, long TotalCents);
