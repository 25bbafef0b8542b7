/*
 * Runs the till's jobs through a BridgeHost: sales, parked carts, refunds, the receipt archive,
 * shifts and the drawer, the card terminal, the fiscal device, payment methods, gift vouchers and
 * reasons. The helpers at the top add products with ten units of stock, scan or sell a fixed
 * basket, sign a user in, and recognise a permission prompt. Tests chain these with bridge calls,
 * then check JSON results, repository state, or what the printer or the OKC driver received.
 * Amounts are in kurus and quantities in thousandths, so 2500 is 25,00 and 3000 is three units.
 * Each test builds and disposes its own host.
 */
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Fiscal;

namespace MarketPos.Tests;

/// <summary>Kasa isleri kopru uzerinden: satis, bekletme, iade, fis arsivi, vardiya ve kasa,
/// kart terminali, yazarkasa (OKC stand-in), odeme araclari, hediye cekleri, sebepler.</summary>
public sealed class JobsTillTests
{
    private const string Sut = "8690000000011";
    private const string Ekmek = "8690000000028";

    /// <summary>
    /// Inserts a product and returns its id. Every product starts at StockMilli 10_000 (ten units),
    /// so stock checks read as 10000 minus what was sold plus what was refunded.
    /// </summary>
    private static long Product(BridgeHost host, string barcode, string name, long priceCents, int vatRate = 10,
        Unit unit = Unit.Piece, string? code = null, int points = 0) =>
        host.Get<ProductRepository>().Insert(new Product
        {
            Name = name, Barcode = barcode, Code = code, PriceCents = priceCents, VatRate = vatRate,
            StockMilli = 10_000, Unit = unit, LoyaltyPoints = points
        });

    /// <summary>Sut 25,00 ve Ekmek 10,00 (KDV %10).</summary>
    private static (long Sut, long Ekmek) SutAndBread(BridgeHost host) =>
        (Product(host, Sut, "Sut", 2500), Product(host, Ekmek, "Ekmek", 1000));

    private static async Task ScanSutAndBread(BridgeHost host)
    {
        await host.Ok("sepet.barkod", new { barkod = Sut });
        await host.Ok("sepet.barkod", new { barkod = Ekmek });
    }

    private static long Stock(BridgeHost host, long id) => host.Get<ProductRepository>().FindById(id)!.StockMilli;

    /// <summary>
    /// A call needing a permission the signed-in user lacks does not fail. It returns an object
    /// with izinGerekli true, so these checks go through Ok rather than Error.
    /// </summary>
    private static bool AsksPermission(JsonElement result) =>
        result.ValueKind == JsonValueKind.Object && result.TryGetProperty("izinGerekli", out var izin) && izin.GetBoolean();

    /// <summary>Sut + 3 ekmek (55,00) nakit 100,00 ile kapatilir.</summary>
    private static async Task<JsonElement> SellSutAndBread(BridgeHost host)
    {
        await ScanSutAndBread(host);
        await host.Ok("sepet.miktar", new { satir = 1, miktarMilli = 3000 });
        // The 10000 cash covers 5500 and leaves 4500 change. The receipt records the payment as
        // 55,00.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 10000, alinanKurus = 10000 });
        return await host.Ok("sepet.kapat", new { });
    }

    private static async Task SignIn(BridgeHost host, UserRole role, string pin)
    {
        // The user is stored with the PIN and then signed in with it, so later calls run under
        // that role.
        host.Get<UserRepository>().Insert(new AppUser { Name = role.ToString(), Role = role }, pin);
        await host.Ok("oturum.ac", new { pin });
    }

    [Fact]
    public async Task SaleAtTheTillStoresLowersStockSendsToOkcAndPrints()
    {
        using var host = new BridgeHost();
        using var printer = host.NetworkPrinter();
        // Sut at VAT 1 falls within the device's sections, so the sale can go through the OKC.
        long sut = Product(host, Sut, "Sut", 2500, vatRate: 1);
        long peynir = Product(host, "8690000000035", "Peynir", 20000, unit: Unit.Kilogram, code: "00001");
        // Saving the OKC settings and then running okc.dene connects the device, which is why
        // closing reports mode okc.
        await host.Ok("okc.ayarKaydet", new { etkin = true, surucuYolu = "C:/okc" });
        await host.Ok("okc.dene");

        Assert.Equal("Barkod bos.", await host.Error("sepet.barkod", new { barkod = "" }));
        await host.Ok("sepet.barkod", new { barkod = Sut });
        await host.Ok("sepet.barkod", new { barkod = Sut });
        // Builds a scale barcode from prefix 27, product code 00001 (Peynir) and 00500, read as
        // 500 grams. With the EAN-13 check digit appended, it adds 0.5 kg × 20000 = 10000.
        string scale = "27" + "00001" + "00500";
        await host.Ok("sepet.barkod", new { barkod = scale + Pricing.Ean13CheckDigit(scale) });
        await host.Ok("sepet.indirim", new { indirimKurus = 500 });
        var cart = await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 20000, alinanKurus = 20000 });
        // Two Sut at 2500 plus the cheese at 10000 make 15000, and the 500 discount brings this to
        // 14500.
        Assert.Equal(14500, cart.GetProperty("toplamKurus").GetInt64());
        var closed = await host.Ok("sepet.kapat", new { yazdir = true });

        // 20000 received minus 14500 gives 5500 change.
        Assert.Equal(5500, closed.GetProperty("change").GetInt64());
        Assert.Equal("okc", closed.GetProperty("mode").GetString());
        Assert.NotNull(closed.GetProperty("okcReceiptNo").GetString());
        Assert.True(closed.GetProperty("printed").GetBoolean());
        // The printed receipt carries number 1, the same number the sale is stored under.
        Assert.Contains("FIS NO: 1", await BridgeHost.Printed(printer, "FIS NO: 1"));
        // The driver keeps each receipt it is sent; exactly one arrived, with the same 14500
        // total.
        var okcBasket = Assert.Single(((TokenOkcSurucu)host.Get<IOkcSurucu>()).Receipts).Basket;
        Assert.Equal(14500, okcBasket.TotalCents);
        Assert.Equal(14500, host.Get<SaleRepository>().FindByReceiptNo(host.Get<SettingsRepository>().TerminalId(), 1)!.TotalCents);
        // Sut stock is 10000 − 2000 = 8000, and Peynir is 10000 − 500 = 9500.
        Assert.Equal(8000, Stock(host, sut));
        Assert.Equal(9500, Stock(host, peynir));
        Assert.Empty((await host.Ok("sepet.durum")).GetProperty("satirlar").EnumerateArray());
    }

    // A sale is not closed (nor stored) while unpaid, empty, or refused by the OKC's VAT table
    [Fact]
    public async Task SaleIsNotClosedWhenEmptyUnpaidOrOutsideTheOkcVatTable()
    {
        using var host = new BridgeHost();
        // VAT 8 is not among the device's sections (0, 1, 10, 20 in the fiscal test).
        Product(host, Sut, "Sut", 2500, vatRate: 8);

        // An empty cart is refused first, then a cart with a line but no payment.
        Assert.Equal("Sepet bos.", await host.Error("sepet.kapat", new { }));
        await host.Ok("sepet.barkod", new { barkod = Sut });
        Assert.Equal("Odeme tutari yetersiz.", await host.Error("sepet.kapat", new { }));
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 2500 });
        await host.Ok("okc.ayarKaydet", new { etkin = true, surucuYolu = "C:/okc" });
        await host.Ok("okc.dene");

        // With the OKC on, the close fails on the VAT 8 line. Nothing is then stored or sent to
        // the driver, and the line stays in the cart.
        await host.Error("sepet.kapat", new { });

        Assert.Null(host.Get<SaleRepository>().FindByReceiptNo(host.Get<SettingsRepository>().TerminalId(), 1));
        Assert.Empty(((TokenOkcSurucu)host.Get<IOkcSurucu>()).Receipts);
        Assert.Single((await host.Ok("sepet.durum")).GetProperty("satirlar").EnumerateArray());
    }

    // A cashier without the permissions is asked for them at the till and at the drawer
    [Fact]
    public async Task CashierIsAskedForPermissionForPriceDiscountLineRemovalCashMovementsAndDayEnd()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        await SignIn(host, UserRole.Cashier, "1234");
        // The shift opens with a 10000 float while a cashier is signed in.
        await host.Ok("vardiya.ac", new { acilisKurus = 10000 });
        await ScanSutAndBread(host);

        // Price, discount and line removal each return a prompt instead of taking effect, so the
        // total stays at 2500 + 1000 = 3500.
        var price = await host.Ok("sepet.fiyat", new { satir = 0, birimFiyatKurus = 100 });
        Assert.True(AsksPermission(price));
        // The prompt names the permission it needs in yetki.
        Assert.Equal(Permissions.PriceOverride, price.GetProperty("yetki").GetString());
        Assert.True(AsksPermission(await host.Ok("sepet.indirim", new { indirimKurus = 100 })));
        Assert.True(AsksPermission(await host.Ok("sepet.sil", new { satir = 0 })));
        Assert.Equal(3500, (await host.Ok("sepet.durum")).GetProperty("toplamKurus").GetInt64());
        // A cash withdrawal, the day-end summary and opening the drawer prompt too. The expected
        // cash stays at the 10000 float, so the withdrawal was not recorded.
        Assert.True(AsksPermission(await host.Ok("kasa.hareket", new { tip = "cikis", tutarKurus = 500, aciklama = "banka" })));
        Assert.True(AsksPermission(await host.Ok("gunsonu.ozet", new { })));
        Assert.True(AsksPermission(await host.Ok("kasa.ac")));
        Assert.Equal(10000, (await host.Ok("vardiya.rapor")).GetProperty("beklenenKurus").GetInt64());
    }

    [Fact]
    public async Task ParkedCartResumesWithItsLinesAndEarnsTheirPoints()
    {
        using var host = new BridgeHost();
        // Sut carries 5 loyalty points and Ekmek none.
        Product(host, Sut, "Sut", 2500, points: 5);
        Product(host, Ekmek, "Ekmek", 1000);
        // An empty cart cannot be parked.
        Assert.Equal("Sepet bos.", await host.Error("beklet.al", new { etiket = "bos" }));
        await ScanSutAndBread(host);
        // Parking returns the cart's id, and the Ekmek scanned next goes into a new cart, not the
        // parked one.
        long id = (await host.Ok("beklet.al", new { etiket = "Ayse" })).GetProperty("id").GetInt64();
        await host.Ok("sepet.barkod", new { barkod = Ekmek });

        var list = await host.Ok("beklet.liste");
        Assert.Equal("Ayse", list.GetProperty("liste")[0].GetProperty("etiket").GetString());
        // Resuming brings back Sut and Ekmek at 3500, and parked reports 1.
        var resumed = await host.Ok("beklet.cagir", new { id });

        var lines = resumed.GetProperty("state").GetProperty("satirlar");
        Assert.Equal(["Sut", "Ekmek"], lines.EnumerateArray().Select(line => line.GetProperty("ad").GetString()));
        Assert.Equal(3500, resumed.GetProperty("state").GetProperty("toplamKurus").GetInt64());
        Assert.Equal(1, resumed.GetProperty("parked").GetInt32());

        // The customer is attached only after resuming. The 5 points from Sut still land on them
        // at the close, so points come from the resumed lines.
        long customer = host.Get<CustomerRepository>().Insert(new Customer { Name = "Ayse" });
        await host.Ok("sepet.musteri", new { musteriId = customer });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 3500 });
        await host.Ok("sepet.kapat", new { });
        Assert.Equal(5, host.Get<CustomerRepository>().FindById(customer)!.Points);
    }

    // Discarding a parked cart needs a reason once reasons are mandatory
    [Fact]
    public async Task DiscardingAParkedCartNeedsAReasonWhenMandatory()
    {
        using var host = new BridgeHost();
        Product(host, Sut, "Sut", 2500);
        await host.Ok("sepet.barkod", new { barkod = Sut });
        // beklet.al accepts a cart with no label.
        long id = (await host.Ok("beklet.al", new { })).GetProperty("id").GetInt64();
        // sebep.kaydet answers with all reasons in kayitlar; here the only one is the reason just
        // saved.
        long reason = (await host.Ok("sebep.kaydet", new { tip = "iptal", ad = "Musteri vazgecti" }))
            .GetProperty("kayitlar")[0].GetProperty("id").GetInt64();
        await host.Ok("sebep.zorunlulukAyarla", new { aktif = true });

        // With reasons mandatory, discarding without sebepId is refused. With the iptal reason it
        // goes through, and the list reports adet 0.
        Assert.Equal("Iptal sebebi secilmeli.", await host.Error("beklet.sil", new { id }));
        var list = await host.Ok("beklet.sil", new { id, sebepId = reason });

        Assert.Equal(0, list.GetProperty("adet").GetInt32());
    }

    [Fact]
    public async Task PartialRefundFindsTheReceiptReturnsStockAndCash()
    {
        using var host = new BridgeHost();
        var (_, ekmek) = SutAndBread(host);
        long receiptNo = (await SellSutAndBread(host)).GetProperty("receiptNo").GetInt64();

        var found = await host.Ok("iade.fisBul", new { fisNo = receiptNo });
        Assert.Equal(3000, found.GetProperty("kalemler")[1].GetProperty("maxIadeMilli").GetInt64());
        Assert.Contains("iade edilebilir miktar", await host.Error("iade.yap",
            new { fisNo = receiptNo, gerekce = "bayat", satirlar = new[] { new { satir = 1, miktarMilli = 4000 } } }));
        var refund = await host.Ok("iade.yap",
            new { fisNo = receiptNo, gerekce = "bayat", satirlar = new[] { new { satir = 1, miktarMilli = 2000 } } });

        // 2000 milli of Ekmek at 1000 per unit refunds 2000 kurus. Stock goes 10000 − 3000 + 2000
        // = 9000, leaving 1000 still refundable.
        Assert.Equal(2000, refund.GetProperty("tutarCents").GetInt64());
        Assert.Equal(9000, Stock(host, ekmek));
        Assert.Equal(1000, (await host.Ok("iade.fisBul", new { fisNo = receiptNo })).GetProperty("kalemler")[1].GetProperty("maxIadeMilli").GetInt64());
        var dayEnd = await host.Ok("gunsonu.ozet", new { });
        // The day-end summary shows the refund as 20,00 cash.
        Assert.Equal("20,00", dayEnd.GetProperty("iade").GetProperty("nakit").GetString());
        // A refund gets its own receipt number, and iade.fisBul refuses to refund that receipt.
        Assert.Equal("Bu bir iade fisi, iade edilemez.",
            await host.Error("iade.fisBul", new { fisNo = refund.GetProperty("fisNo").GetInt64() }));
    }

    // A refund needs a written reason and the refund permission; a manager's approval lets one through
    [Fact]
    public async Task RefundNeedsReasonTextAndPermissionAndApprovalLetsOneThrough()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        long receiptNo = (await SellSutAndBread(host)).GetProperty("receiptNo").GetInt64();
        // one refunds a single Ekmek. The blank gerekce check runs before any user is signed in.
        var one = new { fisNo = receiptNo, gerekce = "bayat", satirlar = new[] { new { satir = 1, miktarMilli = 1000 } } };
        Assert.Equal("Iade gerekcesi yazilmali.", await host.Error("iade.yap",
            new { fisNo = receiptNo, gerekce = " ", satirlar = one.satirlar }));
        // The manager is stored but never signed in; only their PIN is used, for approval.
        host.Get<UserRepository>().Insert(new AppUser { Name = "Mudur", Role = UserRole.Manager }, "9999");
        await SignIn(host, UserRole.Cashier, "1234");

        Assert.True(AsksPermission(await host.Ok("iade.yap", one)));
        // The manager's PIN with yetki iade lets the next refund through. The one after it prompts
        // again, so an approval covers a single call.
        await host.Ok("oturum.onay", new { pin = "9999", yetki = "iade" });
        Assert.Equal(1000, (await host.Ok("iade.yap", one)).GetProperty("tutarCents").GetInt64());
        Assert.True(AsksPermission(await host.Ok("iade.yap", one)));
    }

    [Fact]
    public async Task ReceiptArchiveDetailAndInfoInvoiceShowTheSale()
    {
        using var host = new BridgeHost();
        Product(host, Sut, "Sut", 2500, vatRate: 1);
        Product(host, Ekmek, "Ekmek", 1000, vatRate: 10);
        // The store name set directly in settings shows up as the invoice's company name.
        host.Get<SettingsRepository>().Set("magaza.ad", "KoseBasi Market");
        long customer = host.Get<CustomerRepository>().Insert(new Customer { Name = "Ali Veli" });
        // The customer is attached before scanning, so the sale and its invoice carry them.
        await host.Ok("sepet.musteri", new { musteriId = customer });
        long receiptNo = (await SellSutAndBread(host)).GetProperty("receiptNo").GetInt64();
        // Refunding one Sut adds a refund receipt, so a one-day archive counts 2, and the sale is
        // flagged hasRefund.
        await host.Ok("iade.yap", new { fisNo = receiptNo, gerekce = "bayat", satirlar = new[] { new { satir = 0, miktarMilli = 1000 } } });

        var archive = await host.Ok("fis.arsiv", new { gun = 1 });
        var detail = await host.Ok("fis.detay", new { fisNo = receiptNo });
        var invoice = await host.Ok("fis.fatura", new { fisNo = receiptNo });

        Assert.Equal(2, archive.GetProperty("total").GetInt32());
        Assert.Contains(archive.GetProperty("receipts").EnumerateArray(),
            r => r.GetProperty("receiptNo").GetInt64() == receiptNo && r.GetProperty("hasRefund").GetBoolean());
        Assert.Equal(["Sut", "Ekmek"], detail.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("name").GetString()));
        // The payment shows 55,00, the sale total, not the 100,00 handed over.
        Assert.Equal("55,00", detail.GetProperty("payments")[0].GetProperty("amount").GetString());
        Assert.Equal("KoseBasi Market", invoice.GetProperty("company").GetProperty("name").GetString());
        Assert.Equal("Ali Veli", invoice.GetProperty("customer").GetProperty("name").GetString());
        // VAT groups follow the original sale, without the refund taken off: Sut 25,00 at rate 1
        // and three Ekmek 30,00 at rate 10.
        Assert.Equal(["25,00", "30,00"], invoice.GetProperty("vatGroups").EnumerateArray().Select(g => g.GetProperty("gross").GetString()));
        Assert.Equal("Fis bulunamadi: 99", await host.Error("fis.detay", new { fisNo = 99 }));
    }

    [Fact]
    public async Task ShiftOpensTakesCashMovementsAndClosesWithACount()
    {
        using var host = new BridgeHost();
        using var printer = host.NetworkPrinter();
        SutAndBread(host);
        await host.Ok("vardiya.ac", new { acilisKurus = 10000 });
        Assert.Equal("Zaten acik bir vardiya var.", await host.Error("vardiya.ac", new { acilisKurus = 0 }));
        await SellSutAndBread(host);
        await host.Ok("kasa.hareket", new { tip = "giris", tutarKurus = 2000, aciklama = "bozuk para" });
        Assert.Equal("Aciklama yazilmali.", await host.Error("kasa.hareket", new { tip = "cikis", tutarKurus = 500, aciklama = "" }));
        // Expected cash is 10000 float + 5500 sale + 2000 paid in − 500 expense = 17000. baslik
        // files the expense under the temizlik category.
        var report = await host.Ok("kasa.hareket", new { tip = "masraf", tutarKurus = 500, aciklama = "temizlik", baslik = "temizlik" });
        // kasa.ac sends the ESC p sequence to the network printer, which the test looks for below.
        await host.Ok("kasa.ac");

        Assert.Equal(17000, report.GetProperty("beklenenKurus").GetInt64());
        Assert.Equal(1, report.GetProperty("satisFisi").GetInt32());
        Assert.Equal("temizlik", (await host.Ok("kasa.masraflar"))[0].GetProperty("kategori").GetString());
        Assert.Contains("\u001bp", await BridgeHost.Printed(printer, "\u001bp"));
        // A shift cannot close without a denomination count.
        Assert.Equal("Kupur dokumu girilmeden vardiya kapatilamaz.", await host.Error("vardiya.kapat", new { kupurler = Array.Empty<object>() }));
        // The count gives 10000 + 5000 = 15000 against 17000 expected, a difference of −2000.
        var closed = await host.Ok("vardiya.kapat", new { kupurler = new[] { new { kupurKurus = 10000, adet = 1 }, new { kupurKurus = 5000, adet = 1 } } });
        Assert.Equal(-2000, closed.GetProperty("farkKurus").GetInt64());
        Assert.False((await host.Ok("vardiya.durum")).GetProperty("acik").GetBoolean());
    }

    // The day summary splits the takings by payment kind
    [Fact]
    public async Task DaySummarySplitsCashAndCard()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        await ScanSutAndBread(host);
        // The total is 3500: card pays 2000, and 5000 cash is handed over for the remaining 1500.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.CreditCard, tutarKurus = 2000 });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 5000, alinanKurus = 5000 });
        await host.Ok("sepet.kapat", new { });

        var day = await host.Ok("gun.ozet");
        var dayEnd = await host.Ok("gunsonu.ozet", new { });

        // Cash counts as 1500, the part of the sale it paid, not the 5000 handed over.
        Assert.Equal(1500, day.GetProperty("nakitKurus").GetInt64());
        Assert.Equal(2000, day.GetProperty("kartKurus").GetInt64());
        Assert.Equal(0, day.GetProperty("digerKurus").GetInt64());
        Assert.Equal("15,00", dayEnd.GetProperty("nakitSatis").GetString());
        Assert.Equal("20,00", dayEnd.GetProperty("kasa").GetProperty("kartSatis").GetString());
    }

    [Fact]
    public async Task CardTerminalChargesAsTheSettingSays()
    {
        using var host = new BridgeHost();
        // With the terminal off, a charge is refused, and an unknown behaviour value cannot be
        // saved.
        Assert.Contains("kapali", await host.Error("odeme.kartCihaziTahsilat", new { tutarKurus = 1000 }));
        Assert.Equal("Gecersiz sahte terminal davranisi.",
            await host.Error("odeme.kartCihaziAyarKaydet", new { etkin = true, sahteDavranis = "belki" }));

        // The behaviours reddet, zamanAsimi and onayla make a charge decline, time out or succeed.
        // The first two surface in the error text.
        await host.Ok("odeme.kartCihaziAyarKaydet", new { etkin = true, sahteDavranis = "reddet" });
        Assert.Contains("reddedildi", await host.Error("odeme.kartCihaziTahsilat", new { tutarKurus = 1000 }));
        await host.Ok("odeme.kartCihaziAyarKaydet", new { etkin = true, sahteDavranis = "zamanAsimi" });
        Assert.Contains("zaman asimi", await host.Error("odeme.kartCihaziTahsilat", new { tutarKurus = 1000 }));
        var status = await host.Ok("odeme.kartCihaziAyarKaydet", new { etkin = true, sahteDavranis = "onayla" });
        var charged = await host.Ok("odeme.kartCihaziTahsilat", new { tutarKurus = 1000 });

        Assert.True(status.GetProperty("aktif").GetBoolean());
        // An approved charge returns a six-character approval code; a zero amount is refused even
        // with the terminal on.
        Assert.Equal(6, charged.GetProperty("cihazOnayi").GetString()!.Length);
        Assert.Equal("Tutar sifirdan buyuk olmali.", await host.Error("odeme.kartCihaziTahsilat", new { tutarKurus = 0 }));
    }

    [Fact]
    public async Task FiscalDeviceConnectsAndReportsItsVatSections()
    {
        using var host = new BridgeHost();
        // Before any settings exist, okc.dene answers ok false rather than an error.
        Assert.False((await host.Ok("okc.dene")).GetProperty("ok").GetBoolean());
        var saved = await host.Ok("okc.ayarKaydet", new { etkin = true, surucuYolu = "C:/okc", firmaAdi = "Kose", zamanAsimi = 5 });
        // A timeout of 5 is saved and comes back as 30.
        Assert.Equal(30, saved.GetProperty("zamanAsimi").GetInt32());

        var test = await host.Ok("okc.dene");

        Assert.True(test.GetProperty("ok").GetBoolean());
        var status = await host.Ok("okc.durum");
        Assert.True(status.GetProperty("baglandi").GetBoolean());
        Assert.Equal("TK00000001", status.GetProperty("mahalKimlik").GetString());
        // The sections are 0, 1, 10 and 20. A sale with a line at another rate, such as VAT 8
        // earlier, does not close through the device.
        Assert.Equal([0, 1, 10, 20], status.GetProperty("bolumler").EnumerateArray().Select(b => b.GetProperty("oran").GetInt32()));
    }

    [Fact]
    public async Task PaymentMethodSavedAndItsSettlementAccountBooksTheSale()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        var customers = host.Get<CustomerRepository>();
        // Only a customer marked IsSettlementAccount is listed by odeme.tahsilatCarileri, and the
        // method books to it.
        long account = customers.Insert(new Customer { Name = "Edenred", IsSettlementAccount = true });
        Assert.Equal("Kod ve ad bos olamaz.", await host.Error("odeme.aracKaydet", new { kod = "", ad = "Bos" }));

        var methods = await host.Ok("odeme.aracKaydet", new { kod = "edenred", ad = "Edenred", kategori = (int)PaymentKind.MealCard, tahsilatCarisiId = account });
        long methodId = methods.GetProperty("yontemler").EnumerateArray().Single(m => m.GetProperty("code").GetString() == "edenred").GetProperty("id").GetInt64();
        // A second method with an existing code is refused.
        Assert.Contains("Bu kod baska bir aracta kayitli", await host.Error("odeme.aracKaydet", new { kod = "edenred", ad = "Ikinci" }));
        Assert.Equal(account, Assert.Single((await host.Ok("odeme.tahsilatCarileri")).EnumerateArray()).GetProperty("id").GetInt64());
        await ScanSutAndBread(host);
        // aracId picks the saved method, so the payment line takes its name, and closing adds 3500
        // to the account's balance.
        var cart = await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.MealCard, tutarKurus = 3500, aracId = methodId });
        await host.Ok("sepet.kapat", new { });

        Assert.Equal("Edenred", cart.GetProperty("odemeler")[0].GetProperty("ad").GetString());
        Assert.Equal(3500, customers.FindById(account)!.BalanceCents);
    }

    [Fact]
    public async Task GiftVoucherPaysPartOfASale()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        // The voucher holds 2000. A zero amount and a code already in use are both refused.
        await host.Ok("hediyeCeki.olustur", new { kod = "HC-100", tutarKurus = 2000 });
        Assert.Equal("Tutar sıfırdan büyük olmalı.", await host.Error("hediyeCeki.olustur", new { kod = "HC-0", tutarKurus = 0 }));
        Assert.Contains("başka bir çekte kayıtlı", await host.Error("hediyeCeki.olustur", new { kod = "HC-100", tutarKurus = 500 }));
        Assert.True((await host.Ok("hediyeCeki.dogrula", new { kod = "HC-100" })).GetProperty("kullanilabilir").GetBoolean());

        await ScanSutAndBread(host);
        // 1500 from the voucher and 2000 cash pay the 3500. That leaves 2000 − 1500 = 500 on the
        // voucher, reported at the close and in the list.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.GiftVoucher, tutarKurus = 1500, hediyeKodu = "HC-100" });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 2000 });
        var closed = await host.Ok("sepet.kapat", new { });

        Assert.Equal(500, closed.GetProperty("giftVoucher").GetProperty("balanceCents").GetInt64());
        var listed = Assert.Single((await host.Ok("hediyeCeki.listele")).EnumerateArray());
        Assert.Equal(500, listed.GetProperty("kalanKurus").GetInt64());
        // An unknown code is refused with a message quoting it.
        Assert.Equal("Hediye çeki bulunamadı: 'YOK'.", await host.Error("hediyeCeki.dogrula", new { kod = "YOK" }));
    }

    // An expired voucher is not usable; making vouchers needs the user-admin permission
    [Fact]
    public async Task ExpiredVoucherIsNotUsableAndCashierCannotMakeVouchers()
    {
        using var host = new BridgeHost();
        // With an expiry in the past, the check reports suresiDoldu true and kullanilabilir false.
        // Creating it with no one signed in needs no approval.
        await host.Ok("hediyeCeki.olustur", new { kod = "ESKI", tutarKurus = 1000, sonKullanim = "2020-01-01T00:00:00Z" });

        var check = await host.Ok("hediyeCeki.dogrula", new { kod = "ESKI" });

        Assert.True(check.GetProperty("suresiDoldu").GetBoolean());
        Assert.False(check.GetProperty("kullanilabilir").GetBoolean());
        await SignIn(host, UserRole.Cashier, "1234");
        // Once a cashier is signed in, creating a voucher prompts instead.
        Assert.True(AsksPermission(await host.Ok("hediyeCeki.olustur", new { kod = "YENI", tutarKurus = 1000 })));
    }

    [Fact]
    public async Task ReasonsAreSavedListedByTypeAndRequiredWhenMandatory()
    {
        using var host = new BridgeHost();
        SutAndBread(host);
        // Reasons cannot be made mandatory while no active reason exists.
        Assert.Equal("Zorunluluk icin once en az bir aktif sebep tanimlanmali.", await host.Error("sebep.zorunlulukAyarla", new { aktif = true }));
        // A name made only of spaces is refused.
        Assert.Equal("Sebep adi bos olamaz.", await host.Error("sebep.kaydet", new { tip = "iptal", ad = "  " }));
        await host.Ok("sebep.kaydet", new { tip = "iptal", ad = "Yanlis okutma" });
        // Each save answers with all reasons, so both ids are read from the second result by tip.
        var all = await host.Ok("sebep.kaydet", new { tip = "indirim", ad = "Personel" });
        long iptal = all.GetProperty("kayitlar").EnumerateArray().Single(s => s.GetProperty("tip").GetString() == "iptal").GetProperty("id").GetInt64();
        long indirim = all.GetProperty("kayitlar").EnumerateArray().Single(s => s.GetProperty("tip").GetString() == "indirim").GetProperty("id").GetInt64();
        // Saving with an id renames that reason and keeps it under iptal.
        await host.Ok("sebep.kaydet", new { id = iptal, ad = "Yanlis urun" });
        Assert.Equal("Yanlis urun", (await host.Ok("sebep.aktifListe")).GetProperty("iptal")[0].GetProperty("ad").GetString());
        Assert.True((await host.Ok("sebep.zorunlulukAyarla", new { aktif = true })).GetProperty("zorunluluk").GetBoolean());
        await ScanSutAndBread(host);

        Assert.Contains("sebep secilmeli", await host.Error("sepet.sil", new { satir = 0 }));
        Assert.Contains("Sebep turu uyusmuyor", await host.Error("sepet.sil", new { satir = 0, sebepId = indirim }));
        await host.Ok("sepet.sil", new { satir = 0, sebepId = iptal });
        // Deactivating the reason drops it from the active list, and using it afterwards is
        // refused with a message containing pasif.
        await host.Ok("sebep.aktifPasif", new { id = iptal, aktif = false });
        Assert.Empty((await host.Ok("sebep.aktifListe")).GetProperty("iptal").EnumerateArray());
        Assert.Contains("pasif", await host.Error("sepet.sil", new { satir = 0, sebepId = iptal }));
    }
}
