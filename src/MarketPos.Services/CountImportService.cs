using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Turns a counting sheet into counted quantities per product. Two shapes are
/// recognised: a two-column sheet (barcode, counted quantity) and a one-column sheet
/// (barcode only, meaning one unit counted).
/// </summary>
public sealed class CountImportService
{
    private readonly ProductRepository _products;

    public CountImportService(ProductRepository products) => _products = products;

    public CountImportResult Read(IReadOnlyList<SpreadsheetReader.Row> rows)
    {
        // Only the first row can be a header.
        var start = rows.Count > 0 && IsHeader(rows[0][0]) ? 1 : 0;
        var counted = new Dictionary<long, long>();
        var unknown = new List<string>();
        var unreadable = 0;

        for (var i = start; i < rows.Count; i++)
        {
            var barcode = rows[i][0].Trim();
            if (barcode.Length == 0)
            {
                continue;
            }

            // Barcode lookup first, then product code, so either may appear in the sheet.
            var product = _products.FindByBarcode(barcode) ?? _products.FindByCode(barcode);
            if (product is null)
            {
                // Only the first 50 unknown barcodes are kept. Later ones are dropped and not
                // counted anywhere.
                if (unknown.Count < 50)
                {
                    unknown.Add(barcode);
                }
                continue;
            }

            // A blank count cell is one scan, not zero.
            var raw = rows[i][1].Trim();
            // Quantity.Scale is one unit in milli.
            var amount = raw.Length == 0
                ? Quantity.Scale
                : Quantity.TryParse(raw, product.Unit);
            // Zero or negative counts are treated as unreadable, not as a count of zero.
            if (amount is null or <= 0)
            {
                unreadable++;
                continue;
            }

            // Rows for the same product add up, including one row by barcode and another by code.
            counted[product.Id] = (counted.GetValueOrDefault(product.Id)) + amount.Value;
        }

        return new CountImportResult(counted, unknown, unreadable);
    }

    public static bool LooksLikeBarcode(string cell)
    {
        var t = cell.Trim();
        // Fewer than four characters, or any non-digit, means not a barcode.
        return t.Length >= 4 && t.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// A header row says "Barkod" or "Barcode", and that cell is neither digits nor a
    /// product — so it must never be counted as an unknown barcode.
    /// </summary>
    private bool IsHeader(string cell)
    {
        if (LooksLikeBarcode(cell))
        {
            return false;
        }
        var t = cell.Trim();
        // Text that names a real barcode or code is data, not a header. An empty first cell counts
        // as a header, and that row would be skipped anyway.
        return t.Length == 0 || (_products.FindByBarcode(t) is null && _products.FindByCode(t) is null);
    }
}
