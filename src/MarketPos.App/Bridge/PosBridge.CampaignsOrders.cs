/*
 * Bridge handlers for hardware scanning, driver installation, product detail, product import,
 * campaigns and supplier orders, each returning an anonymous object for the caller to serialize or
 * throwing BridgeException with a user-facing message. Handlers that check a permission return
 * PermissionResponse on failure instead of throwing. Product import is two-step: PickImportFile
 * stores the previewed rows in _pendingImport and RunImport consumes and then clears them. The
 * campaign and order line editors return the refreshed CampaignDetail or OrderDetail, so the
 * caller always receives the current line list after a change.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Detection;
using MarketPos.Hardware.Drivers;
using MarketPos.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MarketPos.App.Bridge;

/// <summary>
/// Platform islevleri: donanim tarama, surucu kurulumu, urun detayi, urun
/// aktarimi, kampanyalar ve tedarikci siparisleri. Hata yolu: BridgeException.
/// </summary>
public sealed partial class PosBridge
{
    // --- Urun detayi: resim, ozel alanlar, pos yazicisi -----------------------

    /// <summary>
    /// Port tarayici: COM portlarini ve USB PnP cihazlarini siniflar. Terazi,
    /// musteri ekrani ve cekmece icin ayarli portlar taramada atlanir.
    /// </summary>
    private object HardwareScan()
    {
        // A failed check returns the permission response as a normal result rather than throwing,
        // so the caller must inspect the returned object.
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }

        // Ports already assigned to the scale, customer display and cash drawer are excluded from
        // probing. Unset or blank settings are dropped, so an empty configuration yields an empty
        // skip list. The `port!` only silences the nullable warning after the filter.
        var skip = new[] { _settings.Get("terazi.port"), _settings.Get("musteri_ekran.port"), _settings.Get("cekmece.port") }
            .Where(port => !string.IsNullOrWhiteSpace(port))
            .Select(port => port!)
            .ToArray();

        var result = _hardwareDetector.Scan(new ScanOptions { SkipPorts = skip });

        // Role and confidence enums are sent as their names, not numeric values, so renaming an
        // enum member changes the wire format.
        return new
        {
            devices = result.Devices.Select(d => new
            {
                instanceId = d.Device.InstanceId,
                name = d.Name,
                role = d.Role.ToString(),
                confidence = d.Confidence.ToString(),
                reason = d.Reason,
                portName = d.PortName,
                chipName = d.ChipName,
                needsDriver = d.NeedsDriver,
            }).ToArray(),
            probes = result.Probes.Select(probe => new
            {
                portName = probe.PortName,
                baudRate = probe.BaudRate,
                role = probe.Role.ToString(),
                sample = probe.Sample,
            }).ToArray(),
            notes = result.Notes,
        };
    }

    /// <summary>
    /// Katalogu arar ve taranan cihazlarla eslesen suruculeri dondurur.
    /// </summary>
    private object DriverSearch()
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }

        // A null installer means driver setup is unavailable in this session, and this is reported
        // as an error rather than as an empty match list.
        if (_driverInstaller is null)
        {
            throw new BridgeException("Surucu kurulumu bu oturumda kullanilamiyor.");
        }

        var available = _driverInstaller.Search();
        // The same skip list as HardwareScan is rebuilt here, and a fresh scan runs, so matches
        // reflect the devices present now rather than an earlier scan.
        var skip = new[] { _settings.Get("terazi.port"), _settings.Get("musteri_ekran.port"), _settings.Get("cekmece.port") }
            .Where(port => !string.IsNullOrWhiteSpace(port))
            .Select(port => port!)
            .ToArray();
        var scan = _hardwareDetector.Scan(new ScanOptions { SkipPorts = skip });
        var matches = _driverInstaller.Match(available, scan.Devices);

        // catalogCount is the size of the whole catalog returned by Search, not the number of
        // matches. For example, ten catalog entries with two matching devices give two matches and
        // a catalogCount of 10.
        return new
        {
            matches = matches.Select(m => new
            {
                updateId = m.Driver.UpdateId,
                title = m.Driver.Title,
                manufacturer = m.Driver.Manufacturer,
                sizeBytes = m.Driver.SizeBytes,
                deviceName = m.Device.Name,
                deviceInstanceId = m.Device.Device.InstanceId,
                deviceChipName = m.Device.ChipName,
            }).ToArray(),
            catalogCount = available.Count,
        };
    }

    /// <summary>
    /// Secili suruculeri kurar.
    /// </summary>
    private object DriverInstall(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }

        if (_driverInstaller is null)
        {
            throw new BridgeException("Surucu kurulumu bu oturumda kullanilamiyor.");
        }

        // A missing or non-array "idler" becomes an empty id list, and non-string elements are
        // silently dropped. Install still runs on an empty list.
        var ids = p.TryGetProperty("idler", out var arr) && arr.ValueKind == JsonValueKind.Array
              ? arr.EnumerateArray()
                   .Where(x => x.ValueKind == JsonValueKind.String)
                   .Select(x => x.GetString() ?? "")
                   .ToArray()
              : Array.Empty<string>();

        var outcome = _driverInstaller.Install(ids);
        // isSuccess is true for installed, restart-needed and already-current outcomes. Any other
        // outcome counts as failure while still returning its message.
        return new
        {
            result = outcome.Outcome.ToString(),
            message = outcome.Message,
            deviceReady = outcome.DeviceReady,
            isSuccess = outcome.Outcome is DriverInstallOutcome.Kuruldu or DriverInstallOutcome.YenidenBaslatmaGerekli or DriverInstallOutcome.ZatenGuncel,
            titles = outcome.Titles,
        };
    }

    /// <summary>
    /// Urun kaydinin tamamini dondurur (modal acilisi). Resim data URI olarak
    /// gelir.
    /// </summary>
    private object ProductDetail(long id)
    {
        // An unknown id is an error here, not a null result.
        var product = _products.FindById(id) ?? throw new BridgeException("Urun bulunamadi.");

        // Money and quantity fields are sent twice, as the raw integer (cents or milli) for
        // editing and as the Money/Quantity formatted string for display.
        return new
        {
            id = product.Id,
            barcode = product.Barcode,
            code = product.Code,
            name = product.Name,
            groupId = product.GroupId,
            unit = (int)product.Unit,
            priceCents = product.PriceCents,
            price = Money.Format(product.PriceCents),
            purchasePriceCents = product.PurchasePriceCents,
            purchasePrice = Money.Format(product.PurchasePriceCents),
            vatRate = product.VatRate,
            stockMilli = product.StockMilli,
            stock = Quantity.Format(product.StockMilli, product.Unit),
            tracksStock = product.TracksStock,
            ageRestricted = product.AgeRestricted,
            hourRestricted = product.HourRestricted,
            isActive = product.IsActive,
            price2Cents = product.Price2Cents,
            price2 = Money.Format(product.Price2Cents),
            price3Cents = product.Price3Cents,
            price3 = Money.Format(product.Price3Cents),
            minStockMilli = product.MinStockMilli,
            minStock = Quantity.Format(product.MinStockMilli, product.Unit),
            maxStockMilli = product.MaxStockMilli,
            maxStock = Quantity.Format(product.MaxStockMilli, product.Unit),
            optimalStockMilli = product.OptimalStockMilli,
            optimalStock = Quantity.Format(product.OptimalStockMilli, product.Unit),
            storeLevels = _stockLevels.ListForProduct(product.Id)
                .Select(row => new
                {
                    storeId = row.StoreId,
                    storeCode = row.StoreCode,
                    storeName = row.StoreName,
                    minStockMilli = row.MinStockMilli,
                    maxStockMilli = row.MaxStockMilli,
                    optimalStockMilli = row.OptimalStockMilli,
                })
                .ToArray(),
            stores = _stores.List(true)
                .Select(store => new { id = store.Id, code = store.Code, name = store.Name })
                .ToArray(),
            expiry = product.ExpiryDate?.ToString("yyyy-MM-dd"),
            expired = product.IsExpired(DateTime.Now),
            shelfLifeDays = product.ShelfLifeDays,
            origin = product.Origin,
            domestic = product.Domestic,
            depositCents = product.DepositCents,
            deposit = product.DepositCents > 0 ? Money.Format(product.DepositCents) : null,
            printer = product.Printer,
            attributes = product.Attributes,
            loyaltyPoints = product.LoyaltyPoints,
            marginPercent = product.MarginPercent,
            sellsAtLoss = product.SellsAtLoss,
            image = _images.DataUri(product.Image),
            cartonBarcode = product.CartonBarcode,
            cartonMultiplier = product.CartonMultiplier,
            custom1 = product.Custom1,
            custom2 = product.Custom2,
            custom3 = product.Custom3,
            custom4 = product.Custom4,
            custom5 = product.Custom5,
        };
    }

    /// <summary>
    /// Yazici fisi icin magaza logosu secme penceresi.
    /// </summary>
    private object PickReceiptLogo()
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }

        // CheckFileExists makes the dialog reject a typed path to a file that does not exist.
        var dialog = new OpenFileDialog
        {
            Title = "Magaza logosu sec",
            Filter = "Gorsel (*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif",
            CheckFileExists = true,
        };

        // The dialog is shown through the WPF dispatcher so it runs on the UI thread. ShowDialog
        // returns a nullable bool, and anything other than true (cancel or null) is treated as no
        // selection.
        if (System.Windows.Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new { ok = false };
        }

        // Only the chosen path is stored in the fis.logo_yolu setting; the response is whatever
        // WriteSetting returns.
        return WriteSetting("fis.logo_yolu", dialog.FileName);
    }

    // --- Urun aktarimi -------------------------------------------------------

    /// <summary>Aktarim: dosya sec, sutunlari gor, onizle (ilk 200 + sorunlular).</summary>
    private object PickImportFile()
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        var dialog = new OpenFileDialog
        {
            Title = "Urun listesi sec",
            Filter = "Excel ve CSV (*.xlsx;*.csv)|*.xlsx;*.csv|Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            CheckFileExists = true,
        };

        if (System.Windows.Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new { ok = false };
        }

        var preview = _importer.Preview(dialog.FileName);
        // Rows are kept on the instance so RunImport can apply exactly what was previewed. Picking
        // another file replaces them, and a cancelled dialog leaves any earlier preview in place.
        _pendingImport = preview.Rows;

        // total, willAdd, willUpdate and errors count every row, but rows is capped at the first
        // 200 and problems at the first 50 rows that carry an Error, so the lists can be shorter
        // than the counts.
        return new
        {
            ok = true,
            fileName = System.IO.Path.GetFileName(dialog.FileName),
            columns = preview.Columns,
            total = preview.Rows.Count,
            willAdd = preview.NewCount,
            willUpdate = preview.UpdateCount,
            errors = preview.ErrorCount,
            rows = preview.Rows.Take(200).Select(ToDto).ToArray(),
            problems = preview.Rows.Where(r => r.Error is not null).Take(50).Select(ToDto).ToArray(),
        };
    }

    /// <summary>Onizlenen listeyi uygula; <c>mevcutlariGuncelle</c> false ise mevcutlar atlanir.</summary>
    private object RunImport(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        // An empty pending list means no file has been previewed since the last successful import.
        if (_pendingImport.Count == 0)
        {
            throw new BridgeException("Once dosya secin.");
        }

        var updateExisting = Bool(p, "mevcutlariGuncelle");
        // When updateExisting is false, rows matching existing products are skipped rather than
        // updated, and they show up in the skipped count.
        var (added, updated, skipped) = _importer.Import(_pendingImport, updateExisting, _session.CurrentUserId);

        _audit.Write("urun.iceriAktar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            message: $"{added} eklendi, {updated} guncellendi, {skipped} atlandi");
        _logger.LogInformation("Urun aktarimi: {Added} eklendi, {Updated} guncellendi, {Skipped} atlandi",
            added, updated, skipped);

        // The pending rows are replaced with a new empty list only after the import, audit and log
        // have run, so a second RunImport fails until a file is picked again. If Import throws,
        // the rows stay pending.
        _pendingImport = new System.Collections.Generic.List<ProductImportService.ImportRow>();
        return new { added, updated, skipped };
    }

    private object LookupBarkodKatalog(string barcode)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        // Blank input and an unknown barcode both give the same found=false shape, so the caller
        // cannot tell the two apart.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return new { found = false };
        }

        // The barcode is trimmed before lookup, so surrounding whitespace from a scanner or paste
        // does not stop a match.
        var kayit = _barkodKatalog.FindByBarcode(barcode.Trim());
        if (kayit is null)
        {
            return new { found = false };
        }

        return new
        {
            found = true,
            ad = kayit.Ad,
            haneliKontrol = kayit.GecerliKontrolHane,
        };
    }

    // --- Kampanyalar ---------------------------------------------------------

    private object CampaignList(JsonElement p)
    {
        // An absent "durum" lists every status. A given value is cast to CampaignStatus without
        // checking that it is defined.
        var status = OptionalLong(p, "durum") is { } s ? (CampaignStatus)(int)s : (CampaignStatus?)null;
        return _campaigns.List(status).Select(ToDto).ToArray();
    }

    /// <summary>
    /// Dates are sent in dd.MM.yyyy display form, unlike the yyyy-MM-dd form accepted by
    /// CreateCampaign. Any status not named in the switch is labeled "Planlandi".
    /// </summary>
    private static object ToDto(Campaign c) => new
    {
        id = c.Id,
        ad = c.Name,
        baslangic = c.StartsOn.ToString("dd.MM.yyyy"),
        bitis = c.EndsOn.ToString("dd.MM.yyyy"),
        durum = (int)c.Status,
        durumAdi = c.Status switch
        {
            CampaignStatus.Running => "Yurutuluyor",
            CampaignStatus.Finished => "Bitti",
            CampaignStatus.Cancelled => "Iptal",
            _ => "Planlandi",
        },
        personel = c.UserName,
        urunSayisi = c.LineCount,
    };

    private object CreateCampaign(JsonElement p)
    {
        if (!CheckPermission("fiyat"))
        {
            return PermissionResponse("fiyat");
        }

        // The name is trimmed before the length check, so a single letter padded with spaces is
        // still rejected.
        var name = String(p, "ad").Trim();
        if (name.Length < 2)
        {
            throw new BridgeException("Kampanya adi en az 2 karakter olmali.");
        }

        var starts = ParseDate(p, "baslangic");
        var ends = ParseDate(p, "bitis");

        // A missing "tur" defaults to 0, which passes only if 0 is a defined CampaignReason value.
        var reasonRaw = OptionalLong(p, "tur") ?? 0;
        if (!Enum.IsDefined(typeof(CampaignReason), (int)reasonRaw))
        {
            throw new BridgeException("Gecersiz kampanya turu.");
        }

        var reason = (CampaignReason)reasonRaw;

        // Validate returns an error message or null. The date rules depend on the reason, so the
        // reason must be parsed before this check.
        var timeError = CampaignLimits.Validate(reason, starts, ends);
        if (timeError is not null)
        {
            throw new BridgeException(timeError);
        }

        // ArgumentException from Create is turned into a BridgeException so its message reaches
        // the user, and the audit entry is written only after the campaign has been created.
        try
        {
            var id = _campaigns.Create(
                name,
                starts,
                ends,
                _settings.TerminalId(),
                _session.CurrentUserName,
                reason);

            _audit.Write("kampanya.ac", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                entityType: "campaign", entityId: id, message: name);
            return new { id };
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
    }

    /// <summary>Bos string null demek.</summary>
    private static DateTime? OptionalDate(JsonElement p, string field)
    {
        // The value is trimmed, and an absent, empty or whitespace-only value returns null instead
        // of failing.
        var raw = OptionalString(p, field)?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // Only the exact yyyy-MM-dd form with the invariant culture is accepted. Date strips any
        // time part, so the result is always midnight.
        if (!DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            throw new BridgeException($"Tarih gecersiz: {raw}");
        }

        return date.Date;
    }

    private static DateTime ParseDate(JsonElement p, string field)
    {
        // Unlike OptionalDate the value is not trimmed, and with DateTimeStyles.None a leading or
        // trailing space makes the parse fail.
        var raw = String(p, field);
        if (!DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            throw new BridgeException($"Tarih gecersiz: {raw}");
        }

        return date.Date;
    }

    private object SetCampaignLine(JsonElement p)
    {
        if (!CheckPermission("fiyat"))
        {
            return PermissionResponse("fiyat");
        }

        // The product is resolved before the campaign is touched, so an unknown product fails
        // without any change.
        var product = _products.FindById(Long(p, "urunId")) ?? throw new BridgeException("Urun bulunamadi.");

        try
        {
            // The campaign price is passed as an integer in kurus. Argument and invalid-operation
            // errors from SetLine become user-facing BridgeExceptions.
            _campaigns.SetLine(Long(p, "id"), product, Long(p, "fiyatKurus"));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw new BridgeException(ex.Message);
        }

        // The whole detail is returned so the caller can redraw the line list after the change.
        return CampaignDetail(Long(p, "id"));
    }

    private object RemoveCampaignLine(JsonElement p)
    {
        if (!CheckPermission("fiyat"))
        {
            return PermissionResponse("fiyat");
        }

        // No product lookup is needed here; the line is removed by campaign id and product id
        // directly.
        _campaigns.RemoveLine(Long(p, "id"), Long(p, "urunId"));
        return CampaignDetail(Long(p, "id"));
    }

    /// <summary>
    /// No permission check is done here because this also serves as the response of the line
    /// editors, which check "fiyat" themselves.
    /// </summary>
    private object CampaignDetail(long id)
    {
        var campaign = _campaigns.Find(id) ?? throw new BridgeException("Kampanya bulunamadi.");
        return new
        {
            campaign = ToDto(campaign),
            lines = _campaigns.Lines(id).Select(line => new
            {
                productId = line.ProductId,
                name = line.Name,
                normal = Money.Format(line.NormalPriceCents),
                campaignPrice = Money.Format(line.CampaignPriceCents),
                discountPercent = line.DiscountPercent,
                applied = line.Applied,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Kampanyayi iptal et.
    /// </summary>
    private object CancelCampaign(long id)
    {
        if (!CheckPermission("fiyat"))
        {
            return PermissionResponse("fiyat");
        }

        try
        {
            // InvalidOperationException from Cancel becomes a user-facing error, and the audit
            // entry is written only after a successful cancel.
            _campaigns.Cancel(id, _session.CurrentUserId);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }

        _audit.Write("kampanya.iptal", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "campaign", entityId: id);
        return new { ok = true };
    }

    /// <summary>
    /// Tarihi gelen kampanyalari baslatir/bitirir.
    /// </summary>
    private object ApplyDueCampaigns()
    {
        // Due campaigns are judged against the local clock at the time of the call. changed is the
        // count of affected products reported by ApplyDue.
        var (started, finished, changed) = _campaigns.ApplyDue(DateTime.Now, _session.CurrentUserId);

        // Audit and log entries are written only when at least one campaign started or finished,
        // so repeated polling with nothing due leaves no trace.
        if (started > 0 || finished > 0)
        {
            _audit.Write("kampanya.uygula", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                message: $"{started} basladi, {finished} bitti, {changed} urun");
            _logger.LogInformation("Kampanya: {Started} basladi, {Finished} bitti, {Changed} urun",
                started, finished, changed);
        }

        return new { started, finished, changed };
    }

    // --- Tedarikci siparisleri ----------------------------------------------

    private object OrderList(JsonElement p)
    {
        // Same filter rule as CampaignList: an absent "durum" lists every order status, and a
        // given value is cast without validation.
        var status = OptionalLong(p, "durum") is { } s ? (OrderStatus)(int)s : (OrderStatus?)null;
        return _orders.List(status).Select(ToDto).ToArray();
    }

    /// <summary>
    /// Any status other than Closed or Cancelled is labeled "Acik". CreatedAt is converted to local
    /// time before formatting, while ExpectedAt is formatted as stored and is null when unset.
    /// </summary>
    private static object ToDto(PurchaseOrder o) => new
    {
        id = o.Id,
        tedarikci = o.SupplierName,
        durum = (int)o.Status,
        durumAdi = o.Status switch
        {
            OrderStatus.Closed => "Kapandi",
            OrderStatus.Cancelled => "Iptal",
            _ => "Acik",
        },
        aciklama = o.Note,
        beklenen = o.ExpectedAt?.ToString("dd.MM.yyyy"),
        alisFisi = o.PurchaseId,
        personel = o.UserName,
        tarih = o.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
        satirSayisi = o.LineCount,
        toplam = Money.Format(o.TotalCents),
    };

    private object CreateOrder(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        DateTime? expected = null;
        // The expected date is optional, but an empty string means none. A non-empty value must be
        // exactly yyyy-MM-dd and is not trimmed first.
        var raw = OptionalString(p, "beklenen");
        if (!string.IsNullOrEmpty(raw))
        {
            if (!DateTime.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
            {
                throw new BridgeException($"Beklenen tarih gecersiz: {raw}");
            }

            expected = date.Date;
        }

        // A supplier id is optional, but when given it must resolve to a party whose Kind is
        // Supplier. SetOrderSupplier applies the same rule.
        var supplierId = OptionalLong(p, "tedarikciId");
        if (supplierId is { } sid)
        {
            var customer = _customers.FindById(sid);
            if (customer is null || customer.Kind != PartyKind.Supplier)
            {
                throw new BridgeException("Secilen cari tedarikci degil.");
            }
        }

        // The note is passed through Trimmed, and the order is tied to this terminal and the
        // current user.
        var id = _orders.Create(supplierId, Trimmed(p, "aciklama"), expected,
            _settings.TerminalId(), _session.CurrentUserId, _session.CurrentUserName);

        _audit.Write("siparis.ac", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "purchase_order", entityId: id);
        return new { id };
    }

    /// <summary>
    /// Siparis satirini yazar. alisKurus opsiyonel: gelmezse urunun alis
    /// fiyati kullanilir.
    /// </summary>
    private object SetOrderLine(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        var product = _products.FindById(Long(p, "urunId")) ?? throw new BridgeException("Urun bulunamadi.");

        try
        {
            // Quantity is in thousandths (miktarMilli). A missing "alisKurus" falls back to the
            // product's current purchase price, so an explicit 0 differs from an absent value.
            _orders.SetLine(Long(p, "id"), product, Long(p, "miktarMilli"),
                OptionalLong(p, "alisKurus") ?? product.PurchasePriceCents);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new BridgeException(ex.Message);
        }

        return OrderDetail(Long(p, "id"));
    }

    private object RemoveOrderLine(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        _orders.RemoveLine(Long(p, "id"), Long(p, "urunId"));
        return OrderDetail(Long(p, "id"));
    }

    private object OrderDetail(long orderId)
    {
        // Like CampaignDetail, this does not check permissions because the order line handlers
        // return it after their own check.
        var order = _orders.Find(orderId) ?? throw new BridgeException("Siparis bulunamadi.");
        return new
        {
            order = ToDto(order),
            lines = _orders.Lines(orderId).Select(line => new
            {
                productId = line.ProductId,
                name = line.Name,
                barcode = line.Barcode,
                quantityMilli = line.QuantityMilli,
                quantity = Quantity.Format(line.QuantityMilli, line.Unit),
                suffix = Quantity.UnitSuffix(line.Unit),
                decimalQuantity = line.Unit != MarketPos.Domain.Unit.Piece,
                cost = Money.Format(line.CostCents),
                total = Money.Format(line.TotalCents),
            }).ToArray(),
        };
    }

    private object CancelOrder(long orderId)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        // The audit entry is written only if Cancel returns without throwing.
        _orders.Cancel(orderId);
        _audit.Write("siparis.iptal", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "purchase_order", entityId: orderId);
        return new { ok = true };
    }

    /// <summary>
    /// Siparise tedarikci ata/temizle (null).
    /// </summary>
    private object SetOrderSupplier(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }

        // A missing or null "tedarikciId" clears the supplier, while a present id is validated
        // first.
        var supplierId = OptionalLong(p, "tedarikciId");
        if (supplierId is { } sid)
        {
            var customer = _customers.FindById(sid);
            if (customer is null || customer.Kind != PartyKind.Supplier)
            {
                throw new BridgeException("Secilen cari tedarikci degil.");
            }
        }

        try
        {
            // InvalidOperationException from SetSupplier becomes a BridgeException carrying its
            // message.
            _orders.SetSupplier(Long(p, "id"), supplierId);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }

        return OrderDetail(Long(p, "id"));
    }

}
