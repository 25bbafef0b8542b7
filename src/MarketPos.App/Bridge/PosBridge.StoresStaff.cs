/*
 * Serves the bridge handlers for the waste report, the store list and store editing, binding this
 * terminal to a store, and the store staff screens for job titles, leave balances and the weekly
 * roster. Each handler first runs a gate: CheckPermission for the waste, store and binding
 * handlers, and RequireStoreManager for the staff screens, with RequireOwnStaff added wherever a
 * single person's record changes. It then reads or writes through the repositories, writes an
 * audit entry for each change, and returns an anonymous object for the caller. Handlers that
 * change data end by returning the matching read view (StoreList, TerminalBinding, StoreOverview
 * or LeaveList), so the caller gets fresh state in the same response. The setting "magaza.kod"
 * holds the bound store code: BindTerminal and UnbindTerminal write it, and StoreList marks the
 * matching store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private object WasteReport(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // The day count defaults to 30 and is clamped to 1..730, so a zero, negative or huge "gun"
        // still gives a usable window.
        int days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 730);
        // The window ends at the next local midnight, so today is included in full; with days = 1
        // it spans today's local midnight to tomorrow's.
        var toLocalDay = DateTime.Now.Date.AddDays(1);
        var localStart = toLocalDay.AddDays(-days);
        // Both local bounds are converted to UTC before querying, so the waste and sales
        // repositories receive UTC instants.
        var fromUtc = localStart.ToUniversalTime();
        var toUtc = toLocalDay.ToUniversalTime();
        var (costSum, lossSum) = _waste.Totals(fromUtc, toUtc);
        var sales = _reports.Summary(fromUtc, toUtc);
        // The ratio is the total waste cost as a percent of net sales, for example 2500 / 100000
        // kuruş gives 2.5, and it is 0 whenever net sales are zero or negative, which avoids
        // dividing by zero.
        double ratio = sales.NetCents > 0 ? 100.0 * costSum / sales.NetCents : 0;
        return new
        {
            days,
            pencere = Money.Format(costSum),
            pencereKurus = costSum,
            kayip = Money.Format(lossSum),
            kayipKurus = lossSum,
            netSatis = Money.Format(sales.NetCents),
            oran = Math.Round(ratio, 2),
            neden = _waste.ByReason(fromUtc, toUtc).Select(row => new
            {
                kod = row.Reason,
                ad = WasteReason.Label(row.Reason),
                fire = WasteReason.IsLoss(row.Reason),
                maliyetKurus = row.CostCents,
                maliyet = Money.Format(row.CostCents),
                adet = row.Count
            }).ToArray(),
            urun = _waste.ByProduct(fromUtc, toUtc, 20).Select(row => new
            {
                urunId = row.ProductId,
                ad = row.Name,
                miktar = Quantity.Format(row.QuantityMilli, row.Unit),
                birim = Quantity.UnitSuffix(row.Unit),
                maliyetKurus = row.CostCents,
                maliyet = Money.Format(row.CostCents),
                adet = row.Count
            }).ToArray(),
            fisler = _waste.List(fromUtc, toUtc, null, 200).Select(row => new
            {
                kayitId = row.Id,
                urunId = row.ProductId,
                ad = row.ProductName,
                miktar = Quantity.Format(row.QuantityMilli, row.Unit) + " " + Quantity.UnitSuffix(row.Unit),
                maliyet = Money.Format(row.CostCents),
                neden = WasteReason.Label(row.Reason),
                nedenKod = row.Reason,
                not = row.Note,
                kullanici = row.UserName,
                tarih = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            }).ToArray(),
            nedenler = WasteReason.All.Select(code => new
            {
                kod = code,
                etiket = WasteReason.Label(code),
                fire = WasteReason.IsLoss(code)
            }).ToArray()
        };
    }

    // ---------- MAĞAZA TERMİNALİ ----------

    private object StoreList()
    {
        // currentCode becomes "" when no store code is set, so then no row can be flagged as this
        // store.
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var currentCode = _settings.Get("magaza.kod") ?? "";
        return new
        {
            magazalar = _stores.List(false).Select(store => new
            {
                id = store.Id,
                kod = store.Code,
                ad = store.Name,
                bolge = store.Region,
                sehir = store.City,
                format = store.Format,
                aktif = store.IsActive,
                buMagaza = string.Equals(store.Code, currentCode, StringComparison.OrdinalIgnoreCase)
            }).ToArray(),
            bagliKod = currentCode
        };
    }

    private object SaveStore(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // Code and name are trimmed before validation, so whitespace-only input counts as empty.
        var code = String(p, "kod").Trim();
        var name = String(p, "ad").Trim();
        if (code.Length == 0) throw new BridgeException("Magaza kodu bos olamaz.");
        if (name.Length < 2) throw new BridgeException("Magaza adi en az 2 karakter olmali.");
        long id;
        try
        {
            // The store is saved as active unless "pasif" is set in the payload.
            id = _stores.Save(OptionalLong(p, "id"), code, name, Trimmed(p, "bolge"), Trimmed(p, "sehir"),
                Trimmed(p, "format"), !Bool(p, "pasif"));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // SQLite error code 19 is a constraint violation; every such violation during save is
            // reported as a duplicate store code.
            throw new BridgeException($"'{code}' kodu baska bir magazada kullaniliyor.");
        }
        _audit.Write("magaza.kaydet", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "store", id, null, $"{code} — {name}");
        // Returns the refreshed list so the caller sees the saved row.
        return StoreList();
    }

    // ---------- ZİNCİR: KADRO / ROL / İZİN / VARDİYA ----------

    /// <summary>
    /// Rol + kapsam yetki kapısı. Bölge yöneticisi yalnızca kendi bölgesindeki
    /// mağazayı yönetebilir — ikisi de doğrulanır.
    /// </summary>
    private void RequireStoreManager()
    {
        // Head-office scope skips both the role check and the region check.
        if (CurrentScope() == "merkez") return;
        var staff = CurrentStaff();
        // A user with no staff record is treated as plain "personel", so CanManageStore decides
        // for them as it does for any staff member.
        var role = staff?.StoreRole ?? "personel";
        if (!StoreRole.CanManageStore(role))
            throw new BridgeException("Bu ekran magaza muduru, mudur yardimcisi ve bolge yoneticisi icindir.");
        // Regional managers must also match regions: an empty region on the staff record fails,
        // and when no store is bound the store region is null, so the comparison fails too.
        if (role == "bolgeYoneticisi")
        {
            var store = CurrentStore();
            if (string.IsNullOrWhiteSpace(staff?.Region))
                throw new BridgeException("Size bir bolge atanmamis. Genel merkezden bolge atamasi isteyin.");
            if (!string.Equals(staff.Region, store?.Region, StringComparison.OrdinalIgnoreCase))
                throw new BridgeException("Bu magaza sizin bolgenizde degil (" + staff.Region + ").");
        }
    }

    /// <summary>
    /// Loads the full staff list for all stores and picks the row of the logged-in user; it is null
    /// when nobody is logged in or the user has no staff row.
    /// </summary>
    private StoreStaff? CurrentStaff() =>
        _session.CurrentUserId is { } id
            ? _chain.Staff(null, false).FirstOrDefault(s => s.UserId == id)
            : null;

    /// <summary>
    /// Unlike RequireStoreManager, no store role is enough here; only head-office scope passes.
    /// </summary>
    private void RequireHeadquarters()
    {
        if (CurrentScope() != "merkez")
            throw new BridgeException("Bu ekran yalnizca genel merkez kullanicilarina acik.");
    }

    private string CurrentStaffRole() => CurrentStaff()?.StoreRole ?? "personel";

    private long? CurrentStoreId() => CurrentStore()?.Id;

    /// <summary>
    /// Without a bound store this returns an empty map, so every product falls back to its own
    /// min/max levels.
    /// </summary>
    private Dictionary<long, (long MinMilli, long MaxMilli, long OrderQtyMilli)> CurrentStoreOverrides() =>
        CurrentStoreId() is { } storeId
            ? _stockLevels.OverridesForStore(storeId)
            : new Dictionary<long, (long MinMilli, long MaxMilli, long OrderQtyMilli)>();

    /// <summary>
    /// A store override replaces both min and max together; the product's values are used only when
    /// that product has no override row.
    /// </summary>
    private static (long MinMilli, long MaxMilli) EffectiveStockLevels(
        Product product,
        Dictionary<long, (long MinMilli, long MaxMilli, long OrderQtyMilli)> overrides) =>
        overrides.TryGetValue(product.Id, out var levels)
            ? (levels.MinMilli, levels.MaxMilli)
            : (product.MinStockMilli, product.MaxStockMilli);

    /// <summary>
    /// A product counts as low only when it tracks stock, has a positive effective minimum and its
    /// stock is at or below it; with min 5000 milli and stock 5000 milli it is low, and with min 0
    /// it never is.
    /// </summary>
    private static bool IsLowStockEffective(
        Product product,
        Dictionary<long, (long MinMilli, long MaxMilli, long OrderQtyMilli)> overrides)
    {
        var (minMilli, _) = EffectiveStockLevels(product, overrides);
        return product.TracksStock
               && minMilli > 0
               && product.StockMilli <= minMilli;
    }

    /// <summary>Scope check: a store-scoped account may only touch their own store's staff.</summary>
    private void RequireOwnStaff(long userId)
    {
        // Head-office users may act on any staff member; a store-scoped user also needs a bound
        // store and a staff record that belongs to that store.
        if (CurrentScope() == "merkez") return;
        if (CurrentStoreId() is not { } storeId)
            throw new BridgeException("Terminal bir magazaya bagli degil.");
        var staff = _chain.Staff(null, false).FirstOrDefault(s => s.UserId == userId)
                    ?? throw new BridgeException("Personel bulunamadi.");
        if (staff.StoreId != storeId) throw new BridgeException("Bu personel baska bir magazaya bagli.");
    }

    /// <summary>Terminalin bagli oldugu magaza (kurulumda secilir) + secime yarayan tum magazalar.</summary>
    private object TerminalBinding()
    {
        // The response carries the current binding and the code and name of each store from
        // List(true) for the selection list.
        var current = CurrentStore();
        return new
        {
            bagli = current != null,
            kod = current?.Code,
            ad = current?.Name,
            bolge = current?.Region,
            sehir = current?.City,
            magazalar = _stores.List(true)
                .Select(item => new { kod = item.Code, ad = item.Name }).ToArray()
        };
    }

    private object BindTerminal(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The password is not trimmed, so it must match exactly as typed.
        var code = String(p, "kod").Trim();
        var password = String(p, "sifre");
        if (code.Length == 0) throw new BridgeException("Magaza kodu bos olamaz.");
        // VerifyStoreAccess returns null on a wrong code or password, and per the message also for
        // a store without a password or an inactive store, so the bind is refused.
        var store = _chain.VerifyStoreAccess(code, password)
                    ?? throw new BridgeException("Magaza kodu veya sifresi hatali. (Sifresi tanimlanmamis ya da pasif bir magazaya baglanilamaz.)");
        // The setting stores the code from the store record, not the typed code, which keeps the
        // exact spelling saved.
        _settings.Set("magaza.kod", store.Code);
        _audit.Write("magaza.terminalBagla", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "store", store.Id, null, store.Code + " — " + store.Name);
        _logger.LogInformation("Terminal magazaya baglandi: {Code}", store.Code);
        return TerminalBinding();
    }

    private object UnbindTerminal(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // Unbinding needs a current binding and the same store password as binding, so the
        // permission alone cannot release the terminal.
        var current = CurrentStore() ?? throw new BridgeException("Terminal zaten bir magazaya bagli degil.");
        // Başka kasiyer kullanıcı barkoduyla magaza kilidini çözemesin diye, çözme
        // da magaza şifresiyle doğrulanır (bind ile aynı koruma).
        if (_chain.VerifyStoreAccess(current.Code, String(p, "sifre")) == null)
            throw new BridgeException("Magaza sifresi hatali.");
        // Unbinding writes an empty code rather than removing the setting; the audit entry keeps
        // the old code as the previous value.
        _settings.Set("magaza.kod", "");
        _audit.Write("magaza.terminalCoz", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "store", current.Id, current.Code, null);
        return TerminalBinding();
    }

    private object StoreOverview()
    {
        // The manager gate runs before any data is read, so an unauthorised call returns nothing
        // from the store.
        RequireStoreManager();
        var store = CurrentStore();
        var storeId = store?.Id;
        var today = DateTime.Now.Date;
        var staff = _chain.Staff(storeId, false);
        // Only leave rows of the current year are loaded, which is enough to find who is on leave
        // today.
        var leaveRows = _chain.Leaves(storeId, today.Year);
        var usernames = _users.Usernames();
        // A leave covers today when its start date is on or before today and its end date is on or
        // after it, both ends included.
        var onLeaveToday = leaveRows
            .Where(leave => leave.StartsOn.Date <= today && leave.EndsOn.Date >= today)
            .ToDictionary(leave => leave.UserId, leave => leave.Kind);
        // The team size counts only active staff, while the personnel list shows every row
        // returned by Staff(storeId, false).
        return new
        {
            magaza = store == null ? null : new { kod = store.Code, ad = store.Name, bolge = store.Region,
                sehir = store.City, format = store.Format },
            rol = StoreRole.Label(CurrentStaffRole()),
            personel = staff.Select(person => new
            {
                userId = person.UserId,
                adSoyad = person.Name,
                sicil = person.StaffNo,
                rol = StoreRole.Label(person.StoreRole),
                rolKod = person.StoreRole,
                gorev = person.JobTitle,
                kullaniciAdi = usernames.GetValueOrDefault(person.UserId),
                ise = person.HiredOn?.ToString("dd.MM.yyyy"),
                aktif = person.IsActive,
                bugunIzinde = onLeaveToday.GetValueOrDefault(person.UserId) is { } kind ? LeaveKind.Label(kind) : null
            }).ToArray(),
            bugunIzinli = onLeaveToday.Count,
            ekipBuyuklugu = staff.Count(person => person.IsActive)
        };
    }

    /// <summary>
    /// The gate order matters: the role check runs first, then the check that the target belongs to
    /// the caller's store, and only after both is the title written.
    /// </summary>
    private object SetJobTitle(JsonElement p)
    {
        RequireStoreManager();
        var userId = Long(p, "id");
        RequireOwnStaff(userId);
        var title = Trimmed(p, "gorev");
        _chain.SetJobTitle(userId, title);
        _audit.Write("magaza.gorev", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "app_user", userId, null, title);
        return StoreOverview();
    }

    private object LeaveList(JsonElement p)
    {
        RequireStoreManager();
        // The year defaults to the current year when "yil" is missing.
        var year = (int?)OptionalLong(p, "yil") ?? DateTime.Now.Year;
        var storeId = CurrentStoreId();
        var asOf = DateTime.Now.Date;
        var staff = _chain.Staff(storeId, true);
        var leaveRows = _chain.Leaves(storeId, year);
        // Only leave kinds that count against annual leave are summed per user, so other kinds
        // appear in the list but do not lower the balance.
        var usedByUser = leaveRows
            .Where(leave => LeaveKind.CountsAgainstAnnual(leave.Kind))
            .GroupBy(leave => leave.UserId)
            .ToDictionary(group => group.Key, group => group.Sum(leave => leave.Days));
        return new
        {
            yil = year,
            bakiyeler = staff.Select(person =>
            {
                // A user with no counted leave gets 0 used.
                var used = usedByUser.GetValueOrDefault(person.UserId);
                // Entitlement is computed as of today whatever year is requested, and it is null
                // without a hire date, which also makes the remaining balance null; for example 14
                // entitled and 5 used gives 9 left.
                var entitled = person.HiredOn is { } hired ? LeaveBalance.Entitlement(hired, asOf) : (int?)null;
                return new
                {
                    userId = person.UserId,
                    adSoyad = person.Name,
                    ise = person.HiredOn?.ToString("dd.MM.yyyy"),
                    hak = entitled,
                    kullanilan = used,
                    kalan = entitled.HasValue ? entitled.Value - used : (int?)null
                };
            }).ToArray(),
            izinler = leaveRows.Select(leave => new
            {
                id = leave.Id,
                userId = leave.UserId,
                personel = leave.UserName,
                tur = LeaveKind.Label(leave.Kind),
                turKod = leave.Kind,
                baslangic = leave.StartsOn.ToString("dd.MM.yyyy"),
                bitis = leave.EndsOn.ToString("dd.MM.yyyy"),
                gun = leave.Days,
                yillikDusen = LeaveKind.CountsAgainstAnnual(leave.Kind),
                not = leave.Note
            }).ToArray()
        };
    }

    /// <summary>
    /// Checks that the caller manages the store and owns this staff member before reading the leave
    /// fields, then saves the leave and returns the leave list.
    /// </summary>
    private object AddLeave(JsonElement p)
    {
        RequireStoreManager();
        var userId = Long(p, "personelId");
        RequireOwnStaff(userId);
        var kind = String(p, "tur");
        if (!LeaveKind.IsValid(kind)) throw new BridgeException("Gecersiz izin turu.");
        // A one-day leave with equal start and end passes; only an end before the start is
        // rejected.
        var start = ParseDate(p, "baslangic");
        var end = ParseDate(p, "bitis");
        if (end < start) throw new BridgeException("Izin bitisi baslangictan once olamaz.");
        var id = _chain.AddLeave(userId, kind, start, end, Trimmed(p, "not"), _session.CurrentUserName);
        _audit.Write("magaza.izin", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "staff_leave", id, null, $"{LeaveKind.Label(kind)} {start:dd.MM.yyyy}-{end:dd.MM.yyyy}");
        // Passing the same payload on means a "yil" in the request also picks the year of the
        // returned list.
        return LeaveList(p);
    }

    private object DeleteLeave(JsonElement p)
    {
        RequireStoreManager();
        var id = Long(p, "id");
        // Searching the current store's leaves across all years means an id from another store is
        // reported as not found; RequireOwnStaff then checks the owner again.
        var leave = _chain.Leaves(CurrentStoreId(), null).FirstOrDefault(item => item.Id == id)
                    ?? throw new BridgeException("Izin kaydi bulunamadi.");
        RequireOwnStaff(leave.UserId);
        _chain.DeleteLeave(leave.Id);
        _audit.Write("magaza.izinSil", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "staff_leave", id, null, null);
        return LeaveList(p);
    }

    private object RosterGrid(JsonElement p)
    {
        RequireStoreManager();
        var weekParam = OptionalString(p, "hafta");
        // An empty or missing "hafta" means the current week; otherwise the date is parsed with
        // the Turkish culture and throws on text it cannot parse.
        var anchor = string.IsNullOrEmpty(weekParam)
            ? DateTime.Now.Date
            : DateTime.Parse(weekParam, TrCulture);
        // Shifts back to Monday: DayOfWeek counts from Sunday = 0, so Sunday gives (0 + 6) % 7 = 6
        // days back and Wednesday gives (3 + 6) % 7 = 2.
        var monday = anchor.Date.AddDays(-(((int)anchor.DayOfWeek + 6) % 7));
        var sunday = monday.AddDays(6);
        var storeId = CurrentStoreId();
        var staff = _chain.Staff(storeId, true);
        var entries = _chain.Roster(storeId, monday, sunday);
        // Roster entries are keyed by user and calendar date so each grid cell is found directly.
        var byKey = entries.ToDictionary(entry => (entry.UserId, entry.WorkDate.Date), entry => entry);
        // Keeps every leave that overlaps the Monday–Sunday range, including leaves that start
        // before or end after the week.
        var leaves = _chain.Leaves(storeId, null).Where(leave => leave.StartsOn.Date <= sunday && leave.EndsOn.Date >= monday).ToList();
        return new
        {
            hafta = monday.ToString("yyyy-MM-dd"),
            dahaHafta = $"{monday:dd.MM.yyyy} - {sunday:dd.MM.yyyy}",
            gunler = Enumerable.Range(0, 7).Select(offset =>
            {
                var date = monday.AddDays(offset);
                return new
                {
                    tarih = date.ToString("yyyy-MM-dd"),
                    kisaGun = date.ToString("ddd", TrCulture),
                    duzenli = date.ToString("dd.MM"),
                    haftaSonu = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday
                };
            }).ToArray(),
            personel = staff.Select(person => new
            {
                userId = person.UserId,
                adSoyad = person.Name,
                gorev = person.JobTitle,
                satirlar = Enumerable.Range(0, 7).Select(offset =>
                {
                    var day = monday.AddDays(offset);
                    var entry = byKey.GetValueOrDefault((person.UserId, day));
                    // Each cell shows the first leave covering that day, if any, next to the
                    // roster times, so a day can have both a leave label and a shift.
                    var leave = leaves.FirstOrDefault(item => item.UserId == person.UserId
                                                              && item.StartsOn.Date <= day && item.EndsOn.Date >= day);
                    return new
                    {
                        tarih = day.ToString("yyyy-MM-dd"),
                        mesai = leave != null ? LeaveKind.Label(leave.Kind) : null,
                        baslangic = entry?.StartMinute is { } startMinute ? MinuteText(startMinute) : null,
                        bitis = entry?.EndMinute is { } endMinute ? MinuteText(endMinute) : null,
                        shift = entry?.StartMinute is { } start && entry.EndMinute is { } end
                            ? $"{MinuteText(start)}-{MinuteText(end)}"
                            : null,
                        not = entry?.Note
                    };
                }).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// Turns minutes since midnight into HH:mm, for example 570 becomes "09:30".
    /// </summary>
    private static string MinuteText(int minute) => $"{minute / 60:00}:{minute % 60:00}";
}
