/*
 * Serves headquarters and store-management commands from the renderer: staff rosters,
 * announcements and their read receipts, a chain-wide sales dashboard, staff assignment, store
 * access codes, replenishment suggestions, and purchase orders built from those suggestions. Each
 * handler first checks the caller's role or permission, then reads its parameters from the JSON
 * payload. It calls the chain, metrics, store, user, order or audit services and returns an
 * anonymous object with Turkish keys for the renderer. Several changing handlers write an audit
 * entry after the change. Most of them return the refreshed list, so one reply is enough for the
 * renderer to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

/// <summary>
/// HTML/JS tarafindan cagrilan yerel komut arayuzu.
/// Renderer gercek dosya sistemine, veritabanina, seri porta veya modbus cihaza
/// dogrudan erismez; istekler burada dogrulanir ve mevcut C# altyapisina iletilir.
/// </summary>
public sealed partial class PosBridge
{
    /// <summary>
    /// Turns "HH:mm" text into minutes after midnight. Blank text gives null, and an hour outside
    /// 0–23 or a minute outside 0–59 throws. For example, "8:30" gives 510, "8" gives 480, and
    /// "24:00" throws.
    /// </summary>
    private static System.Nullable<int> ParseMinute(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return default;
        // The split limit of 2 keeps everything after the first colon in parts[1]. If that part
        // does not parse as an integer, the minute becomes 0.
        string[] parts = text.Split(':', 2);
        if (!int.TryParse(parts[0], out int hour))
            throw new BridgeException("Gecersiz saat: " + text);
        int minute = parts.Length > 1 && int.TryParse(parts[1], out int m) ? m : 0;
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
            throw new BridgeException("Gecersiz saat: " + text);
        return hour * 60 + minute;
    }

    /// <summary>
    /// Only a store manager may call this, and only for a person who passes RequireOwnStaff. A
    /// blank start or end time is passed on as null.
    /// </summary>
    private object SetRoster(JsonElement p)
    {
        RequireStoreManager();
        long personnelId = Long(p, "personelId");
        RequireOwnStaff(personnelId);
        DateTime day = ParseDate(p, "tarih");
        System.Nullable<int> start = ParseMinute(OptionalString(p, "basla"));
        System.Nullable<int> end = ParseMinute(OptionalString(p, "bitir"));
        _chain.SetRoster(personnelId, day, start, end, Trimmed(p, "not"), _session.CurrentUserName);
        // The same payload is passed on to RosterGrid, so the reply is the redrawn grid for the
        // same view.
        return RosterGrid(p);
    }

    /// <summary>
    /// Lists up to 100 announcements for the current store and counts the unread ones. If no store
    /// is set, CurrentStore returns null, so magazaKodu is null and AnnouncementsFor gets a null
    /// store.
    /// </summary>
    private object StoreAnnouncements()
    {
        var store = CurrentStore();
        var items = _chain.AnnouncementsFor(store, 100);
        return new
        {
            magazaKodu = store?.Code,
            liste = items.Select(item => new
            {
                id = item.Id,
                baslik = item.Title,
                metin = item.Body,
                oncelik = item.Priority,
                olusturan = item.CreatedBy,
                tarih = item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                okundu = item.IsRead,
            }).ToArray(),
            okunmamis = items.Count(item => !item.IsRead),
        };
    }

    /// <summary>
    /// Read receipts are recorded under the store code and the current user name, so a terminal
    /// without a store code cannot mark anything. On success it returns the refreshed store
    /// announcement list.
    /// </summary>
    private object? MarkAnnouncementRead(JsonElement p)
    {
        var store = CurrentStore();
        if (store == null) throw new BridgeException("Magaza kodu tanimli degil; okundu bilgisi gonderilemez.");
        _chain.MarkAnnouncementRead(Long(p, "id"), store.Code, _session.CurrentUserName);
        return StoreAnnouncements();
    }

    /// <summary>
    /// Builds per-store and per-region sales totals for a window of days that ends today. The reply
    /// also counts stores that have no metrics in that window.
    /// </summary>
    private object? HqDashboard(JsonElement p)
    {
        RequireHeadquarters();
        int days = (int)(OptionalLong(p, "gun") ?? 30);
        // A missing, zero, negative or over-365 "gun" value falls back to 30 days.
        if (days < 1 || days > 365) days = 30;
        var to = DateTime.Now.Date;
        // The range includes both ends. With 7 days it covers today and the six days before it.
        var from = to.AddDays(-(days - 1));

        var store = CurrentStore();
        // Only the current store's metrics are rebuilt, and for at most 90 days. With days = 365
        // the rebuild covers today and the 89 days before it, while the totals still span all 365
        // days.
        if (store != null)
            _metrics.RebuildRange(store.Code, to.AddDays(-Math.Min(days, 90) + 1), to);

        var metrics = _metrics.TotalsByStore(from, to);
        var stores = _stores.List();
        // Store codes must be unique ignoring case, or ToDictionary throws.
        var byCode = stores.ToDictionary(store => store.Code, StringComparer.OrdinalIgnoreCase);
        var magazalar = metrics.Select(metric =>
        {
            // If a metrics row has no matching store, its code is used as the name, and region,
            // city and format are null.
            byCode.TryGetValue(metric.StoreCode, out var store);
            return new
            {
                magaza = metric.StoreCode,
                ad = store?.Name ?? metric.StoreCode,
                bolge = store?.Region,
                il = store?.City,
                format = store?.Format,
                ciro = Money.Format(metric.SalesCents),
                ciroKurus = metric.SalesCents,
                fis = metric.ReceiptCount,
                ortalamaSepet = Money.Format(metric.AverageBasketCents),
                brut = metric.GrossProfitCents,
                marj = metric.CostCents == 0 || metric.SalesCents == 0 ? null : (100d * metric.GrossProfitCents / metric.SalesCents).ToString("0.00", TrCulture) + "%",
                fire = Money.Format(metric.WasteCents),
                fireOran = (metric.WasteBasisPoints / 100d).ToString("0.00", TrCulture) + "%",
                fireBasis = metric.WasteBasisPoints,
                iade = Money.Format(metric.RefundCents),
                personel = metric.StaffTotal,
                izinli = metric.StaffOnLeave,
            };
        }).ToArray();
        // Regions are grouped by the region name exactly as written, and blank regions are
        // collected under "Bolgesiz". Groups are ordered by revenue in kuruş, highest first.
        var regions = magazalar
            .GroupBy(row => string.IsNullOrWhiteSpace(row.bolge) ? "Bolgesiz" : row.bolge!)
            .Select(group => new
            {
                bolge = group.Key,
                magazaSayisi = group.Count(),
                ciro = Money.Format(group.Sum(row => row.ciroKurus)),
                ciroKurus = group.Sum(row => row.ciroKurus),
                fis = group.Sum(row => row.fis),
                izinli = group.Sum(row => row.izinli),
            })
            .OrderByDescending(group => group.ciroKurus)
            .ToArray();
        // The chain totals are summed from the per-store rows. Margin is computed per store: with
        // 2500 gross profit on 10000 sales it reads "25.00%", and it is null when cost or sales is
        // zero. The waste rate divides basis points by 100, so 125 becomes "1.25%".
        return new
        {
            pencereGun = days,
            aralik = $"{from:dd.MM.yyyy} - {to:dd.MM.yyyy}",
            magazalar,
            bolgeler = regions,
            toplamCiro = Money.Format(magazalar.Sum(row => row.ciroKurus)),
            toplamFis = magazalar.Sum(row => row.fis),
            toplamIzinli = magazalar.Sum(row => row.izinli),
            magazaSayisi = magazalar.Length,
            bekleyenMagaza = stores.Count(s => !metrics.Any(m => string.Equals(m.StoreCode, s.Code, StringComparison.OrdinalIgnoreCase))),
        };
    }

    /// <summary>
    /// Lists every staff member across all stores along with the lookup data for the assignment
    /// form: store labels, role codes with their labels, distinct regions and the next staff
    /// number.
    /// </summary>
    private object HqStaff()
    {
        RequireHeadquarters();
        var staff = _chain.Staff(null);
        var usernames = _users.Usernames();
        // Store labels are keyed by store id as "code — name". Staff without a store get a null
        // store label.
        var storeNames = _stores.List().ToDictionary(store => store.Id, store => store.Code + " — " + store.Name);
        return new
        {
            magazalar = _stores.List().Select(store => new { id = store.Id, ad = store.Code + " — " + store.Name }).ToArray(),
            unvanlar = MarketPos.Domain.StoreRole.All.Select(role => new { kod = role, ad = MarketPos.Domain.StoreRole.Label(role) }).ToArray(),
            bolgeler = _stores.List().Select(store => store.Region).Where(name => !string.IsNullOrWhiteSpace(name))
                          .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.CurrentCulture).ToArray(),
            siradakiSicil = _chain.NextStaffNo(),
            personel = staff.Select(person => new
            {
                id = person.UserId,
                ad = person.Name,
                sicil = person.StaffNo,
                kullanici = usernames.GetValueOrDefault(person.UserId),
                unvan = person.StoreRole,
                unvanAd = MarketPos.Domain.StoreRole.Label(person.StoreRole),
                gorev = person.JobTitle,
                magazaId = person.StoreId,
                magaza = person.StoreId is long storeId ? storeNames.GetValueOrDefault(storeId) : null,
                bolge = person.Region,
                aktif = person.IsActive,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Validates the role before assigning. Managers and assistant managers need a store, and
    /// regional managers need a region.
    /// </summary>
    private object HqAssignStaff(JsonElement p)
    {
        RequireHeadquarters();
        long personId = Long(p, "personelId");
        string role = String(p, "unvan");
        if (!MarketPos.Domain.StoreRole.IsValid(role)) throw new BridgeException("Gecersiz unvan.");
        long? storeId = OptionalLong(p, "magazaId");
        string? region = Trimmed(p, "bolge");
        if (role is "mudur" or "mudurYardimcisi" && storeId == null)
            throw new BridgeException("Mudur ve mudur yardimcisi bir magazaya atanmalidir.");
        if (role == "bolgeYoneticisi" && string.IsNullOrWhiteSpace(region))
            throw new BridgeException("Bolge yoneticisine bir bolge atanmalidir.");
        string? personnelNo = Trimmed(p, "personelNo");
        // The store assignment is made first. The region is then set only for bolgeYoneticisi and
        // cleared (null) for any other role, so a person moved out of that role loses their
        // region.
        _chain.AssignToStore(personId, storeId, role, Trimmed(p, "gorev"), personnelNo);
        _chain.SetRegion(personId, role == "bolgeYoneticisi" ? region : null);
        // The audit summary holds the role label and the store id, or "-" when there is no store.
        _audit.Write("merkez.personelAta", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "app_user", entityId: personId, summary: MarketPos.Domain.StoreRole.Label(role) + " / magaza " + (storeId?.ToString() ?? "-"));
        return HqStaff();
    }

    /// <summary>
    /// Sets a store's access code after trimming it. Fewer than 6 characters after trimming is
    /// rejected, and the trimmed value is what gets stored.
    /// </summary>
    private object HqSetStoreCode(JsonElement p)
    {
        RequireHeadquarters();
        long storeId = Long(p, "magazaId");
        string code = String(p, "sifre");
        if (code.Trim().Length < 6) throw new BridgeException("Magaza sifresi en az 6 karakter olmali.");
        _chain.SetStoreAccessCode(storeId, code.Trim());
        // The audit summary records only that the code changed, not the code itself.
        _audit.Write("merkez.magazaSifre", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "store", entityId: storeId, summary: "sifre degistirildi");
        return new { ok = true };
    }

    /// <summary>
    /// Publishes an announcement after checking its fields. The title must be at least 3 characters
    /// and the body non-empty, both after trimming.
    /// </summary>
    private object HqPublishAnnouncement(JsonElement p)
    {
        RequireHeadquarters();
        string title = String(p, "baslik").Trim();
        string body = String(p, "metin").Trim();
        if (title.Length < 3) throw new BridgeException("Baslik en az 3 karakter olmali.");
        if (body.Length == 0) throw new BridgeException("Duyuru metni bos olamaz.");
        string target = String(p, "hedefTur");
        // Only these five target kinds are accepted. Every kind except "hepsi" also needs a
        // non-blank target value.
        if (target is not ("hepsi" or "bolge" or "sehir" or "format" or "magaza"))
            throw new BridgeException("Gecersiz hedef turu.");
        string? value = Trimmed(p, "hedefDeger");
        if (target != "hepsi" && string.IsNullOrWhiteSpace(value)) throw new BridgeException("Hedef secilmeden duyuru yayinlanamaz.");
        // Priority defaults to 0 and is clamped to 0–2 before saving, so 5 becomes 2 and -1
        // becomes 0.
        int priority = (int)(OptionalLong(p, "oncelik") ?? 0);
        long id = _chain.PublishAnnouncement(title, body, Math.Clamp(priority, 0, 2), target, value,
            OptionalDate(p, "baslangic"), OptionalDate(p, "bitis"), _session.CurrentUserName);
        _audit.Write("merkez.duyuru", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "announcement", entityId: id, summary: title);
        // Returns the headquarters announcement list, which already includes the new announcement.
        return HqAnnouncements();
    }

    /// <summary>
    /// Lists up to 200 announcements with no store filter, each with its target label, date range
    /// and reader count.
    /// </summary>
    private object HqAnnouncements()
    {
        RequireHeadquarters();
        var items = _chain.AnnouncementsFor(null, 200);
        return new
        {
            liste = items.Select(item => new
            {
                id = item.Id,
                baslik = item.Title,
                metin = item.Body,
                oncelik = item.Priority,
                hedef = item.TargetKind == "hepsi" ? "Tum magazalar" : item.TargetKind + ": " + item.TargetValue,
                baslangic = item.StartsOn?.ToString("dd.MM.yyyy"),
                bitis = item.EndsOn?.ToString("dd.MM.yyyy"),
                olusturan = item.CreatedBy,
                tarih = item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                okuyan = _chain.AnnouncementReaders(item.Id).Count,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Returns the readers of one announcement. In each reader tuple, Item1 is the store, Item2 the
    /// person and Item3 the read time, which is shown in local time.
    /// </summary>
    private object HqAnnouncementReaders(JsonElement p)
    {
        RequireHeadquarters();
        return _chain.AnnouncementReaders(Long(p, "id")).Select(reader => new
        {
            personel = reader.Item2,
            magaza = reader.Item1,
            tarih = reader.Item3.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
        }).ToArray();
    }

    /// <summary>
    /// Without the "rapor" permission it returns PermissionResponse instead of throwing. By default
    /// it uses a 28-day history window, a 10-day horizon, a 95 percent service level and no
    /// category filter.
    /// </summary>
    private object Replenishment(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var result = _replenishment.Build(
            OptionalLong(p, "pencere") is long window ? (int)window : 28,
            OptionalLong(p, "ufuk") is long horizon ? (int)horizon : 10,
            OptionalLong(p, "hizmet") is long service ? (int)service : 95,
            OptionalLong(p, "kategoriId"));
        return new
        {
            satirlar = result.Rows.Select(row => new
            {
                urunId = row.ProductId,
                ad = row.Name,
                barkod = row.Barcode,
                kod = row.Code,
                gorsel = row.Image,
                grup = row.GroupName,
                birim = Quantity.UnitSuffix(row.Unit),
                stok = Quantity.Format(row.StockMilli, row.Unit),
                stokMilli = row.StockMilli,
                yoldaki = row.OnOrderMilli > 0 ? Quantity.Format(row.OnOrderMilli, row.Unit) : null,
                satis = Quantity.Format(row.SoldMilli, row.Unit),
                oncekiSatis = Quantity.Format(row.PreviousSoldMilli, row.Unit),
                degisim = row.PreviousComparable && row.PreviousSoldMilli > 0
                    ? (int?)Math.Round(100.0 * (row.SoldMilli - row.PreviousSoldMilli) / row.PreviousSoldMilli)
                    : null,
                gunlukTalep = Quantity.Format((long)Math.Round(row.DailyDemandMilli), row.Unit),
                gunlukTalepMilli = (long)Math.Round(row.DailyDemandMilli),
                ufukTalebi = Quantity.Format((long)Math.Round(row.HorizonDemandMilli), row.Unit),
                guvenlikStogu = Quantity.Format((long)Math.Round(row.SafetyStockMilli), row.Unit),
                siparisNoktasi = Quantity.Format((long)Math.Round(row.ReorderPointMilli), row.Unit),
                oneri = Quantity.Format(row.SuggestedMilli, row.Unit),
                oneriMilli = row.SuggestedMilli,
                oneriTutari = Money.Format(row.SuggestedCostCents),
                oneriTutariKurus = row.SuggestedCostCents,
                yeterlilikGun = row.DaysOfSupply is double supply ? (int?)Math.Round(supply) : null,
                temin = Math.Round(row.LeadTimeDays, 1),
                teminSapma = Math.Round(row.LeadTimeStdDev, 1),
                stoksuz = row.StockoutDays,
                guven = row.Confidence,
                desen = row.Pattern.ToString(),
                sinif = row.ValueClass.ToString(),
                eylem = row.Action,
                uyari = row.Warning,
                atilSermaye = row.IdleCapitalCents > 0 ? Money.Format(row.IdleCapitalCents) : null,
                tedarikciId = row.SupplierId,
                tedarikci = row.SupplierName}).ToArray(),
            ozet = new
            {
                acil = result.Summary.UrgentCount,
                siparis = result.Summary.OrderCount,
                fazlaStok = result.Summary.OverstockCount,
                olu = result.Summary.DeadCount,
                oneriTutari = Money.Format(result.Summary.SuggestedCostCents),
                atilSermaye = Money.Format(result.Summary.IdleCapitalCents),
                veriGunu = result.Summary.DataDays,
                gecmissizUrun = result.Summary.ProductsWithoutHistory,
            },
            pencereGun = result.WindowDays,
            ufukGun = result.HorizonDays,
            hizmet = result.ServicePercent,
        };
    }

    /// <summary>
    /// Needs the "urun" permission and a non-empty "satirlar" array. The order is created first,
    /// then each line is added to it.
    /// </summary>
    private object OrderFromSuggestions(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        if (!p.TryGetProperty("satirlar", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
            throw new BridgeException("Siparise eklenecek urun secilmedi.");
        long? supplierId = OptionalLong(p, "tedarikciId");
        long orderId = _orders.Create(supplierId, OptionalString(p, "not"), null, _settings.TerminalId(),
            _session.CurrentUserId, _session.CurrentUserName);
        int count = 0;
        foreach (var item in lines.EnumerateArray())
        {
            long productId = Long(item, "urunId");
            long quantity = Long(item, "miktarMilli");
            // Lines with a zero or negative quantity, or with an unknown product id, are skipped
            // without an error.
            if (quantity <= 0) continue;
            var product = _products.FindById(productId);
            if (product == null) continue;
            // Each line is priced at the product's current purchase price.
            _orders.SetLine(orderId, product, quantity, product.PurchasePriceCents);
            count++;
        }
        // If every line was skipped, the order that was already created is cancelled before
        // throwing, so no empty order remains.
        if (count == 0)
        {
            _orders.Cancel(orderId);
            throw new BridgeException("Gecerli miktarli urun bulunamadi.");
        }
        _audit.Write("siparis.oneriden", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "purchase_order", entityId: orderId, summary: count + " urun");
        return new { siparisId = orderId, satir = count };
    }

    /// <summary>
    /// Turns comma-separated PaymentKind codes into names joined with " + ", and shows "-" for
    /// blank input. A repeated code adds its name only once. A code that is not numeric or not a
    /// defined PaymentKind shows as "?".
    /// </summary>
    private static string OdemeOzeti(string? codes)
    {
        if (string.IsNullOrWhiteSpace(codes)) return "-";
        var names = codes.Split(',').Select(code =>
            int.TryParse(code, out int k) && Enum.IsDefined(typeof(PaymentKind), k) ? OdemeAdi((PaymentKind)k) : "?").Distinct();
        return string.Join(" + ", names);
    }
}
