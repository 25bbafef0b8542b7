using System.IO.Ports;
using System.Text.Json;
using Microsoft.Win32;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private object MonthCalendar(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var offset = Math.Clamp((int)(OptionalLong(p, "geri") ?? 0), 0, 60);
        var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1)
            .AddMonths(-offset);
        var end = monthStart.AddMonths(1);

        var daily = caj.Daily(monthStart, end);
        var firstWeekday = ((int)monthStart.DayOfWeek + 6) % 7; // Pazartesi = 0
        var monthTotal = daily.Sum(row => row.Cents);
        var saleDayCount = daily.Count(row => row.Cents != 0);

        var byWeekday = daily.GroupBy(row => ((int)row.Day.DayOfWeek + 6) % 7)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Cents));

        return new
        {
            ay = monthStart.ToString("MMMM yyyy", TrCulture),
            geri = offset,
            ilkPozisyon = firstWeekday,
            gunler = daily.Select(row => new
            {
                gun = row.Day.Day,
                tarih = row.Day.ToString("dd.MM.yyyy"),
                pozisyon = ((int)row.Day.DayOfWeek + 6) % 7,
                kurus = row.Cents,
                tutar = Money.Format(row.Cents),
                gelecek = row.Day > DateTime.Now.Date,
            }).ToArray(),
            toplamKurus = monthTotal,
            toplamTutar = Money.Format(monthTotal),
            ortalamaTutar = Money.Format(saleDayCount == 0 ? 0 : monthTotal / saleDayCount),
            gunSayisi = saleDayCount,
            haftalik = Enumerable.Range(0, 7).Select(day => new
            {
                gun = day,
                ad = new[] { "Pzt", "Sal", "Car", "Per", "Cum", "Cmt", "Paz" }[day],
                kurus = byWeekday.GetValueOrDefault(day),
                tutar = Money.Format(byWeekday.GetValueOrDefault(day)),
            }).ToArray(),
            enYogunKurus = daily.Count == 0 ? 0 : daily.Max(row => row.Cents),
        };
    }

    private object DailyChart(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 14), 2, 90);
        var today = DateTime.Now.Date;
        var rangeEnd = today.AddDays(1);
        var rangeStart = rangeEnd.AddDays(-days);
        var utcStart = rangeStart.ToUniversalTime();
        var utcEnd = rangeEnd.ToUniversalTime();

        var daily = caj.Daily(rangeStart, rangeEnd);
        var averageCents = daily.Count == 0 ? 0 : daily.Sum(row => row.Cents) / daily.Count;
        var byHour = caj.ByHour(utcStart, utcEnd);

        return new
        {
            gunler = daily.Select(row => new
            {
                tarih = row.Day.ToString("dd.MM"),
                etiket = row.Day.ToString("dd MMMM dddd", TrCulture),
                kurus = row.Cents,
                tutar = Money.Format(row.Cents),
                hafta = row.Day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
            }).ToArray(),
            ortalamaKurus = averageCents,
            ortalamaTutar = Money.Format(averageCents),
            toplamTutar = Money.Format(daily.Sum(row => row.Cents)),
            eksenler = AxisLabels(daily.Count == 0 ? 0 : daily.Max(row => row.Cents)),
            gunluk = daily.GroupBy(row => row.Day.DayOfWeek)
                .Select(group => new
                {
                    sira = ((int)group.Key + 6) % 7,
                    ad = group.Key switch
                    {
                        DayOfWeek.Monday => "Pazartesi",
                        DayOfWeek.Tuesday => "Sali",
                        DayOfWeek.Wednesday => "Carsamba",
                        DayOfWeek.Thursday => "Persembe",
                        DayOfWeek.Friday => "Cuma",
                        DayOfWeek.Saturday => "Cumartesi",
                        _ => "Pazar",
                    },
                    kurus = (long)group.Average(row => row.Cents),
                    tutar = Money.Format((long)group.Average(row => row.Cents)),
                })
                .OrderBy(row => row.sira)
                .ToArray(),
            kategoriler = caj.ByCategory(utcStart, utcEnd, 12)
                .Select(row => new { ad = row.Name, kurus = row.Cents, tutar = Money.Format(row.Cents) })
                .ToArray(),
            saatler = Enumerable.Range(0, 24).Select(hour =>
            {
                var found = byHour.FirstOrDefault(row => row.Hour == hour);
                return new
                {
                    saat = hour.ToString("00"),
                    kurus = found?.TotalCents ?? 0L,
                    tutar = Money.Format(found?.TotalCents ?? 0L),
                    fis = found?.SaleCount ?? 0,
                };
            }).ToArray(),
            odemeler = caj.ByPaymentKind(utcStart, utcEnd)
                .Select(row => new { tur = OdemeAdi(row.Kind), tutarKurus = row.Cents, tutar = Money.Format(row.Cents), sayi = row.Count })
                .OrderByDescending(row => row.tutarKurus)
                .ToArray(),
        };
    }

    private static object[] AxisLabels(long maxCents)
    {
        if (maxCents <= 0)
        {
            return new object[] { new { kurus = 0L, tutar = Money.Format(0) } };
        }
        // 1-2-5 * 10^k kirilimi; eksen dort parcaya bolunur.
        var raw = maxCents / 4.0;
        var tens = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / tens;
        var step = (long)((norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 2.5 ? 2.5 : norm <= 5 ? 5 : 10) * tens);
        if (step <= 0) step = 1;
        var list = new List<object>();
        for (var value = 0L; value <= maxCents + step; value += step)
        {
            list.Add(new { kurus = value, tutar = Money.Format(value) });
        }
        return list.ToArray();
    }

    private object ReadScale()
    {
        if (!cbb.ScaleConnected) return new { bagli = false };
        var last = cbb.LastWeight;
        // Kararsiz agirlik okunmaz.
        if (last is not null && !last.Stable) return new { bagli = true, tartildi = false, kararsiz = true };
        return new
        {
            bagli = true,
            tartildi = last is not null,
            kararsiz = false,
            gramaj = last?.WeightMilli ?? 0,
            metin = last is null ? null : Quantity.Format(last.WeightMilli, Unit.KiloGram),
        };
    }

    private object ConnectPeripherals()
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        cbb.Connect();
        return new { terazi = cbb.ScaleConnected, ekran = cbb.DisplayConnected };
    }

    private object StockMovements(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 365);
        var from = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        var start = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var productId = OptionalLong(p, "urunId");
        var kind = Trimmed(p, "tip");
        var limit = 500;
        var all = caj.Movements(start, from, productId, kind, limit);
        var summary = caj.MovementSummary(start, from, productId);
        var capped = all.Count > limit;
        var movements = capped ? all.Take(limit).ToList() : all;
        return new
        {
            hareketler = movements.Select(row => new
            {
                urunId = row.ProductId,
                urun = row.ProductName,
                tip = row.Kind,
                etiket = MovementName(row.Kind),
                miktar = Quantity.Format(row.QuantityMilli, row.Unit),
                birim = Quantity.UnitSuffix(row.Unit),
                artı = row.QuantityMilli > 0,
                sonrası = Quantity.Format(row.BalanceMilli, row.Unit),
                referans = row.Reference,
                not_ = row.Note,
                tarih = row.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            }).ToArray(),
            ozet = summary.Select(row => new
            {
                tip = row.Item1,
                etiket = MovementName(row.Item1),
                miktarMilli = row.Item2,
                tutarKurus = row.Item3,
                adet = row.Item4,
            }).ToArray(),
            toplam = movements.Count,
            kapsadi = capped,
        };
    }

    private static string MovementName(string kind) => kind switch
    {
        "satis" => "Satis",
        "alis" => "Mal girisi",
        "iade" => "Satis iadesi",
        "alis_iade" => "Alis iadesi",
        "sayim" => "Sayim duzeltmesi",
        _ => kind,
    };

    private static string? Trimmed(JsonElement p, string name)
    {
        var value = OptionalString(p, name)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static object ParseMoney(string text)
    {
        var cents = Money.TryParse(text);
        if (cents is null) throw new BridgeException("Tutar okunamadi: " + text);
        return new { kurus = cents.Value, tutar = Money.Format(cents.Value) };
    }

    private static object ParseQuantity(string text, Unit unit)
    {
        var milli = Quantity.TryParse(text, unit);
        if (milli is null) throw new BridgeException("Miktar okunamadi: " + text);
        return new { milli = milli.Value, metin = Quantity.Format(milli.Value, unit), birim = Quantity.UnitSuffix(unit) };
    }

    private object DaySummary()
    {
        var today = DateTime.Now.Date;
        var from = today.ToUniversalTime();
        var to = today.AddDays(1).ToUniversalTime();
        var (saleCount, cash) = caa.DailySummary(from, to);
        var byKind = caj.ByPaymentKind(from, to);
        long K(params PaymentKind[] ks) => ks.Select(k => byKind.FirstOrDefault(r => r.Kind == k).Cents).Sum();
        var card = K(PaymentKind.Card);
        var community = K(PaymentKind.MealVoucher, PaymentKind.Ticket);
        var total = byKind.Sum(row => row.Cents);
        var other = total - card - community;
        return new
        {
            fisSayisi = saleCount,
            nakitKurus = cash,
            nakit = Money.Format(cash),
            kartKurus = card,
            kart = Money.Format(card),
            toplulukKurus = community,
            topluluk = Money.Format(community),
            digerKurus = other,
            diger = Money.Format(other),
            sonFis = caa.LastReceiptNo(cad.TerminalId()),
        };
    }

    private object StoreSettings() => new
    {
        ad = cad.GetOrDefault("magaza.ad", "MAGAZA ADI"),
        adres = cad.GetOrDefault("magaza.adres", ""),
        telefon = cad.GetOrDefault("magaza.telefon", ""),
        kod = cad.GetOrDefault("magaza.kod", ""),
        terminal = cad.TerminalId(),
        tgoAktif = cca.IsEnabled,
        tgoSaglayici = cad.GetOrDefault("tgo.supplier_id", ""),
        tgoMagaza = cad.GetOrDefault("tgo.store_id", ""),
        agentAd = cad.GetOrDefault("tgo.agent_name", "SelfIntegration"),
        executorUser = cad.GetOrDefault("tgo.executor_user", ""),
        ortam = cad.GetOrDefault("tgo.environment", "prod"),
        apiKeyVar = !string.IsNullOrWhiteSpace(cad.Get("tgo.api_key")),
        apiSecretVar = !string.IsNullOrWhiteSpace(cad.Get("tgo.api_secret")),
        tavanYuzde = cad.GetInt("indirim.tavan_yuzde", 100),
        onek = cad.GetOrDefault("terazi.barkod.onek", "27"),
        kodUzunluk = cad.GetInt("terazi.barkod.kod_uzunluk", 5),
        degerUzunluk = cad.GetInt("terazi.barkod.deger_uzunluk", 5),
        degerTipi = cad.GetOrDefault("terazi.barkod.deger_tipi", "agirlik"),
        yaziciBaglanti = cad.GetOrDefault("yazici.baglanti", ""),
        miniYazici = cad.GetOrDefault("yazici.miniafis", ""),
        etiketYazici = cad.GetOrDefault("yazici.etiketbarkod", ""),
        yaziciAdres = cad.GetOrDefault("yazici.adres", ""),
        kagitGenislik = cad.GetInt("yazici.kagit", 80),
        fisLogo = cad.GetOrDefault("fis.logo_yolu", ""),
        ekranKlavye = cad.GetOrDefault("ekran.klavye", "0"),
        tartiLiman = cad.GetOrDefault("terazi.port", ""),
        tartiHiz = cad.GetInt("terazi.baud", 9600),
        musteriPort = cad.GetOrDefault("musteri_ekran.port", ""),
        musteriHiz = cad.GetInt("musteri_ekran.baud", 9600),
        cekmecePort = cad.GetOrDefault("cekmece.port", ""),
        vergiDairesi = cad.Get("magaza.vergi_dairesi"),
        vergiNo = cad.Get("magaza.vergi_no"),
        smsUrl = cad.GetOrDefault("sms.url", "https://api.netgsm.com.tr/sms/send/get"),
        smsKod = cad.Get("sms.kullanici"),
        smsBaslik = cad.Get("sms.baslik"),
        smsSifreVar = !string.IsNullOrWhiteSpace(cad.Get("sms.sifre")),
        sifirFiyat = cad.GetOrDefault("kural.sifir_fiyat", "0"),
        eksiStok = SaleService.NegativeStockActionToText(SaleService.ParseNegativeStockAction(cad.Get("kural.eksi_stok"))),
        limitAsimi = cad.GetOrDefault("kural.limit_asimi", "onay"),
        maliyetYontemi = cad.GetOrDefault("kural.maliyet_yontemi", "son"),
        karekod = cad.GetOrDefault("kural.karekod", "1"),
        terazi = cad.GetOrDefault("modul.terazi", "1"),
        tarTusu = cad.GetOrDefault("kural.dara_sifirla", "1"),
        fisQr = cad.GetOrDefault("fis.qr", "0"),
        fisKdv = cad.GetOrDefault("fis.kdv_detay", "1"),
        etiketBar = cad.GetOrDefault("etiket.barkod", "1"),
        etiketTarih = cad.GetOrDefault("etiket.tarih", "1"),
        ozelAlan1 = cad.GetOrDefault("urun.ozel1.baslik", ""),
        ozelAlan2 = cad.GetOrDefault("urun.ozel2.baslik", ""),
        ozelAlan3 = cad.GetOrDefault("urun.ozel3.baslik", ""),
        ozelAlan4 = cad.GetOrDefault("urun.ozel4.baslik", ""),
        ozelAlan5 = cad.GetOrDefault("urun.ozel5.baslik", ""),
        musteriOzel1 = cad.GetOrDefault("musteri.ozel1.baslik", ""),
        musteriOzel2 = cad.GetOrDefault("musteri.ozel2.baslik", ""),
        musteriOzel3 = cad.GetOrDefault("musteri.ozel3.baslik", ""),
    };

    private static object SerialPorts()
    {
        try { return SerialPort.GetPortNames().OrderBy(name => name).ToArray(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private static object InstalledPrinters()
    {
        try { return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private object SystemStatus()
    {
        var store = CurrentStore();
        return new
        {
            magaza = store is null ? null : new { store.Code, store.Name },
            surum = typeof(PosBridge).Assembly.GetName().Version?.ToString(3) ?? "?",
            yazici = cao.IsConfigured,
            terazi = cbb.ScaleConnected,
            musteriEkrani = cbb.DisplayConnected,
            bekleyenEtiket = cam.Pending(500).Count,
        };
    }

    private Store? CurrentStore()
    {
        var code = cad.Get("magaza.kod");
        return string.IsNullOrWhiteSpace(code) ? null : cbm.FindByCode(code);
    }

    private object PaymentMethods() => new
    {
        yontemler = cbi.List(true).Select(row => new
        {
            row.Id, row.Code, row.Name, kategori = (int)row.Kind,
            cekmeceAcar = row.OpensDrawer, kasayaGirer = row.CountsAsCash,
            engelliyor = row.BlocksRestricted,
            komisyonBinde = row.CommissionBasisPoints, row.SettlementCustomerId,
        }).ToArray(),
    };

    /// <summary>Tahsilat hareketi icin secilebilecek carilerin listesi.</summary>
    private object SettlementAccounts() => cah.SettlementAccounts()
        .Select(c => new { id = c.Id, ad = c.Name, bakiye = c.BalanceCents })
        .ToArray();

    private object SavePaymentMethod(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var code = String(p, "kod").Trim().ToLowerInvariant();
        var name = String(p, "ad").Trim();
        if (code.Length == 0 || name.Length == 0) throw new BridgeException("Kod ve ad bos olamaz.");
        var kind = (int)(OptionalLong(p, "kategori") ?? 3);
        if (!Enum.IsDefined(typeof(PaymentKind), kind)) throw new BridgeException("Gecersiz odeme kategorisi.");
        long id;
        try
        {
            id = cbi.Save(OptionalLong(p, "id"), code, name, (PaymentKind)kind,
                active: !Bool(p, "pasif"), sort: (int)(OptionalLong(p, "sira") ?? 500),
                opensDrawer: Bool(p, "cekmeceAcar"), countsAsCash: Bool(p, "kasayaGirer"),
                blocks: Bool(p, "yasSinirliEngeller"),
                commission: (int)(OptionalLong(p, "komisyonBinde") ?? 0),
                settlementCustomer: OptionalLong(p, "tahsilatCarisiId"));
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
        { throw new BridgeException("Bu kod baska bir aracta kayitli: " + code); }
        this.ccf.Write("odeme.arac", cad.TerminalId(), cal.CurrentUserName,
            this.cal.CurrentUserId, "payment_method", id, targetLabel: name);
        return PaymentMethods();
    }

    private object VerifyGiftVoucher(JsonElement p)
    {
        var code = String(p, "kod").Trim();
        var card = cbj.FindByCode(code) ?? throw new BridgeException("Hediye çeki bulunamadı: '" + code + "'.");
        var expired = card.ExpiresAt is { } e && e < DateTime.UtcNow;
        return new
        {
            kullanilabilir = card.Status == "active" && card.BalanceCents > 0 && !expired,
            durum = card.Status,
            bakiyeKurus = card.BalanceCents,
            bakiye = Money.Format(card.BalanceCents),
            suresiDoldu = expired,
        };
    }
}
