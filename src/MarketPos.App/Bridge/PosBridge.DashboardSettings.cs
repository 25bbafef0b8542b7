/*
 * Handles the dashboard, report, peripheral and settings requests of the bridge. Each handler
 * reads optional values from the JSON parameter object, queries the report, sale, settings or
 * device services, and returns an anonymous object whose Turkish-named members form the reply.
 * Report handlers call CheckPermission first and return PermissionResponse without querying when
 * it fails. Day windows start at local midnight. `_reports.Daily` receives these local bounds,
 * while the hourly, category, payment and movement queries receive them converted to UTC.
 */
using System.IO.Ports;
using System.Text.Json;
using Microsoft.Win32;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>
    /// Builds a calendar for one month: per-day totals, a total, an average over days that had
    /// sales, and sums per weekday. `geri` counts months back from the current one and is clamped
    /// to 0..60, so 0 is this month and 1 is last month. The query runs from the first of that
    /// month up to the first of the next.
    /// </summary>
    private object MonthCalendar(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // A missing `geri` falls back to 0 before clamping, so a request with no parameters shows
        // the current month.
        var offset = Math.Clamp((int)(OptionalLong(p, "geri") ?? 0), 0, 60);
        var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1)
            .AddMonths(-offset);
        var end = monthStart.AddMonths(1);

        var daily = _reports.Daily(monthStart, end);
        // Shifting by 6 mod 7 turns the Sunday-first DayOfWeek into a Monday-first column index.
        // For example, Sunday (0) becomes 6 and Tuesday (2) becomes 1. The client uses this value
        // to offset the first cell of the grid.
        var firstWeekday = ((int)monthStart.DayOfWeek + 6) % 7; // Pazartesi = 0
        var monthTotal = daily.Sum(row => row.Amount);
        // Only rows with a nonzero amount count as sale days. This count is the divisor for
        // ortalamaTutar, so empty days do not pull the average down. The integer division
        // truncates, for example 1000 kurus over 3 days gives 333.
        var saleDayCount = daily.Count(row => row.Amount != 0);

        // Amounts are summed across every occurrence of a weekday in the month. Weekdays with no
        // rows are absent from the dictionary and read as 0 through GetValueOrDefault below.
        var byWeekday = daily.GroupBy(row => ((int)row.Day.DayOfWeek + 6) % 7)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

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
                kurus = row.Amount,
                tutar = Money.Format(row.Amount),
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
            enYogunKurus = daily.Count == 0 ? 0 : daily.Max(row => row.Amount),
        };
    }

    /// <summary>
    /// Produces the chart data for the last `gun` days, ending today. The result holds daily bars,
    /// axis labels, averages per weekday, top categories, 24 hourly buckets and payment totals.
    /// `gun` defaults to 14 and is clamped to 2..90.
    /// </summary>
    private object DailyChart(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 14), 2, 90);
        var today = DateTime.Now.Date;
        // The window ends at tomorrow's local midnight, so today is included. With gun=14 it
        // starts 13 days before today, which gives 14 calendar days.
        var rangeEnd = today.AddDays(1);
        var rangeStart = rangeEnd.AddDays(-days);
        // Converted bounds are used for the hourly, category and payment queries. The daily query
        // keeps the local bounds.
        var utcStart = rangeStart.ToUniversalTime();
        var utcEnd = rangeEnd.ToUniversalTime();

        var daily = _reports.Daily(rangeStart, rangeEnd);
        // The average divides by the number of rows returned, not by `gun`. Integer division drops
        // any remainder, and an empty result gives 0 rather than dividing by zero.
        var averageCents = daily.Count == 0 ? 0 : daily.Sum(row => row.Amount) / daily.Count;
        var byHour = _reports.ByHour(utcStart, utcEnd);

        return new
        {
            gunler = daily.Select(row => new
            {
                tarih = row.Day.ToString("dd.MM"),
                etiket = row.Day.ToString("dd MMMM dddd", TrCulture),
                kurus = row.Amount,
                tutar = Money.Format(row.Amount),
                hafta = row.Day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
            }).ToArray(),
            ortalamaKurus = averageCents,
            ortalamaTutar = Money.Format(averageCents),
            toplamTutar = Money.Format(daily.Sum(row => row.Amount)),
            eksenler = AxisLabels(daily.Count == 0 ? 0 : daily.Max(row => row.Amount)),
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
                    kurus = (long)group.Average(row => row.Amount),
                    tutar = Money.Format((long)group.Average(row => row.Amount)),
                })
                .OrderBy(row => row.sira)
                .ToArray(),
            kategoriler = _reports.ByCategory(utcStart, utcEnd, 12)
                .Select(row => new { ad = row.Name, kurus = row.RevenueCents, tutar = Money.Format(row.RevenueCents) })
                .ToArray(),
            saatler = Enumerable.Range(0, 24).Select(hour =>
            {
                // Every hour 0..23 is emitted so the chart always has 24 bars. An hour with no row
                // yields null here, and its values fall back to zero.
                var found = byHour.FirstOrDefault(row => row.Hour == hour);
                return new
                {
                    saat = hour.ToString("00"),
                    kurus = found?.TotalCents ?? 0L,
                    tutar = Money.Format(found?.TotalCents ?? 0L),
                    fis = found?.SaleCount ?? 0,
                };
            }).ToArray(),
            odemeler = _reports.ByPaymentKind(utcStart, utcEnd)
                .Select(row => new { tur = OdemeAdi(row.Kind), tutarKurus = row.AmountCents, tutar = Money.Format(row.AmountCents), sayi = row.Count })
                .OrderByDescending(row => row.tutarKurus)
                .ToArray(),
        };
    }

    /// <summary>
    /// Builds evenly spaced axis values from 0 up to at least maxCents, using a "nice" step. The
    /// step is a quarter of the maximum rounded up to 1, 2, 2.5, 5 or 10 times a power of ten.
    /// </summary>
    private static object[] AxisLabels(long maxCents)
    {
        // A zero or negative maximum returns a single 0 label. This also keeps Log10 below from
        // receiving a non-positive value.
        if (maxCents <= 0)
        {
            return new object[] { new { kurus = 0L, tutar = Money.Format(0) } };
        }
        // 1-2-5 * 10^k kirilimi; eksen dort parcaya bolunur.
        var raw = maxCents / 4.0;
        // Worked example: maxCents=10000 gives raw 2500, tens 1000, norm 2.5, step 2500. Worked
        // example: maxCents=9000 gives raw 2250, norm 2.25, which rounds up to 2.5, so step is
        // again 2500.
        var tens = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / tens;
        var step = (long)((norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 2.5 ? 2.5 : norm <= 5 ? 5 : 10) * tens);
        // Very small maxima truncate the step to zero. For example, maxCents=1 gives raw 0.25,
        // tens 0.1, norm 2.5, and (long)0.25 is 0. Without this guard the loop below would never
        // advance.
        if (step <= 0) step = 1;
        var list = new List<object>();
        // The loop runs one step past maxCents so the top label is at or above the tallest bar.
        // With maxCents=10000 and step 2500 it emits 0, 2500, 5000, 7500, 10000 and 12500.
        for (var value = 0L; value <= maxCents + step; value += step)
        {
            list.Add(new { kurus = value, tutar = Money.Format(value) });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Reports the latest scale reading. A disconnected scale returns only bagli=false. A connected
    /// scale with no reading yet returns tartildi=false, gramaj 0 and a null metin.
    /// </summary>
    private object ReadScale()
    {
        if (!_peripherals.ScaleConnected) return new { bagli = false };
        var last = _peripherals.LastWeight;
        // Kararsiz agirlik okunmaz.
        if (last is not null && !last.Stable) return new { bagli = true, tartildi = false, kararsiz = true };
        return new
        {
            bagli = true,
            tartildi = last is not null,
            kararsiz = false,
            gramaj = last?.WeightMilli ?? 0,
            metin = last is null ? null : Quantity.Format(last.WeightMilli, Unit.Kilogram),
        };
    }

    /// <summary>
    /// Requires the "kullanici" permission. After Connect it returns the current connection flags,
    /// so the caller sees which devices actually came up.
    /// </summary>
    private object ConnectPeripherals()
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        _peripherals.Connect();
        return new { terazi = _peripherals.ScaleConnected, ekran = _peripherals.DisplayConnected };
    }

    /// <summary>
    /// Lists stock movements for the last `gun` days (default 30, clamped 1..365), with optional
    /// product and kind filters, plus a summary for each kind.
    /// </summary>
    private object StockMovements(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 365);
        // The window spans from local midnight `gun-1` days ago up to tomorrow's local midnight,
        // converted to UTC. For example, gun=1 covers just today.
        var to = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        var from = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var productId = OptionalLong(p, "urunId");
        // An empty or whitespace `tip` becomes null through Trimmed, so it is passed on as no kind
        // filter.
        var kind = Trimmed(p, "tip");
        var limit = 500;
        var all = _reports.Movements(from, to, productId, kind, limit);
        // The summary is filtered by date and product only; the `tip` filter is not passed to it.
        var summary = _reports.MovementSummary(from, to, productId);
        // If the query yields more than `limit` rows, the list is cut to the first 500, and
        // kapsadi tells the client the list is incomplete.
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

    /// <summary>
    /// Maps stored movement kind codes to display labels. Any code not listed is shown unchanged.
    /// </summary>
    private static string MovementName(string kind) => kind switch
    {
        "satis" => "Satis",
        "alis" => "Mal girisi",
        "iade" => "Satis iadesi",
        "alis_iade" => "Alis iadesi",
        "sayim" => "Sayim duzeltmesi",
        _ => kind,
    };

    /// <summary>
    /// Returns null for a missing, empty or whitespace-only string, so callers can treat all three
    /// as "not given".
    /// </summary>
    private static string? Trimmed(JsonElement p, string name)
    {
        var value = OptionalString(p, name)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Parses a money string into kurus. Unreadable input throws a BridgeException that quotes the
    /// text. Otherwise it returns the cents together with their formatted form.
    /// </summary>
    private static object ParseMoney(string text)
    {
        var cents = Money.TryParse(text);
        if (cents is null) throw new BridgeException("Tutar okunamadi: " + text);
        return new { kurus = cents.Value, tutar = Money.Format(cents.Value) };
    }

    /// <summary>
    /// Parses a quantity into milli-units of the given unit. Unreadable input throws a
    /// BridgeException. The reply carries the milli value, its formatted text and the unit suffix.
    /// </summary>
    private static object ParseQuantity(string text, Unit unit)
    {
        var milli = Quantity.TryParse(text, unit);
        if (milli is null) throw new BridgeException("Miktar okunamadi: " + text);
        return new { milli = milli.Value, metin = Quantity.Format(milli.Value, unit), birim = Quantity.UnitSuffix(unit) };
    }

    /// <summary>
    /// Summarises today's sales from local midnight to the next midnight, both converted to UTC. It
    /// returns the receipt count and the totals for cash, credit card, meal card and all other
    /// payment kinds, plus the last receipt number for this terminal.
    /// </summary>
    private object DaySummary()
    {
        var today = DateTime.Now.Date;
        var from = today.ToUniversalTime();
        var to = today.AddDays(1).ToUniversalTime();
        // Only the sale count is taken from DailySummary. The amounts come from the payment-kind
        // breakdown below.
        var (saleCount, _) = _saleStore.DailySummary(from, to);
        var byKind = _reports.ByPaymentKind(from, to);
        long AmountOf(params PaymentKind[] kinds) => kinds.Select(kind => byKind.FirstOrDefault(r => r.Kind == kind).AmountCents).Sum();
        var cash = AmountOf(PaymentKind.Cash);
        var card = AmountOf(PaymentKind.CreditCard);
        var mealCard = AmountOf(PaymentKind.MealCard);
        var total = byKind.Sum(row => row.AmountCents);
        // The "other" amount is whatever remains of the grand total after the three named kinds.
        // Any additional PaymentKind values are therefore grouped here.
        var other = total - cash - card - mealCard;
        return new
        {
            fisSayisi = saleCount,
            nakitKurus = cash,
            nakit = Money.Format(cash),
            kartKurus = card,
            kart = Money.Format(card),
            toplulukKurus = mealCard,
            topluluk = Money.Format(mealCard),
            digerKurus = other,
            diger = Money.Format(other),
            sonFis = _saleStore.LastReceiptNo(_settings.TerminalId()),
        };
    }

    /// <summary>
    /// Gathers store, integration, device, receipt, rule and custom-field settings into one object,
    /// filling in a default for each unset key. The API key, API secret and SMS password are
    /// reported only as whether they are set, not as their values.
    /// </summary>
    private object StoreSettings() => new
    {
        ad = _settings.GetOrDefault("magaza.ad", "MAGAZA ADI"),
        adres = _settings.GetOrDefault("magaza.adres", ""),
        telefon = _settings.GetOrDefault("magaza.telefon", ""),
        kod = _settings.GetOrDefault("magaza.kod", ""),
        terminal = _settings.TerminalId(),
        tgoAktif = _connectors.All.OfType<TgoConnector>().Any(connector => connector.State.Configured),
        tgoSaglayici = _settings.GetOrDefault("tgo.supplier_id", ""),
        tgoMagaza = _settings.GetOrDefault("tgo.store_id", ""),
        agentAd = _settings.GetOrDefault("tgo.agent_name", "SelfIntegration"),
        executorUser = _settings.GetOrDefault("tgo.executor_user", ""),
        ortam = _settings.GetOrDefault("tgo.environment", "prod"),
        apiKeyVar = !string.IsNullOrWhiteSpace(_settings.Get("tgo.api_key")),
        apiSecretVar = !string.IsNullOrWhiteSpace(_settings.Get("tgo.api_secret")),
        tavanYuzde = _settings.GetInt("indirim.tavan_yuzde", 100),
        onek = _settings.GetOrDefault("terazi.barkod.onek", "27"),
        kodUzunluk = _settings.GetInt("terazi.barkod.kod_uzunluk", 5),
        degerUzunluk = _settings.GetInt("terazi.barkod.deger_uzunluk", 5),
        degerTipi = _settings.GetOrDefault("terazi.barkod.deger_tipi", "agirlik"),
        yaziciBaglanti = _settings.GetOrDefault("yazici.baglanti", ""),
        miniYazici = _settings.GetOrDefault("yazici.miniafis", ""),
        etiketYazici = _settings.GetOrDefault("yazici.etiketbarkod", ""),
        yaziciAdres = _settings.GetOrDefault("yazici.adres", ""),
        kagitGenislik = _settings.GetInt("yazici.kagit", 80),
        fisLogo = _settings.GetOrDefault("fis.logo_yolu", ""),
        ekranKlavye = _settings.GetOrDefault("ekran.klavye", "0"),
        tartiLiman = _settings.GetOrDefault("terazi.port", ""),
        tartiHiz = _settings.GetInt("terazi.baud", 9600),
        musteriPort = _settings.GetOrDefault("musteri_ekran.port", ""),
        musteriHiz = _settings.GetInt("musteri_ekran.baud", 9600),
        cekmecePort = _settings.GetOrDefault("cekmece.port", ""),
        vergiDairesi = _settings.Get("magaza.vergi_dairesi"),
        vergiNo = _settings.Get("magaza.vergi_no"),
        smsUrl = _settings.GetOrDefault("sms.url", "https://api.netgsm.com.tr/sms/send/get"),
        smsKod = _settings.Get("sms.kullanici"),
        smsBaslik = _settings.Get("sms.baslik"),
        smsSifreVar = !string.IsNullOrWhiteSpace(_settings.Get("sms.sifre")),
        sifirFiyat = _settings.GetOrDefault("kural.sifir_fiyat", "0"),
        eksiStok = SaleService.NegativeStockActionToText(SaleService.ParseNegativeStockAction(_settings.Get("kural.eksi_stok"))),
        limitAsimi = _settings.GetOrDefault("kural.limit_asimi", "onay"),
        maliyetYontemi = _settings.GetOrDefault("kural.maliyet_yontemi", "son"),
        karekod = _settings.GetOrDefault("kural.karekod", "1"),
        terazi = _settings.GetOrDefault("modul.terazi", "1"),
        tarTusu = _settings.GetOrDefault("kural.dara_sifirla", "1"),
        fisQr = _settings.GetOrDefault("fis.qr", "0"),
        fisKdv = _settings.GetOrDefault("fis.kdv_detay", "1"),
        etiketBar = _settings.GetOrDefault("etiket.barkod", "1"),
        etiketTarih = _settings.GetOrDefault("etiket.tarih", "1"),
        ozelAlan1 = _settings.GetOrDefault("urun.ozel1.baslik", ""),
        ozelAlan2 = _settings.GetOrDefault("urun.ozel2.baslik", ""),
        ozelAlan3 = _settings.GetOrDefault("urun.ozel3.baslik", ""),
        ozelAlan4 = _settings.GetOrDefault("urun.ozel4.baslik", ""),
        ozelAlan5 = _settings.GetOrDefault("urun.ozel5.baslik", ""),
        musteriOzel1 = _settings.GetOrDefault("musteri.ozel1.baslik", ""),
        musteriOzel2 = _settings.GetOrDefault("musteri.ozel2.baslik", ""),
        musteriOzel3 = _settings.GetOrDefault("musteri.ozel3.baslik", ""),
    };

    /// <summary>
    /// Returns the serial port names in sorted order. Any exception while listing ports yields an
    /// empty array instead of an error.
    /// </summary>
    private static object SerialPorts()
    {
        try { return SerialPort.GetPortNames().OrderBy(name => name).ToArray(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Lists installed printer names through System.Drawing.Printing. Any exception yields an empty
    /// array.
    /// </summary>
    private static object InstalledPrinters()
    {
        try { return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Returns a status snapshot: the configured store, the assembly version in three parts ("?"
    /// when there is none), printer and device flags, and the number of pending label entries
    /// returned for a limit of 500.
    /// </summary>
    private object SystemStatus()
    {
        var store = CurrentStore();
        return new
        {
            magaza = store is null ? null : new { store.Code, store.Name },
            surum = typeof(PosBridge).Assembly.GetName().Version?.ToString(3) ?? "?",
            yazici = _printer.IsConfigured,
            terazi = _peripherals.ScaleConnected,
            musteriEkrani = _peripherals.DisplayConnected,
            bekleyenEtiket = _labelQueue.Pending(500).Count,
        };
    }

    /// <summary>
    /// A blank or missing store code returns null without looking it up.
    /// </summary>
    private Store? CurrentStore()
    {
        var code = _settings.Get("magaza.kod");
        return string.IsNullOrWhiteSpace(code) ? null : _stores.FindByCode(code);
    }

    private object PaymentMethods() => new
    {
        yontemler = _methods.List(true).Select(row => new
        {
            row.Id, row.Code, row.Name, kategori = (int)row.Kind,
            cekmeceAcar = row.OpensDrawer, kasayaGirer = row.CountsAsCash,
            engelliyor = row.BlocksRestricted,
            komisyonBinde = row.CommissionBasisPoints, row.SettlementCustomerId,
        }).ToArray(),
    };

    /// <summary>Tahsilat hareketi icin secilebilecek carilerin listesi.</summary>
    private object SettlementAccounts() => _customers.SettlementAccounts()
        .Select(c => new { id = c.Id, ad = c.Name, bakiye = c.BalanceCents })
        .ToArray();

    /// <summary>
    /// Creates or updates a payment method after the "kullanici" permission check. It writes an
    /// audit entry and returns the refreshed method list.
    /// </summary>
    private object SavePaymentMethod(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The code is trimmed and lower-cased before saving, so codes that differ only in case or
        // surrounding spaces count as the same.
        var code = String(p, "kod").Trim().ToLowerInvariant();
        var name = String(p, "ad").Trim();
        if (code.Length == 0 || name.Length == 0) throw new BridgeException("Kod ve ad bos olamaz.");
        // Kategori defaults to 3. Values that are not defined in PaymentKind are rejected before
        // anything is saved.
        var kind = (int)(OptionalLong(p, "kategori") ?? 3);
        if (!Enum.IsDefined(typeof(PaymentKind), kind)) throw new BridgeException("Gecersiz odeme kategorisi.");
        long id;
        try
        {
            // Defaults: a missing `pasif` makes the method active, sort order falls back to 500
            // and commission to 0.
            id = _methods.Save(OptionalLong(p, "id"), code, name, (PaymentKind)kind,
                isActive: !Bool(p, "pasif"), sortOrder: (int)(OptionalLong(p, "sira") ?? 500),
                opensDrawer: Bool(p, "cekmeceAcar"), countsAsCash: Bool(p, "kasayaGirer"),
                blocksRestricted: Bool(p, "yasSinirliEngeller"),
                commissionBasisPoints: (int)(OptionalLong(p, "komisyonBinde") ?? 0),
                settlementCustomerId: OptionalLong(p, "tahsilatCarisiId"));
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
        { throw new BridgeException("Bu kod baska bir aracta kayitli: " + code); }
        // The audit entry is written only after Save succeeds, using the id that Save returned.
        this._audit.Write("odeme.arac", _settings.TerminalId(), _session.CurrentUserName,
            this._session.CurrentUserId, "payment_method", id, targetLabel: name);
        return PaymentMethods();
    }

    /// <summary>
    /// Looks up a gift voucher by its trimmed code and throws when none is found. It is usable only
    /// if its status is "active", its balance is positive and it has not expired. A voucher with no
    /// expiry date never counts as expired.
    /// </summary>
    private object VerifyGiftVoucher(JsonElement p)
    {
        var code = String(p, "kod").Trim();
        var card = _giftVouchers.FindByCode(code) ?? throw new BridgeException("Hediye çeki bulunamadı: '" + code + "'.");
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
