/*
 * Holds one stored report definition: grain, ordered metrics, one or two dimensions, optional
 * product, category, user and terminal filters, a default day span and creator and timestamp
 * fields.
 */
namespace MarketPos.Domain;

/// <summary>Kaydedilmis bir rapor tanimi: hazir sablondan yapilan
/// duzenleme ya da bastan olusturulan sablon.</summary>
public sealed class SavedReport
{
    /// <summary>
    /// Init-only, so it can be set only when the object is created.
    /// </summary>
    public long Id { get; init; }
    public required string Name { get; set; }
    public ReportGrain Grain { get; set; }
    public required IReadOnlyList<ReportMetric> Metrics { get; set; }
    public ReportDimension Dimension { get; set; }
    /// <summary>
    /// Null gives a single-dimension report.
    /// </summary>
    public ReportDimension? Dimension2 { get; set; }
    public long? ProductId { get; set; }
    public long? CategoryId { get; set; }
    public long? UserId { get; set; }
    public string? TerminalId { get; set; }
    public int DefaultDays { get; set; }
    public long? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
