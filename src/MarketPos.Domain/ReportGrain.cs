/*
 * Five report grains, from sale to count; Sale is the zero default.
 */
namespace MarketPos.Domain;

public enum ReportGrain
{
    Sale,
    Line,
    Payment,
    Waste,
    Count,
}
