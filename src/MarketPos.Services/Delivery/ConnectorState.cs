namespace MarketPos.Services;

/// <summary>Baglantinin kullanima hazir olup olmadigi ve kullaniciya gosterilecek aciklama.</summary>
public sealed record ConnectorState(bool Configured, string? Message);
