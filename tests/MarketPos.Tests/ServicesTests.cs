/*
 * Tests four services against a migrated SQLite database kept in a per-test temporary folder:
 * column guessing for product import, scale PLU export, SMS preview counting and replenishment
 * suggestions. The scale export and replenishment cases seed products through ProductRepository
 * and check what the service builds from them. The import and SMS cases need no seeded rows.
 * Dispose clears connection pools before deleting the folder and ignores an IOException, so
 * cleanup never fails a test.
 */
using System.Text;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.Tests;

public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance holds both the database and any export output.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mp-services-" + Guid.NewGuid().ToString("N"));
    private readonly Database _db;

    public ServicesTests()
    {
        Directory.CreateDirectory(_dir);
        _db = new Database(Path.Combine(_dir, "test.db"));
        _db.Migrate();
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Import_maps_Turkish_headers_to_columns()
    {
        var header = new SpreadsheetReader.Row(
            ["Barkod", "Ürün Kodu", "Ürün Adı", "Alış Fiyatı", "Satış Fiyatı", "KDV", "Birim", "Stok Miktarı", "Kategori"]);

        // Each of the nine Turkish header titles should map to its own column index, in order 0 to
        // 8.
        var map = ProductImportService.GuessColumns(header);

        Assert.Equal(
            (0, 1, 2, 3, 4, 5, 6, 7, 8),
            (map.Barcode, map.Code, map.Name, map.PurchasePrice, map.Price, map.Vat, map.Unit, map.Stock, map.Category));
    }

    [Fact]
    public void Scale_export_writes_PLU_file_in_the_current_format()
    {
        var products = new ProductRepository(_db);
        var settings = new SettingsRepository(_db);
        products.Insert(new Product { Name = "Domates", Code = "00101", Unit = Unit.Kilogram, PriceCents = 3990, VatRate = 1 });
        products.Insert(new Product { Name = "Çilek", Code = "7", Unit = Unit.Kilogram, PriceCents = 12050, VatRate = 1 });
        products.Insert(new Product { Name = "Sucuk", Code = "A12", Unit = Unit.Kilogram, PriceCents = 52900, VatRate = 10 });
        // A piece product, unlike the three kilogram ones above.
        products.Insert(new Product { Name = "Su", Barcode = "8690504010012", Unit = Unit.Piece, PriceCents = 750, VatRate = 1 });
        var folder = Path.Combine(_dir, "terazi");
        // The export folder comes from this setting, and PLU.TXT is expected there.
        settings.Set(ScaleExportService.KeyFolder, folder);
        var service = new ScaleExportService(products, settings);

        var result = service.Export();

        // Two of the three kilogram products are written; Sucuk (code A12) and the piece product
        // Su are both absent from the file, and Skipped holds one entry.
        Assert.Equal(2, result.Count);
        Assert.Equal(Path.Combine(folder, "PLU.TXT"), result.Path);
        Assert.Single(result.Skipped);
        // Code page 857 can only be fetched after the CodePagesEncodingProvider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = Encoding.GetEncoding(857).GetString(File.ReadAllBytes(result.Path));
        // Code 00101 is written as 101, each line ends with CRLF, and code 7 comes before 101.
        Assert.Equal("7;Çilek;12050;kg\r\n101;Domates;3990;kg\r\n", text);
    }

    [Fact]
    public void Sms_preview_counts_parts_per_recipient_encoding()
    {
        var service = new SmsService(new SmsRepository(_db), new SettingsRepository(_db));
        // 150 x characters, a space and the {ad} placeholder, which is filled with each
        // recipient's name.
        var template = new string('x', 150) + " {ad}";

        var preview = service.Preview(
            [
                (1L, "Ali", "0532 111 22 33", 1000L, false),   // 154 GSM-7 karakter: 1 parca
                (2L, "Ayşe", "05321112234", 1000L, false),     // 155 karakter, GSM-7 disi: 3 parca
                (3L, "Veli", null, 1000L, false),              // numara yok: atlanir
            ],
            template, SmsService.KindDebt, null);

        Assert.Equal(2, preview.Recipients.Count);
        Assert.Single(preview.Skipped);
        // 1 part for Ali plus 3 for Ayşe gives 4; Veli lands in Skipped and adds nothing.
        Assert.Equal(4, preview.PartCount);
        // The ş in Ayşe makes one message fall outside GSM-7.
        Assert.False(preview.AllGsm7);
    }

    [Fact]
    public void Replenishment_suggests_urgent_order_for_sold_out_product_and_none_for_dead_stock()
    {
        var products = new ProductRepository(_db);
        var settings = new SettingsRepository(_db);
        var sold = products.Insert(new Product { Name = "Ayran", Barcode = "8690000000011", Unit = Unit.Piece, PriceCents = 1500, VatRate = 1, StockMilli = 12000 });
        var idle = products.Insert(new Product { Name = "Konserve", Barcode = "8690000000028", Unit = Unit.Piece, PriceCents = 5000, VatRate = 1, StockMilli = 50000 });
        var sale = new Sale { TerminalId = "T1", CreatedAt = DateTime.UtcNow };
        sale.Lines.Add(new SaleLine { ProductId = sold, Name = "Ayran", Unit = Unit.Piece, QuantityMilli = 12000, UnitPriceCents = 1500, VatRate = 1 });
        sale.Payments.Add(new SalePayment { Kind = PaymentKind.Cash, AmountCents = 18000, TenderedCents = 18000 });
        // Sells the whole 12000 milli of Ayran, 12 × 1500 = 18000 cents paid in cash.
        new SaleRepository(_db).Complete(sale);

        var result = new ReplenishmentService(new ForecastRepository(_db), settings)
            .Build(windowDays: 7, horizonDays: 10, nowLocal: DateTime.Now.AddDays(1));

        var urgent = result.Rows.Single(r => r.ProductId == sold);
        var dead = result.Rows.Single(r => r.ProductId == idle);
        Assert.Equal("acil", urgent.Action);
        // The suggestion must be positive and a whole number of pieces, a multiple of 1000 milli.
        Assert.True(urgent.SuggestedMilli > 0 && urgent.SuggestedMilli % 1000 == 0);
        Assert.Equal("olu", dead.Action);
        // Konserve has no sales at all, so it gets olu and no suggested quantity.
        Assert.Equal(0, dead.SuggestedMilli);
        // WindowDays echoes the requested 7.
        Assert.Equal(7, result.WindowDays);
    }
}
