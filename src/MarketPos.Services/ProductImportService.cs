/*
 * Turns a spreadsheet of products into product records in two steps. Preview reads the file, maps
 * columns to fields using either a caller-supplied ColumnMap or one guessed from the header, and
 * validates each row without writing anything. Preview also looks up an existing product for each
 * row. Import then takes those ImportRow values, skips rows with errors or repeated keys, and
 * either updates the matched product or inserts a new one. Category names are resolved to group
 * ids along the way, and a missing group is created. The repositories passed to the constructor
 * are used for every lookup and write.
 */
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Excel/CSV'den urun aktarimi. Once on-izleme (ne eklenecek, ne hatali), sonra kaydet.
/// </summary>
public sealed class ProductImportService
{
    private readonly ProductRepository _products;
    private readonly ProductGroupRepository _groups;
    public ProductImportService(ProductRepository products, ProductGroupRepository groups) { _products = products; _groups = groups; }

    /// <summary>Baslik satirindan sutun turu tahmini.</summary>
    public static ColumnMap GuessColumns(SpreadsheetReader.Row header)
    {
        ColumnMap map = new ColumnMap();
        for (int c = 0; c < header.Cells.Count; c++)
        {
            // Checks run in order, and only a field that is still unmapped can claim a column.
            // Each field therefore takes the first matching header. The order also breaks ties:
            // "Alis Fiyati" becomes PurchasePrice, even though it contains "fiyat", because
            // PurchasePrice is tested before Price.
            string h = SmsText.ToGsm7(header[c]).ToLowerInvariant().Trim();
            if (map.Barcode < 0 && (h.Contains("barkod") || h.Contains("barcode"))) { map.Barcode = c; continue; }
            if (map.Code < 0 && (h.Contains("plu") || h == "kod" || h.Contains("urun kod"))) { map.Code = c; continue; }
            if (map.Name < 0 && (h.Contains("ad") || h.Contains("isim") || h.Contains("name"))) { map.Name = c; continue; }
            if (map.PurchasePrice < 0 && (h.Contains("alis") || h.Contains("gelis") || h.Contains("maliyet"))) { map.PurchasePrice = c; continue; }
            if (map.Price < 0 && (h.Contains("satis") || h.Contains("fiyat") || h.Contains("price"))) { map.Price = c; continue; }
            if (map.Vat < 0 && h.Contains("kdv")) { map.Vat = c; continue; }
            if (map.Unit < 0 && (h.Contains("birim") || h.Contains("unit"))) { map.Unit = c; continue; }
            if (map.Stock < 0 && (h.Contains("stok") || h.Contains("miktar"))) { map.Stock = c; continue; }
            // There is no continue here because Category is the last test.
            if (map.Category < 0 && (h.Contains("kategori") || h.Contains("grup") || h.Contains("reyon"))) { map.Category = c; }
        }
        return map;
    }

    /// <summary>Satirlari ayristir ve mevcut urunleri eslestir. Kaydetmez.</summary>
    public PreviewResult Preview(string path, ColumnMap? map = null, bool hasHeader = true)
    {
        // An empty result yields an empty preview with zero counts and no column names.
        List<SpreadsheetReader.Row> rows = SpreadsheetReader.Read(path, 20000);
        if (rows.Count == 0)
        {
            return new PreviewResult(new List<ImportRow>(), 0, 0, 0, new List<string>());
        }
        SpreadsheetReader.Row header = rows[0];
        if (map == null)
        {
            // Without a header and without a map, only Name is mapped, to column 0. Every
            // non-blank row then lacks a barcode and a code, so each one gets the barcode-or-code
            // error.
            map = hasHeader ? GuessColumns(header) : new ColumnMap { Name = 0 };
        }

        // The first row's cells are returned as column names even when hasHeader is false.
        List<string> columns = header.Cells.ToList();
        List<ImportRow> parsed = new List<ImportRow>();
        // baslik varsa 2. satirdan, yoksa 1. satirdan basla
        for (int r = hasHeader ? 1 : 0; r < rows.Count; r++)
        {
            ImportRow? row = ParseRow(rows[r], map, r + 1);
            if (row != null) { parsed.Add(row); }
        }
        // NewCount counts valid rows with no match, UpdateCount counts valid rows with a match,
        // and ErrorCount counts every row with an error. Blank rows are dropped earlier and appear
        // in none of these counts.
        return new PreviewResult(parsed, parsed.Count(p => p.Error == null && p.ExistingProductId == null),
            parsed.Count(p => p.Error == null && p.ExistingProductId != null), parsed.Count(p => p.Error != null), columns);
    }

    private ImportRow? ParseRow(SpreadsheetReader.Row row, ColumnMap map, int lineNo)
    {
        // Text for an unmapped column is treated as empty.
        string name = map.Name >= 0 ? row[map.Name].Trim() : "";
        string barcode = map.Barcode >= 0 ? row[map.Barcode].Trim() : "";
        string code = map.Code >= 0 ? row[map.Code].Trim() : "";
        // A row with no name, barcode or code counts as blank and is dropped, not reported as an
        // error.
        if (name.Length == 0 && barcode.Length == 0 && code.Length == 0) { return null; } // bos satir

        string? error = null;
        // Every later check runs only while error is still null, so the row keeps the first
        // problem found.
        if (name.Length < 2) error = "Urun adi eksik.";
        else if (barcode.Length == 0 && code.Length == 0) error = "Barkod veya urun kodu gerekli.";

        string priceText = map.Price >= 0 ? row[map.Price].Trim() : "";
        string purchaseText = map.PurchasePrice >= 0 ? row[map.PurchasePrice].Trim() : "";
        // Each parse is attempted only when its cell has text. An empty cell leaves the value null
        // and later becomes 0 in the ImportRow.
        long? price = priceText.Length > 0 ? Money.TryParse(priceText) : null;
        long? purchase = purchaseText.Length > 0 ? Money.TryParse(purchaseText) : null;
        if (error == null && priceText.Length > 0 && price == null) error = "Satis fiyati okunamadi: '" + priceText + "'";
        if (error == null && purchaseText.Length > 0 && purchase == null) error = "Alis fiyati okunamadi: '" + purchaseText + "'";
        if (error == null && price != null && price < 0) error = "Satis fiyati negatif olamaz.";
        if (error == null && purchase != null && purchase < 0) error = "Alis fiyati negatif olamaz.";

        string unitText = map.Unit >= 0 ? row[map.Unit].Trim() : "";
        Unit unit = ParseUnit(unitText);
        // ParseUnit maps any unknown text to Piece. IsPieceText separates a real piece word from
        // unrecognised text: "koli" passes, while "paket" gets this error.
        if (error == null && unitText.Length > 0 && unit == Unit.Piece && !IsPieceText(unitText)) error = "Birim taninmadi: '" + unitText + "' (adet, kg, lt, m)";

        string stockText = map.Stock >= 0 ? row[map.Stock].Trim() : "";
        // The stock quantity is parsed against the unit already resolved for this row.
        long? stock = stockText.Length > 0 ? Quantity.TryParse(stockText, unit) : null;
        if (error == null && stockText.Length > 0 && stock == null) error = "Stok okunamadi: '" + stockText + "'";

        int vat = 0;
        string vatText = map.Vat >= 0 ? row[map.Vat].Trim() : "";
        if (vatText.Length > 0)
        {
            // Only the digits are kept, so "%18" and "18%" both read as 18. An overflowing digit
            // run makes int.TryParse fail and produces the unreadable error.
            string vatDigits = new string(vatText.Where(char.IsDigit).ToArray());
            if (vatDigits.Length == 0 || !int.TryParse(vatDigits, out vat)) { if (error == null) error = "KDV okunamadi: '" + vatText + "'"; }
            else if (vat < 0 || vat > 100) { if (error == null) error = "Gecersiz KDV: %" + vat; }
        }

        // eslesen urun var mi
        long? existing = null;
        // A barcode match wins, and the code is looked up only when no barcode match is found.
        // Rows that have an error are still matched.
        if (barcode.Length > 0) existing = _products.FindByBarcode(barcode)?.Id;
        if (existing == null && code.Length > 0) existing = _products.FindByCode(code)?.Id;

        // The Entered flags record whether each cell actually held text. Import uses them to tell
        // an empty cell apart from a real value of 0.
        return new ImportRow(LineNo: lineNo, Barcode: barcode.Length > 0 ? barcode : null, Code: code.Length > 0 ? code : null,
            Name: name, PriceCents: price ?? 0, PurchasePriceCents: purchase ?? 0,
            VatRate: vat, Unit: unit, StockMilli: stock ?? 0, CategoryName: map.Category >= 0 && row[map.Category].Trim().Length > 0 ? row[map.Category].Trim() : null,
            ExistingProductId: existing, Error: error, PurchaseCostEntered: (purchaseText.Length > 0),
            PriceEntered: priceText.Length > 0, VatEntered: vatText.Length > 0, UnitEntered: unitText.Length > 0);
    }

    private static Unit ParseUnit(string text)
    {
        // Folds the dotless ı into i, so spellings with either letter compare equal.
        string u = text.ToLowerInvariant().Replace("ı", "i").Trim();
        return u switch
        {
            "kg" or "kilo" or "kilogram" => Unit.Kilogram,
            "lt" or "litre" or "l" => Unit.Litre,
            "mt" or "metre" or "m" => Unit.Metre,
            _ => Unit.Piece
        };
    }

    private static bool IsPieceText(string text)
    {
        string u = text.ToLowerInvariant().Replace("ı", "i").Trim();
        return u is "adet" or "tane" or "koli" or "ad" or "ku" or "piece" or "pcs";
    }

    /// <summary>On-izlemedeki satirlari dogrudan urun kartlarina yazar (eslesen guncellenir).</summary>
    public (int Inserted, int Updated, int Skipped) Import(IEnumerable<ImportRow> rows, bool updateExisting = true, long? userId = null)
    {
        // This is a case-insensitive cache from group name to id. Groups created during the loop
        // are added to it, so later rows with the same category reuse the new id.
        Dictionary<string, long> groupIds = _groups.All().ToDictionary(g => g.Name, g => g.Id, StringComparer.OrdinalIgnoreCase);
        int inserted = 0, updated = 0, skipped = 0;
        // ayni dosyada ayni barkod 2 kez gelirse ikincisi atlanir
        HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> doneCode = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ImportRow r in rows)
        {
            // Rows flagged during preview are never written.
            if (r.Error != null) { skipped++; continue; }
            if (r.Barcode != null && r.Barcode.Length > 0 && !done.Add(r.Barcode)) { skipped++; continue; }
            if (r.Code != null && r.Code.Length > 0 && !doneCode.Add(r.Code)) { skipped++; continue; }
            long? existing = r.ExistingProductId;
            // When the row carries no id, the product is looked up again, barcode before code, in
            // the same order as ParseRow.
            if (existing == null && !string.IsNullOrEmpty(r.Barcode)) existing = _products.FindByBarcode(r.Barcode)?.Id;
            if (existing == null && !string.IsNullOrEmpty(r.Code)) existing = _products.FindByCode(r.Code)?.Id;

            long? groupId = null;
            if (r.CategoryName != null)
            {
                if (!groupIds.TryGetValue(r.CategoryName, out long gid))
                {
                    gid = _groups.Insert(new ProductGroup { Name = r.CategoryName });
                    groupIds[r.CategoryName] = gid;
                }
                groupId = gid;
            }

            if (existing != null)
            {
                // With updateExisting set to false, matched rows are counted as skipped rather
                // than inserted as duplicates.
                if (!updateExisting) { skipped++; continue; }
                Product? p = _products.FindById(existing.Value);
                if (p == null) { skipped++; continue; }
                // The name is always overwritten, and stock is never changed on update.
                p.Name = r.Name;
                // dosyada olmayan sutunlar mevcut degeri silmez
                if (r.PriceEntered) p.PriceCents = r.PriceCents;
                if (r.VatEntered) p.VatRate = r.VatRate;
                if (r.UnitEntered) p.Unit = r.Unit;
                // A row without a category keeps the product's current group.
                if (groupId != null) p.GroupId = groupId;
                if (r.PurchaseCostEntered)
                {
                    p.PurchasePriceCents = r.PurchasePriceCents;
                    // checked throws OverflowException if the product does not fit in a long. That
                    // exception ends the loop, and rows already written stay written.
                    p.CostBasisMilli = checked(r.PurchasePriceCents * Quantity.CostScale);
                    p.CostSource = "ice_aktarim";
                }
                // userId and the reason text are passed on with each update.
                _products.Update(p, userId, "Excel aktarimi");
                updated++;
            }
            else
            {
                // Fields left empty in the file are written as 0 and Piece, the defaults from
                // ParseRow. On insert, CostBasisMilli and CostSource are not set here.
                _products.Insert(new Product
                {
                    Name = r.Name, Barcode = r.Barcode, Code = r.Code, GroupId = groupId,
                    Unit = r.Unit, PriceCents = r.PriceCents, PurchasePriceCents = r.PurchasePriceCents,
                    VatRate = r.VatRate, StockMilli = r.StockMilli
                });
                inserted++;
            }
        }
        return (inserted, updated, skipped);
    }

    /// <summary>Hangi sutun hangisi. -1 = bos.</summary>
    public sealed class ColumnMap
    {
        /// <summary>
        /// Values are 0-based cell indexes into a row, and -1 means the field has no column.
        /// </summary>
        public int Barcode { get; set; } = -1;
        public int Code { get; set; } = -1;
        public int Name { get; set; } = -1;
        public int Price { get; set; } = -1;
        public int PurchasePrice { get; set; } = -1;
        public int Vat { get; set; } = -1;
        public int Unit { get; set; } = -1;
        public int Stock { get; set; } = -1;
        public int Category { get; set; } = -1;
    }

    /// <summary>
    /// Amounts are in cents and stock is in milli-units. Existing products are matched on Barcode
    /// or Code, whichever is present.
    /// </summary>
    public sealed record ImportRow(int LineNo, string? Barcode, string? Code, string Name,
        long PriceCents, long PurchasePriceCents, int VatRate, Unit Unit, long StockMilli,
        string? CategoryName, long? ExistingProductId, string? Error, bool PurchaseCostEntered = false,
        bool PriceEntered = false, bool VatEntered = false, bool UnitEntered = false);

    /// <summary>
    /// Columns holds the first row's cell texts, so a caller can show them when building its own
    /// ColumnMap.
    /// </summary>
    public sealed record PreviewResult(List<ImportRow> Rows, int NewCount, int UpdateCount, int ErrorCount, List<string> Columns);
}
