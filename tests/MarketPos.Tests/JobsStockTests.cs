/*
 * Tests the point-of-sale bridge's product, price-list, stock, purchase, order, campaign, recipe
 * and production jobs. Each test builds its own BridgeHost, calls jobs by name with anonymous
 * objects of Turkish-keyed arguments, and checks the JSON results or error messages. host.Ok hands
 * back the result element, and host.Error hands back the message of a refused call. Money is in
 * kurus (cents) and quantities in thousandths, so stokMilli 10000 is ten units. Two steps normally
 * behind a WPF dialog are reached by reflection on PosBridge: the pending import field and the
 * private ProductExport method.
 */
using System.Reflection;
using System.Text.Json;
using ClosedXML.Excel;
using MarketPos.App.Bridge;
using MarketPos.Data;
using MarketPos.Services;

namespace MarketPos.Tests;

/// <summary>Stock and product jobs through PosBridge on a temporary database.</summary>
public sealed class JobsStockTests
{
    /// <summary>
    /// Adds a stock-tracked product through urun.ekle with VAT fixed at 10 and returns the new id.
    /// Price, cost, stock and minimum stock are passed as kurus and milli values unchanged, and
    /// either barcode or code may be null.
    /// </summary>
    private static async Task<long> AddProduct(BridgeHost host, string name, string? barcode, long price, long cost = 0,
        long stock = 0, int unit = 0, string? code = null, long minStock = 0) =>
        (await host.Ok("urun.ekle", new
        {
            ad = name, barkod = barcode, kod = code, fiyatKurus = price, alisKurus = cost, kdv = 10, birim = unit,
            stokTakip = true, stokMilli = stock, kritikStokMilli = minStock,
        })).GetProperty("id").GetInt64();

    /// <summary>
    /// Fetches the full product record through urun.detay; tests read priceCents,
    /// purchasePriceCents, stockMilli and similar fields from it.
    /// </summary>
    private static async Task<JsonElement> Detail(BridgeHost host, long id) => await host.Ok("urun.detay", new { id });

    /// <summary>
    /// Reads the current stock in thousandths from the product detail, so 10000 means ten units.
    /// </summary>
    private static async Task<long> Stock(BridgeHost host, long id) => (await Detail(host, id)).GetProperty("stockMilli").GetInt64();

    /// <summary>Cay (50,00, cost 40,00, 10 in stock) and Seker (30,00, cost 20,00, 5 in stock).</summary>
    private static async Task<(long Tea, long Sugar)> TeaAndSugar(BridgeHost host) =>
        (await AddProduct(host, "Cay", "8690000000028", 5000, cost: 4000, stock: 10000),
            await AddProduct(host, "Seker", "8690000000035", 3000, cost: 2000, stock: 5000));

    /// <summary>urun.dosyaSec shows a WPF dialog and previews the chosen file; this does that with the path,
    /// then runs urun.iceriAktar through the bridge.</summary>
    private static async Task<JsonElement> ImportFile(BridgeHost host, string path)
    {
        // The preview parses the file through the service directly, with no dialog involved.
        var preview = host.Get<ProductImportService>().Preview(path);
        // Stores the preview rows in PosBridge's private _pendingImport field, which
        // urun.iceriAktar imports from. This has to happen before the job call, or the job reports
        // that no file was chosen.
        typeof(PosBridge).GetField("_pendingImport", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(host.Bridge, preview.Rows);
        // mevcutlariGuncelle true lets rows whose barcode matches an existing product update that
        // product instead of being skipped.
        return await host.Ok("urun.iceriAktar", new { mevcutlariGuncelle = true });
    }

    // ---- one test per job ----

    [Fact]
    public async Task products_and_categories()
    {
        // Each test disposes its own host, so ids start fresh and barcodes can repeat across
        // tests.
        using var host = new BridgeHost();
        await host.Ok("urun.kategoriEkle", new { ad = "Sut" });
        await host.Ok("urun.kategoriEkle", new { ad = "Meyve" });
        // kategoriId 1 refers to the first category added above, "Sut", because the database
        // starts empty.
        var milk = (await host.Ok("urun.ekle", new { ad = "Sut 1L", barkod = "8690000000011", kategoriId = 1, fiyatKurus = 2500, kdv = 1 }))
            .GetProperty("id").GetInt64();
        await host.Ok("urun.ekle", new { ad = "Elma", kod = "101", birim = 1, kategoriId = 2, fiyatKurus = 4000, kdv = 1 });

        // The update resends every field and raises the price from 2500 to 2600, which the detail
        // check below reads back.
        await host.Ok("urun.guncelle", new { id = milk, ad = "Sut 1 L", barkod = "8690000000011", kategoriId = 1, fiyatKurus = 2600, kdv = 1, aktif = true });

        // toplam counts both products, including "Elma", which has a product code but no barcode.
        Assert.Equal(2, (await host.Ok("urun.liste")).GetProperty("toplam").GetInt32());
        var inMilk = await host.Ok("urun.kategoriUrunleri", new { kategoriId = 1 });
        Assert.Equal("Sut 1 L", Assert.Single(inMilk.EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(2600, (await Detail(host, milk)).GetProperty("priceCents").GetInt64());
        // Generated barcodes are expected to begin with "29".
        Assert.StartsWith("29", (await host.Ok("urun.kodUret", new { tip = "barkod" })).GetProperty("deger").GetString());
        // Category 2 still holds "Elma", so deleting it is refused with the count of products
        // inside.
        Assert.Equal("Kategoride 1 urun var. Once urunleri baska kategoriye tasiyin.",
            await host.Error("urun.kategoriSil", new { id = 2 }));
        // A product with neither barcode nor code is rejected before anything is stored.
        Assert.Equal("Barkod veya urun kodu girilmeli.", await host.Error("urun.ekle", new { ad = "Kodsuz" }));
    }

    [Fact]
    public async Task price_lists_and_lines()
    {
        // The two products exist only so that the price-list lines have products to point at.
        using var host = new BridgeHost();
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000);
        var list = (await host.Ok("fiyatListe.ekle", new { ad = "Toptan" })).GetProperty("id").GetInt64();
        await host.Ok("fiyatListe.ekle", new { ad = "Bayi" });
        // List names must be unique, so a second "Toptan" is refused and its message names the
        // clashing list.
        Assert.Equal("Bu isimde bir fiyat listesi zaten var: Toptan", await host.Error("fiyatListe.ekle", new { ad = "Toptan" }));

        await host.Ok("fiyatListe.satirYaz", new { listeId = list, urunId = tea, fiyatKurus = 4500 });
        await host.Ok("fiyatListe.satirYaz", new { listeId = list, urunId = sugar, fiyatKurus = 2800 });
        // Removing the sugar line leaves the tea line at 4500 as the only line on the list.
        await host.Ok("fiyatListe.satirSil", new { listeId = list, urunId = sugar });
        await host.Ok("fiyatListe.yenidenAdlandir", new { id = list, ad = "Toptanci" });
        // Renaming and deactivating keep the list and its lines, as the checks below show.
        await host.Ok("fiyatListe.aktif", new { id = list, aktif = false });

        var line = Assert.Single((await host.Ok("fiyatListe.satirlar", new { id = list })).EnumerateArray());
        Assert.Equal(4500, line.GetProperty("fiyatKurus").GetInt64());
        var lists = await host.Ok("fiyatListe.liste");
        // The renamed list appears with aktif false, so fiyatListe.liste also returns inactive
        // lists.
        Assert.Contains(lists.EnumerateArray(), l => l.GetProperty("ad").GetString() == "Toptanci" && !l.GetProperty("aktif").GetBoolean());
        await host.Ok("fiyatListe.sil", new { id = list });
        // After deleting "Toptanci", only "Bayi" is left.
        Assert.Single((await host.Ok("fiyatListe.liste")).EnumerateArray());
    }

    [Fact]
    public async Task import_adds_products_from_an_xlsx_file_and_skips_faulty_rows()
    {
        // The workbook is written into the host's folder so it is removed along with the rest of
        // the test data.
        using var host = new BridgeHost();
        var path = Path.Combine(host.Folder, "urunler.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Urunler");
            // The header row names the columns. The "%1" VAT and the comma decimals check that
            // both forms are read, and the last row, with an empty barcode, is the faulty one.
            string[][] rows = [["Barkod", "Urun Adi", "Satis Fiyati", "KDV"], ["8690000000042", "Un", "30,50", "%1"],
                ["8690000000059", "Pirinc", "55,00", "10"], ["", "X", "1,00", "1"]];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = rows[r][c];
            book.SaveAs(path);
        }

        var result = await ImportFile(host, path);

        // Un and Pirinc are added, nothing exists yet to update, and the row without a barcode is
        // skipped.
        Assert.Equal((2, 0, 1), (result.GetProperty("added").GetInt32(), result.GetProperty("updated").GetInt32(), result.GetProperty("skipped").GetInt32()));
        var rice = Assert.Single((await host.Ok("urun.ara", new { terim = "Pirinc" })).EnumerateArray());
        // "55,00" in the sheet becomes 5500 kurus on the product found by name.
        Assert.Equal(5500, rice.GetProperty("fiyat").GetInt64());
        // A second import without a new preview is refused, so a successful import leaves no
        // pending rows behind.
        Assert.Equal("Once dosya secin.", await host.Error("urun.iceriAktar", new { mevcutlariGuncelle = true }));
    }

    [Fact]
    public async Task barcode_catalogue_finds_a_saved_barcode()
    {
        using var host = new BridgeHost();
        // Both products are saved first so that the catalogue lookup has local barcodes to find.
        await AddProduct(host, "Cay Siyah", "8690000000028", 5000);
        await AddProduct(host, "Seker", "8690000000035", 3000);

        var found = await host.Ok("barkod.katalogAra", new { barkod = "8690000000035" });

        Assert.True(found.GetProperty("found").GetBoolean());
        Assert.Equal("Seker", found.GetProperty("ad").GetString());
        // An unknown short barcode and a blank one both come back as not found rather than as an
        // error.
        Assert.False((await host.Ok("barkod.katalogAra", new { barkod = "1234" })).GetProperty("found").GetBoolean());
        Assert.False((await host.Ok("barkod.katalogAra", new { barkod = " " })).GetProperty("found").GetBoolean());
    }

    [Fact]
    public async Task list_export_writes_products_to_xlsx_and_csv()
    {
        using var host = new BridgeHost();
        // The product list needs data, so the tea and sugar fixture supplies two products.
        await TeaAndSugar(host);

        // disa.aktar builds the rows, then asks for a path in a WPF dialog and writes them there.
        var (headers, rows, title) = ((List<string>, List<IReadOnlyList<string>>, string))typeof(PosBridge)
            .GetMethod("ProductExport", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(host.Bridge, null)!;
        var xlsx = Path.Combine(host.Folder, "urunler.xlsx");
        var csv = Path.Combine(host.Folder, "urunler.csv");
        // Both writers receive the same rows so that the xlsx and csv outputs can be checked with
        // the same assertions.
        SpreadsheetWriter.WriteXlsx(xlsx, title, headers, rows);
        SpreadsheetWriter.WriteCsv(csv, headers, rows);

        foreach (var back in new[] { SpreadsheetReader.Read(xlsx, 100), SpreadsheetReader.Read(csv, 100) })
        {
            // Three rows come back from each file: the header row plus the two products.
            Assert.Equal(3, back.Count);
            Assert.Equal("Urun Adi", back[0][2]);
            // Column 0 holds the barcode, column 2 the name and column 5 the sale price as text,
            // so sugar's 3000 kurus reads "30,00".
            Assert.Contains(back, row => row[0] == "8690000000035" && row[2] == "Seker" && row[5] == "30,00");
        }
    }

    [Fact]
    public async Task scale_profiles_and_export()
    {
        using var host = new BridgeHost();
        // Sets the scale export folder to a path inside the test folder, so the export file lands
        // there.
        await host.Ok("ayar.yaz", new { anahtar = "terazi.klasor", deger = Path.Combine(host.Folder, "terazi") });
        // Both products use unit 1 and a short code instead of a barcode. They are the rows the
        // scale export counts.
        await AddProduct(host, "Peynir", null, 30000, unit: 1, code: "25");
        await AddProduct(host, "Zeytin", null, 20000, unit: 1, code: "26");

        // "kod" is not an allowed field name for a scale profile, and the message starts by naming
        // it.
        Assert.StartsWith("Gecersiz alan: 'kod'", await host.Error("terazi.profilYaz", new { kod = "ozel", ad = "Ozel", dosyaAdi = "plu.txt", ayrac = ";", alanlar = "kod,ad" }));
        // With "plu" in place of "kod", the same profile is accepted and then listed among the
        // brands.
        await host.Ok("terazi.profilYaz", new { kod = "ozel", ad = "Ozel", dosyaAdi = "plu.txt", ayrac = ";", alanlar = "plu,ad,fiyat" });
        Assert.Contains((await host.Ok("terazi.markalar")).GetProperty("markalar").EnumerateArray(), f => f.GetProperty("kod").GetString() == "ozel");

        var export = await host.Ok("terazi.aktar");
        // adet 2 matches the two products added above, and yol is the file that was written.
        Assert.Equal(2, export.GetProperty("adet").GetInt32());
        Assert.True(File.Exists(export.GetProperty("yol").GetString()));

        // Deleting the profile returns the updated brand list, which no longer contains "ozel".
        var after = await host.Ok("terazi.profilSil", new { kod = "ozel" });
        Assert.DoesNotContain(after.GetProperty("markalar").EnumerateArray(), f => f.GetProperty("kod").GetString() == "ozel");
    }

    [Fact]
    public async Task stock_count_lines_import_and_cancel()
    {
        using var host = new BridgeHost();
        var (tea, _) = await TeaAndSugar(host);
        // Only one count may be open at a time, so the second sayim.ac is refused.
        var id = (await host.Ok("sayim.ac", new { aciklama = "Ay sonu" })).GetProperty("id").GetInt64();
        Assert.StartsWith("Zaten acik bir sayim var", await host.Error("sayim.ac", new { }));

        await host.Ok("sayim.yaz", new { id, urunId = tea, miktarMilli = 8000 });
        // Negative counted quantities are rejected. The earlier 8000 for tea stays as it was.
        Assert.Equal("Sayim miktari negatif olamaz.", await host.Error("sayim.yaz", new { id, urunId = tea, miktarMilli = -1 }));
        var csv = Path.Combine(host.Folder, "sayim.csv");
        // Semicolon-separated CSV with quantities in whole units. Sugar's barcode is found and set
        // to 7, while "999" matches no product and is listed back.
        File.WriteAllText(csv, "Barkod;Miktar\n8690000000035;7\n999;3\n");
        var imported = await host.Ok("sayim.iceriAktar", new { id, yol = csv });

        Assert.Equal(1, imported.GetProperty("aktarilan").GetInt32());
        Assert.Equal("999", Assert.Single(imported.GetProperty("bulunamayan").EnumerateArray()).GetString());
        var state = imported.GetProperty("durum");
        // Two products are counted. Tea is 8 against 10 at cost 40,00, which gives -8000, and
        // sugar is 7 against 5 at cost 20,00, which gives +4000, so the difference is -4000.
        Assert.Equal((2, -4000L), (state.GetProperty("sayilan").GetInt32(), state.GetProperty("farkKurus").GetInt64()));
        // sadeceFarkli limits the lines to counted quantities that differ from stock, and both
        // differ here.
        Assert.Equal(2, (await host.Ok("sayim.satirlar", new { id, sadeceFarkli = true })).GetArrayLength());

        // Cancelling closes the count without touching stock, so tea stays at 10000.
        Assert.False((await host.Ok("sayim.iptal", new { id })).GetProperty("acik").GetBoolean());
        Assert.Equal(10000, await Stock(host, tea));
    }

    [Fact]
    public async Task purchases_preview_save_list_and_quick_entry()
    {
        using var host = new BridgeHost();
        var (tea, sugar) = await TeaAndSugar(host);
        var supplier = (await host.Ok("cari.ekle", new { ad = "Toptanci A", tip = 1 })).GetProperty("id").GetInt64();
        // Tea is 10 units at 44,00 and sugar 5 units at 20,00 with a 10 percent line discount.
        var lines = new object[] { new { urunId = tea, miktarMilli = 10000, alisKurus = 4400 }, new { urunId = sugar, miktarMilli = 5000, alisKurus = 2000, iskonto = 10 } };

        var preview = await host.Ok("alis.onizle", new { satirlar = lines });
        // The subtotal is 440,00 + 100,00 = 540,00, and the discount is 10 percent of sugar's
        // 100,00, which is 10,00.
        Assert.Equal(("540,00", "10,00"), (preview.GetProperty("araToplam").GetString(), preview.GetProperty("iskonto").GetString()));
        // An invoice with no lines is refused before any stock changes.
        Assert.Equal("Fatura satiri yok.", await host.Error("alis.kaydet", new { satirlar = Array.Empty<object>() }));

        var saved = await host.Ok("alis.kaydet", new { tedarikciId = supplier, belgeNo = "F1", satirlar = lines });
        var purchaseId = saved.GetProperty("fatura").GetProperty("id").GetInt64();
        // The quick entry adds one more unit of sugar at 21,00.
        await host.Ok("stok.hizliGiris", new { urunId = sugar, miktarMilli = 1000, alisKurus = 2100 });

        // Two entries are listed: the saved invoice and the quick stock entry.
        Assert.Equal(2, (await host.Ok("alis.liste", new { })).GetProperty("adet").GetInt32());
        var detail = await host.Ok("alis.detay", new { id = purchaseId });
        Assert.Equal("Toptanci A", detail.GetProperty("fatura").GetProperty("tedarikci").GetString());
        Assert.Equal(2, detail.GetProperty("satirlar").GetArrayLength());
        // Sugar stock is 5000 at the start, plus 5000 from the invoice and 1000 from the quick
        // entry, which makes 11000.
        Assert.Equal(11000, await Stock(host, sugar));
    }

    [Fact]
    public async Task supplier_orders_and_suggestions()
    {
        using var host = new BridgeHost();
        // Tea's stock of 2000 is below its minimum of 10000. That is why it appears in the order
        // suggestion below, while sugar, with no minimum, does not.
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000, cost: 4000, stock: 2000, minStock: 10000);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000, cost: 2000, stock: 5000);
        var supplier = (await host.Ok("cari.ekle", new { ad = "Toptanci A", tip = 1 })).GetProperty("id").GetInt64();
        var customer = (await host.Ok("cari.ekle", new { ad = "Musteri B" })).GetProperty("id").GetInt64();
        // A current account added without tip 1 cannot be chosen as the supplier of an order.
        Assert.Equal("Secilen cari tedarikci degil.", await host.Error("siparis.ac", new { tedarikciId = customer }));

        // The order is opened with no supplier. One is attached later through siparis.tedarikci.
        var order = (await host.Ok("siparis.ac", new { aciklama = "haftalik", beklenen = "2030-01-01" })).GetProperty("id").GetInt64();
        await host.Ok("siparis.satir", new { id = order, urunId = tea, miktarMilli = 6000 });
        // The sugar line carries an explicit cost of 1900 but is removed next, so only the tea
        // line counts toward the total.
        await host.Ok("siparis.satir", new { id = order, urunId = sugar, miktarMilli = 4000, alisKurus = 1900 });
        await host.Ok("siparis.satirSil", new { id = order, urunId = sugar });
        var detail = await host.Ok("siparis.tedarikci", new { id = order, tedarikciId = supplier });
        // The tea line is 6 units at its stored cost of 40,00, which gives a total of 240,00.
        Assert.Equal(("Toptanci A", "240,00"), (detail.GetProperty("order").GetProperty("tedarikci").GetString(), detail.GetProperty("order").GetProperty("toplam").GetString()));

        Assert.Equal(tea, Assert.Single((await host.Ok("siparis.oneri")).EnumerateArray()).GetProperty("productId").GetInt64());
        // oneri.siparis returns two suggestion lines here, while siparis.oneri above returns only
        // tea.
        Assert.Equal(2, (await host.Ok("oneri.siparis", new { })).GetProperty("satirlar").GetArrayLength());
        // Builds a new order directly from the chosen suggestion lines and returns its id and line
        // count.
        var fromSuggestions = await host.Ok("oneri.siparisOlustur", new { satirlar = new object[] { new { urunId = tea, miktarMilli = 3000 }, new { urunId = sugar, miktarMilli = 2000 } } });
        Assert.Equal(2, fromSuggestions.GetProperty("satir").GetInt32());

        await host.Ok("siparis.iptal", new { id = order });
        var listed = await host.Ok("siparis.liste", new { });
        // The cancelled order stays in the list, with the status name "Iptal".
        Assert.Equal("Iptal", listed.EnumerateArray().Single(o => o.GetProperty("id").GetInt64() == order).GetProperty("durumAdi").GetString());
        Assert.Equal(2, (await host.Ok("siparis.detay", new { id = fromSuggestions.GetProperty("siparisId").GetInt64() })).GetProperty("lines").GetArrayLength());
    }

    [Fact]
    public async Task campaigns_lines_and_list()
    {
        using var host = new BridgeHost();
        var flour = await AddProduct(host, "Un", "8690000000028", 5000);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000);
        // Dates are passed as yyyy-MM-dd strings built from the local clock.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var later = DateTime.Now.AddDays(5).ToString("yyyy-MM-dd");
        // An end date before the start date is refused.
        Assert.Equal("Kampanya bitis tarihi baslangictan once olamaz.", await host.Error("kampanya.ac", new { ad = "Ters", baslangic = later, bitis = today }));

        var id = (await host.Ok("kampanya.ac", new { ad = "Hafta sonu", baslangic = today, bitis = later })).GetProperty("id").GetInt64();
        await host.Ok("kampanya.satir", new { id, urunId = flour, fiyatKurus = 4500 });
        await host.Ok("kampanya.satir", new { id, urunId = sugar, fiyatKurus = 2500 });
        // Removing the sugar line returns the campaign detail with only the flour line left.
        var detail = await host.Ok("kampanya.satirSil", new { id, urunId = sugar });

        var line = Assert.Single(detail.GetProperty("lines").EnumerateArray());
        // 4500 against a regular price of 5000 is shown as a 10 percent discount.
        Assert.Equal(("45,00", 10), (line.GetProperty("campaignPrice").GetString(), line.GetProperty("discountPercent").GetInt32()));
        var listed = Assert.Single((await host.Ok("kampanya.liste", new { })).EnumerateArray());
        // Before kampanya.uygula runs, a campaign starting today is listed as "Planlandi", with
        // one product.
        Assert.Equal(("Planlandi", 1), (listed.GetProperty("durumAdi").GetString(), listed.GetProperty("urunSayisi").GetInt32()));
    }

    [Fact]
    public async Task recipes_saved_listed_and_deleted()
    {
        using var host = new BridgeHost();
        var flour = await AddProduct(host, "Un", "8690000000028", 5000, unit: 1);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000, unit: 1);
        var cake = await AddProduct(host, "Kek", null, 9000, unit: 1, code: "500");
        // A line role other than girdi or cikti fails the whole save, and the message quotes the
        // bad role.
        Assert.Equal("Gecersiz satir rolu: x", await host.Error("recete.kaydet", new { ad = "Bozuk", satirlar = new object[] { new { urunId = flour, rol = "x", miktarMilli = 1 } } }));

        await host.Ok("recete.kaydet", new
        {
            ad = "Kek", satirlar = new object[]
            {
                new { urunId = flour, rol = "girdi", miktarMilli = 500 }, new { urunId = sugar, rol = "girdi", miktarMilli = 200 },
                new { urunId = cake, rol = "cikti", miktarMilli = 600 },
            },
        });
        // Exactly one recipe exists after the save, since the broken one was never stored.
        var recipe = Assert.Single((await host.Ok("recete.liste")).GetProperty("recipes").EnumerateArray());
        var detail = await host.Ok("recete.detay", new { id = recipe.GetProperty("id").GetInt64() });

        // The detail keeps the lines in the order they were saved: two inputs, then the output.
        Assert.Equal(["girdi", "girdi", "cikti"], detail.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("role").GetString()));
        // Deleting returns the remaining recipes, which is none here.
        Assert.Empty((await host.Ok("recete.sil", new { id = recipe.GetProperty("id").GetInt64() })).GetProperty("recipes").EnumerateArray());
    }

    [Fact]
    public async Task quick_buttons_assigned_listed_and_cleared()
    {
        using var host = new BridgeHost();
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000);
        var cheese = await AddProduct(host, "Peynir", null, 30000, unit: 1, code: "25");

        // The label "CAY" replaces the product name on the first button of page 1.
        await host.Ok("hizli.ata", new { sayfa = 1, konum = 0, urunId = tea, etiket = "CAY" });
        // With no label given, the button falls back to the product name "Peynir".
        await host.Ok("hizli.ata", new { sayfa = 1, konum = 1, urunId = cheese });
        // Pages outside 1 to 3 are refused.
        Assert.StartsWith("Sayfa 1-3 arasi olmali.", await host.Error("hizli.ata", new { sayfa = 9, konum = 1, urunId = tea }));
        var buttons = (await host.Ok("hizli.liste")).GetProperty("konumlar");
        Assert.Equal(["CAY", "Peynir"], buttons.EnumerateArray().Select(b => b.GetProperty("etiket").GetString()));
        // The button for the product added with unit 1 reports tartili true.
        Assert.True(buttons[1].GetProperty("tartili").GetBoolean());

        // Clearing position 0 returns the remaining assignments, so only the cheese button is
        // left.
        var left = (await host.Ok("hizli.sil", new { sayfa = 1, konum = 0 })).GetProperty("konumlar");
        Assert.Equal(cheese, Assert.Single(left.EnumerateArray()).GetProperty("urunId").GetInt64());
    }

    // ---- rules ----

    [Fact]
    public async Task Margin_and_price_from_margin()
    {
        using var host = new BridgeHost();

        // Margin is measured on cost: (2500 - 2000) / 2000 gives "%25".
        var margin = await host.Ok("urun.marj", new { fiyatKurus = 2500, alisKurus = 2000 });
        // A sale price below cost is flagged as a loss.
        var loss = await host.Ok("urun.marj", new { fiyatKurus = 1500, alisKurus = 2000 });
        // The reverse calculation is 2000 plus 25 percent, which gives 2500.
        var price = await host.Ok("urun.marjdanFiyat", new { alisKurus = 2000, marj = 25 });

        Assert.Equal(("%25", false), (margin.GetProperty("marjMetin").GetString(), margin.GetProperty("zararda").GetBoolean()));
        Assert.True(loss.GetProperty("zararda").GetBoolean());
        Assert.Equal(2500, price.GetProperty("satisKurus").GetInt64());
        // A price cannot be derived from a zero cost.
        Assert.Equal("Once alis fiyatini girin.", await host.Error("urun.marjdanFiyat", new { alisKurus = 0, marj = 25 }));
        // -100 is just outside the allowed margin range of -99 to 10000.
        Assert.Equal("Marj -99 ile 10000 arasi olmali.", await host.Error("urun.marjdanFiyat", new { alisKurus = 2000, marj = -100 }));
    }

    [Fact]
    public async Task Bulk_price_change_queues_shelf_labels_and_price_history()
    {
        using var host = new BridgeHost();
        await host.Ok("urun.kategoriEkle", new { ad = "Sut" });
        var milk = (await host.Ok("urun.ekle", new { ad = "Sut", barkod = "8690000000011", kategoriId = 1, fiyatKurus = 2500, kdv = 1 })).GetProperty("id").GetInt64();
        var other = await AddProduct(host, "Cay", "8690000000028", 5000);

        // Only the product in category 1 is raised by 10 percent, so one product changes.
        Assert.Equal(1, (await host.Ok("urun.topluFiyat", new { yuzde = 10, kategoriId = 1 })).GetProperty("changed").GetInt32());

        // 2500 × 1.10 = 2750. The tea product outside the category keeps 5000.
        Assert.Equal(2750, (await Detail(host, milk)).GetProperty("priceCents").GetInt64());
        Assert.Equal(5000, (await Detail(host, other)).GetProperty("priceCents").GetInt64());
        // The price change queues one shelf label, carrying the new and old prices as text.
        var label = Assert.Single((await host.Ok("etiket.bekleyen")).GetProperty("liste").EnumerateArray());
        Assert.Equal((milk, "27,50", "25,00"), (label.GetProperty("urunId").GetInt64(), label.GetProperty("fiyat").GetString(), label.GetProperty("eskiFiyat").GetString()));
        // The first entry in the price history for milk holds the new price.
        Assert.Equal(2750, host.Get<PriceHistoryRepository>().History(milk)[0].PriceCents);
        // 600 percent is outside the allowed range of -90 to 500.
        Assert.Equal("Yuzde -90 ile 500 arasinda olmali.", await host.Error("urun.topluFiyat", new { yuzde = 600 }));
    }

    [Fact]
    public async Task Happy_hour_price_list_applies_only_inside_its_window()
    {
        using var host = new BridgeHost();
        await AddProduct(host, "Cay", "8690000000028", 5000);
        var list = (await host.Ok("fiyatListe.ekle", new { ad = "Aksam" })).GetProperty("id").GetInt64();
        // urunId 1 is the tea product, the only product in this fresh database.
        await host.Ok("fiyatListe.satirYaz", new { listeId = list, urunId = 1, fiyatKurus = 4000 });
        var now = DateTime.Now;
        // Sets the list's happy-hour window, empties the basket and scans tea, returning the
        // basket total so that the price actually used is visible.
        async Task<long> PriceWithWindow(DateTime from, DateTime to)
        {
            await host.Ok("fiyatListe.happyHourYaz", new { id = list, happyHourBaslangic = from.ToString("HH:mm"), happyHourBitis = to.ToString("HH:mm") });
            await host.Ok("sepet.temizle");
            return (await host.Ok("sepet.barkod", new { barkod = "8690000000028" })).GetProperty("toplamKurus").GetInt64();
        }

        // A window spanning the current time applies the list price of 4000.
        Assert.Equal(4000, await PriceWithWindow(now.AddHours(-1), now.AddHours(1)));
        // A window starting an hour from now leaves the regular price of 5000.
        Assert.Equal(5000, await PriceWithWindow(now.AddHours(1), now.AddHours(2)));
        // 25:00 is not a valid HH:mm time, so the window is refused.
        Assert.Equal("Saat bicimi SS:DD olmali (or. 22:00).", await host.Error("fiyatListe.happyHourYaz", new { id = list, happyHourBaslangic = "25:00", happyHourBitis = "23:00" }));
    }

    [Fact]
    public async Task Import_updates_an_existing_product_without_wiping_columns_the_file_lacks()
    {
        using var host = new BridgeHost();
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000, cost: 4000, stock: 10000, unit: 1);
        var csv = Path.Combine(host.Folder, "alis.csv");
        // The file has only barcode, name and cost columns. Price, VAT, unit and stock are absent
        // and must survive the update.
        File.WriteAllText(csv, "Barkod;Urun Adi;Alis\n8690000000028;Cay Yeni;42,00\n");

        // The barcode matches the existing tea product, so the row updates it.
        Assert.Equal(1, (await ImportFile(host, csv)).GetProperty("updated").GetInt32());

        var detail = await Detail(host, tea);
        Assert.Equal(("Cay Yeni", 4200L), (detail.GetProperty("name").GetString(), detail.GetProperty("purchasePriceCents").GetInt64()));
        // Price 5000, VAT 10, unit 1 and stock 10000 are unchanged from AddProduct.
        Assert.Equal((5000L, 10, 1, 10000L), (detail.GetProperty("priceCents").GetInt64(), detail.GetProperty("vatRate").GetInt32(),
            detail.GetProperty("unit").GetInt32(), detail.GetProperty("stockMilli").GetInt64()));
    }

    [Fact]
    public async Task Completed_count_adjusts_stock_by_the_difference_keeping_later_movements()
    {
        using var host = new BridgeHost();
        var (tea, sugar) = await TeaAndSugar(host);
        var id = (await host.Ok("sayim.ac", new { })).GetProperty("id").GetInt64();
        // Tea is counted at 8 while its stock is 10.
        await host.Ok("sayim.yaz", new { id, urunId = tea, miktarMilli = 8000 });
        // Two units arrive after counting and raise stock to 12000. Completing the count must keep
        // this movement.
        await host.Ok("stok.hizliGiris", new { urunId = tea, miktarMilli = 2000, alisKurus = 4000 });

        // Completing applies the difference between counted and recorded stock instead of
        // overwriting stock with the counted value.
        var done = await host.Ok("sayim.tamamla", new { id });

        // Only tea was counted. Its difference is -2 units at cost 40,00, which gives -8000.
        Assert.Equal((1, -8000L), (done.GetProperty("guncellenen").GetInt32(), done.GetProperty("farkKurus").GetInt64()));
        // 12000 minus the 2000 difference leaves 10000. Uncounted sugar stays at 5000.
        Assert.Equal(10000, await Stock(host, tea));
        Assert.Equal(5000, await Stock(host, sugar));
        // After completion, no count is open.
        Assert.False((await host.Ok("sayim.durum")).GetProperty("acik").GetBoolean());
    }

    [Fact]
    public async Task Purchase_raises_stock_and_cost_by_the_chosen_cost_method()
    {
        using var host = new BridgeHost();
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000, cost: 4000, stock: 10000);
        // Records a one-line purchase of tea and returns the product detail afterwards.
        async Task<JsonElement> Buy(long qty, long cost)
        {
            await host.Ok("alis.kaydet", new { satirlar = new object[] { new { urunId = tea, miktarMilli = qty, alisKurus = cost } } });
            return await Detail(host, tea);
        }

        // With the default method, cost becomes the last purchase cost of 4400, and stock rises
        // from 10000 to 20000.
        var last = await Buy(10000, 4400);
        Assert.Equal((20000L, 4400L), (last.GetProperty("stockMilli").GetInt64(), last.GetProperty("purchasePriceCents").GetInt64()));

        // Switches the cost method setting to "ortalama" before the next purchase.
        await host.Ok("ayar.yaz", new { anahtar = "kural.maliyet_yontemi", deger = "ortalama" });
        var average = await Buy(20000, 5000);
        // (20 × 44,00 + 20 × 50,00) / 40 = 47,00, so cost becomes 4700 and stock 40000.
        Assert.Equal((40000L, 4700L), (average.GetProperty("stockMilli").GetInt64(), average.GetProperty("purchasePriceCents").GetInt64()));
    }

    [Fact]
    public async Task Order_turned_into_a_purchase_raises_stock_and_closes_the_order()
    {
        using var host = new BridgeHost();
        var tea = await AddProduct(host, "Cay", "8690000000028", 5000, cost: 4000, stock: 1000);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000, cost: 2000, stock: 0);
        var order = (await host.Ok("siparis.ac", new { })).GetProperty("id").GetInt64();
        // An order with no lines cannot be turned into an invoice.
        Assert.Equal("Sipariste kalem yok.", await host.Error("siparis.faturaYap", new { id = order }));
        // The tea line has no alisKurus, while the sugar line sets 1900.
        await host.Ok("siparis.satir", new { id = order, urunId = tea, miktarMilli = 6000 });
        await host.Ok("siparis.satir", new { id = order, urunId = sugar, miktarMilli = 4000, alisKurus = 1900 });

        // The conversion creates a purchase invoice numbered "F2" and returns its id.
        var purchase = await host.Ok("siparis.faturaYap", new { id = order, belgeNo = "F2" });

        var purchaseId = purchase.GetProperty("id").GetInt64();
        Assert.Equal(2, (await host.Ok("alis.detay", new { id = purchaseId })).GetProperty("satirlar").GetArrayLength());
        // Tea goes from 1000 to 7000 after the 6000 on the order.
        Assert.Equal(7000, await Stock(host, tea));
        // Sugar goes from 0 to 4000, and its cost becomes the 1900 given on the order line.
        Assert.Equal((4000L, 1900L), (await Stock(host, sugar), (await Detail(host, sugar)).GetProperty("purchasePriceCents").GetInt64()));
        var closed = (await host.Ok("siparis.detay", new { id = order })).GetProperty("order");
        // The order is closed and points at the purchase it produced.
        Assert.Equal(("Kapandi", purchaseId), (closed.GetProperty("durumAdi").GetString(), closed.GetProperty("alisFisi").GetInt64()));
        // A closed order cannot be converted again.
        Assert.Equal("Yalnizca acik siparis faturaya donusturulebilir.", await host.Error("siparis.faturaYap", new { id = order }));
    }

    [Fact]
    public async Task Campaign_applied_changes_the_price_and_cancelling_it_restores_the_price()
    {
        using var host = new BridgeHost();
        var flour = await AddProduct(host, "Un", "8690000000028", 5000);
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // The campaign starts and ends today, so kampanya.uygula treats it as running.
        var id = (await host.Ok("kampanya.ac", new { ad = "Bugun", baslangic = today, bitis = today })).GetProperty("id").GetInt64();
        await host.Ok("kampanya.satir", new { id, urunId = flour, fiyatKurus = 4500 });

        var applied = await host.Ok("kampanya.uygula");
        // One campaign is started and one product price is changed.
        Assert.Equal((1, 1), (applied.GetProperty("started").GetInt32(), applied.GetProperty("changed").GetInt32()));
        Assert.Equal(4500, (await Detail(host, flour)).GetProperty("priceCents").GetInt64());
        // The basket also charges the campaign price.
        Assert.Equal(4500, (await host.Ok("sepet.barkod", new { barkod = "8690000000028" })).GetProperty("toplamKurus").GetInt64());

        // Cancelling restores the regular price of 5000 and marks the campaign "Iptal".
        await host.Ok("kampanya.iptal", new { id });
        Assert.Equal(5000, (await Detail(host, flour)).GetProperty("priceCents").GetInt64());
        Assert.Equal("Iptal", (await host.Ok("kampanya.detay", new { id })).GetProperty("campaign").GetProperty("durumAdi").GetString());
    }

    [Fact]
    public async Task Production_consumes_its_recipe_ingredients_and_adds_the_output()
    {
        using var host = new BridgeHost();
        var flour = await AddProduct(host, "Un", "8690000000028", 5000, cost: 4000, stock: 10000, unit: 1);
        var sugar = await AddProduct(host, "Seker", "8690000000035", 3000, cost: 2000, stock: 5000, unit: 1);
        var cake = await AddProduct(host, "Kek", null, 9000, unit: 1, code: "500");
        var run = new
        {
            girdiler = new object[] { new { urunId = flour, miktarMilli = 500 }, new { urunId = sugar, miktarMilli = 200 } },
            ciktilar = new object[] { new { urunId = cake, miktarMilli = 600 } },
            receteAdi = "Kek",
        };

        // Input cost is 0.5 × 40,00 + 0.2 × 20,00 = 24,00, which is 2400.
        Assert.Equal(2400, (await host.Ok("uretim.onizle", run)).GetProperty("inputCostCents").GetInt64());
        await host.Ok("uretim.uygula", run);

        // Inputs are reduced by their amounts (10000 - 500 and 5000 - 200), and the cake starts
        // from 0 and gains 600.
        Assert.Equal((9500L, 4800L, 600L), (await Stock(host, flour), await Stock(host, sugar), await Stock(host, cake)));
        var entry = Assert.Single((await host.Ok("uretim.liste", new { })).EnumerateArray());
        // The run is logged under its recipe name, with the cost as text and its three lines.
        Assert.Equal(("Kek", "24,00", 3), (entry.GetProperty("recipe").GetString(), entry.GetProperty("cost").GetString(), entry.GetProperty("lines").GetArrayLength()));
        // Two input lines for the same product are both deducted.
        await host.Ok("uretim.uygula", new
        {
            girdiler = new object[] { new { urunId = flour, miktarMilli = 100 }, new { urunId = flour, miktarMilli = 100 } },
            ciktilar = new object[] { new { urunId = cake, miktarMilli = 100 } },
        });
        // Flour goes from 9500 to 9300 after the two 100 lines.
        Assert.Equal(9300L, await Stock(host, flour));
        // One product cannot be both consumed and produced in the same run.
        Assert.Equal("Bir urun hem girdi hem cikti olamaz.", await host.Error("uretim.uygula", new
        {
            girdiler = new object[] { new { urunId = flour, miktarMilli = 1 } }, ciktilar = new object[] { new { urunId = flour, miktarMilli = 1 } },
        }));
    }
}
