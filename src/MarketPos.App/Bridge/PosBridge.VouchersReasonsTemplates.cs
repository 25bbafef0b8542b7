/*
 * Serves the POS bridge commands for gift vouchers, reasons (sebep), the day-end report, receipt
 * print templates, label templates, previews and a test print. Most command handlers first check a
 * named permission ("kullanici", "rapor" or "urun") and, if it fails, return the permission
 * response as a normal reply instead of throwing. Input problems and repository refusals are
 * turned into BridgeException with Turkish messages. Every change that succeeds writes an audit
 * record with terminal, user and entity ids, then usually returns a refreshed list so the UI can
 * redraw in one round trip. Receipt blocks go through ReadBlocks on the way in and MapBlock on the
 * way out, and both use the same field vocabulary and defaults.
 */
using System.Globalization;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using Microsoft.Data.Sqlite;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>Yeni hediye çeki oluşturur; aynı kod başka bir çekte varsa anlaşılır hata döner.</summary>
    private object CreateGiftVoucher(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var kod = String(p, "kod").Trim();
        var tutar = Long(p, "tutarKurus");
        // Zero or negative amounts are refused before the store is touched; the amount is an
        // integer count of kuruş, not a decimal.
        if (tutar <= 0) throw new PosBridge.BridgeException("Tutar sıfırdan büyük olmalı.");
        // A missing or unparseable sonKullanim silently becomes "no expiry" rather than an error;
        // RoundtripKind keeps a trailing Z or offset so the parsed DateTime carries a matching
        // Kind.
        DateTime? son = OptionalString(p, "sonKullanim") is { } s
                        && DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var sd)
                        ? sd : null;
        long id;
        // SQLite result code 19 is the constraint-violation code; any such violation on insert is
        // reported with the duplicate-code message, while other SqliteExceptions propagate
        // unchanged.
        try { id = _giftVouchers.Create(kod, tutar, son, OptionalString(p, "aciklama")); }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        { throw new PosBridge.BridgeException($"Bu kod başka bir çekte kayıtlı: {kod}"); }
        // The audit is written only after the insert succeeds, with the formatted amount as its
        // detail text.
        _audit.Write("hediyeCeki.olustur", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "gift_voucher", id, null, Money.Format(tutar));
        // Returns the whole refreshed table rather than the new id; ListGiftVouchers repeats the
        // permission check, which has already passed here.
        return ListGiftVouchers();
    }

    /// <summary>Hediye Çekleri sayfasının tablosu.</summary>
    private object ListGiftVouchers()
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        // ExpiresAt is sent in round-trip "O" format, and a voucher without expiry sends null.
        return _giftVouchers.List().Select(v => (object)new
        {
            id = v.Id,
            kod = v.Code,
            tutarKurus = v.InitialAmountCents,
            kalanKurus = v.BalanceCents,
            durum = v.Status,
            sonKullanim = v.ExpiresAt?.ToString("O"),
            aciklama = v.Note,
        }).ToArray();
    }

    /// <summary>Ayarlar > Sebepleri ve Ayarlar örnekleri: zorunluluk anahtarı + tüm kayıtlar.</summary>
    private object SebepList() => new
    {
        zorunluluk = _sebeps.ZorunlulukAktifMi(),
        kayitlar = _sebeps.List().Select(s => (object)new
        {
            // SebepList checks no permission itself; every mutating reason handler checks
            // "kullanici" before returning it.
            id = s.Id,
            tip = s.Tip,
            ad = s.Ad,
            aktif = s.Aktif,
        }).ToArray(),
    };

    /// <summary>Ürünlerim: tek seferde tüm sebebin üç tipi için aktif yalın liste.</summary>
    private object ActiveReasonsByType()
    {
        // Loads active reasons once and filters in memory for each type; a reason whose Tip is not
        // one of the three names below is left out of the reply.
        var active = _sebeps.List(activeOnly: true);
        object[] Group(string tip) => active.Where(s => s.Tip == tip)
            .Select(s => (object)new { id = s.Id, ad = s.Ad }).ToArray();
        // All three keys are always present, and a type with no active reasons gets an empty
        // array.
        return new { ikram = Group("ikram"), iptal = Group("iptal"), indirim = Group("indirim") };
    }
    /// <summary>Ayarlar > Sebepleri formundan gelen tek çağrı: ad ve id (oluşturma'da id yok, tip var) — aynı komutta ikisi birlikte gönderildi.</summary>
    private object SaveSebep(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        // The name is trimmed and checked before the id/tip branch, so both rename and create
        // refuse blank or whitespace-only names.
        var ad = String(p, "ad").Trim();
        if (ad.Length == 0)
            throw new PosBridge.BridgeException("Sebep adi bos olamaz.");
        // The presence of id selects rename; otherwise it is a create that needs tip. For example
        // {"id":5,"ad":"Bozuk"} renames reason 5, while {"tip":"iptal","ad":"Bozuk"} creates a new
        // one.
        if (OptionalLong(p, "id") is { } id)
        {
            // An ArgumentException from the repository is passed to the UI with its own message,
            // and then no audit record is written.
            try { _sebeps.Rename(id, ad); }
            catch (ArgumentException ex) { throw new PosBridge.BridgeException(ex.Message); }
            _audit.Write("sebep.duzenle", _settings.TerminalId(), _session.CurrentUserName,
                      _session.CurrentUserId, "pos_sebep", id, null, ad);
            return SebepList();
        }
        // tip is passed exactly as sent, untrimmed; any ArgumentException from Create is surfaced
        // the same way as for rename.
        var tip = String(p, "tip");
        long yeniId;
        try { yeniId = _sebeps.Create(tip, ad); }
        catch (ArgumentException ex) { throw new PosBridge.BridgeException(ex.Message); }
        // The audit detail joins type and name, for example "iptal: Bozuk".
        _audit.Write("sebep.ekle", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "pos_sebep", yeniId, null, $"{tip}: {ad}");
        return SebepList();
    }

    private object SetSebepActive(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        var id = Long(p, "id");
        var aktif = Bool(p, "aktif");
        // SetActive reports refusal by returning a message instead of throwing; a non-null result
        // stops the handler before the audit.
        var hata = _sebeps.SetActive(id, aktif);
        if (hata is not null)
            throw new PosBridge.BridgeException(hata);
        _audit.Write("sebep.aktifPasif", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "pos_sebep", id, null, aktif ? "aktif" : "pasif");
        return SebepList();
    }

    private object SetSebepZorunluluk(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        var aktif = Bool(p, "aktif");
        // Same return-a-message pattern as SetActive: null means the switch was stored.
        var hata = _sebeps.SetZorunlulukAktif(aktif);
        if (hata is not null)
            throw new PosBridge.BridgeException(hata);
        // This is a global setting, so the audit entry carries no entity type or id.
        _audit.Write("sebep.zorunluluk", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, null, null, null, aktif ? "acik" : "kapali");
        return SebepList();
    }

    /// <summary>
    /// Gün Sonu Raporu (Raporlar > Ticari > Gün Sonu Raporu): verilen tarih (bugünden geri,
    /// varsayılan bugün, en fazla 90 gün) + terminal, ödeme yöntemi bazında yekûn — Satış Raporu ile aynı
    /// hesaplama (ReportRepository.ByPaymentMethod/Refunds + CashStatusRepository).
    /// </summary>
    private object DayEnd(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        // A missing geri means 0 (today), and the value is clamped into 0..90, so 3 means three
        // days ago, 200 becomes 90 and -5 becomes 0.
        int geri = Math.Clamp((int)OptionalLong(p, "geri").GetValueOrDefault(), 0, 90);
        // The day is taken on the local calendar, not in UTC.
        var gun = DateTime.Now.Date.AddDays(-geri);
        // Both bounds are local midnights converted to UTC, so the range follows the terminal's
        // local day; on UTC+3, local midnight becomes 21:00 UTC of the previous day.
        var baslangic = gun.ToUniversalTime();
        var bitis = gun.AddDays(1).ToUniversalTime();
        var terminal = _settings.TerminalId();
        var tumKasalar = Bool(p, "tumKasalar");
        // A null filter asks the report queries for all terminals, and the current terminal id
        // limits them to this terminal.
        string? filtre = tumKasalar ? null : terminal;
        var satirlar = _reports.ByPaymentMethod(baslangic, bitis, filtre);
        var (iadeAdedi, iadeTutar, iadeNakit) = _reports.Refunds(baslangic, bitis, filtre);
        // Cash totals add only the rows flagged CountsAsCash; other methods still appear under
        // yontemler.
        long nakitSatis = satirlar.Where(row => row.CountsAsCash).Sum(row => row.SaleCents);
        long nakitIade = satirlar.Where(row => row.CountsAsCash).Sum(row => row.RefundCents);
        // The cash-status block always uses this terminal's id, even when tumKasalar widens the
        // payment rows to all terminals.
        var kasa = _cashStatus.ForRange(terminal, baslangic, bitis);
        return new
        {
            tarih = gun.ToString("dd.MM.yyyy"),
            geri,
            terminal,
            tumKasalar,
            yontemler = satirlar.Select(row => new
            {
                ad = row.Name,
                tur = (int)row.Kind,
                nakitSayilir = row.CountsAsCash,
                satis = Money.Format(row.SaleCents),
                satisKurus = row.SaleCents,
                iade = Money.Format(row.RefundCents),
                iadeKurus = row.RefundCents,
                net = Money.Format(row.NetCents),
                netKurus = row.NetCents,
                satisAdedi = row.SaleCount,
                iadeAdedi = row.RefundCount,
            }).ToArray(),
            nakitSatis = Money.Format(nakitSatis),
            nakitIade = Money.Format(nakitIade),
            iade = new { adet = iadeAdedi, tutar = Money.Format(iadeTutar), nakit = Money.Format(iadeNakit) },
            kasa = new
            {
                devir = Money.Format(kasa.CarriedOverCents),
                nakitSatis = Money.Format(kasa.CashSalesCents),
                kartSatis = Money.Format(kasa.CardSalesCents),
                veresiyeSatis = Money.Format(kasa.CreditSalesCents),
                nakitIade = Money.Format(kasa.CashRefundsCents),
                kasayaGiren = Money.Format(kasa.CashInCents),
                kasadanCikan = Money.Format(kasa.CashOutCents),
                nakitGider = Money.Format(kasa.ExpenseCashCents),
                digerGider = Money.Format(kasa.ExpenseOtherCents),
                transfer = Money.Format(kasa.TransferCents),
                beklenenNakit = Money.Format(kasa.ExpectedCashCents),
                beklenenNakitKurus = kasa.ExpectedCashCents,
                brutKar = kasa.GrossProfitCents is { } kar ? Money.Format(kar) : null,
                maliyetsizSatir = kasa.UnknownCostLineCount,
                musteriSayisi = kasa.CustomerCount,
                tedarikciBorcu = Money.Format(kasa.SupplierDebtCents),
                musteriAlacagi = Money.Format(kasa.CustomerReceivableCents),
            },
        };
    }

    // --------------------------------------------------------------------
    //  Fiş / gün sonu şablon kütüphanesi — PrintTemplate* komutları
    // --------------------------------------------------------------------

    private object TemplateList(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        // The optional tur filter is passed trimmed, and stored blocks are turned back into the
        // same JSON shape that ReadBlocks accepts.
        return new
        {
            sablonlar = _templates.List(Trimmed(p, "tur")).Select(row => new
            {
                id = row.Id,
                ad = row.Name,
                tur = row.Kind,
                varsayilan = row.IsDefault,
                ust = row.Header.Select(MapBlock).ToArray(),
                alt = row.Footer.Select(MapBlock).ToArray(),
            }).ToArray(),
        };
    }

    private object SaveTemplate(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        var ad = String(p, "ad").Trim();
        if (ad.Length == 0)
            throw new PosBridge.BridgeException("Sablon adi bos olamaz.");
        // Any tur other than exactly "etiket", including a missing one, is stored as "fis".
        var tur = Trimmed(p, "tur") == "etiket" ? "etiket" : "fis";
        // The optional id goes to Save unchanged, the id Save returns is echoed back, and
        // ReadBlocks has already capped both block lists.
        long id = _templates.Save(OptionalLong(p, "id"), ad, tur, ReadBlocks(p, "ust"), ReadBlocks(p, "alt"));
        _audit.Write("sablon.kaydet", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "print_template", id, null, ad);
        return new { id };
    }

    private object DeleteTemplate(long id)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        _templates.Delete(id);
        _audit.Write("sablon.sil", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "print_template", id, null, null);
        return new { ok = true };
    }

    private object SetDefaultTemplate(long id)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        _templates.SetDefault(id);
        // Passes default(JsonElement), whose ValueKind is Undefined, in place of a request when
        // rebuilding the list.
        return TemplateList(default);
    }

    /// <summary>Şablonu örnek bir satış fişi üzerinde düz metin olarak önizler.</summary>
    private object PreviewTemplate(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        // Previews the blocks sent in the request, not a stored template, so unsaved edits can be
        // seen.
        var fis = SampleReceipt(ReadBlocks(p, "ust"), ReadBlocks(p, "alt"));
        // The text comes from building real ESC/POS output and reducing it to plain text, so the
        // preview uses the same layout code as printing.
        return new
        {
            metin = EscPosBuilder.ToPlainText(EscPosBuilder.Build(fis)),
            sutun = EscPosBuilder.Sutun(_printer.PaperWidth),
            kagit = _printer.PaperWidth,
        };
    }

    /// <summary>
    /// Fixed sample sale: 2 × 10.00 = 20.00 and 0.850 kg × 45.00 = 38.25, which gives 58.25 in
    /// total, paid with 100.00 cash; quantities are in thousandths and prices in kuruş.
    /// </summary>
    private ReceiptPayload SampleReceipt(List<PrintBlock> header, List<PrintBlock> footer) => new()
    {
        Tip = "satis",
        Kagit = _printer.PaperWidth,
        MagazaAdi = _settings.GetOrDefault("magaza.ad", "MAGAZA ADI"),
        Adres = _settings.Get("magaza.adres"),
        Telefon = _settings.Get("magaza.telefon"),
        Tarih = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
        FisNo = 1234,
        Kasiyer = _session.CurrentUserName ?? "Kasiyer",
        UstBloklar = header,
        AltBloklar = footer,
        Kalemler =
        [
            new ReceiptLine { Ad = "Ekmek", MiktarMilli = 2000, Birim = Unit.Piece, BirimFiyatCents = 1000, TutarCents = 2000, KdvOrani = 1 },
            new ReceiptLine { Ad = "Domates", MiktarMilli = 850, Birim = Unit.Kilogram, BirimFiyatCents = 4500, TutarCents = 3825, KdvOrani = 1 },
        ],
        AraToplamCents = 5825,
        ToplamCents = 5825,
        Odemeler =
        [
            new ReceiptPayment { Tip = PaymentKind.Cash, TutarCents = 5825, AlinanCents = 10000 },
        ],
        MaliBelge = false,
    };

    // --------------------------------------------------------------------
    //  Etiket şablonları
    // --------------------------------------------------------------------

    private object LabelTemplateList()
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        return new
        {
            sablonlar = _labelTemplates.List().Select(row => new
            {
                id = row.Id,
                ad = row.Ad,
                bicim = row.Bicim,
                hazir = row.Hazir,
                varsayilan = row.IsDefault,
            }).ToArray(),
        };
    }

    private object LabelTemplateDetail(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        // The id is read as a string, the same form that SaveLabelTemplate returns and that
        // PreviewLabelTemplate accepts.
        var sablonId = String(p, "sablonId");
        // A missing template is an error, not an empty reply.
        var belge = _labelTemplates.Get(sablonId) ?? throw new PosBridge.BridgeException("Sablon bulunamadi.");
        return new { sablonId, sablonJson = LabelTemplateSchema.ToJson(belge) };
    }

    /// <summary>Hazır şablonlar korunur; kullanıcı şablonları şema doğrulamasından geçerek kaydedilir.</summary>
    private object SaveLabelTemplate(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var gelenId = OptionalString(p, "id");
        // Preset ids are refused before long.Parse, so they get a readable message; any other
        // non-numeric id makes long.Parse throw FormatException.
        if (!string.IsNullOrWhiteSpace(gelenId) && LabelTemplatePresets.IsPresetId(gelenId))
            throw new PosBridge.BridgeException("Hazir sablonlar duzenlenemez — farkli kaydedip yeni bir sablon olusturun.");
        // A blank id becomes null, which is passed to Save as the id of a new template.
        long? id = string.IsNullOrWhiteSpace(gelenId) ? null : long.Parse(gelenId);
        var json = String(p, "sablonJson");
        long kayitId;
        try { kayitId = _labelTemplates.Save(id, json); }
        catch (LabelTemplateSchemaException ex) { throw new PosBridge.BridgeException(string.Join(" | ", ex.Errors)); }
        _audit.Write("etiketSablon.kaydet", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "label_template", kayitId, null, null);
        // The new id is returned as a string to match the string ids that the detail and preview
        // commands read.
        return new { id = kayitId.ToString() };
    }

    private object DeleteLabelTemplate(long id)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        _labelTemplates.Delete(id);
        _audit.Write("etiketSablon.sil", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "label_template", id, null, null);
        return new { ok = true };
    }

    private object SetDefaultLabelTemplate(long id)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        _labelTemplates.SetDefault(id);
        _audit.Write("etiketSablon.varsayilanYap", _settings.TerminalId(), _session.CurrentUserName,
                  _session.CurrentUserId, "label_template", id, null, null);
        return LabelTemplateList();
    }

    /// <summary>Gönderilen (ya da kayıtlı) şablonu isteğe bağlı bir ürünle görüntüye çevirir.</summary>
    private object PreviewLabelTemplate(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var json = OptionalString(p, "sablonJson");
        LabelTemplateDocument belge;
        try
        {
            // Sent JSON wins; sablonId is only needed when sablonJson is blank, and a not-found
            // BridgeException is not caught by the schema catch below.
            belge = string.IsNullOrWhiteSpace(json)
                ? _labelTemplates.Get(String(p, "sablonId")) ?? throw new PosBridge.BridgeException("Sablon bulunamadi.")
                : LabelTemplateSchema.Parse(json);
        }
        catch (LabelTemplateSchemaException ex)
        {
            // Only schema errors get the "Sablon gecersiz" prefix.
            throw new PosBridge.BridgeException("Sablon gecersiz: " + string.Join(" | ", ex.Errors));
        }
        // A urunId that is missing, zero or negative gives a null product, and FindById may also
        // give null; the preview is then rendered without product data.
        Product? urun = OptionalLong(p, "urunId") is { } urunId && urunId > 0 ? _products.FindById(urunId) : null;
        byte[] gorsel;
        // Placeholder values are supplied by passing the Resolve method as a delegate to the
        // orchestrator.
        try { gorsel = _labelPrintOrchestrator.Preview(urun, belge, _labelPlaceholders.Resolve); }
        catch (LabelTemplateRenderException ex)
        { throw new PosBridge.BridgeException("Etiket olusturulamadi: " + ex.Message); }
        // The rendered image bytes are Base64-encoded so they can travel inside the JSON reply.
        return new { gorsel = Convert.ToBase64String(gorsel) };
    }

    /// <summary>
    /// Unknown kinds map to "metin" and unknown alignments to "orta", which match ReadBlocks'
    /// fallbacks, so a save-then-list round trip keeps each block's meaning.
    /// </summary>
    private static object MapBlock(PrintBlock block) => new
    {
        tur = block.Kind switch
        {
            BlockKind.Rule => "cizgi",
            BlockKind.Space => "bosluk",
            BlockKind.Qr => "qr",
            _ => "metin",
        },
        metin = block.Text,
        hizalama = block.Align switch
        {
            BlockAlign.Left => "sol",
            BlockAlign.Right => "sag",
            _ => "orta",
        },
        kalin = block.Bold,
        buyuk = block.Large,
        satir = block.Lines,
    };

    /// <summary>Şablon blok dizisini okur; en fazla 20 blok alınır.</summary>
    private static List<PrintBlock> ReadBlocks(JsonElement p, string field)
    {
        // Returns "" for a missing field, a non-string field or a JSON null.
        static string Str(JsonElement x, string name) =>
            x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // Only a JSON true counts; "true" as a string or the number 1 reads as false.
        static bool Flag(JsonElement x, string name) =>
            x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        var bloklar = new List<PrintBlock>();
        // A request that is not an object, such as an Undefined default element, gives an empty
        // list.
        if (p.ValueKind != JsonValueKind.Object)
            return bloklar;
        if (!p.TryGetProperty(field, out var dizi) || dizi.ValueKind != JsonValueKind.Array)
            return bloklar;
        foreach (var e in dizi.EnumerateArray())
        {
            // Entries past PrintBlocks.MaxBlocks are dropped silently, and only added blocks count
            // toward the limit.
            if (bloklar.Count >= PrintBlocks.MaxBlocks)
                break;
            // Non-object array entries are skipped without error and do not use up a slot.
            if (e.ValueKind != JsonValueKind.Object)
                continue;
            // Fallbacks: an unknown tur becomes Text, an unknown hizalama becomes Center, and a
            // missing or non-number satir becomes 1; a fractional satir such as 1.5 makes GetInt32
            // throw FormatException.
            bloklar.Add(new PrintBlock
            {
                Kind = Str(e, "tur") switch
                {
                    "cizgi" => BlockKind.Rule,
                    "bosluk" => BlockKind.Space,
                    "qr" => BlockKind.Qr,
                    _ => BlockKind.Text,
                },
                Text = Str(e, "metin"),
                Align = Str(e, "hizalama") switch
                {
                    "sol" => BlockAlign.Left,
                    "sag" => BlockAlign.Right,
                    _ => BlockAlign.Center,
                },
                Bold = Flag(e, "kalin"),
                Large = Flag(e, "buyuk"),
                Lines = e.TryGetProperty("satir", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 1,
            });
        }
        return bloklar;
    }

    private async Task<object> TestPrintAsync()
    {
        // Sends a receipt with no item lines, number 0, the "TEST FISI" footnote and the stored
        // logo, so only the header, logo and paper width are exercised.
        var sonuc = await _printer.PrintReceiptAsync(new ReceiptPayload
        {
            Tip = "satis",
            Kagit = _printer.PaperWidth,
            MagazaAdi = _settings.GetOrDefault("magaza.ad", "MAGAZA ADI"),
            Adres = _settings.Get("magaza.adres"),
            Telefon = _settings.Get("magaza.telefon"),
            Tarih = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
            FisNo = 0,
            Kasiyer = _session.CurrentUserName,
            Dipnot = "TEST FISI",
            Logo = _printer.LoadReceiptLogo(),
        });
        // A failed print becomes a BridgeException carrying the printer's own error text.
        if (!sonuc.Ok)
            throw new PosBridge.BridgeException(sonuc.Error);
        return new { ok = true };
    }
}
