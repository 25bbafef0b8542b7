/*
 * Drives the bridge end to end through BridgeHost. Each test sends a command name with an
 * anonymous payload, then checks the JSON reply or the expected error text. Every test starts from
 * HostWithProducts, a fresh host holding milk as product 1 and bread as product 2, so hard-coded
 * ids 1 and 2 refer to them. Money is in kurus (hundredths) and quantities in thousandths. The SMS
 * provider and marketplace stubs are wired in by writing their addresses and credentials into
 * SettingsRepository before the commands that use them run.
 */
using System.Globalization;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Services;
using MarketPos.Stubs;

namespace MarketPos.Tests;

/// <summary>Jobs through the bridge: customers, SMS, waste, destruction reports, cold chain, deliveries.</summary>
public sealed class JobsCustomerTests
{
    /// <summary>
    /// These barcodes are shared with the marketplace package built in Trendyol, whose milk line
    /// matches by barcode, and with SellOnAccount.
    /// </summary>
    private const string Milk = "8690000000011";
    private const string Bread = "8690000000028";

    // ------------------------------------------------------------------ one test per job

    [Fact]
    public async Task customers_are_added_found_updated_and_summed()
    {
        using var host = await HostWithProducts();
        // A one-letter name fails the two-character minimum.
        Assert.Contains("2 karakter", await host.Error("cari.ekle", new { ad = "A" }));
        var ali = await host.Ok("cari.ekle", new { ad = "Ali Veli", telefon = "05321234567", limitKurus = 100000 });
        await host.Ok("cari.ekle", new { ad = "Ayse Kaya", telefon = "05331234567" });
        long id = ali.GetProperty("id").GetInt64();

        // A phone number as the search term finds exactly that one customer.
        var byPhone = await host.Ok("cari.ara", new { terim = "05321234567" });
        Assert.Equal("Ali Veli", Assert.Single(byPhone.EnumerateArray()).GetProperty("ad").GetString());
        await host.Ok("cari.guncelle", new { id, ad = "Ali Veli Can", telefon = "05321234567", limitKurus = 50000 });
        await host.Ok("cari.smsIzin", new { id, izin = true });
        // Sells 35,00 on account, so only this customer has a balance.
        await SellOnAccount(host, id);

        // sadeceBorclu returns only debtors; the second customer never bought, so one row is left
        // and it shows the updated name.
        var found = Assert.Single((await host.Ok("cari.ara", new { sadeceBorclu = true })).EnumerateArray());
        Assert.Equal("Ali Veli Can", found.GetProperty("ad").GetString());
        Assert.True(found.GetProperty("smsOnay").GetBoolean());
        var summary = await host.Ok("cari.ozet");
        // The summary total is the single on-account sale: 2500 for milk plus 1000 for bread gives
        // 3500 kurus across one customer.
        Assert.Equal(3500, summary.GetProperty("toplamKurus").GetInt64());
        Assert.Equal(1, summary.GetProperty("adet").GetInt32());
    }

    [Fact]
    public async Task sms_batch_is_queued_and_sent_to_the_provider()
    {
        using var host = await HostWithProducts();
        using var provider = SmsProvider(host);
        long ali = await Customer(host, "Ali Veli", "05321234567", consent: true);
        long ayse = await Customer(host, "Ayse Kaya", "05331234567", consent: true);
        // A text of spaces only counts as empty, and queueing is refused.
        Assert.Contains("bos", await host.Error("sms.kuyruk", new { tur = "tanitim", metin = "  ", musteriler = new[] { ali, ayse } }));

        // The preview counts both consenting customers as recipients without queueing anything.
        var preview = await host.Ok("sms.onizle", new { tur = "tanitim", metin = "Merhaba {ad}", musteriler = new[] { ali, ayse } });
        Assert.Equal(2, preview.GetProperty("alici").GetInt32());
        var batch = (await host.Ok("sms.kuyruk", new { tur = "tanitim", metin = "Merhaba {ad}", musteriler = new[] { ali, ayse } }))
            .GetProperty("partiId").GetString();
        // The batch list shows the new batch with its two recipients.
        Assert.Equal(2, (await host.Ok("sms.partiler")).GetProperty("partiler")[0].GetProperty("alici").GetInt32());

        // Sending the named batch delivers both messages, and each queued row is then marked
        // "Gonderildi".
        var sent = await host.Ok("sms.gonder", new { parti = batch });
        Assert.Equal(2, sent.GetProperty("gonderildi").GetInt32());
        Assert.All((await host.Ok("sms.parti", new { parti = batch })).GetProperty("satirlar").EnumerateArray(),
            row => Assert.Equal("Gonderildi", row.GetProperty("durum").GetString()));
        // Local numbers are sent with the leading 0 replaced by 90, so 05321234567 goes out as
        // 905321234567. Order() makes the check independent of send order.
        Assert.Equal(new[] { "905321234567", "905331234567" }, provider.Accepted.Select(sms => sms.Number).Order());
        // Promotional messages all carry filter "12" as the stub records it; debt messages carry
        // "11", as the consent test further down shows.
        Assert.All(provider.Accepted, sms => Assert.Equal("12", sms.Filter));
    }

    [Fact]
    public async Task waste_lowers_stock_and_is_reported_by_reason()
    {
        using var host = await HostWithProducts();
        // 50000 milli is more than the 10000 in stock, so the waste entry is refused.
        Assert.Contains("daha fazlasi", await host.Error("fire.kaydet", new { urunId = 1, miktarMilli = 50000, neden = "bozulma" }));
        // 2000 milli of milk at a purchase price of 2000 kurus is 4000 kurus of waste.
        await host.Ok("fire.kaydet", new { urunId = 1, miktarMilli = 2000, neden = "bozulma", aciklama = "eksidi" });
        // 1000 milli of bread at a purchase price of 600 adds 600 kurus.
        await host.Ok("fire.kaydet", new { urunId = 2, miktarMilli = 1000, neden = "numune" });

        var report = await host.Ok("fire.rapor", new { gun = 7 });
        // The window total counts both entries, 4000 + 600. kayipKurus counts only the spoilage
        // entry, so the sample entry is excluded from the loss.
        Assert.Equal(4000 + 600, report.GetProperty("pencereKurus").GetInt64());
        Assert.Equal(4000, report.GetProperty("kayipKurus").GetInt64());
        Assert.Equal(2, report.GetProperty("neden").GetArrayLength());
        // Milk stock drops from 10000 to 8000 milli.
        Assert.Equal(8000, host.Get<ProductRepository>().FindById(1)!.StockMilli);
    }

    [Fact]
    public async Task destruction_report_is_made_from_waste_and_printed()
    {
        using var host = await HostWithProducts();
        using var printer = host.NetworkPrinter();
        await host.Ok("fire.kaydet", new { urunId = 1, miktarMilli = 2000, neden = "bozulma" });
        await host.Ok("fire.kaydet", new { urunId = 2, miktarMilli = 1000, neden = "skt" });
        await host.Ok("fire.kaydet", new { urunId = 2, miktarMilli = 1000, neden = "numune" });

        // Only two of the three waste entries are candidates; the sample entry is left out.
        var candidates = (await host.Ok("imha.adaylar")).GetProperty("kayitlar");
        Assert.Equal(2, candidates.GetArrayLength());
        // A report with no entries is refused.
        Assert.Contains("en az bir", await host.Error("imha.olustur", new { kayitlar = Array.Empty<long>(), imza1 = "Mehmet Yilmaz" }));
        await host.Ok("imha.olustur", new
        {
            kayitlar = candidates.EnumerateArray().Select(c => c.GetProperty("kayitId").GetInt64()),
            imza1 = "Mehmet Yilmaz", imza2 = "Fatma Demir", yer = "Depo", sekil = "Cop"
        });
        var report = Assert.Single(host.Get<DestructionReportRepository>().List(10));
        // The total is valued at purchase price: 2000 milli milk at 20,00 is 40,00, plus 1000
        // milli bread at 6,00, giving 46,00.
        Assert.Equal("46,00", Assert.Single((await host.Ok("imha.liste")).GetProperty("tutanaklar").EnumerateArray()).GetProperty("toplam").GetString());
        Assert.Equal(2, (await host.Ok("imha.detay", new { id = report.Id })).GetProperty("kalemler").GetArrayLength());
        // Entries used in a report stop being candidates, so the list is empty afterwards.
        Assert.Equal(0, (await host.Ok("imha.adaylar")).GetProperty("kayitlar").GetArrayLength());

        await host.Ok("imha.yazdir", new { id = report.Id });
        // The printout is found on the network printer stub by the report number.
        var printed = await BridgeHost.Printed(printer, report.ReportNo);
        Assert.Contains("IMHA TUTANAGI", printed);
        Assert.Contains("Mehmet Yilmaz", printed);
    }

    [Fact]
    public async Task cold_points_take_readings()
    {
        using var host = await HostWithProducts();
        // "soguk" is not a number, so the lower limit is rejected before the point is saved.
        Assert.Contains("Alt sinir", await host.Error("soguk.noktaKaydet", new { ad = "Sut dolabi", min = "soguk", max = "6" }));
        await host.Ok("soguk.noktaKaydet", new { ad = "Sut dolabi", min = "2", max = "6" });
        var status = await host.Ok("soguk.noktaKaydet", new { ad = "Derin dondurucu", min = "-25", max = "-18" });
        // Both new points have no reading today, so missingPoints is 2.
        Assert.Equal(2, status.GetProperty("missingPoints").GetInt32());

        await host.Ok("soguk.olcum", new { noktaId = 1, sicaklik = "4" });
        // A comma decimal is accepted and shown back as "-19,5 C".
        status = await host.Ok("soguk.olcum", new { noktaId = 2, sicaklik = "-19,5" });
        // Each point now has one reading, so none is missing.
        Assert.Equal(0, status.GetProperty("missingPoints").GetInt32());
        Assert.Equal("-19,5 C", status.GetProperty("points")[1].GetProperty("lastTemp").GetString());
        // With gun = 1 the window is today only, and both readings fall in it.
        Assert.Equal(2, (await host.Ok("soguk.kayitlar", new { gun = 1 })).GetProperty("readings").GetArrayLength());
        // soguk.durum returns the same status as the write commands, with one reading on the first
        // point.
        Assert.Equal(1, (await host.Ok("soguk.durum")).GetProperty("points")[0].GetProperty("todayCount").GetInt32());
    }

    [Fact]
    public async Task manual_and_trendyol_orders_go_through_the_till()
    {
        using var host = await HostWithProducts();
        // Milk 1000 milli (25,00) and bread 2000 milli (2 × 10,00), which is why the manual order
        // totals 45,00.
        var items = new[] { new { urunId = 1, miktarMilli = 1000 }, new { urunId = 2, miktarMilli = 2000 } };
        await host.Ok("teslimat.elleEkle", new { saglayici = "elle", no = "E-1", musteri = "Can", kalemler = items });
        // The same provider and number a second time is reported as already stored.
        Assert.Contains("zaten kayitli", await host.Error("teslimat.elleEkle", new { saglayici = "elle", no = "E-1", kalemler = items }));
        var manual = await host.Ok("teslimat.detay", new { id = 1 });
        Assert.Equal("45,00", manual.GetProperty("total").GetString());
        // The age-restricted product becomes product 3.
        await host.Ok("urun.ekle", new { ad = "Bira", barkod = "8690000000035", fiyatKurus = 5000, kdv = 1, yasSinirli = true });
        await host.Ok("teslimat.elleEkle", new { saglayici = "elle", no = "E-2", kalemler = new[] { items[0], new { urunId = 3, miktarMilli = 1000 } } });
        // The transfer fails on the age check, and the cart must be left empty again.
        Assert.Contains("Yas kontrolu", await host.Error("teslimat.sepeteAktar", new { id = 2 }));
        Assert.Empty(host.Get<SaleService>().Current.Lines);

        using var tgo = Trendyol(host);
        // After the stub is wired in, its connector reports itself as configured.
        Assert.True((await host.Ok("teslimat.durum")).GetProperty("connectors").EnumerateArray()
            .Single(c => c.GetProperty("code").GetString() == "trendyol").GetProperty("configured").GetBoolean());
        // Polling stores one new order, package P1.
        Assert.Equal(1, (await host.Ok("teslimat.cek", new { saglayici = "trendyol" })).GetProperty("ok").GetInt32());
        var order = (await host.Ok("teslimat.liste", new { sadeceAcik = true })).GetProperty("orders")
            .EnumerateArray().Single(o => o.GetProperty("externalNo").GetString() == "P1");
        long orderId = order.GetProperty("id").GetInt64();
        // The TGO-77 line exists only as a code, so it starts unmatched.
        Assert.Equal(1, order.GetProperty("unmatched").GetInt32());
        // Mapping TGO-77 to bread (product 2) matches that line; the payload also carries the
        // order id for the detail reply.
        await host.Ok("teslimat.esle", new { id = orderId, saglayici = "trendyol", kod = "TGO-77", urunId = 2 });

        await host.Ok("teslimat.sepeteAktar", new { id = orderId });
        // Moving the order to the cart also sets the stub's package status to Picking.
        Assert.Equal("Picking", tgo.StatusOf("P1"));
        // The cart is two milks at 25,00 plus one bread at 10,00 (the other bread item is
        // cancelled), which is 60,00.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = 1, tutarKurus = 6000, alinanKurus = 6000 });
        await host.Ok("sepet.kapat");
        // Closing the sale invoices the package at the stub.
        Assert.Equal("Invoiced", tgo.StatusOf("P1"));
        Assert.Equal(75.5m, tgo.Invoices["P1"]["invoiceAmount"]!.GetValue<decimal>()); // 60,00 sale + 15,50 cargo
        Assert.Equal("tamamlandi", (await host.Ok("teslimat.detay", new { id = orderId })).GetProperty("statusCode").GetString());

        var sync = await host.Ok("teslimat.senkron");
        Assert.Null(sync.GetProperty("error").GetString());
        var milk = tgo.InventoryUpdates.Last(i => i["barcode"]!.GetValue<string>() == Milk);
        // Milk stock is 10 units minus the 2 sold through P1; the manual orders never reached the
        // till.
        Assert.Equal(8, milk["stock"]!.GetValue<int>());
        // The inventory update carries the store id set in the marketplace settings.
        Assert.Equal(4711, milk["storeId"]!.GetValue<long>());
    }

    // ------------------------------------------------------------------ rules

    [Fact]
    public async Task Collection_lowers_the_balance_and_the_statement_adds_up()
    {
        using var host = await HostWithProducts();
        long id = await Customer(host, "Ali Veli", "05321234567");
        await SellOnAccount(host, id);
        // A zero collection is refused.
        Assert.Contains("sifirdan buyuk", await host.Error("cari.tahsilat", new { id, tutarKurus = 0 }));
        // The 3500 balance minus a 1000 collection leaves 2500.
        Assert.Equal(2500, (await host.Ok("cari.tahsilat", new { id, tutarKurus = 1000 })).GetProperty("bakiyeKurus").GetInt64());
        await host.Ok("cari.tahsilat", new { id, tutarKurus = 500 });

        var statement = await host.Ok("cari.ekstre", new { id });
        var rows = statement.GetProperty("items").EnumerateArray().ToList();
        // Debits count positive and collections negative: 3500 − 1000 − 500 = 2000, matching the
        // stored balance.
        long sum = rows.Sum(r => (r.GetProperty("tip").GetString() == "borc" ? 1 : -1) * Kurus(r.GetProperty("tutar")));
        Assert.Equal(2000, statement.GetProperty("customer").GetProperty("bakiyeKurus").GetInt64());
        Assert.Equal(2000, sum);
        // The first statement row shows 2000, the balance after the last collection.
        Assert.Equal(2000, Kurus(rows[0].GetProperty("bakiye")));
        Assert.Equal(2000, (await host.Ok("cari.ozet")).GetProperty("toplamKurus").GetInt64());
    }

    [Fact]
    public async Task Loyalty_points_are_earned_by_a_sale_taken_back_by_a_refund_and_spent_within_the_balance()
    {
        using var host = await HostWithProducts();
        long id = await Customer(host, "Ali Veli", "05321234567");
        // Each sale earns 4 points: 3 for milk and 1 for bread.
        long receiptNo = await SellOnAccount(host, id); // milk 3 points + bread 1 point
        await SellOnAccount(host, id);
        await host.Ok("iade.yap", new { fisNo = receiptNo, gerekce = "bozuk", satirlar = new[] { new { satir = 0, miktarMilli = 1000 } } });

        // 4 + 4 − 3 leaves 5 points.
        Assert.Equal(5, host.Get<CustomerRepository>().FindById(id)!.Points);
        // Spending 3 leaves 2.
        Assert.Equal(2, (await host.Ok("cari.puan", new { id, puan = -3, aciklama = "Hediye" })).GetProperty("bakiye").GetInt32());
        // A second spend of 3 would go below zero and is refused.
        Assert.Contains("Yetersiz puan", await host.Error("cari.puan", new { id, puan = -3 }));
        var history = (await host.Ok("cari.puanGecmis", new { id })).EnumerateArray().ToList();
        // The history is listed newest first: the spend, the refund, then the two sales.
        Assert.Equal(new[] { -3, -3, 4, 4 }, history.Select(r => r.GetProperty("puan").GetInt32()));
    }

    [Fact]
    public async Task Sms_goes_only_to_consenting_customers_and_to_overdue_debtors()
    {
        using var host = await HostWithProducts();
        using var provider = SmsProvider(host);
        long debtor = await Customer(host, "Ali Veli", "05321234567");
        long consenting = await Customer(host, "Ayse Kaya", "05331234567", consent: true);
        await Customer(host, "Veli Can", "05341234567", consent: true);
        await SellOnAccount(host, debtor);

        // Without consent the debtor cannot get a promotion. Only the consenting customer is
        // ready, and the debtor is listed with a no-consent reason.
        var promo = await host.Ok("sms.onizle", new { tur = "tanitim", metin = "Kampanya {ad}", musteriler = new[] { debtor, consenting } });
        Assert.Equal(consenting, Assert.Single(promo.GetProperty("hazir").EnumerateArray()).GetProperty("musteriId").GetInt64());
        Assert.Contains("tanitim izni yok", Assert.Single(promo.GetProperty("hatali").EnumerateArray()).GetString());
        await host.Ok("sms.kuyruk", new { tur = "tanitim", metin = "Kampanya {ad}", musteriler = new[] { debtor, consenting } });

        // The debt is fresh: not overdue at 30 days, overdue at 0 days — the same list cari.gecikmis gives.
        Assert.Equal(0, (await host.Ok("cari.gecikmis", new { gun = 30 })).GetProperty("adet").GetInt32());
        // At 30 days no debt is overdue, so a debt batch has no valid recipient.
        Assert.Contains("gecerli alici yok", await host.Error("sms.kuyruk", new { tur = "borc", metin = "{ad}: {borc}", gun = 30 }));
        // At 0 days the fresh debt counts as overdue, and the debtor is the only row.
        var overdue = (await host.Ok("cari.gecikmis", new { gun = 0 })).GetProperty("satirlar");
        Assert.Equal(debtor, Assert.Single(overdue.EnumerateArray()).GetProperty("id").GetInt64());
        // A debt message goes out without promotional consent; this queues one for the debtor.
        await host.Ok("sms.kuyruk", new { tur = "borc", metin = "{ad}: {borc} TL", gun = 0 });

        // Sending without a batch sends every pending message.
        var (sent, failed) = await host.Get<SmsService>().SendAsync(null, host.Get<HttpClient>());
        Assert.Equal((2, 0), (sent, failed));
        // Debt messages carry filter "11" and promotions "12".
        Assert.Equal(new[] { ("905321234567", "11"), ("905331234567", "12") },
            provider.Accepted.Select(sms => (sms.Number, sms.Filter)).Order());
        // {ad} and {borc} are filled in to give the name and the formatted 35,00 balance.
        Assert.Contains(provider.Accepted, sms => sms.Message == "Ali Veli: 35,00 TL");
    }

    [Fact]
    public async Task A_cold_reading_out_of_range_needs_an_action_and_counts_as_a_breach()
    {
        using var host = await HostWithProducts();
        await host.Ok("soguk.noktaKaydet", new { ad = "Derin dondurucu", min = "-25", max = "-18" });
        // -10 against -25/-18 without a note is refused as out of range.
        Assert.Contains("esik disinda", await host.Error("soguk.olcum", new { noktaId = 1, sicaklik = "-10" }));
        await host.Ok("soguk.olcum", new { noktaId = 1, sicaklik = "-20" });
        // The same reading with an action note is stored as a breach.
        var status = await host.Ok("soguk.olcum", new { noktaId = 1, sicaklik = "-10", not = "Kapak kapatildi" });

        // Only the noted reading counts; the -20 reading is in range.
        Assert.Equal(1, status.GetProperty("todayBreaches").GetInt32());
        Assert.False(status.GetProperty("points")[0].GetProperty("lastInRange").GetBoolean());
        var breaches = await host.Ok("soguk.kayitlar", new { gun = 1, sadeceAsim = true });
        Assert.Equal(1, breaches.GetProperty("ihlal").GetInt32());
        // The deviation is the distance past the upper limit: -10 − (-18) = 8,0.
        Assert.Equal("8,0 C", Assert.Single(breaches.GetProperty("readings").EnumerateArray()).GetProperty("sapma").GetString());
    }

    [Fact]
    public async Task A_delivery_order_that_cannot_be_marked_prepared_closes_with_a_warning()
    {
        using var host = await HostWithProducts();
        using var tgo = Trendyol(host);
        await host.Ok("teslimat.elleEkle", new { saglayici = "elle", no = "E-9", kalemler = new[] { new { urunId = 1, miktarMilli = 1000 } } });
        // Once cancelled, the manual order can no longer be completed.
        await host.Ok("teslimat.durumDegistir", new { id = 1, durum = "iptal" });
        Assert.Contains("sepete aktarilamaz", await host.Error("teslimat.sepeteAktar", new { id = 1 }));

        // P1 becomes order 2, after the cancelled manual order 1.
        await host.Ok("teslimat.cek", new { saglayici = "trendyol" });
        await host.Ok("teslimat.esle", new { id = 2, saglayici = "trendyol", kod = "TGO-77", urunId = 2 });
        await host.Ok("teslimat.sepeteAktar", new { id = 2 });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = 1, tutarKurus = 6000 });
        var settings = host.Get<SettingsRepository>();
        // Changing the stored secret to a value the stub does not accept makes the invoice call
        // fail at close.
        settings.Set("tgo.api_secret", "expired");
        var closed = await host.Ok("sepet.kapat");
        // The sale still closes, with a warning instead of an error; the package stays at Picking
        // and no invoice exists.
        Assert.Contains("odeme alinmaz", closed.GetProperty("warning").GetString());
        Assert.Equal("Picking", tgo.StatusOf("P1"));
        Assert.Empty(tgo.Invoices);

        // After the working secret is restored, hazirlandiTekrar sends the invoice for the linked
        // sale.
        settings.Set("tgo.api_secret", "secret");
        await host.Ok("teslimat.hazirlandiTekrar", new { id = 2 });
        Assert.Equal("Invoiced", tgo.StatusOf("P1"));
    }

    // ------------------------------------------------------------------ helpers

    private static async Task<BridgeHost> HostWithProducts()
    {
        var host = new BridgeHost();
        // Milk: price 25,00, purchase 20,00, stock 10 units, 3 loyalty points. Added first, so it
        // gets id 1.
        await host.Ok("urun.ekle", new { ad = "Sut 1L", barkod = Milk, fiyatKurus = 2500, alisKurus = 2000, kdv = 1, stokMilli = 10000, stokTakip = true, puan = 3 });
        // Bread: price 10,00, purchase 6,00, stock 20 units, 1 point, id 2.
        await host.Ok("urun.ekle", new { ad = "Ekmek", barkod = Bread, fiyatKurus = 1000, alisKurus = 600, kdv = 1, stokMilli = 20000, stokTakip = true, puan = 1 });
        return host;
    }

    private static async Task<long> Customer(BridgeHost host, string name, string phone, bool consent = false)
    {
        long id = (await host.Ok("cari.ekle", new { ad = name, telefon = phone })).GetProperty("id").GetInt64();
        // Consent is an optional second step after creation, so customers start without it.
        if (consent) await host.Ok("cari.smsIzin", new { id, izin = true });
        return id;
    }

    /// <summary>Milk and bread (35,00) sold on account to the customer.</summary>
    private static async Task<long> SellOnAccount(BridgeHost host, long customerId)
    {
        await host.Ok("sepet.musteri", new { musteriId = customerId });
        await host.Ok("sepet.barkod", new { barkod = Milk });
        await host.Ok("sepet.barkod", new { barkod = Bread });
        // Payment type 10 with the full 3500 kurus puts the whole sale on the customer's account.
        await host.Ok("sepet.odemeEkle", new { odemeTipi = 10, tutarKurus = 3500 });
        // The receipt number is returned so refund tests can refer to the sale.
        return (await host.Ok("sepet.kapat")).GetProperty("receiptNo").GetInt64();
    }

    private static SmsProviderStub SmsProvider(BridgeHost host)
    {
        // The same credentials given to the stub are written into the settings below, so the
        // bridge's SMS calls reach the stub and are accepted.
        var provider = new SmsProviderStub("market", "pw", "MARKET");
        var settings = host.Get<SettingsRepository>();
        settings.Set("sms.url", provider.Url);
        settings.Set("sms.kullanici", "market");
        settings.Set("sms.sifre", "pw");
        settings.Set("sms.baslik", "MARKET");
        return provider;
    }

    /// <summary>Trendyol Go stand-in with one package P1: two milks (by barcode) and one item known only by its code.</summary>
    private static TrendyolGoStub Trendyol(BridgeHost host)
    {
        // The settings written below point the marketplace connector at this stub with credentials
        // it accepts.
        var tgo = new TrendyolGoStub("900", "key", "secret");
        var settings = host.Get<SettingsRepository>();
        settings.Set("tgo.base_url", tgo.BaseUrl);
        settings.Set("tgo.supplier_id", "900");
        settings.Set("tgo.api_key", "key");
        settings.Set("tgo.api_secret", "secret");
        settings.Set("tgo.executor_user", "kasa@market.example");
        settings.Set("tgo.store_id", "4711");
        // P1 holds two milk items by barcode and a TGO-77 line with one of its two items
        // cancelled. totalCargo 15.5 is the cargo added to the invoice amount.
        tgo.AddPackage("""
            {"id":"P1","storeId":4711,"orderDate":1700000000000,"totalCargo":15.5,
             "customer":{"firstName":"Ece","lastName":"Su","note":"Zil calmayin"},
             "lines":[{"barcode":"8690000000011","price":"25.00","product":{"name":"Sut"},"items":[{"isCancelled":false},{"isCancelled":false}]},
                      {"barcode":"TGO-77","price":10,"product":{"name":"Ekmek"},"items":[{"isCancelled":false},{"isCancelled":true}]}]}
            """);
        return tgo;
    }

    /// <summary>
    /// Parses tr-TR text with a decimal comma back to kurus, so "35,00" gives 3500.
    /// </summary>
    private static long Kurus(JsonElement formatted) =>
        (long)(decimal.Parse(formatted.GetString()!, CultureInfo.GetCultureInfo("tr-TR")) * 100);
}
