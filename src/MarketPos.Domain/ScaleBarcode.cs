namespace MarketPos.Domain;

/// <summary>Cozulmus tarti barkodu: urun kodu ve gomulu deger (gram ya da kurus).</summary>
public sealed record ScaleBarcode(string ProductCode, long Value, ScaleValueKind ValueKind);
