/*
 * Stores a named product category with optional colour, image and sort position.
 */
namespace MarketPos.Domain;

public sealed class ProductGroup
{
    public long Id { get; init; }
    public required string Name { get; set; }
    public string? Color { get; set; }
    public string? Image { get; set; }
    public int SortOrder { get; set; }
}
