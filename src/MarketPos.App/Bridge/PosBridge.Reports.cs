/*
 * Answers report, waste and device-settings requests for the bridge. Each method reads its
 * parameters from a JsonElement, calls the services held in the class's fields, and returns an
 * anonymous object whose money, quantity and date values are already formatted as strings. Most
 * methods first check a permission key and return PermissionResponse instead of throwing when it
 * is missing. Input errors and service failures are raised as BridgeException. Methods that change
 * state write an audit entry only after the change succeeds, then return a freshly built status or
 * list.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>Uretim kayitlari, girdi maliyeti ve satirlariyla.</summary>
    private object ProductionList(JsonElement p)
    {
        // A missing permission returns a response object rather than throwing, so the caller gets
        // a normal result it can show.
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // An absent "gun" defaults to 30, and any value is clamped to 1..365; for example, 0
        // becomes 1 and 500 becomes 365.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 365);
        // The window starts at local midnight days-1 days ago and ends at the next local midnight,
        // so days=1 covers only today and days=30 covers today plus the 29 days before it. Both
        // bounds are converted to UTC before querying.
        var start = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var end = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        // At most 100 entries are requested, and _production.Lines is called once per entry to
        // attach that entry's lines.
        return _production.List(start, end, 100)
            .Select(entry => new
            {
                id = entry.Id,
                recipe = entry.RecipeName,
                cost = Money.Format(entry.InputCostCents),
                note = entry.Note,
                user = entry.UserName,
                at = entry.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                lines = _production.Lines(entry.Id)
                    .Select(line => new
                    {
                        name = line.ProductName,
                        role = line.Role,
                        quantity = Quantity.Format(line.QuantityMilli, line.Unit) + " " +
                                   Quantity.UnitSuffix(line.Unit),
                        cost = Money.Format(line.CostCents),
                    })
                    .ToArray(),
            })
            .ToArray();
    }

    /// <summary>
    /// Tedarikciye gore son alislar — ayni urunu farkli tedarikcilerden mi
    /// aliyorsunuz, pahali olani belli.
    /// </summary>
    private object SupplierPriceComparison(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Defaults to 180 days, clamped to 7..1095, so the comparison always spans at least a
        // week.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 180), 7, 1095);
        // These bounds stay in local time and are not converted with ToUniversalTime, unlike the
        // windows of the other reports. Because start is dayEnd minus days, days=7 covers today
        // plus the six days before it.
        var dayEnd = DateTime.Now.Date.AddDays(1);
        var start = dayEnd.AddDays(-days);
        var prices = _forecasts.SupplierPrices(start, dayEnd);
        // ToDictionary throws if Products() returns the same ProductId twice; a product missing
        // from it is shown as "(silinmis urun)".
        var products = _forecasts.Products().ToDictionary(x => x.ProductId);

        // Only products bought from more than one distinct supplier name are kept, so each row has
        // something to compare.
        var rows = prices.GroupBy(row => row.ProductId)
            .Where(group => group.Select(x => x.SupplierName).Distinct().Count() > 1)
            .Select(group =>
            {
                // Groups are never empty, so MinBy and MaxBy return non-null rows. On equal
                // averages both pick the first matching row, which can be the same row, giving a
                // difference of 0.
                var cheapest = group.MinBy(x => x.AverageCents)!;
                var dearest = group.MaxBy(x => x.AverageCents)!;
                var diff = dearest.AverageCents - cheapest.AverageCents;
                // The percentage is measured against the dearest average. For example, a cheapest
                // average of 800 and a dearest of 1000 give fark=200 and farkYuzde=20.0. A dearest
                // average of 0 yields 0 and avoids a division by zero.
                return new
                {
                    urunId = group.Key,
                    urun = products.GetValueOrDefault(group.Key)?.Name ?? "(silinmis urun)",
                    ucuz = cheapest.SupplierName,
                    ucuzOrt = Money.Format(cheapest.AverageCents),
                    pahali = dearest.SupplierName,
                    pahaliOrt = Money.Format(dearest.AverageCents),
                    fark = diff,
                    farkMetin = Money.Format(diff),
                    farkYuzde = dearest.AverageCents > 0 ? Math.Round(100.0 * diff / dearest.AverageCents, 1) : 0,
                    tedarikciler = group.OrderBy(x => x.AverageCents)
                        .Select(x => new
                        {
                            supplier = x.SupplierName,
                            average = Money.Format(x.AverageCents),
                            min = Money.Format(x.MinCents),
                            max = Money.Format(x.MaxCents),
                            count = x.PurchaseCount,
                            last = x.LastPurchase.ToString("dd.MM.yyyy"),
                            isCheapest = x.SupplierName == cheapest.SupplierName,
                        })
                        .ToArray(),
                };
            })
            .OrderByDescending(row => row.farkYuzde)
            .ToArray();

        // The total adds the raw cent differences before formatting once; with no rows it formats
        // 0.
        return new { gun = days, urunler = rows, toplamFark = rows.Length != 0
            ? Money.Format(rows.Sum(row => row.fark)) : Money.Format(0) };
    }

    /// <summary>Kasiyer davranisi — iade/indirim/iptal tablosu.</summary>
    private object CashierBehaviour(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Same default of 30 and clamp of 1..365 as the production list.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 365);
        // Same local-midnight window converted to UTC, ending at the start of tomorrow.
        var start = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var end = DateTime.Now.Date.AddDays(1).ToUniversalTime();

        // Maps each user to their sale count; ToDictionary throws if ByUser returns the same user
        // twice.
        var receipts = _reports.ByUser(start, end).ToDictionary(row => row.User, row => row.SaleCount);
        // Rows come from combining these sale counts with per-user audit action counts; the row
        // fields are passed through unchanged below.
        var rows = BehaviourStats.Compare(receipts, _audit.ActionCountsByUser(start, end));
        // kisitlamaVar is true only when at least two users reach BehaviourStats.MinSales. Each
        // user in satislar is also marked with whether they reach that threshold.
        return new
        {
            gun = days,
            kisitlamaVar = receipts.Count(x => x.Value >= BehaviourStats.MinSales) >= 2,
            esik = BehaviourStats.MinSales,
            satislar = receipts
                .Select(row => new { kullanici = row.Key, fis = row.Value, kisitli = row.Value >= BehaviourStats.MinSales })
                .OrderByDescending(row => row.fis)
                .ToArray(),
            satirlar = rows.Select(row => new
            {
                kullanici = row.User, islem = IslemAdi(row.Action), adet = row.Count,
                satisAdet = row.SaleCount, oran = row.Rate, takimOrani = row.PeerRate,
                skor = row.Score, fark = row.Flagged,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Turns audit action keys into display labels; any unknown key is returned unchanged rather
    /// than dropped.
    /// </summary>
    private static string IslemAdi(string action) => action switch
    {
        "fiyat.degistir" => "Fiyat degistirme",
        "satir.indirim" => "Kalem indirimi",
        "fis.indirim" => "Fis indirimi",
        "satir.sil" => "Satir silme",
        "fis.iptal" => "Fis iptali",
        "iade" => "Iade",
        "kisit.gecersiz_kil" => "Kisitlama asimi",
        "fis.ikram" => "Ikram",
        _ => action,
    };

    /// <summary>Sepet analizi. Fis ici ikili sayim — eslik eder,
    /// nedensellik iddiasi degil.</summary>
    private object BasketAnalysis(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 365);
        var start = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var end = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        // The receipt total is the denominator for every ratio computed below.
        var receipts = _reports.ReceiptCount(start, end);
        // The two numeric arguments are passed to BasketPairs as given.
        var pairs = _reports.BasketPairs(start, end, 3, 40);

        var rows = pairs
            .Select(pair =>
            {
                // For 1000 receipts, InFirst=100, InSecond=200 and Together=40, support is 4.0 and
                // confidence is 40.0. Expected co-occurrence is 100*200/1000=20, so lift is
                // 40/20=2.0. Every zero denominator yields 0 instead of dividing.
                var support = receipts > 0 ? 100.0 * pair.Together / receipts : 0;
                var confidence = pair.InFirst > 0 ? 100.0 * pair.Together / pair.InFirst : 0;
                var expected = receipts > 0 ? pair.InFirst * (double)pair.InSecond / receipts : 0;
                var lift = expected > 0 ? pair.Together / expected : 0;
                return new
                {
                    a = pair.First,
                    b = pair.Second,
                    adet = pair.Together,
                    destek = Math.Round(support, 1),
                    guven = Math.Round(confidence, 1),
                    lift = Math.Round(lift, 2),
                };
            })
            .OrderByDescending(row => row.lift)
            .ToArray();

        return new { gun = days, fisSayisi = receipts, ciftler = rows };
    }

    /// <summary>
    /// Combines live connection state from _okc with stored settings. The defaults here match the
    /// fallbacks used when saving.
    /// </summary>
    private object OkcStatus() => new
    {
        etkin = _okc.IsEnabled,
        baglandi = _okc.IsConnected,
        mahalKimlik = _okc.FiscalId,
        surucu = _settings.GetOrDefault("okc.surucuYolu", ""),
        firma = _settings.GetOrDefault("okc.firmaAdi", "MARKETPOS"),
        zamanAsimi = _settings.GetInt("okc.zamanAsimiSn", 600),
        bolumler = _okc.Sections.Select(s => new { no = s.SectionNo, oran = s.TaxPercent / 100 }).ToArray(),
    };

    private object SaveOkcSettings(JsonElement p)
    {
        // Changing these settings needs the "kullanici" permission, not "rapor".
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // Bool(p, "etkin") is read again below to choose the audit detail text.
        _settings.Set("okc.etkin", Bool(p, "etkin") ? "1" : "0");
        _settings.Set("okc.surucuYolu", OptionalString(p, "surucuYolu")?.Trim() ?? "");
        // A blank or whitespace-only name falls back to "MARKETPOS", the same default OkcStatus
        // reads.
        _settings.Set("okc.firmaAdi", OptionalString(p, "firmaAdi")?.Trim() is { Length: > 0 } firma ? firma : "MARKETPOS");
        var timeout = (int)(OptionalLong(p, "zamanAsimi") ?? 600);
        // A missing timeout means 600, and any value is clamped to 30..3600; for example, 10 is
        // stored as "30".
        _settings.Set("okc.zamanAsimiSn", Math.Clamp(timeout, 30, 3600).ToString());
        _audit.Write("okc.ayar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            detail: Bool(p, "etkin") ? "acildi" : "kapatildi");
        // The returned status is built after the writes, so the caller sees the stored values.
        return OkcStatus();
    }

    private async Task<object> TestOkcAsync()
    {
        // No connection attempt is made while disabled, and the method performs no permission
        // check.
        if (!_okc.IsEnabled)
        {
            return new { ok = false, message = "Yazarkasa kapali. Once acin ve kaydedin." };
        }
        // The reply carries the status either way, so the screen can refresh after a failed
        // attempt too.
        var connected = await _okc.TryConnectAsync();
        return new
        {
            ok = connected,
            message = connected
                ? $"Baglandi. Mali kimlik: {_okc.FiscalId ?? "(bildirilmedi)"}, {_okc.Sections.Count} KDV kismi okundu."
                : "Baglanamadi. Surucu klasorunu ve kabloyu kontrol edin.",
            status = OkcStatus(),
        };
    }

    private object CardTerminalStatus() => new
    {
        aktif = _cardTerminal.IsEnabled,
        davranis = _settings.GetOrDefault("kartcihazi.sahteDavranis", "onayla"),
    };

    private object SaveCardTerminalSettings(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        _settings.Set("kartcihazi.etkin", Bool(p, "etkin") ? "1" : "0");
        var behavior = OptionalString(p, "sahteDavranis")?.Trim() ?? "onayla";
        // Only "onayla", "reddet" and "zamanAsimi" are accepted, and a missing value means
        // "onayla".
        if (behavior is not ("onayla" or "reddet" or "zamanAsimi"))
            throw new BridgeException("Gecersiz sahte terminal davranisi.");
        _settings.Set("kartcihazi.sahteDavranis", behavior);

        _audit.Write("kartcihazi.ayar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            detail: Bool(p, "etkin") ? "acildi" : "kapatildi");
        return CardTerminalStatus();
    }

    private async Task<object> ChargeCardTerminalAsync(JsonElement p)
    {
        // "tutarKurus" must be present and greater than zero before the terminal is called.
        var amount = Long(p, "tutarKurus");
        if (amount <= 0) throw new BridgeException("Tutar sifirdan buyuk olmali.");

        var outcome = await _cardTerminal.ChargeAsync(amount);
        // The audit entry is written for approvals and refusals alike, before the refusal is
        // thrown, so declined charges are still recorded.
        _audit.Write("kartcihazi.tahsilat", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            detail: (outcome.Approved
                ? $"onaylandi — {Money.Format(amount)} — yetki {outcome.AuthCode ?? "(yok)"}"
                : $"reddedildi — {Money.Format(amount)} — {outcome.Error}"));
        if (!outcome.Approved)
            throw new BridgeException(outcome.Error ?? "Odeme terminali islemi reddetti.");
        // Only an approved charge reaches this point; the reply returns the terminal's auth code,
        // which may be null.
        return new { ok = true, cihazOnayi = outcome.AuthCode };
    }

    private object SaveWaste(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");

        // The product must exist before any quantity check runs.
        var product = _products.FindById(Long(p, "urunId")) ??
                      throw new BridgeException("Urun bulunamadi.");
        var quantity = Long(p, "miktarMilli");
        if (quantity <= 0) throw new BridgeException("Fire miktari sifirdan buyuk olmali.");
        // The stock ceiling applies only to products with TracksStock. For example,
        // StockMilli=2000 rejects a quantity of 2500 but allows 2000.
        if (product.TracksStock && quantity > product.StockMilli)
        {
            throw new BridgeException(
                $"Elde {Quantity.Format(product.StockMilli, product.Unit)} {Quantity.UnitSuffix(product.Unit)} var; " +
                "daha fazlasi fire yazilamaz.");
        }

        var reason = String(p, "neden");
        // The reason must pass WasteReason.IsValid; its label is reused in the audit text.
        if (!WasteReason.IsValid(reason)) throw new BridgeException("Gecersiz fire nedeni.");

        (long id, long cost) saved;
        // Only ArgumentException from Save is turned into a BridgeException with the same message;
        // other exceptions propagate.
        try
        {
            saved = _waste.Save(product, quantity, reason, Trimmed(p, "aciklama"),
                _settings.TerminalId(), _session.CurrentUserId, _session.CurrentUserName);
        }
        catch (ArgumentException error)
        {
            throw new BridgeException(error.Message);
        }
        // The audit uses the id and cost returned by Save, so it runs only after the record
        // exists.
        _audit.Write("fire.kaydet", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "waste", entityId: saved.id,
            detail: $"{product.Name} — {Quantity.Format(quantity, product.Unit)} " +
                    $"({WasteReason.Label(reason)}) {Money.Format(saved.cost)}");
        return new { id = saved.id, maliyet = Money.Format(saved.cost) };
    }

    /// <summary>
    /// Imha tutanagina girebilecek firelerin listesi.
    /// </summary>
    private object DestructionCandidates(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Unlike the other reports, the upper bound here is 366 days.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 366);
        var end = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        var start = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();

        // The total cost sums CostCents over all candidates and formats 0 when the list is empty.
        var list = _destruction.Candidates(start, end);
        return new
        {
            gun = days,
            toplamMaliyet = Money.Format(list.Sum(line => line.CostCents)),
            kayitlar = list
                .Select(line => new
                {
                    kayitId = line.WasteId,
                    urun = line.ProductName,
                    miktar = Quantity.Format(line.QuantityMilli, line.Unit),
                    birim = Quantity.UnitSuffix(line.Unit),
                    maliyet = Money.Format(line.CostCents),
                    maliyetKurus = line.CostCents,
                    neden = WasteReason.Label(line.Reason),
                    aciklama = line.Note,
                    tarih = line.WastedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                })
                .ToArray(),
            imhaNedenler = WasteReason.All
                .Where(WasteReason.RequiresDestructionReport)
                .Select(WasteReason.Label)
                .ToArray(),
        };
    }

    /// <summary>
    /// Imha tutanagi kaydi; secilen fire kayitlarindan olusturulur.
    /// </summary>
    private object CreateDestructionReport(JsonElement p)
    {
        // Creating a report needs "kullanici", while listing and viewing need "rapor".
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");

        // At least one waste record id is required.
        var list = ReadLongArray(p, "kayitlar");
        if (list.Count == 0)
        {
            throw new BridgeException("Tutanaga en az bir kayit secin.");
        }
        // The first signer must have at least three characters after trimming; the other text
        // fields go through Trimmed.
        var witness1 = String(p, "imza1").Trim();
        if (witness1.Length < 3) throw new BridgeException("Tutanagi imzalayan yazilmali.");

        DestructionReport report;
        try
        {
            // The creation time passed in is local DateTime.Now.
            report = _destruction.Create(list, Trimmed(p, "yer"), Trimmed(p, "sekil"), witness1,
                Trimmed(p, "imza2"), Trimmed(p, "not"), _session.CurrentUserName, DateTime.Now);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // ArgumentException and InvalidOperationException from Create become BridgeException;
            // other exceptions propagate.
            throw new BridgeException(error.Message);
        }
        _audit.Write("imha.tutanak", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "waste_report", entityId: report.Id,
            detail: $"{report.ReportNo} — {report.LineCount} kalem, {Money.Format(report.TotalCents)}");
        // The report is already created and audited here, so a "rapor" permission response from
        // the list does not undo it.
        return DestructionReportList();
    }

    private object DestructionReportList()
    {
        // Returns at most 100 reports, as given by the argument to List.
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        return new
        {
            tutanaklar = _destruction.List(100)
                .Select(report => new
                {
                    id = report.Id,
                    rapor = report.ReportNo,
                    aralik = report.FromDate == report.ToDate
                        ? $"{report.FromDate:dd.MM.yyyy}"
                        : $"{report.FromDate:dd.MM.yyyy} - {report.ToDate:dd.MM.yyyy}",
                    kalem = report.LineCount,
                    toplam = Money.Format(report.TotalCents),
                    imza1 = report.Witness1,
                    imza2 = report.Witness2,
                    tarih = report.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                })
                .ToArray(),
        };
    }

    private object DestructionReportDetail(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var id = Long(p, "id");
        // An unknown id throws; the lines are then loaded separately by the same id.
        var report = _destruction.Find(id) ?? throw new BridgeException("Tutanak bulunamadi.");
        return new
        {
            report = report.ReportNo,
            aralik = $"{report.FromDate:dd.MM.yyyy} - {report.ToDate:dd.MM.yyyy}",
            yer = report.Place,
            sekil = report.Method,
            imza1 = report.Witness1,
            imza2 = report.Witness2,
            not_ = report.Note,
            hazirlayan = report.CreatedBy,
            tarih = report.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            toplam = Money.Format(report.TotalCents),
            kalemler = _destruction.Lines(id)
                .Select(line => new
                {
                    urun = line.ProductName,
                    miktar = Quantity.Format(line.QuantityMilli, line.Unit),
                    birim = Quantity.UnitSuffix(line.Unit),
                    maliyet = Money.Format(line.CostCents),
                    neden = WasteReason.Label(line.Reason),
                    tarih = line.WastedAt.ToLocalTime().ToString("dd.MM.yyyy"),
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// The id arrives as a parameter rather than through a JsonElement.
    /// </summary>
    private async Task<object> PrintDestructionReportAsync(long id)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var report = _destruction.Find(id) ?? throw new BridgeException("Tutanak bulunamadi.");
        // The store name falls back to "MAGAZA"; the address and tax number fall back to empty
        // strings.
        var result = await _printer.PrintDestructionReportAsync(report, _destruction.Lines(id),
            _settings.GetOrDefault("magaza.ad", "MAGAZA"), _settings.GetOrDefault("magaza.adres", ""),
            _settings.GetOrDefault("magaza.vergi_no", ""));
        // A failed print throws before auditing, so only successful prints are recorded.
        if (!result.Ok) throw new BridgeException(result.Error ?? "Yazdirilamadi.");
        _audit.Write("imha.yazdir", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "waste_report", entityId: id, detail: report.ReportNo);
        return new { ok = true };
    }
}
