/*
 * Implements the bridge calls behind the shift, catalogue and customer-screen parts of the till
 * UI, each taking a JSON payload and returning an anonymous object for serialisation. Shift calls
 * find the terminal's open shift, read its report from the shift service, then write counts,
 * movements and audit entries. Catalogue calls map products, groups and quick buttons into display
 * rows with pre-formatted money and quantities. Mutating calls check a named permission first and
 * return a permission response instead of throwing when it is missing. Service errors of expected
 * kinds are rethrown as BridgeException so their message reaches the caller.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Fiscal;
using MarketPos.Hardware;
using MarketPos.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>Kasa sayimini yazar, vardiyayi kapatir ve gun-sonu ozetini doner.</summary>
    private object CloseShift(JsonElement p)
    {
        // Closing requires an open shift on this terminal; without one the call fails before any
        // payload is read.
        var shift = _shifts.Current(_settings.TerminalId())
            ?? throw new BridgeException("Acik vardiya yok.");

        // kupurler: [{kupurKurus, adet}, ...]. Ayni kupurun adetleri toplanir.
        var denominations = new Dictionary<long, int>();
        // A missing or non-array "kupurler" leaves the dictionary empty, which the count check
        // below rejects.
        if (p.TryGetProperty("kupurler", out var kup) && kup.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in kup.EnumerateArray())
            {
                // A row without a face value aborts the whole close; a row without a quantity
                // counts as zero but still creates the denomination key.
                var faceValue = OptionalLong(row, "kupurKurus")
                    ?? throw new BridgeException("Her kupur satirinda deger olmali.");
                var quantity = OptionalLong(row, "adet") ?? 0;
                if (quantity < 0)
                    throw new BridgeException("Kupur adedi negatif olamaz.");
                // Each row is capped at one million pieces, so the int cast further down cannot
                // overflow.
                if (quantity > 1_000_000)
                    throw new BridgeException("Kupur adedi gercekci degil.");
                // Rows repeating a face value are merged; for example two rows of 5000 kurus with
                // 3 and 4 pieces give one entry of 7. The running total gets the same cap, checked
                // before the cast.
                var updated = denominations.GetValueOrDefault(faceValue) + quantity;
                if (updated > 1_000_000)
                    throw new BridgeException("Kupur adedi gercekci degil.");
                denominations[faceValue] = (int)updated;
            }
        }

        // An array whose rows all have zero quantity still passes here, because every row adds a
        // key.
        if (denominations.Count == 0)
            throw new BridgeException("Kupur dokumu girilmeden vardiya kapatilamaz.");

        // The report is read before closing so the expected cash figure reflects the shift as it
        // stood at the count.
        var report = _shifts.Report(shift);
        try
        {
            // The expected amount is passed in so the stored close record and the returned
            // difference use the same figure.
            _shifts.CloseWithCounts(shift.Id, denominations, report.ExpectedCashCents, OptionalString(p, "not"));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only argument and state errors are converted into messages for the UI; any other
            // exception propagates unchanged.
            throw new BridgeException(ex.Message);
        }

        // Counted cash is the sum of face value times pieces in kurus, for example 3 × 20000 + 2 ×
        // 5000 = 70000.
        var counted = denominations.Sum(kv => kv.Key * kv.Value);
        // A negative difference means less cash was counted than expected; with 70000 counted and
        // 72000 expected it is -2000.
        var diff = counted - report.ExpectedCashCents;
        // The audit entry records expected as the old value and counted as the new one, with a
        // note that is the fixed text when the difference is zero.
        _audit.Write("vardiya.kapat", _settings.TerminalId(),
            entityType: "shift", entityId: shift.Id,
            oldValue: Money.Format(report.ExpectedCashCents), newValue: Money.Format(counted),
            note: diff == 0 ? "Kasa tam" : $"Fark: {Money.Format(diff)}");
        _logger.LogInformation("Vardiya kapandi. Id {Id}, beklenen {Expected}, sayilan {Counted}, fark {Diff}",
            shift.Id, report.ExpectedCashCents, counted, diff);

        // Both raw kurus values and formatted strings are returned so the UI can compute and
        // display without parsing text.
        return new
        {
            beklenenKurus = report.ExpectedCashCents,
            beklenen = Money.Format(report.ExpectedCashCents),
            sayilanKurus = counted,
            sayilan = Money.Format(counted),
            farkKurus = diff,
            fark = Money.Format(diff),
        };
    }

    /// <summary>Açık vardiyanın rapor verisi.</summary>
    private object ShiftReportData()
    {
        // Like closing, this fails when the terminal has no open shift.
        var shift = _shifts.Current(_settings.TerminalId())
            ?? throw new BridgeException("Acik vardiya yok.");
        var report = _shifts.Report(shift);

        // Net is gross plus RefundCents, while the refund field shows its absolute value; with
        // gross 10000 and RefundCents -1500, net is 8500 and the refund is shown as 1500.
        return new
        {
            acilis = shift.OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            kasiyer = shift.UserName ?? "-",
            acilisTutar = Money.Format(shift.OpeningCents),
            satisFisi = report.SaleCount,
            iadeFisi = report.RefundCount,
            brut = Money.Format(report.GrossCents),
            iade_ = Money.Format(Math.Abs(report.RefundCents)),
            net = report.GrossCents + report.RefundCents,
            netTutar = Money.Format(report.GrossCents + report.RefundCents),
            nakitSatis = Money.Format(report.CashSalesCents),
            nakitIade = Money.Format(report.CashRefundCents),
            kasaGiris = Money.Format(report.CashInCents),
            kasaCikis = Money.Format(report.CashOutCents),
            beklenenKurus = report.ExpectedCashCents,
            beklenen = Money.Format(report.ExpectedCashCents),
            odemeTipi = report.ByPaymentKind
                .Select(item => new { tip = OdemeAdi(item.Kind), adet = item.Count, tutar = Money.Format(item.GrossCents) })
                .ToArray(),
            vergi = report.ByVatRate
                .Select(item => new { oran = item.RatePercent, matrah = Money.Format(item.BaseCents), kdv = Money.Format(item.VatCents) })
                .ToArray(),
        };
    }

    /// <summary>Vardiya içi kasa giriş/çıkış hareketini kaydeder; güncel vardiya raporunu döner.</summary>
    private object AddCashMovement(JsonElement p)
    {
        // The permission check comes first, so a user without "kasa" gets a permission response
        // even for an invalid payload.
        if (!CheckPermission("kasa"))
            return PermissionResponse("kasa");
        var type = String(p, "tip");
        // Only these four movement types are accepted; anything else is rejected before the amount
        // is read.
        if (type is not ("giris" or "cikis" or "masraf" or "virman"))
            throw new BridgeException("Tip 'giris', 'cikis', 'masraf' veya 'virman' olmali.");
        var amount = Long(p, "tutarKurus");
        if (amount <= 0)
            throw new BridgeException("Tutar sifirdan buyuk olmali.");
        var note = String(p, "aciklama");
        // The note must have at least three non-space characters, but it is stored as entered,
        // untrimmed.
        if (note.Trim().Length < 3)
            throw new BridgeException("Aciklama yazilmali.");
        // The payment kind defaults to 1 when absent and must be a defined PaymentKind value.
        var paymentKind = (int)(OptionalLong(p, "odemeTipi") ?? 1);
        if (!Enum.IsDefined(typeof(PaymentKind), paymentKind))
            throw new BridgeException("Gecersiz odeme tipi.");
        // The shift id is looked up through the service rather than from an open-shift object, so
        // its no-shift handling lies with CurrentShiftId.
        var shiftId = _shifts.CurrentShiftId(_settings.TerminalId());
        _shifts.AddCashMovement(shiftId, _settings.TerminalId(), type, amount, note, _session.CurrentUserId,
            Trimmed(p, "baslik"), (PaymentKind)paymentKind);
        // Only "giris" is audited as an inflow; "cikis", "masraf" and "virman" all share the
        // outflow action.
        _audit.Write(type == "giris" ? "kasa.giris" : "kasa.cikis", _settings.TerminalId(),
            newValue: Money.Format(amount), note: note);
        // The refreshed report is returned so the screen shows totals that include the new
        // movement.
        return ShiftReportData();
    }

    /// <summary>
    /// Lists removed sale lines newest-first as the repository returns them, read fresh from the
    /// database on each call.
    /// </summary>
    private object KalemIptalArsivi(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        // The limit defaults to 200 and is held between 1 and 1000.
        var limit = (int)Math.Clamp(OptionalLong(p, "limit") ?? 200, 1, 1000);
        // Unit price is converted from kurus to a decimal amount by dividing by 100m, and quantity
        // from its milli form.
        return new PosKalemIptalRepository().Recent(_database, limit).Select(r => new
        {
            r.Id,
            tarih = r.RemovedAt.ToLocalTime().ToString("dd.MM HH:mm"),
            urun = r.Name,
            miktar = Quantity.ToDecimal(r.QuantityMilli),
            birim = r.UnitPriceCents / 100m,
            kdv = r.VatRate,
            terminal = r.TerminalId,
            sil = r.RemovedByName ?? "-",
            neden = r.ReasonAd,
            not = r.Note,
        }).ToArray();
    }

    /// <summary>
    /// Returns up to 500 suspicious audit entries for a window of whole local days ending tonight.
    /// </summary>
    private object SuspiciousLog(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        var days = (int)(OptionalLong(p, "gun") ?? 1);
        // The window starts at local midnight; with gun 1 it starts today, with gun 7 it starts
        // six days ago. The sign of gun is ignored.
        var firstDay = DateTime.Now.Date.AddDays(-Math.Abs(days) + 1);
        var fromUtc = firstDay.ToUniversalTime();
        // The end is next local midnight, converted to UTC like the start so the audit query
        // compares UTC times.
        var toUtc = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        return _audit.Suspicious(fromUtc, toUtc, 500).Select(entry => new
        {
            tarih = entry.At.ToLocalTime().ToString("dd.MM HH:mm"),
            saat = entry.At.ToLocalTime().ToString("HH:mm"),
            entry.Action,
            kim = entry.UserName ?? "-",
            eski = entry.OldValue,
            yeni = entry.NewValue,
            entry.Note,
            neden = entry.ReasonAd,
        }).ToArray();
    }

    /// <summary>
    /// Product counts are loaded once and joined to groups by id; a group absent from the counts
    /// shows zero.
    /// </summary>
    private object Categories()
    {
        var counts = _groups.ProductCounts();
        return _groups.All()
            .Select(group => new
            {
                group.Id,
                group.Name,
                group.Color,
                gorsel = group.Image,
                sira = group.SortOrder,
                urunAdedi = counts.GetValueOrDefault(group.Id),
            })
            .ToArray();
    }

    /// <summary>
    /// Returns one page of products together with the total match count so the UI can page.
    /// </summary>
    private object ProductPage(JsonElement p)
    {
        var term = OptionalString(p, "terim");
        var groupId = OptionalLong(p, "kategoriId");
        // The limit is cast to int before clamping to 20–500, and a negative offset becomes zero.
        var limit = Math.Clamp((int)(OptionalLong(p, "limit") ?? 100), 20, 500);
        var offset = Math.Max(0, (int)(OptionalLong(p, "ofset") ?? 0));
        // The total uses the same term and group filters as the page query, so the two agree.
        var total = _products.Count(term, groupId);
        var rows = _products.Search(term, groupId, limit, offset);
        // With a total of 250 and offset 100 returning 100 rows, dahaVar is true (200 < 250); at
        // offset 200 with 50 rows it is false.
        return new
        {
            urunler = MapProducts(rows),
            toplam = total,
            ofset = offset,
            limit,
            dahaVar = offset + rows.Count < total,
        };
    }

    /// <summary>
    /// Non-paged search that always returns at most the first 200 matches.
    /// </summary>
    private object SearchProducts(string term, long? groupId = null) => MapProducts(_products.Search(term, groupId, 200, 0));

    /// <summary>
    /// Shared projection for product lists used by paging and search.
    /// </summary>
    private object[] MapProducts(IEnumerable<Product> rows)
    {
        // Store overrides are read once per call and reused for every product's low-stock flag.
        var overrides = CurrentStoreOverrides();
        return rows.Select(product => new
        {
            product.Id,
            product.Name,
            product.Barcode,
            product.Code,
            birim = (int)product.Unit,
            birimGosterim = Quantity.UnitSuffix(product.Unit),
            fiyat = product.PriceCents,
            fiyatFormat = Money.Format(product.PriceCents),
            kdv = product.VatRate,
            stok = Quantity.Format(product.StockMilli, product.Unit),
            stokMilli = product.StockMilli,
            kritiktir = IsLowStockEffective(product, overrides),
            tartiliUrun = product.Unit != Unit.Piece,
            gorsel = product.Image,
        }).ToArray();
    }

    /// <summary>
    /// The page and button constants are sent with every response alongside the assigned positions.
    /// </summary>
    private object QuickButtons()
    {
        return new
        {
            sayfa = 12,
            butonlar = 3,
            konumlar = _quickButtons.All().Select(b => new
            {
                sayfa = b.Page,
                konum = b.Position,
                urunId = b.ProductId,
                etiket = b.Label ?? b.Name,
                ad = b.Name,
                gorsel = b.Image,
                renk = b.Color,
                fiyat = Money.Format(b.PriceCents),
                tartili = b.Unit != Unit.Piece,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Only active products can be assigned; an unknown id and an inactive product are rejected
    /// with separate messages.
    /// </summary>
    private object AssignQuickButton(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var productId = Long(p, "urunId");
        var product = _products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        if (!product.IsActive)
            throw new BridgeException($"'{product.Name}' pasife alinmis; hizli butona atanamaz.");
        try
        {
            // Page and position are passed on unchecked here; out-of-range values are rejected by
            // the quick-button store and reported through its message.
            _quickButtons.Assign((int)Long(p, "sayfa"), (int)Long(p, "konum"),
                productId, label: Trimmed(p, "etiket"), color: Trimmed(p, "renk"));
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new BridgeException(ex.Message);
        }
        // The full button layout is returned so the UI can redraw after the change.
        return QuickButtons();
    }

    private object ClearQuickButton(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        // Clearing does not check whether the position was assigned.
        _quickButtons.Clear((int)Long(p, "sayfa"), (int)Long(p, "konum"));
        return QuickButtons();
    }

    /// <summary>
    /// Queues a price label for each listed product id that still exists, skipping unknown ids.
    /// </summary>
    private object QueueLabels(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        if (!p.TryGetProperty("urunler", out var list) || list.ValueKind != JsonValueKind.Array)
            throw new BridgeException("Urun secilmedi.");
        var now = DateTime.UtcNow;
        var count = 0;
        foreach (var idJson in list.EnumerateArray())
        {
            // GetInt64 requires each element to be a JSON number that fits in a long.
            var product = _products.FindById(idJson.GetInt64());
            if (product is null) continue;
            _labelQueue.Enqueue(product.Id, product.PriceCents, product.PriceCents, now);
            count++;
        }
        // The call fails when no listed id matched, even if the array was non-empty; in that case
        // nothing is audited.
        if (count == 0) throw new BridgeException("Urun secilmedi.");
        _audit.Write("etiket.toplu", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            note: $"{count} urun kuyruga alindi");
        return new { adet = count };
    }

    /// <summary>
    /// Handles both insert and update; for a new group the id is forced to 0 and any "id" in the
    /// payload is ignored.
    /// </summary>
    private object SaveCategory(JsonElement p, bool isNew)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        // The name is trimmed before the two-character minimum is checked and before storage.
        var name = String(p, "ad").Trim();
        if (name.Length < 2)
            throw new BridgeException("Kategori adi en az 2 karakter olmali.");
        var group = new ProductGroup
        {
            Id = isNew ? 0 : Long(p, "id"),
            Name = name,
            Color = Trimmed(p, "renk"),
            Image = Trimmed(p, "gorsel"),
            SortOrder = (int)(OptionalLong(p, "sira") ?? 0),
        };
        if (isNew) _groups.Insert(group);
        else _groups.Update(group);
        _audit.Write(isNew ? "kategori.ekle" : "kategori.guncelle", _settings.TerminalId(),
            _session.CurrentUserName, _session.CurrentUserId,
            entityType: "product_group", entityId: group.Id, newValue: name);
        // The refreshed category list with product counts is returned after saving.
        return Categories();
    }

    private object DeleteCategory(long id)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        try
        {
            // State errors from the group store, such as a delete it refuses, reach the UI as a
            // BridgeException.
            _groups.Delete(id);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }
        _audit.Write("kategori.sil", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "product_group", entityId: id);
        return Categories();
    }

    /// <summary>Marj/fiyat önizlemesi ekranda kullanilan cents turundeki iki sayidan hesaplanır (bkz.
    /// <see cref="Product.MarginPercent"/>).</summary>
    private static object MarginPreview(long priceCents, long costCents)
    {
        // A temporary Product holding just the two prices reuses the product's own margin and loss
        // rules, so preview and saved product agree.
        var product = new Product { Name = "-", PriceCents = priceCents, PurchasePriceCents = costCents };
        return new
        {
            marjYuzde = product.MarginPercent,
            marjMetin = product.MarginPercent is null ? "-" : $"%{product.MarginPercent}",
            zararda = product.SellsAtLoss,
        };
    }

    /// <summary>Alış + marj% → satış kuruşu + metin.</summary>
    private static object PriceFromMargin(JsonElement p)
    {
        // Both fields are read before validation, so a missing field fails before the range
        // checks.
        var cost = Long(p, "alisKurus");
        var margin = (int)Long(p, "marj");
        if (cost <= 0)
            throw new BridgeException("Once alis fiyatini girin.");
        // The margin must lie between -99 and 10000 percent inclusive, and cost must be positive.
        if (margin is < -99 or > 10_000)
            throw new BridgeException("Marj -99 ile 10000 arasi olmali.");
        var price = Pricing.PriceFromMargin(cost, margin);
        return new { satisKurus = price, satisMetin = Money.Format(price) };
    }

    private object GenerateCode(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        // The generator arguments are passed as given and the store produces the next value.
        var type = String(p, "tip");
        return type switch
        {
            "barkod" => new
            {
                deger = _products.NextInternalBarcode("29"),
            },
            "kod" => new
            {
                deger = _products.NextScaleCode(99999),
            },
            _ => throw new BridgeException("Tip 'barkod' veya 'kod' olmali."),
        };
    }

    /// <summary>
    /// Opens a file picker, stores the chosen image under the product id, and saves the stored
    /// reference on the product.
    /// </summary>
    private object PickProductImage(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var id = Long(p, "id");
        var product = _products.FindById(id) ?? throw new BridgeException("Urun bulunamadi.");

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Urun gorseli sec",
            Filter = "Gorsel (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            CheckFileExists = true,
        };
        // Dispatcher.Invoke shows the dialog on the WPF UI thread and waits for it to close; a
        // cancelled or null result returns secildi false.
        var chosen = Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog());
        if (chosen != true) return new { secildi = false };

        string stored;
        try
        {
            // Save and IO errors become BridgeException; the product is updated only after the
            // image is stored.
            stored = _images.Save(id, dialog.FileName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            throw new BridgeException(ex.Message);
        }
        product.Image = stored;
        _products.Update(product, _session.CurrentUserId, "Gorsel eklendi");
        // The preview is returned as a data URI built from the stored reference.
        return new { secildi = true, onIzlemeVeri = _images.DataUri(stored) };
    }

    private object RemoveProductImage(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var id = Long(p, "id");
        var product = _products.FindById(id) ?? throw new BridgeException("Urun bulunamadi.");
        // The product record is cleared and saved before the image file is deleted.
        product.Image = null;
        _products.Update(product, _session.CurrentUserId, "Gorsel kaldirildi");
        _images.Delete(id);
        return new { kaldirildi = true };
    }

    /// <summary>
    /// Each ad is returned with a URL built from its stored file name and its active flag and
    /// display window.
    /// </summary>
    private object CustomerScreenAdList() => _customerScreenAds.All().Select(ad => new
    {
        ad.Id,
        url = "https://ekran-reklam.marketpos.local/" + ad.FileName,
        ad.Position,
        aktif = ad.IsActive,
        baslangic = ad.Baslangic,
        bitis = ad.Bitis,
    }).ToArray();

    private object SetCustomerScreenAdWindow(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        var id = Long(p, "id");
        var start = OptionalString(p, "baslangic");
        var end = OptionalString(p, "bitis");
        try
        {
            // Blank or whitespace start and end values are passed as null; validation of the
            // values is left to SetWindow.
            _customerScreenAds.SetWindow(id,
                string.IsNullOrWhiteSpace(start) ? null : start,
                string.IsNullOrWhiteSpace(end) ? null : end);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }
        return new { reklamlar = CustomerScreenAdList() };
    }

    private object AddCustomerScreenAd()
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // Multiselect allows several images to be added in one call.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Musteri ekrani reklam gorseli sec",
            Filter = "Gorsel (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            Multiselect = true,
            CheckFileExists = true,
        };
        var chosen = Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog());
        if (chosen != true) return new { secildi = false };
        // Files are stored and registered one by one; if one fails, the files before it stay added
        // and the rest are skipped.
        foreach (var path in dialog.FileNames)
        {
            string stored;
            try
            {
                stored = _customerScreenAdStore.Add(path);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                throw new BridgeException(ex.Message);
            }
            _customerScreenAds.Add(stored, DateTime.UtcNow);
        }
        return new { secildi = true, reklamlar = CustomerScreenAdList() };
    }

    private object RemoveCustomerScreenAd(long id)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The record is removed first and returns its file name; an unknown id fails before any
        // file is touched.
        var file = _customerScreenAds.Remove(id) ?? throw new BridgeException("Gorsel bulunamadi.");
        _customerScreenAdStore.Delete(file);
        return new { kaldirildi = true };
    }

    private object SetCustomerScreenAdActive(long id, bool active)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        _customerScreenAds.SetActive(id, active);
        return new { tamam = true };
    }

    private object ReorderCustomerScreenAds(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // A missing or non-array "idler" is rejected.
        if (!p.TryGetProperty("idler", out var list) || list.ValueKind != JsonValueKind.Array)
            throw new BridgeException("idler listesi gerekli.");
        // Non-number entries are silently dropped and the remaining ids are passed to Reorder in
        // the given order.
        var ids = list.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Number)
            .Select(item => item.GetInt64())
            .ToList();
        _customerScreenAds.Reorder(ids);
        return new { tamam = true };
    }

    private object CustomerScreenCart()
    {
        // Reads the sale currently in progress on this terminal for the customer-facing display.
        var sale = _sales.Current;
        var lines = sale.Lines.Select(line => new
        {
            ad = line.Name,
            miktar = Quantity.Format(line.QuantityMilli, line.Unit) + Quantity.UnitSuffix(line.Unit),
            tutar = Money.Format(line.LineTotalCents),
        }).ToArray();
        // satirVar is false for an empty cart, and the store name falls back to "MARKET" when the
        // setting is absent.
        return new
        {
            satirVar = sale.Lines.Count > 0,
            magaza = _settings.GetOrDefault("magaza.ad", "MARKET"),
            satirlar = lines,
            toplam = Money.Format(sale.TotalCents),
        };
    }
}
