namespace MarketPos.Services;

/// <summary>
/// Result of reading a counting sheet: counted quantity (milli) per product id, the barcodes
/// that matched no product (at most 50), and the number of rows whose count could not be read.
/// </summary>
public sealed record CountImportResult(Dictionary<long, long> Totals, List<string> Missing, int Invalid);
