namespace MarketPos.Domain;

/// <summary>Sabit olculu etiket sablonu; HeightMm null = surekli rulo.</summary>
public sealed record LabelTemplate(string Id, string Name, LabelChannel Channel, int WidthMm, int? HeightMm);
