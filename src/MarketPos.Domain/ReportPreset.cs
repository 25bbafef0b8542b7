/*
 * Holds a fixed report definition: the constructor assigns its arguments to get-only properties.
 * Omitted arguments default to grouping by day, no secondary pivot dimension and a 30-day range.
 */
namespace MarketPos.Domain;

/// <summary>Hazir rapor sablonu: metrikler, birincil/ikincil (pivot) boyut ve varsayilan gun sayisi.</summary>
public sealed class ReportPreset
{
    public ReportPreset(string id, string name, IReadOnlyList<ReportMetric> metrics,
        ReportDimension dimension = ReportDimension.Day, ReportDimension? dimension2 = null, int defaultDays = 30)
    {
        Id = id;
        Name = name;
        Metrics = metrics;
        Dimension = dimension;
        Dimension2 = dimension2;
        DefaultDays = defaultDays;
    }

    public string Id { get; }
    public string Name { get; }
    public IReadOnlyList<ReportMetric> Metrics { get; }
    public ReportDimension Dimension { get; }
    public ReportDimension? Dimension2 { get; }
    public int DefaultDays { get; }
}
