/*
 * Exercises the point-of-sale bridge end to end for the cashier audit, fixed reports, the report
 * engine and pivots, saved reports, shelf labels, label templates and receipt templates. Each test
 * builds its own BridgeHost and disposes it at the end. Most tests prepare it with Seed, which
 * adds two products and three staff and leaves the manager signed in. Sales go through Sell, which
 * scans barcodes, pays the running cart total and closes the cart. Amounts go in as integer kurus
 * and milli-units and come back either as numbers or as comma-decimal strings such as "35,00". The
 * label-template test registers BlockRenderer and RecordingSpooler through the host's service hook
 * so that the rendered texts and the spooled rasters can be inspected.
 */
using System.Text;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace MarketPos.Tests;

/// <summary>Jobs through the bridge: audit, reports, report engine, saved reports, labels, receipt templates.</summary>
public class JobsReportTests
{
    /// <summary>
    /// Barcodes of the two seeded products, scanned by the tests; the lowercase locals milk and
    /// bread hold the product ids that Seed returns instead.
    /// </summary>
    private const string Milk = "8690000000011";
    private const string Bread = "8690000000028";

    // ---- Cashier audit -------------------------------------------------------------------

    [Fact]
    public async Task CashierAuditListsVoidsRefundsAndPerCashierCounts()
    {
        using var host = new BridgeHost();
        await Seed(host);
        await host.Ok("sepet.barkod", new { barkod = Milk });
        await host.Ok("sepet.barkod", new { barkod = Bread });
        await host.Ok("sepet.barkod", new { barkod = Bread });
        // Removing the second line drops one of the two breads, so the cart keeps milk and one
        // bread (2500 + 1000 = 3500), which the payment covers exactly; this removal is the one
        // voided item found later.
        await host.Ok("sepet.sil", new { satir = 2 });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = 1, tutarKurus = 3500 });
        await host.Ok("sepet.kapat", new { });
        // Refunding one unit (1000 milli) from receipt 1 adds the second entry to the
        // suspicious-action log; both entries are made while the manager from Seed is signed in.
        await host.Ok("iade.yap", new { fisNo = 1, gerekce = "bozuk", satirlar = new[] { new { satir = 1, miktarMilli = 1000 } } });

        var log = await host.Ok("denetim.supheli", new { gun = 1 });
        // Order() makes the check independent of the order in which the log returns its entries.
        Assert.Equal(["iade", "satir.sil"], log.EnumerateArray().Select(e => e.GetProperty("action").GetString()).Order());
        Assert.All(log.EnumerateArray(), e => Assert.Equal("Mudur", e.GetProperty("kim").GetString()));
        var voided = Assert.Single((await host.Ok("denetim.kalemIptal", new { })).EnumerateArray());
        // The voided line is the bread removed above, so it reports bread's 10 % VAT rate.
        Assert.Equal(("Ekmek", 10), (voided.GetProperty("urun").GetString(), voided.GetProperty("kdv").GetInt32()));
        var behaviour = await host.Ok("denetim.kasiyer", new { gun = 7 });
        // Over seven days there is one sale and it has two lines, because the removed line no
        // longer counts.
        Assert.Equal(1, behaviour.GetProperty("satislar")[0].GetProperty("fis").GetInt32());
        Assert.Equal(2, behaviour.GetProperty("satirlar").GetArrayLength());

        // A user without the "rapor" permission is asked for approval instead.
        await host.Ok("oturum.ac", new { pin = "3333" });
        // PIN 3333 is the trainee that Seed creates without any permission, so the same log
        // request now returns a flagged object instead of the list.
        Assert.True((await host.Ok("denetim.supheli", new { gun = 1 })).GetProperty("izinGerekli").GetBoolean());
    }

    // ---- Fixed reports & analyses ----------------------------------------------------------

    [Fact]
    public async Task FixedReportsAndAnalysesReadTheSalesAndPurchases()
    {
        using var host = new BridgeHost();
        var (milk, _) = await Seed(host);
        await host.Ok("cari.ekle", new { ad = "Toptanci A", tip = 1 });
        await host.Ok("cari.ekle", new { ad = "Toptanci B", tip = 1 });
        // Supplier ids 1 and 2 follow the insertion order above; each delivers 5 units of milk, at
        // 1400 and 1600 kurus.
        await host.Ok("alis.kaydet", new { tedarikciId = 1, satirlar = new[] { new { urunId = milk, miktarMilli = 5000, alisKurus = 1400 } } });
        await host.Ok("alis.kaydet", new { tedarikciId = 2, satirlar = new[] { new { urunId = milk, miktarMilli = 5000, alisKurus = 1600 } } });
        // Three sales of milk and bread at 3500 kurus each give 10500 kurus, which shows as
        // "105,00" in the daily report and in today's calendar cell.
        for (int i = 0; i < 3; i++) await Sell(host, 1, Milk, Bread);

        Assert.True((await host.Ok("rapor.kritikStok", new { esikMilli = 1000 }))[0].GetProperty("negatif").GetBoolean());
        Assert.Equal("105,00", (await host.Ok("rapor.gunluk", new { gun = 7 })).GetProperty("toplamTutar").GetString());
        // The calendar's day list is zero-based, so today's cell sits at day of month minus one.
        var today = (await host.Ok("rapor.takvim", new { })).GetProperty("gunler")[DateTime.Today.Day - 1];
        Assert.Equal(10500, today.GetProperty("kurus").GetInt64());
        var movements = await host.Ok("rapor.stokHareket", new { urunId = milk });
        // Five stock movements for milk: the two purchases plus the three sales.
        Assert.Equal(5, movements.GetProperty("toplam").GetInt32());
        // Milk stock is 10 + 5 + 5 − 3 = 17 units, and its expiry date (today plus 5 days) falls
        // inside the 30-day window.
        Assert.Equal("17 ad", (await host.Ok("rapor.skt", new { gun = 30 })).GetProperty("rows")[0].GetProperty("stock").GetString());
        // Every one of the three baskets holds both products, so the first pair has a count of 3.
        var pair = (await host.Ok("rapor.sepetAnalizi", new { })).GetProperty("ciftler")[0];
        Assert.Equal(("Sut", "Ekmek", 3), (pair.GetProperty("a").GetString(), pair.GetProperty("b").GetString(), pair.GetProperty("adet").GetInt32()));

        // A window shorter than a week is widened to 7 days.
        var prices = await host.Ok("tedarikci.fiyatKarsilastir", new { gun = 1 });
        Assert.Equal(7, prices.GetProperty("gun").GetInt32());
        // Supplier 1 is the cheaper one, and the gap is 1600 − 1400 = 200 kurus, shown as "2,00".
        Assert.Equal(("Toptanci A", "2,00"), (prices.GetProperty("urunler")[0].GetProperty("ucuz").GetString(), prices.GetProperty("toplamFark").GetString()));
    }

    // ---- Report engine & presets -----------------------------------------------------------

    [Fact]
    public async Task ReportEngineAndPresetsGroupTheSales()
    {
        using var host = new BridgeHost();
        await Seed(host);
        await Sell(host, 1, Milk, Bread);
        await Sell(host, 1, Milk);

        var byProduct = await host.Ok("rapor.motor", new { metrikler = new[] { "ciro", "miktar" }, boyut = "urun" });
        // Milk sold twice (2 × 2500 = 5000) and bread once (1000); the engine must return the milk
        // row before the bread row.
        Assert.Equal([5000L, 1000L], byProduct.GetProperty("satirlar").EnumerateArray().Select(r => r.GetProperty("degerler").GetProperty("ciro").GetInt64()));
        Assert.Contains((await host.Ok("rapor.hazirListe")).GetProperty("on").EnumerateArray(), p => p.GetProperty("anahtar").GetString() == "kasiyer_ciro");
        var preset = await host.Ok("rapor.hazirCalistir", new { id = "kasiyer_ciro" });
        var row = Assert.Single(preset.GetProperty("sonuc").GetProperty("satirlar").EnumerateArray());
        // Only the manager sold anything, so grouping by cashier gives a single row holding both
        // sales.
        Assert.Equal(("Mudur", 2), (row.GetProperty("etiket").GetString(), row.GetProperty("degerler").GetProperty("satisAdedi").GetInt32()));

        // Line metrics cannot be broken down by cashier; the engine says so.
        Assert.Contains("kullanilamaz", await host.Error("rapor.motor.pivot", new { metrikler = new[] { "ciro" }, satirBoyut = "urun", sutunBoyut = "kasiyer" }));
        // An unknown preset id comes back as an error text that quotes the id.
        Assert.Equal("Hazir rapor bulunamadi: 'yok'.", await host.Error("rapor.hazirCalistir", new { id = "yok" }));
    }

    // ---- Saved reports ---------------------------------------------------------------------

    [Fact]
    public async Task SavedReportIsListedRunAndDeleted()
    {
        using var host = new BridgeHost();
        await Seed(host);
        await Sell(host, 1, Milk, Bread);

        // The saved definition stores the metrics, the dimension and a default window of 7 days;
        // the returned id is used for the run, the delete and the failed run after it.
        long id = (await host.Ok("rapor.kayitliKaydet", new { ad = "Urun cirosu", metrikler = new[] { "ciro" }, boyut = "urun", varsayilanGun = 7 })).GetProperty("id").GetInt64();
        var listed = Assert.Single((await host.Ok("rapor.kayitliListe")).GetProperty("raporlar").EnumerateArray());
        Assert.Equal(("Urun cirosu", "Mudur"), (listed.GetProperty("ad").GetString(), listed.GetProperty("olusturan").GetString()));
        var run = await host.Ok("rapor.kayitliCalistir", new { id });
        // Running the report on one sale of milk and bread yields one row per product.
        Assert.Equal(2, run.GetProperty("sonuc").GetProperty("satirlar").GetArrayLength());
        // A name that is only whitespace is rejected, just as an empty one would be.
        Assert.Contains("adi bos", await host.Error("rapor.kayitliKaydet", new { ad = " ", metrikler = new[] { "ciro" }, boyut = "urun", varsayilanGun = 7 }));

        await host.Ok("rapor.kayitliSil", new { id });
        Assert.Empty((await host.Ok("rapor.kayitliListe")).GetProperty("raporlar").EnumerateArray());
        Assert.Contains("bulunamadi", await host.Error("rapor.kayitliCalistir", new { id }));
    }

    // ---- Shelf labels (queue & print) ------------------------------------------------------

    [Fact]
    public async Task PriceChangeQueuesAShelfLabelThatPrintsOnTheReceiptPrinter()
    {
        using var host = new BridgeHost();
        var (milk, bread) = await Seed(host);
        using var printer = host.NetworkPrinter();
        // Lowering milk's price from 2500 to 2250 kurus queues one shelf label that carries both
        // the new and the old price.
        await host.Ok("urun.guncelle", new { id = milk, ad = "Sut", barkod = Milk, fiyatKurus = 2250, alisKurus = 1500, kdv = 1, aktif = true });

        var pending = Assert.Single((await host.Ok("etiket.bekleyen")).GetProperty("liste").EnumerateArray());
        Assert.Equal(("22,50", "25,00"), (pending.GetProperty("fiyat").GetString(), pending.GetProperty("eskiFiyat").GetString()));
        await host.Ok("etiket.yazdir", new { urunId = milk });
        // Printing the label for milk removes it from the pending queue.
        Assert.Equal(0, (await host.Ok("etiket.bekleyen")).GetProperty("adet").GetInt32());
        // The network printer output that contains the unit-price caption must show the new price.
        Assert.Contains("22,50 TL", await BridgeHost.Printed(printer, "Birim fiyat"));

        // An empty product list is rejected before anything is queued.
        Assert.Equal("Urun secilmedi.", await host.Error("etiket.toplu", new { urunler = Array.Empty<long>() }));
        Assert.Equal(2, (await host.Ok("etiket.toplu", new { urunler = new[] { milk, bread } })).GetProperty("adet").GetInt32());
        // Marking milk as printed leaves only bread pending, so printing all of them prints one
        // label and empties the queue.
        Assert.Equal(1, (await host.Ok("etiket.basildi", new { urunId = milk })).GetProperty("adet").GetInt32());
        var all = await host.Ok("etiket.tumunuYazdir");
        Assert.Equal((1, 0), (all.GetProperty("basilan").GetInt32(), all.GetProperty("bekleyen").GetProperty("adet").GetInt32()));
        Assert.Contains("Ekmek", await BridgeHost.Printed(printer, "10,00 TL"));
    }

    // ---- Label templates (and template printing of shelf labels) -------------------------------------

    [Fact]
    public async Task SavedLabelTemplateIsPreviewedAndPrintedThroughTheSpooler()
    {
        var spooler = new RecordingSpooler();
        var renderer = new BlockRenderer();
        using var host = new BridgeHost(services =>
        {
            // The singletons replace the text renderer and the spooler, so no real printer is
            // touched and every rendered text and spooled job is recorded.
            services.AddSingleton<ILabelTextRenderer>(renderer);
            services.AddSingleton<ILabelSpooler>(spooler);
        });
        // No Seed here: only bread exists and no staff are created.
        var bread = host.Get<ProductRepository>().Insert(new Product { Name = "Ekmek", Barcode = Bread, PriceCents = 1000, VatRate = 10 });
        // Printer names for two label formats, and the store name that the template's "@magaza.ad"
        // text element resolves to.
        host.Get<SettingsRepository>().Set("yazici.miniafis", "Afis");
        host.Get<SettingsRepository>().Set("yazici.etiketbarkod", "Barkod");
        host.Get<SettingsRepository>().Set("magaza.ad", "Deniz Bakkal");
        // A shelf-format template on 50 × 30 mm paper with three elements: product name, sale
        // price in large type, and a text taken from a setting.
        const string json = """{"ad":"Raf 50x30","bicim":"raf","kagit":{"genislik_mm":50,"yukseklik_mm":30},"ogeler":[{"tip":"alan","alan":"urun"},{"tip":"alan","alan":"satis","buyuk":true},{"tip":"metin","deger":"@magaza.ad"}]}""";

        // Saving over the built-in id "hazir-1" is refused; only templates without an id, or
        // user-owned ones, are saved.
        Assert.Contains("Hazir sablonlar duzenlenemez", await host.Error("etiketSablon.kaydet", new { id = "hazir-1", sablonJson = json }));
        var id = (await host.Ok("etiketSablon.kaydet", new { sablonJson = json })).GetProperty("id").GetString()!;
        // The save returns the id as a string, while setting the default takes a number, hence
        // long.Parse; the new template is the last one listed.
        var mine = (await host.Ok("etiketSablon.varsayilanYap", new { id = long.Parse(id) })).GetProperty("sablonlar").EnumerateArray().Last();
        Assert.Equal(("Raf 50x30", false, true), (mine.GetProperty("ad").GetString(), mine.GetProperty("hazir").GetBoolean(), mine.GetProperty("varsayilan").GetBoolean()));
        // The detail view returns the JSON re-formatted with a space after each colon, which is
        // why the check includes the space.
        Assert.Contains("\"genislik_mm\": 50", (await host.Ok("etiketSablon.detay", new { sablonId = id })).GetProperty("sablonJson").GetString());
        // The preview is a base64 PDF, recognised by its "%PDF" header bytes.
        var pdf = Convert.FromBase64String((await host.Ok("etiketSablon.onizle", new { sablonId = id, urunId = bread })).GetProperty("gorsel").GetString()!);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));

        await host.Ok("etiket.toplu", new { urunler = new[] { bread } });
        // Printing bread in the barcode format spools the first job, on the printer set for that
        // format.
        await host.Ok("etiket.yazdir", new { urunId = bread, bicim = "barkod" });
        // Clearing the renderer's log keeps only the texts drawn by the template print that
        // follows.
        renderer.Texts.Clear();
        var printed = await host.Ok("etiketSablon.yazdir", new { urunId = bread, sablonId = id });
        Assert.Contains("Deniz Bakkal", renderer.Texts); // the store-name placeholder is resolved on the printed label
        // The template print is the second job and goes to the printer named by the first setting
        // above.
        Assert.Equal(["Barkod", "Afis"], spooler.Jobs.Select(job => job.Printer));
        // 50 mm of paper width becomes 400 raster dots, that is 8 dots per millimetre.
        Assert.Equal(50 * 8, spooler.Jobs[1].Raster.Width);
        Assert.Equal(0, printed.GetProperty("adet").GetInt32()); // a shelf ("raf") template closes the queue row

        await host.Ok("etiketSablon.sil", new { id = long.Parse(id) });
        // After the user template is deleted, the five built-in templates remain.
        Assert.Equal(5, (await host.Ok("etiketSablon.liste")).GetProperty("sablonlar").GetArrayLength());
    }

    // ---- Receipt templates & printer -------------------------------------------------------

    [Fact]
    public async Task DefaultReceiptTemplateIsPrintedOnTheSaleReceipt()
    {
        using var host = new BridgeHost();
        await Seed(host);
        using var printer = host.NetworkPrinter();
        // The store name set here must come out before the template's header text on the receipt.
        host.Get<SettingsRepository>().Set("magaza.ad", "DENEME MARKET");

        Assert.Equal("Sablon adi bos olamaz.", await host.Error("sablon.kaydet", new { ad = " " }));
        // A receipt template with one text line in the header and one in the footer; its id is
        // used to make it the default and later to delete it.
        long id = (await host.Ok("sablon.kaydet", new
        {
            ad = "Fis",
            ust = new[] { new { tur = "metin", metin = "HOSGELDINIZ" } },
            alt = new[] { new { tur = "metin", metin = "YINE BEKLERIZ" } },
        })).GetProperty("id").GetInt64();
        var listed = Assert.Single((await host.Ok("sablon.varsayilan", new { id })).GetProperty("sablonlar").EnumerateArray());
        Assert.True(listed.GetProperty("varsayilan").GetBoolean());

        await host.Ok("sepet.barkod", new { barkod = Milk });
        await host.Ok("sepet.barkod", new { barkod = Bread });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = 1, tutarKurus = 3500 });
        // The cart totals 3500 kurus, the payment covers it exactly, and asking for printing
        // reports that the receipt was printed.
        Assert.True((await host.Ok("sepet.kapat", new { yazdir = true })).GetProperty("printed").GetBoolean());
        var receipt = await BridgeHost.Printed(printer, "YINE BEKLERIZ");
        // The receipt prints the store name first, then the template header, then the item lines.
        Assert.True(receipt.IndexOf("DENEME MARKET") < receipt.IndexOf("HOSGELDINIZ") && receipt.IndexOf("HOSGELDINIZ") < receipt.IndexOf("Ekmek"));

        await host.Ok("yazici.test");
        Assert.Contains("TEST FISI", await BridgeHost.Printed(printer, "TEST FISI"));
        await host.Ok("sablon.sil", new { id });
        // Deleting the only receipt template leaves an empty list; no built-in receipt templates
        // are listed.
        Assert.Empty((await host.Ok("sablon.liste", new { })).GetProperty("sablonlar").EnumerateArray());
    }

    // ---- Rules ---------------------------------------------------------------------------------

    [Fact]
    public async Task ReportFiguresAddUpToTheSalesMade()
    {
        using var host = new BridgeHost();
        await Seed(host);
        // Opening the shift with a zero float means the shift report covers only the sales below.
        await host.Ok("vardiya.ac", new { acilisKurus = 0 });
        await Sell(host, 1, Milk, Bread);                       // Mudur: 35,00 cash
        await host.Ok("oturum.ac", new { pin = "2222" });
        await Sell(host, 3, Milk);                              // Kasiyer: 25,00 card
        await host.Ok("oturum.ac", new { pin = "1111" });
        // The refund, made back under the manager, comes to 1000 kurus and comes off receipt 1,
        // which was paid in cash.
        await host.Ok("iade.yap", new { fisNo = 1, gerekce = "bozuk", satirlar = new[] { new { satir = 1, miktarMilli = 1000 } } });

        var report = await host.Ok("rapor.ozet", new { gun = 1 });
        Assert.Equal((2, 1), (report.GetProperty("satisSayisi").GetInt32(), report.GetProperty("iadeSayisi").GetInt32()));
        // Gross is 3500 + 2500 = 6000 kurus, the refund is 1000 and net is 5000.
        Assert.Equal(("60,00", "10,00", "50,00"), (report.GetProperty("brut").GetString(), report.GetProperty("iadeTutar").GetString(), report.GetProperty("net").GetString()));
        Assert.Equal("20,00", report.GetProperty("brutKar").GetString()); // milk 2 x (25 - 15); the refunded bread had no cost
        // The hourly buckets add up to the gross 6000 kurus; the refund is not taken from them.
        Assert.Equal(6000, report.GetProperty("saatlikDagilim").EnumerateArray().Sum(h => h.GetProperty("tutarKurus").GetInt64()));
        Assert.Equal(["Kasiyer:1:25,00", "Mudur:1:35,00"], report.GetProperty("kasiyerKirilimi").EnumerateArray()
            .Select(c => $"{c.GetProperty("kasiyer")}:{c.GetProperty("satisAdedi")}:{c.GetProperty("tutar")}").Order());
        // Cash is 3500 − 1000 refunded = 2500 and card is 2500, so the payment breakdown is net of
        // refunds.
        Assert.Equal(["Kart:25,00", "Nakit:25,00"], report.GetProperty("odemeKirilimi").EnumerateArray()
            .Select(o => $"{o.GetProperty("odeme")}:{o.GetProperty("tutar")}").Order());

        var shift = await host.Ok("vardiya.rapor");
        // The shift report is read after the refund, so it shows the same 5000 kurus net.
        Assert.Equal(5000, shift.GetProperty("net").GetInt64());
        var vat = shift.GetProperty("vergi").EnumerateArray().ToDictionary(v => v.GetProperty("oran").GetInt32(), v => v.GetProperty("kdv").GetString());
        Assert.Equal("0,50", vat[1]);                           // 50,00 of milk at 1 %
        Assert.Equal("0,00", vat.GetValueOrDefault(10, "0,00")); // bread sold and refunded
    }

    [Fact]
    public async Task PivotHasRowAndColumnTotals()
    {
        using var host = new BridgeHost();
        await Seed(host);
        await host.Ok("cari.ekle", new { ad = "Ayse" });
        // Customer id 1 is attached to the cart before the first sale only; the next two sales are
        // asserted as having no customer.
        await host.Ok("sepet.musteri", new { musteriId = 1 });
        await Sell(host, 1, Milk, Bread);                        // Mudur, Ayse: 35,00
        await Sell(host, 1, Bread);                              // Mudur, retail: 10,00
        await host.Ok("oturum.ac", new { pin = "2222" });
        await Sell(host, 1, Milk);                               // Kasiyer, retail: 25,00

        var pivot = await host.Ok("rapor.motor.pivot", new { metrikler = new[] { "brutSatis" }, satirBoyut = "kasiyer", sutunBoyut = "cari" });
        long Total(string part, string key) => pivot.GetProperty(part).GetProperty(key).GetProperty("brutSatis").GetInt64();
        // Row totals per cashier id: the manager (1) sold 3500 + 1000 = 4500 and the cashier (2)
        // sold 2500.
        Assert.Equal((4500L, 2500L), (Total("satirToplamlari", "1"), Total("satirToplamlari", "2")));
        // Column totals per customer: customer 1 bought 3500, and sales without a customer (key
        // "-1") add up to 1000 + 2500 = 3500.
        Assert.Equal((3500L, 3500L), (Total("sutunToplamlari", "1"), Total("sutunToplamlari", "-1")));
        // The grand total equals both the sum of the rows and the sum of the columns: 7000 kurus.
        Assert.Equal(7000, pivot.GetProperty("genelToplam").GetProperty("brutSatis").GetInt64());
        Assert.False(pivot.GetProperty("hucreler").GetProperty("2").TryGetProperty("1", out _)); // the cashier never sold to Ayse
    }

    [Fact]
    public async Task SavedReportRunAgainGivesTheSameResult()
    {
        using var host = new BridgeHost();
        await Seed(host);
        await Sell(host, 1, Milk, Bread);
        // Two dimensions (product, then hour) over a one-day default window.
        long id = (await host.Ok("rapor.kayitliKaydet", new { ad = "Saat x urun", metrikler = new[] { "ciro", "miktar" }, boyut = "urun", boyut2 = "saat", varsayilanGun = 1 })).GetProperty("id").GetInt64();

        var first = (await host.Ok("rapor.kayitliCalistir", new { id })).GetProperty("sonuc");
        var again = (await host.Ok("rapor.kayitliCalistir", new { id })).GetProperty("sonuc");
        // Comparing the serialized results checks that a second run gives the same values and the
        // same row order.
        Assert.Equal(first.ToString(), again.ToString());
        // The grand total is the one sale: 2500 + 1000 = 3500 kurus.
        Assert.Equal(3500, first.GetProperty("genelToplam").GetProperty("ciro").GetInt64());
    }

    [Fact]
    public async Task LabelTemplateRejectedByTheSchemaListsEveryError()
    {
        using var host = new BridgeHost();
        // Four faults at once: an empty name, an unknown format, a zero paper width and an unknown
        // element type.
        var error = await host.Error("etiketSablon.kaydet", new { sablonJson = """{"ad":"","bicim":"x","kagit":{"genislik_mm":0},"ogeler":[{"tip":"resim"}]}""" });
        // Every fault is reported, in field order, joined by " | ".
        Assert.Equal(["ad bos olamaz.", "bicim 'x' gecersiz (raf, afis, barkod).", "kagit.genislik_mm sifirdan buyuk olmali.", "ogeler[0].tip 'resim' gecersiz."],
            error.Split(" | "));
        // The rejected template is not saved, so only the five built-in templates are listed.
        Assert.Equal(5, (await host.Ok("etiketSablon.liste")).GetProperty("sablonlar").GetArrayLength());
    }

    [Fact]
    public async Task ReceiptTemplatePreviewShowsTheStoreNameAndLines()
    {
        using var host = new BridgeHost();
        host.Get<SettingsRepository>().Set("magaza.ad", "DENEME MARKET");
        // Nothing is seeded here, so the item lines and the 58,25 subtotal come from the preview's
        // own sample content, not from products.
        var text = (await host.Ok("sablon.onizle", new { ust = new[] { new { tur = "metin", metin = "UST YAZI" } } })).GetProperty("metin").GetString()!;
        var lines = text.Split('\n');
        // The first line is the store name setting and the second is the header text that was
        // passed in.
        Assert.Equal(["DENEME MARKET", "UST YAZI"], lines[..2]);
        Assert.Contains(lines, line => line.StartsWith("  2 ad x 10,00") && line.EndsWith("20,00"));
        Assert.Contains(lines, line => line.StartsWith("ARA TOPLAM") && line.EndsWith("58,25"));
    }

    // ---- helpers -------------------------------------------------------------------------------

    /// <summary>Milk (1 % VAT, cost 15,00) and bread (10 %), a manager (signed in), a cashier with "rapor", a trainee without.</summary>
    private static async Task<(long Milk, long Bread)> Seed(BridgeHost host)
    {
        // Seed inserts the products straight into the repository; staff are added through jobs, so
        // ids follow the order of the inserts.
        var products = host.Get<ProductRepository>();
        // Milk sells at 2500 kurus with 1 % VAT, has 10 units in stock, costs 1500 kurus and
        // expires in five days.
        long milk = products.Insert(new Product { Name = "Sut", Barcode = Milk, PriceCents = 2500, VatRate = 1, StockMilli = 10_000, PurchasePriceCents = 1500, TracksStock = true, ExpiryDate = DateTime.Today.AddDays(5) });
        long bread = products.Insert(new Product { Name = "Ekmek", Barcode = Bread, PriceCents = 1000, VatRate = 10, StockMilli = 3_000, TracksStock = true });
        // The first staff member is added before anyone is signed in; signing in as that manager
        // lets the next additions run under a manager session.
        await host.Ok("personel.ekle", new { ad = "Mudur", pin = "1111", yonetici = true });
        await host.Ok("oturum.ac", new { pin = "1111" });
        await host.Ok("personel.ekle", new { ad = "Kasiyer", pin = "2222", yetkiler = new[] { "rapor" } });
        // The trainee gets no permission list, which is what the approval checks in the tests rely
        // on.
        await host.Ok("personel.ekle", new { ad = "Stajyer", pin = "3333" });
        return (milk, bread);
    }

    private static async Task Sell(BridgeHost host, int paymentKind, params string[] barcodes)
    {
        // The default element is only replaced by a scan, so Sell needs at least one barcode; with
        // none, reading the cart total would throw.
        JsonElement cart = default;
        // Only the result of the last scan is kept, and its total already covers every line
        // scanned before it.
        foreach (var barcode in barcodes) cart = await host.Ok("sepet.barkod", new { barkod = barcode });
        // Paying exactly the cart total means the close never needs change or a second payment.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = paymentKind, tutarKurus = cart.GetProperty("toplamKurus").GetInt64() });
        await host.Ok("sepet.kapat", new { });
    }

    /// <summary>Stands in for the Windows GDI text renderer (not available here): draws every text as a solid block
    /// about as large as a glyph run of that size, so template labels are tested up to the artifact.</summary>
    private sealed class BlockRenderer : ILabelTextRenderer
    {
        public List<string> Texts { get; } = [];

        public LabelRaster Render(string text, double fontSizePt, bool bold)
        {
            // Every text is recorded in order so that tests can check which strings were drawn.
            Texts.Add(text);
            // Width is one block per character, at least one, each ceil(pt × 1.5) dots wide;
            // height is ceil(pt × 2.8). For example, "Ekmek" at 11 pt is 5 × 17 = 85 by 31 dots.
            int width = Math.Max(1, text.Length) * (int)Math.Ceiling(fontSizePt * 1.5);
            int height = (int)Math.Ceiling(fontSizePt * 2.8);
            // Rows are packed eight dots to a byte and rounded up, so the 85-dot example takes (85
            // + 7) / 8 = 11 bytes per row, 341 bytes in all, every bit set.
            return new LabelRaster(width, height, Enumerable.Repeat((byte)0xFF, (width + 7) / 8 * height).ToArray());
        }
    }

    private sealed class RecordingSpooler : ILabelSpooler
    {
        public List<(LabelRaster Raster, string Printer)> Jobs { get; } = [];

        /// <summary>
        /// Only the raster and the printer name are kept; the document name is dropped.
        /// </summary>
        public void Spool(LabelRaster raster, string printerName, string documentName) => Jobs.Add((raster, printerName));
    }
}
