/*
 * Handles loyalty points, overdue debtors, staff shift clock-in and clock-out, staff documents and
 * customer SMS batches for the web front end, returning anonymous objects whose Turkish field
 * names form the reply. Most handlers first check a permission and return PermissionResponse
 * instead of throwing, while user-facing errors are thrown as BridgeException. Every change to
 * data is followed by an _audit.Write carrying the terminal id and the current session user.
 * SmsPreviewBatch and QueueSms both build their recipient set through BuildSmsPreview and
 * SmsAudience, and SendSmsAsync then sends a queued batch by its id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Fiscal;
using MarketPos.Hardware;
using MarketPos.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>
    /// The sign of "puan" picks the audit action: a positive value is logged as "puan.ekle", and
    /// zero or a negative value as "puan.harca".
    /// </summary>
    private object AddPoints(JsonElement p)
    {
        if (!CheckPermission("indirim")) return PermissionResponse("indirim");
        var points = (int)Long(p, "puan");
        try
        {
            // The store's ArgumentException and InvalidOperationException are rewrapped below so
            // their message reaches the user, while any other exception propagates unchanged.
            var balance = _customers.AddPoints(
                Long(p, "id"), points, null, Trimmed(p, "aciklama"), _session.CurrentUserName);
            _audit.Write(
                points > 0 ? "puan.ekle" : "puan.harca",
                _settings.TerminalId(),
                _session.CurrentUserName,
                _session.CurrentUserId,
                "customer",
                Long(p, "id"),
                null,
                points.ToString(),
                null);
            return new { bakiye = balance };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw new BridgeException(ex.Message);
        }
    }

    /// <summary>
    /// Requests at most 100 history entries and converts each timestamp to local time for display.
    /// </summary>
    private object PointHistory(long customerId) =>
        _customers.PointHistory(customerId, 100).Select(row => new
        {
            puan = row.Points,
            bakiye = row.Balance,
            aciklama = row.Description,
            zaman = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        }).ToArray();

    /// <summary>
    /// Uses a 30-day threshold when "gun" is absent; the total is the sum of all returned balances
    /// in cents, formatted once by Money.Format.
    /// </summary>
    private object OverdueDebtors(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var days = (int)(OptionalLong(p, "gun") ?? 30);
        var debtors = _customers.Overdue(days, DateTime.UtcNow);
        return new
        {
            satirlar = debtors.Select(row => new
            {
                id = row.Customer.Id,
                ad = row.Customer.Name,
                telefon = row.Customer.Phone,
                bakiye = Money.Format(row.Customer.BalanceCents),
                son = row.LastCharge.ToLocalTime().ToString("dd.MM.yyyy"),
                gun = row.DaysOpen
            }).ToArray(),
            toplam = Money.Format(debtors.Sum(row => row.Customer.BalanceCents)),
            adet = debtors.Count
        };
    }

    private object ShiftClockState()
    {
        // Looks up an open shift only when someone is logged in, so with no session "acik" is
        // false while "aktif" still lists every open shift.
        var open = _session.CurrentUserId is { } self ? _attendance.Open(self) : null;
        return new
        {
            acik = open is not null,
            baslangic = open?.StartedAt.ToLocalTime().ToString("HH:mm"),
            aktif = _attendance.OpenShifts().Select(row => new
            {
                personelId = row.UserId,
                ad = row.UserName,
                baslangic = row.StartedAt.ToLocalTime().ToString("HH:mm"),
                sure = ShiftClockFormat((int)(DateTime.UtcNow - row.StartedAt).TotalMinutes)
            }).ToArray()
        };
    }

    private object StartWorkShift(JsonElement p)
    {
        // The target staff member defaults to the session user; acting for anyone else, including
        // when no one is logged in, needs the "kullanici" permission.
        var userId = OptionalLong(p, "personelId") ?? _session.CurrentUserId
            ?? throw new BridgeException("Once oturum acin.");
        if (userId != _session.CurrentUserId && !CheckPermission("kullanici")) return PermissionResponse("kullanici");
        long? id;
        try
        {
            id = _attendance.Start(userId, _settings.TerminalId(), OptionalString(p, "not"));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new BridgeException("Bu personelin zaten acik mesaisi var.");
        }
        if (id is null) throw new BridgeException("Bu personelin zaten acik mesaisi var.");
        _audit.Write(
            "mesai.basla", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "app_user", userId);
        return ShiftClockState();
    }

    private object EndWorkShift(JsonElement p)
    {
        var userId = OptionalLong(p, "personelId") ?? _session.CurrentUserId
            ?? throw new BridgeException("Once oturum acin.");
        if (userId != _session.CurrentUserId && !CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var breakMinutes = OptionalLong(p, "molaDakika");
        // A null break passes through as "not given"; only an explicit negative value is rejected.
        if (breakMinutes is < 0) throw new BridgeException("Mola suresi negatif olamaz.");
        // End returning false means the staff member had no open shift, so nothing is audited.
        if (!_attendance.End(userId, breakMinutes is null ? null : (int)breakMinutes.Value))
            throw new BridgeException("Acik mesai kaydi yok.");
        _audit.Write(
            "mesai.bitir", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "app_user", userId);
        return ShiftClockState();
    }

    private object WorkSummary(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The period is clamped to 1–366 days and ends at the next local midnight, so today is
        // included. For example, gun=7 on a Wednesday gives the previous Thursday 00:00 up to
        // Thursday 00:00, converted to UTC.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 1, 366);
        var periodFrom = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        var periodTo = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        // Shifts are loaded from the ISO week start before the period, so weeks that begin earlier
        // are seen in full by the row builder and the overtime count. The display list below keeps
        // only shifts that ended inside the period.
        var weekFrom = WorkTime.StartOfIsoWeek(DateTime.Now.Date.AddDays(-days + 1));
        var weekFromUtc = weekFrom.ToUniversalTime();
        // Only shifts that have ended are used, which is why EndedAt can be dereferenced with "!"
        // in the next filter.
        var weekExtendedShifts = _attendance
            .Shifts(weekFromUtc, periodTo, OptionalLong(p, "personelId"))
            .Where(shift => shift.EndedAt is not null)
            .ToList();
        var shifts = weekExtendedShifts
            .Where(shift => shift.EndedAt!.Value >= periodFrom)
            .ToList();
        var yearStart = new DateTime(DateTime.Now.Year, 1, 1);
        // Yearly overtime runs from 1 January local time through today and is keyed by user id.
        var yearlyOvertime = YearlyOvertimeByUser(yearStart, DateTime.Now.Date.AddDays(1));
        // Staff are ordered by how many shifts they have in the period, the most first.
        var groups = shifts.GroupBy(shift => (shift.UserId, shift.UserName))
            .OrderByDescending(group => group.Count())
            .ToList();
        return new
        {
            satirlar = groups.Select(group => StaffShiftSummaryRow(group, weekExtendedShifts, yearlyOvertime)).ToArray(),
            gun = days,
            yil = DateTime.Now.Year,
            yillikFazla = groups.Sum(group => yearlyOvertime.GetValueOrDefault(group.Key.UserId)),
            acikFazlaMesai = weekExtendedShifts.GroupBy(shift => shift.UserId)
                .Count(person => groups.Any(group => group.Key.UserId == person.Key) && OvertimeMinutes(person) > 0)
        };
    }

    private Dictionary<long, int> YearlyOvertimeByUser(DateTime fromLocal, DateTime toLocal)
    {
        // The ISO week start can fall in the previous year when 1 January is midweek, so the first
        // week is loaded whole. No user filter is passed, and users without ended shifts are
        // absent from the result.
        var weekStart = WorkTime.StartOfIsoWeek(fromLocal);
        return _attendance.Shifts(weekStart.ToUniversalTime(), toLocal.ToUniversalTime())
            .Where(shift => shift.EndedAt is not null)
            .GroupBy(shift => shift.UserId)
            .ToDictionary(group => group.Key, OvertimeMinutes);
    }

    private static string ShiftClockFormat(int minutes)
    {
        // Examples: 0 or a negative value gives "0dk", 45 gives "45dk", 120 gives "2s", and 135
        // gives "2s 15dk".
        if (minutes <= 0) return "0dk";
        var hours = minutes / 60;
        var rest = minutes % 60;
        return hours == 0 ? $"{rest}dk" : rest == 0 ? $"{hours}s" : $"{hours}s {rest}dk";
    }


    private object StaffDocuments(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        return new
        {
            satirlar = MapDocuments(_attendance.Documents(OptionalLong(p, "personelId")))
        };
    }

    private object ExpiringDocuments(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The look-ahead is clamped to 0–365 days; "gecmis" counts the returned rows whose expiry
        // date is already before today.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 30), 0, 365);
        var rows = _attendance.Expiring(days, DateTime.Now.Date);
        return new
        {
            satirlar = MapDocuments(rows),
            gecmis = rows.Count(row => row.ExpiresOn is { } expires && expires < DateTime.Now.Date),
            adet = rows.Count
        };
    }

    private object SaveStaffDocument(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var kind = String(p, "tur").Trim();
        // The kind is trimmed and an empty kind is rejected before anything is written.
        if (kind.Length == 0) throw new BridgeException("Evrak turu bos olamaz.");
        var id = _attendance.SaveDocument(
            OptionalLong(p, "id"), Long(p, "personelId"), kind,
            OptionalString(p, "no"), OptionalDate(p, "verilis"),
            OptionalDate(p, "bitis"), OptionalString(p, "not"));
        _audit.Write("evrak.kaydet", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "staff_document", id, null, kind, null);
        return new { id };
    }

    private object DeleteStaffDocument(long id)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // No existence check is done here; the audit record is written once DeleteDocument
        // returns.
        _attendance.DeleteDocument(id);
        _audit.Write("evrak.sil", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "staff_document", id);
        return new { ok = true };
    }

    private static object[] MapDocuments(IEnumerable<MarketPos.Data.StaffDocument> rows)
    {
        // Today is read once so every row is judged against the same date.
        var today = DateTime.Now.Date;
        return rows.Select(row => (object)new
        {
            id = row.Id,
            personelId = row.UserId,
            ad = row.UserName,
            tur = row.Kind,
            turAdi = DocumentName(row.Kind),
            no = row.Number,
            verilis = row.IssuedOn?.ToString("dd.MM.yyyy"),
            bitis = row.ExpiresOn?.ToString("dd.MM.yyyy"),
            kalanGun = row.ExpiresOn is { } expires ? (int)(expires - today).TotalDays : (int?)null,
            suresiDolmus = row.ExpiresOn is { } expired && expired < today,
            not = row.Note
        }).ToArray();
    }

    /// <summary>
    /// Unknown kinds fall through and are shown as their raw code.
    /// </summary>
    private static string DocumentName(string kind) => kind switch
    {
        "is_sozlesmesi" => "Is sozlesmesi",
        "sgk_giris" => "SGK ise giris bildirgesi",
        "saglik_raporu" => "Saglik raporu",
        "adli_sicil" => "Adli sicil kaydi",
        "kimlik" => "Kimlik fotokopisi",
        "diploma" => "Diploma",
        "ehliyet" => "Ehliyet",
        "diger" => "Diger",
        _ => kind
    };

    private object SetSmsConsent(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var customerId = Long(p, "id");
        var consent = Bool(p, "izin");
        _customers.SetSmsConsent(customerId, consent);
        // The audit value records the new consent state as readable text.
        _audit.Write("sms.izin", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "customer", customerId, null,
            consent ? "izin verildi" : "izin kaldirildi", null);
        return new { ok = true };
    }

    private object SmsPreviewBatch(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Builds the same preview that QueueSms uses but queues nothing; "saglayiciHazir" tells
        // the front end whether sending is possible.
        var preview = BuildSmsPreview(p, out var kind);
        return new
        {
            tur = kind,
            hazir = preview.Recipients.Select(r => new
            {
                musteriId = r.CustomerId,
                ad = r.Name,
                telefon = r.Phone,
                metin = r.Body,
                parca = SmsText.PartCount(r.Body)
            }).ToArray(),
            hatali = preview.Skipped,
            alici = preview.Recipients.Count,
            parca = preview.PartCount,
            gsm7 = preview.AllGsm7,
            saglayiciHazir = _sms.IsConfigured
        };
    }

    private object QueueSms(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // The preview is rebuilt from the request rather than reused, so the queued batch reflects
        // customer data at queue time.
        var preview = BuildSmsPreview(p, out var kind);
        if (preview.Recipients.Count == 0) throw new BridgeException("Gonderilecek gecerli alici yok.");
        var id = _sms.Queue(preview, kind, _session.CurrentUserId, _session.CurrentUserName);
        _audit.Write("sms.kuyruk", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "sms", null, null,
            $"{preview.Recipients.Count} alici, {preview.PartCount} mesaj", kind);
        return new { partiId = id, alici = preview.Recipients.Count, parca = preview.PartCount };
    }

    private async Task<object> SendSmsAsync(string batchId)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Sending is refused before any work when the SMS provider is not configured.
        if (!_sms.IsConfigured) throw new BridgeException("SMS saglayici ayarlari eksik (Ayarlar > SMS).");
        int sent, failed;
        try
        {
            (sent, failed) = await _sms.SendAsync(batchId, _http);
        }
        finally
        {
            // MarkUnknown runs whether SendAsync completes or throws; if it throws, the audit and
            // log below are skipped.
            _smsStore.MarkUnknown(batchId);
        }
        _audit.Write("sms.gonderim", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "sms", null, null, $"{sent} gonderildi, {failed} hata", batchId);
        _logger.LogInformation("SMS partisi {Batch}: {Sent} gonderildi, {Failed} hata", batchId, sent, failed);
        return new { gonderildi = sent, hata = failed };
    }

    private object SmsBatches()
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // Returns the 50 batches from the store; kind "borc" is labelled a debt reminder and any
        // other kind as promotional.
        return new
        {
            partiler = _smsStore.Batches(50).Select(row => new
            {
                id = row.BatchId,
                tur = row.Kind == "borc" ? "Borc hatirlatma" : "Tanitim",
                alici = row.Count,
                parca = row.Parts,
                gonderildi = row.Sent,
                hata = row.Failed,
                kullanici = row.UserName,
                tarih = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            }).ToArray()
        };
    }

    private object SmsBatch(string batchId)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var messages = _smsStore.Messages(batchId);
        return new
        {
            satirlar = messages.Select(row => new
            {
                ad = row.CustomerName ?? "(kayitsiz)",
                telefon = row.Phone,
                metin = row.Body,
                parca = row.Parts,
                durum = row.Status switch
                {
                    "gonderildi" => "Gonderildi",
                    "hata" => "Hata",
                    _ => "Kuyrukta"
                },
                hata = row.Error,
                tarih = (row.SentAt ?? row.CreatedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            }).ToArray()
        };
    }

    /// Ortak kapsam cozumlemesi: "borc" veya "tanitim".
    private SmsPreview BuildSmsPreview(JsonElement p, out string kind)
    {
        // Any "tur" other than exactly "tanitim" becomes "borc".
        kind = Trimmed(p, "tur") == "tanitim" ? "tanitim" : "borc";
        var text = String(p, "metin").Trim();
        if (text.Length == 0) throw new BridgeException("Mesaj metni bos.");
        // With "sadeMetin" set, the text is converted by SmsText.ToGsm7 before the preview is
        // built.
        if (Bool(p, "sadeMetin")) text = SmsText.ToGsm7(text);
        var audience = SmsAudience(p, kind);
        // The store name falls back to "MAGAZA" when the setting is missing.
        return _sms.Preview(audience, text, kind, _settings.GetOrDefault("magaza.ad", "MAGAZA"));
    }

    private List<(long? CustomerId, string Name, string Phone, long BalanceCents, bool SmsConsent)> SmsAudience(
        JsonElement p, string kind)
    {
        // An explicit "musteriler" array takes priority for both kinds, and an empty array yields
        // no recipients instead of falling back to debtors.
        if (p.TryGetProperty("musteriler", out var selected) && selected.ValueKind == JsonValueKind.Array)
        {
            // Non-numeric items are ignored, ids are materialized before the lookups, and ids with
            // no matching customer are dropped. Consent is passed along, not filtered here.
            return selected.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Number)
                .Select(item => item.GetInt64())
                .ToList()
                .Select(_customers.FindById)
                .Where(customer => customer is not null)
                .Select(customer => (
                    (long?)customer!.Id, customer.Name, customer.Phone,
                    customer.BalanceCents, customer.SmsConsent))
                .ToList();
        }
        // Promotional messages never fall back to an automatic audience.
        if (kind == "tanitim")
            throw new BridgeException("Tanitim iletisinde alicilar acikca secilmeli.");
        // Debt reminders default to customers overdue by 30 days, evaluated against the current
        // UTC time.
        var days = (int)(OptionalLong(p, "gun") ?? 30);
        return _customers.Overdue(days, DateTime.UtcNow)
            .Select(row => (
                (long?)row.Customer.Id, row.Customer.Name, row.Customer.Phone,
                row.Customer.BalanceCents, row.Customer.SmsConsent))
            .ToList();
    }
}
