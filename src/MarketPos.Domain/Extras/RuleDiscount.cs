namespace MarketPos.Domain;

/// <summary>Bir kuralin bir satira uyguladigi indirim (kurus).</summary>
public sealed record RuleDiscount(int LineIndex, long RuleId, string RuleName, long DiscountCents);
