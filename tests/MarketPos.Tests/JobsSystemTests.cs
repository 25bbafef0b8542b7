/*
 * Drives settings, backups, the recovery code, serial peripherals, customer-screen ads, start-up
 * steps, the delivery sync run and the activation refresh, mostly through a BridgeHost. Most tests
 * build and dispose their own host, so nothing carries over from one test to the next. Within a
 * test the calls run in order, and each depends on what earlier calls wrote. host.Ok gives the
 * JSON result of a call, and host.Error gives the message of a call that is meant to fail. Some
 * tests reach past the bridge to resolved services or static helpers to check what the bridge
 * calls left behind.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MarketPos.App;
using MarketPos.App.Bridge;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;
using MarketPos.Stubs;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MarketPos.Tests;

/// <summary>
/// Settings and status, backups, recovery code, hardware, customer screen and ads, start-up and
/// background work; through PosBridge as the App composes it.
/// </summary>
public sealed class JobsSystemTests
{
    [Fact]
    public async Task RuleWrittenInSettingsChangesWhatTheTillDoesNext()
    {
        using var host = new BridgeHost();
        // The product is added straight through the repository with a price of zero. The first
        // scan therefore fails with a message starting Fiyati olmayan, and writing
        // kural.sifir_fiyat = 1 lets the same scan through.
        host.Get<ProductRepository>().Insert(new Product { Barcode = "2000000000015", Name = "Poset", PriceCents = 0, VatRate = 20 });
        Assert.StartsWith("Fiyati olmayan", await host.Error("sepet.barkod", new { barkod = "2000000000015" }));

        // ayar.yaz answers with the settings view, so sifirFiyat can be read from its result
        // without a separate ayar.oku.
        var settings = await host.Ok("ayar.yaz", new { anahtar = "kural.sifir_fiyat", deger = "1" });
        await host.Ok("sepet.barkod", new { barkod = "2000000000015" });

        Assert.Equal("1", settings.GetProperty("sifirFiyat").GetString());
        // A paper width of 70 is refused, and the read that follows still shows the width at 80.
        Assert.StartsWith("Desteklenmeyen kagit", await host.Error("ayar.yaz", new { anahtar = "yazici.kagit", deger = "70" }));
        Assert.Equal(80, (await host.Ok("ayar.oku")).GetProperty("kagitGenislik").GetInt32());
    }

    [Fact]
    public async Task BackupTakenIsRestoredOverLaterChanges()
    {
        using var host = new BridgeHost();
        await host.Ok("ayar.yaz", new { anahtar = "magaza.adres", deger = "Eski adres" });
        // yedek.al returns an array, and the yol of its first entry is the path of the backup just
        // written, taken while the address is still Eski adres.
        var backup = (await host.Ok("yedek.al"))[0].GetProperty("yol").GetString();
        await host.Ok("ayar.yaz", new { anahtar = "magaza.adres", deger = "Yeni adres" });

        // A path to a file that is not a backup is refused with a fixed message.
        Assert.Equal("Gecersiz yedek dosyasi.", await host.Error("yedek.geriYukle", new { yol = Path.Combine(host.Folder, "baska.db") }));
        // Restoring puts the backed-up address back over the later one. The result names a safety
        // backup whose name contains geri-yukleme-oncesi, so yedek.liste then counts 2: the backup
        // taken and the one made just before restoring.
        var restored = await host.Ok("yedek.geriYukle", new { yol = backup });

        Assert.Equal("Eski adres", (await host.Ok("ayar.oku")).GetProperty("adres").GetString());
        Assert.Contains("geri-yukleme-oncesi", restored.GetProperty("guvenlikYedegi").GetString());
        Assert.Equal(2, (await host.Ok("yedek.liste")).GetArrayLength());
    }

    [Fact]
    public async Task RecoveryCodeOpensABackupWithoutTheDataKeyFile()
    {
        using var host = new BridgeHost();
        // kurtarma.onayla is refused until kurtarma.kur has produced a code. The order kur, then
        // onayla, is what makes kurtarma.durum report tamamlandi.
        Assert.Equal("Once kurtarma kodu olusturulmali.", await host.Error("kurtarma.onayla"));
        var kod = (await host.Ok("kurtarma.kur")).GetProperty("kod").GetString()!;
        await host.Ok("kurtarma.onayla");
        await host.Ok("ayar.yaz", new { anahtar = "magaza.adres", deger = "Kurtarilan adres" });
        // The backup is taken after the code exists and holds the address written just before it.
        var backup = (await host.Ok("yedek.al"))[0].GetProperty("yol").GetString()!;

        Assert.True((await host.Ok("kurtarma.durum")).GetProperty("tamamlandi").GetBoolean());
        // A second kurtarma.kur is refused once a code is in place.
        Assert.StartsWith("Kurtarma kodu zaten", await host.Error("kurtarma.kur"));
        // The code together with the envelope file at host.ZarfYolu yields the same data key the
        // host runs with.
        Assert.Equal(host.Key, KurtarmaDeposu.Kurtar(kod, host.ZarfYolu));
        var opened = Path.Combine(host.Folder, "acilan.db");
        // The backup is decrypted with only the code into a new path, which a fresh Database then
        // reads.
        BackupService.DecryptFileWithRecoveryCode(backup, opened, kod);
        Assert.Equal("Kurtarilan adres", new SettingsRepository(new Database(opened)).Get("magaza.adres"));
    }

    // Through socat pseudo-terminals; without socat it returns at once
    [Fact]
    public async Task PeripheralsConnectOnTheConfiguredSerialPorts()
    {
        if (!SerialDeviceStub.Available) return;
        // One device plays the scale and one the pole display. Each gives a port name to write
        // into settings, and both are disposed after the host.
        using var scale = new SerialDeviceStub();
        using var pole = new SerialDeviceStub();
        using var host = new BridgeHost();
        Assert.Equal(JsonValueKind.Array, (await host.Ok("donanim.portlar")).ValueKind);
        await host.Ok("ayar.yaz", new { anahtar = "terazi.port", deger = scale.PortName });
        // Pointing the display at a path that does not exist makes donanim.bagla report ekran
        // false rather than failing the call.
        await host.Ok("ayar.yaz", new { anahtar = "musteri_ekran.port", deger = Path.Combine(host.Folder, "yok") });
        Assert.False((await host.Ok("donanim.bagla")).GetProperty("ekran").GetBoolean());

        await host.Ok("ayar.yaz", new { anahtar = "musteri_ekran.port", deger = pole.PortName });
        var connected = await host.Ok("donanim.bagla");

        Assert.True(connected.GetProperty("terazi").GetBoolean());
        Assert.True(connected.GetProperty("ekran").GetBoolean());
        Assert.True((await host.Ok("sistem.durum")).GetProperty("terazi").GetBoolean());
        // The idle MARKET screen reaches the device asynchronously, so the test waits up to 5000
        // ms before asserting.
        SpinWait.SpinUntil(() => Encoding.ASCII.GetString(pole.Received).Contains("MARKET"), 5000);
        Assert.Contains("MARKET", Encoding.ASCII.GetString(pole.Received));

        // The till drives the pole display: each line added, the total once paid, the change, idle when emptied.
        var products = host.Get<ProductRepository>();
        // Kola at 3000 and Biskuvi at 1000 make 4000. Paid with 5000 received, that leaves 1000,
        // which shows as PARA USTU 10,00.
        products.Insert(new Product { Name = "Kola", Barcode = "8690000000011", PriceCents = 3000, VatRate = 10 });
        long biskuvi = products.Insert(new Product { Name = "Biskuvi", Barcode = "8690000000028", PriceCents = 1000, VatRate = 10 });
        await host.Ok("sepet.barkod", new { barkod = "8690000000011" });
        // miktarMilli 1000 is one unit, because quantities are kept in thousandths.
        await host.Ok("sepet.urunEkle", new { urunId = biskuvi, miktarMilli = 1000 });
        await host.Ok("sepet.odemeEkle", new { odemeTipi = (int)PaymentKind.Cash, tutarKurus = 4000, alinanKurus = 5000 });
        // After the close, the next scan shows Kola again, and sepet.temizle brings back the idle
        // MARKET screen.
        await host.Ok("sepet.kapat", new { });
        await host.Ok("sepet.barkod", new { barkod = "8690000000011" });
        await host.Ok("sepet.temizle", new { });
        // Splits what the display received on form feeds and collapses runs of spaces. A name and
        // price padded apart, such as Kola and 30,00, becomes Kola 30,00.
        string[] Screens() => Encoding.ASCII.GetString(pole.Received).Split('\f', StringSplitOptions.RemoveEmptyEntries)
            .Select(screen => string.Join(' ', screen.Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToArray();
        // Seven screens are expected, so the wait ends once seven have arrived or 5000 ms have
        // passed.
        SpinWait.SpinUntil(() => Screens().Length >= 7, 5000);
        Assert.Equal(["MARKET", "Kola 30,00", "Biskuvi 10,00", "TOPLAM 40,00", "PARA USTU 10,00", "Kola 30,00", "MARKET"], Screens());
    }

    [Fact]
    public async Task AdsAreOrderedAndWindowedBesideTheCustomerCart()
    {
        using var host = new BridgeHost();
        var store = host.Get<CustomerScreenAdStore>();
        var ads = host.Get<CustomerScreenAdRepository>();
        var png = Path.Combine(host.Folder, "reklam.png");
        // Each store.Add keeps its own file for the ad, as the single file left in the store
        // folder after one deletion shows.
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // What musteriEkran.reklam.ekle does with each file chosen in its dialog.
        var first = ads.Add(store.Add(png), DateTime.UtcNow);
        var second = ads.Add(store.Add(png), DateTime.UtcNow);

        // sirala takes the ids in the wanted order, so second comes before first in later lists.
        await host.Ok("musteriEkran.reklam.sirala", new { idler = new[] { second, first } });
        // An end date before the start date is refused with a message beginning Bitis tarihi.
        Assert.StartsWith("Bitis tarihi", await host.Error("musteriEkran.reklam.pencere", new { id = first, baslangic = "2026-02-01", bitis = "2026-01-01" }));
        // pencere answers with the whole ad list, in which first now sits at index 1 carrying its
        // end date.
        var list = (await host.Ok("musteriEkran.reklam.pencere", new { id = first, baslangic = "2026-01-01", bitis = "2026-01-31" })).GetProperty("reklamlar");
        await host.Ok("musteriEkran.reklam.sil", new { id = second });

        Assert.Equal([second, first], list.EnumerateArray().Select(ad => ad.GetProperty("id").GetInt64()));
        Assert.Equal("2026-01-31", list[1].GetProperty("bitis").GetString());
        // Deleting second leaves one file in the store folder, so deleting an ad also removes the
        // file kept for it.
        Assert.Single(Directory.GetFiles(store.Folder));
        host.Get<ProductRepository>().Insert(new Product { Barcode = "2000000000022", Name = "Cay", PriceCents = 5000, VatRate = 1 });
        await host.Ok("sepet.barkod", new { barkod = "2000000000022" });
        // musteriEkran.sepet reports the current cart: Cay at 5000 kurus shows as 50,00.
        var screen = await host.Ok("musteriEkran.sepet");
        Assert.Equal("Cay", screen.GetProperty("satirlar")[0].GetProperty("ad").GetString());
        Assert.Equal("50,00", screen.GetProperty("toplam").GetString());
    }

    [Fact]
    public async Task StartUpStepsRunOnceOnANewDatabase()
    {
        using var host = new BridgeHost();
        // Start runs on a new database and seeds payment methods and products. Their counts are
        // taken before Prepare and Start run a second time.
        AppComposition.Start(host.Services);
        var methods = (await host.Ok("odeme.araclar")).GetProperty("yontemler").GetArrayLength();
        var products = host.Get<ProductRepository>().Count();

        AppComposition.Prepare(host.Services);
        AppComposition.Start(host.Services);

        Assert.True(methods > 0 && products > 0);
        // The counts match after the second run, so the seeding is not repeated.
        Assert.Equal(methods, (await host.Ok("odeme.araclar")).GetProperty("yontemler").GetArrayLength());
        Assert.Equal(products, host.Get<ProductRepository>().Count());
        Assert.Equal("MARKET POS", (await host.Ok("ayar.oku")).GetProperty("ad").GetString());
        // Only one backup exists after two starts, and its name ends in -gunluk.db.
        Assert.EndsWith("-gunluk.db", Assert.Single((await host.Ok("yedek.liste")).EnumerateArray()).GetProperty("ad").GetString());
    }

    // The run DeliverySyncTimer makes every two minutes
    [Fact]
    public async Task DeliveryRunFetchesNewTrendyolGoPackagesOnce()
    {
        // The settings written below carry the same supplier id, key and secret the server is
        // built with, and tgo.base_url points the service at it.
        using var tgo = new TrendyolGoStub("1001", "anahtar", "gizli");
        // One package, with id P1 and one line, is queued for fetching.
        tgo.AddPackage("""{"id":"P1","orderDate":1767261600000,"lines":[{"barcode":"2000000000039","price":12.5,"items":[{}],"product":{"name":"Su"}}]}""");
        using var host = new BridgeHost();
        foreach (var (key, value) in new[] { ("tgo.supplier_id", "1001"), ("tgo.api_key", "anahtar"), ("tgo.api_secret", "gizli"),
                     ("tgo.executor_user", "kasa@ornek.com"), ("tgo.base_url", tgo.BaseUrl) })
            await host.Ok("ayar.yaz", new { anahtar = key, deger = value });
        // The service is taken from the host only after the settings are in place.
        var sync = host.Get<DeliverySyncService>();

        var first = await sync.RunAsync();
        // The second run fetches the same package again but counts none as new, so a package id is
        // taken in only once.
        var second = await sync.RunAsync();

        Assert.Null(first.Error);
        Assert.Equal((1, 1), (first.OrdersFetched, first.OrdersNew));
        Assert.Equal((1, 0), (second.OrdersFetched, second.OrdersNew));
    }

    // The activation check stays in force: the stand-in server refuses the refresh.
    [Fact]
    public async Task ActivationRefreshIsRefusedAndExtendsNothing()
    {
        using var server = new ActivationServerStub();
        using var http = new HttpClient();
        var now = DateTimeOffset.UtcNow;
        // The record expires ten days from now and carries the token jeton.
        var kayit = new Aktivasyon.Kayit(7, "Magaza", "kasa@ornek.com", now.AddDays(10), "jeton");

        // DenenmeliMi says a refresh should be tried for a record ten days from its expiry.
        Assert.True(AktivasyonTazele.DenenmeliMi(kayit, now));
        // A refused refresh gives null, so there is no new record to keep. The server still sees
        // exactly one request, sending the record's token as a Bearer header.
        Assert.Null(await AktivasyonTazele.SorAsync(http, server.BaseUrl, kayit, now));
        Assert.Equal("Bearer jeton", Assert.Single(server.Requests).Headers["Authorization"]);
    }
}
