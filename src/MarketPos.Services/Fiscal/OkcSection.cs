namespace MarketPos.Fiscal;

/// <summary>Yazarkasa kismi: kisim numarasi ve KDV orani (yuzde, yuzde birlik: %20 = 2000).</summary>
public sealed record OkcSection(int SectionNo, int TaxPercent);
