/*
 * Handles bridge requests for product cards, per-store stock levels, bulk and list-based pricing,
 * customer and supplier accounts, and staff payroll, turning JSON payloads into repository calls.
 * Each handler reads fields through the shared String, Long, OptionalLong, Bool and Trimmed
 * helpers. Where a handler checks a permission key with CheckPermission, it does so first. Input
 * errors are thrown as BridgeException, and SQLite constraint failures (error code 19) and some
 * repository exceptions are mapped to BridgeException messages. Successful writes are usually
 * followed by an _audit.Write entry carrying the terminal and session user. Most handlers return a
 * refreshed view (product search, product detail, price list array, cart state or payroll
 * summary), so the caller can redraw without a second request.
 */
using System;
using System.Linq;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>Urun kartini ekler ya da gunceller.</summary>
    private object SaveProduct(JsonElement p, bool isNew)
    {
        // A missing permission returns the PermissionResponse object instead of throwing, so the
        // caller receives it as an ordinary result and nothing below runs.
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        string name = String(p, "ad").Trim();
        if (name.Length < 2) throw new BridgeException("Urun adi en az 2 karakter olmali.");

        // A missing "kdv" defaults to 0, and only 0 to 100 inclusive passes the next check.
        int vat = (int)(OptionalLong(p, "kdv") ?? 0);
        if (vat is < 0 or > 100) throw new BridgeException("KDV orani 0-100 arasi olmali.");
        // The numeric "birim" value is cast straight to Unit, and a missing value becomes the Unit
        // value 0.
        var unit = (Unit)(OptionalLong(p, "birim") ?? 0);

        string? barcode = OptionalString(p, "barkod")?.Trim();
        string? code = OptionalString(p, "kod")?.Trim();
        // At least one identifier is required. Whitespace-only counts as missing, and such values
        // are stored as null rather than as empty strings below.
        if (string.IsNullOrWhiteSpace(barcode) && string.IsNullOrWhiteSpace(code))
        {
            throw new BridgeException("Barkod veya urun kodu girilmeli.");
        }

        // For an edit, "id" must name an existing product. The Name set in the initializer for a
        // new product is assigned again just below, so both paths go through the same assignments.
        Product product = isNew ? new Product { Name = name } :
            _products.FindById(Long(p, "id")) ?? throw new BridgeException("Urun bulunamadi.");

        product.Name = name;
        product.Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode;
        product.Code = string.IsNullOrWhiteSpace(code) ? null : code;
        product.GroupId = OptionalLong(p, "kategoriId");
        product.Unit = unit;
        product.PriceCents = OptionalLong(p, "fiyatKurus") ?? 0;

        long purchasePriceCents = OptionalLong(p, "alisKurus") ?? 0;
        // The cost basis is reset from the card only when the purchase price actually changes. A
        // save that resends the same "alisKurus" keeps the current CostBasisMilli and CostSource,
        // and a new product is compared against a fresh Product's PurchasePriceCents.
        if (purchasePriceCents != product.PurchasePriceCents)
        {
            // checked turns an overflowing product into an OverflowException instead of a wrapped
            // value. This runs before PurchasePriceCents is assigned, which the comparison above
            // depends on.
            product.CostBasisMilli = checked(purchasePriceCents * Quantity.CostScale);
            product.CostSource = "urun_karti";
        }

        product.PurchasePriceCents = purchasePriceCents;
        product.VatRate = vat;
        // Unlike the other quantities, a missing "stokMilli" keeps the current stock instead of
        // zeroing it.
        product.StockMilli = OptionalLong(p, "stokMilli") ?? product.StockMilli;
        product.TracksStock = Bool(p, "stokTakip");
        product.AgeRestricted = Bool(p, "yasSinirli");
        product.HourRestricted = Bool(p, "saatKisitli");
        // A new product is always stored active, and "aktif" is honoured only on edit.
        product.IsActive = isNew || Bool(p, "aktif");

        // "Detay" sekmesi alanlari.
        product.Price2Cents = OptionalLong(p, "fiyat2Kurus") ?? 0;
        product.Price3Cents = OptionalLong(p, "fiyat3Kurus") ?? 0;
        product.MinStockMilli = OptionalLong(p, "kritikStokMilli") ?? 0;
        product.MaxStockMilli = OptionalLong(p, "maksimumStokMilli") ?? 0;
        product.OptimalStockMilli = OptionalLong(p, "optimumStokMilli") ?? 0;
        product.ShelfLifeDays = (int)(OptionalLong(p, "rafOmruGun") ?? 0);
        product.LoyaltyPoints = (int)(OptionalLong(p, "puan") ?? 0);
        product.Origin = Trimmed(p, "mensei");
        product.Domestic = Bool(p, "yerli");
        product.DepositCents = OptionalLong(p, "depozitoKurus") ?? 0;
        // The deposit is assigned before it is checked, so a rejected value leaves the in-memory
        // product changed, but nothing is written because the save below is not reached.
        if (product.DepositCents < 0) throw new BridgeException("Depozito bedeli negatif olamaz.");
        product.Printer = Trimmed(p, "yazici");
        product.Attributes = Trimmed(p, "ozellikler");
        product.Custom1 = Trimmed(p, "ozel1");
        product.Custom2 = Trimmed(p, "ozel2");
        product.Custom3 = Trimmed(p, "ozel3");
        product.Custom4 = Trimmed(p, "ozel4");
        product.Custom5 = Trimmed(p, "ozel5");
        product.CartonBarcode = Trimmed(p, "koliBarkod");
        product.CartonMultiplier = (int)(OptionalLong(p, "koliCarpan") ?? 0);
        // An absent or empty "skt" clears the expiry date. A non-empty value must match yyyy-MM-dd
        // exactly, so a month or day written with one digit is rejected.
        string? expiry = OptionalString(p, "skt");
        if (!string.IsNullOrEmpty(expiry))
        {
            if (!DateTime.TryParseExact(expiry, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var expiryDate))
            {
                throw new BridgeException($"Son kullanma tarihi gecersiz: {expiry}");
            }

            product.ExpiryDate = expiryDate.Date;
        }
        else
        {
            product.ExpiryDate = null;
        }

        // newId is set only on insert, and the response falls back to product.Id for edits.
        long? newId = null;
        try
        {
            if (isNew) newId = _products.Insert(product);
            else _products.Update(product, _session.CurrentUserId, "Urun ekranindan");
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Error code 19 is SQLite's constraint failure. Every such failure on insert or update
            // is reported with this barcode message, quoting the trimmed barcode, which is null
            // when only a code was given.
            throw new BridgeException($"Bu barkod baska bir urunde kayitli: {barcode}");
        }

        // The same "urun.guncelle" action and the formatted sale price are logged for both inserts
        // and edits, and only after the save succeeded.
        _audit.Write(
            "urun.guncelle",
            _settings.TerminalId(),
            _session.CurrentUserName,
            _session.CurrentUserId,
            "product",
            product.Id,
            null,
            Money.Format(product.PriceCents),
            product.Name);

        // Terazi barkodu olmayan, yalniz rakamdan olusan barkod katalogda yoksa eklenir.
        if (!string.IsNullOrEmpty(barcode) && !barcode.StartsWith('2') && barcode.All(char.IsAsciiDigit))
        {
            // The catalog entry uses a normalized form of the saved name. An empty result, or one
            // containing U+FFFD (the Unicode replacement character), is not sent to the catalog.
            string normalizedName = ProductNameNormalizer.Normalize(product.Name);
            if (normalizedName.Length > 0 && !normalizedName.Contains('\uFFFD'))
            {
                // Only 13-digit barcodes are checked as EAN-13, and any other length is passed as
                // valid; for example, an 8-digit barcode gets validEan true without a check.
                bool validEan = barcode.Length != 13 || ScaleBarcodeParser.IsValidEan13(barcode);
                _barkodKatalog.InsertIfMissing(barcode, normalizedName, "kullanici", validEan, DateTime.UtcNow);
            }
        }

        // The refreshed product list is the search filtered by the saved product's GroupId.
        return new { id = newId ?? product.Id, products = SearchProducts(null, product.GroupId) };
    }

    /// <summary>Magaza/sube bazli min/max/optimum stok seviyesi kaydet ("Detay" sekmesi).</summary>
    private object SaveProductStoreLevel(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        long productId = Long(p, "urunId");
        long storeId = Long(p, "magazaId");
        // Loading the product rejects an unknown "urunId" before anything is saved, and it
        // supplies the Unit so the audit text formats the quantities in that unit.
        Unit productUnit = (_products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.")).Unit;
        // Missing levels default to 0, and the values are passed to Save as sent, in milli units.
        long min = OptionalLong(p, "minMilli") ?? 0;
        long max = OptionalLong(p, "maxMilli") ?? 0;
        long optimum = OptionalLong(p, "optimumMilli") ?? 0;
        try
        {
            _stockLevels.Save(productId, storeId, min, max, optimum);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // A constraint failure here is reported as a bad store record, since the product was
            // already confirmed to exist above.
            throw new BridgeException("Bu magaza icin gecersiz bir kayit (magaza bulunamadi olabilir).");
        }

        _audit.Write(
            "urun.subeSeviyesi.kaydet",
            _settings.TerminalId(),
            _session.CurrentUserName,
            _session.CurrentUserId,
            "product_store_stock_level",
            productId,
            null,
            $"magaza #{storeId}: min {Quantity.Format(min, productUnit)}, max {Quantity.Format(max, productUnit)}, optimum {Quantity.Format(optimum, productUnit)}");
        // Returns the product detail view, so the caller sees the saved level together with the
        // rest of the product.
        return ProductDetail(productId);
    }

    /// <summary>Magaza/sube bazli seviyeyi sil — varsayilana (ortak alanlar) doner.</summary>
    private object DeleteProductStoreLevel(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        long productId = Long(p, "urunId");
        long storeId = Long(p, "magazaId");
        // No existence check precedes the delete, and the audit entry is written once Delete
        // returns, whatever it removed.
        _stockLevels.Delete(productId, storeId);
        _audit.Write(
            "urun.subeSeviyesi.sil",
            _settings.TerminalId(),
            _session.CurrentUserName,
            _session.CurrentUserId,
            "product_store_stock_level",
            productId,
            $"magaza #{storeId}");
        return ProductDetail(productId);
    }

    /// <summary>
    /// Toplu fiyat degisikligi: bir kategorideki (ya da tum) urunlerin
    /// satis fiyatini verilen yuzde kadar artirir/indirir.
    /// Alis fiyatini etkilemez.
    /// </summary>
    private object BulkPriceChange(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        // A missing "yuzde" is an error rather than 0. The floor of -90 keeps every positive price
        // positive: p minus the truncated 0.9p is always above zero.
        long percent = OptionalLong(p, "yuzde") ?? throw new BridgeException("Yuzde degeri gerekli.");
        if (percent is < -90 or > 500) throw new BridgeException("Yuzde -90 ile 500 arasinda olmali.");
        long? groupId = OptionalLong(p, "kategoriId");

        // Sayfalamasiz: kategorideki (ya da tum) aktif urunlerin hepsi.
        var products = _products.Search(null, groupId, int.MaxValue, 0);
        int changed = 0;
        foreach (Product product in products)
        {
            // Products without a positive price are left as they are.
            if (product.PriceCents <= 0) continue;
            // Integer division truncates toward zero. For example, 999 at 10% adds 999*10/100 = 99
            // for 1098, while 999 at -10% adds -99 for 900.
            long updated = product.PriceCents + (product.PriceCents * percent / 100);
            // Small prices can round to no change; for example, 5 at 10% adds 5*10/100 = 0, so no
            // update is made and the product is not counted.
            if (updated == product.PriceCents) continue;
            product.PriceCents = updated;
            _products.Update(product, _session.CurrentUserId, $"Toplu fiyat %{percent}");
            changed++;
        }

        // One audit entry covers the whole run, recording the percent and how many products
        // changed, but not which ones.
        _audit.Write("fiyat.degistir", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, $"%{percent}", $"{changed} urun toplu guncellendi");
        _logger.LogInformation("Toplu fiyat degisikligi: %{Percent}, {Count} urun", percent, changed);
        return new { changed };
    }

    // --------- Fiyat Listeleri ---------
    private object ToDto(PriceList list)
    {
        // Shapes a price list for the UI, passing the happy hour start, end and days through as
        // stored.
        return new
        {
            id = list.Id,
            ad = list.Name,
            aktif = list.IsActive,
            happyHourBaslangic = list.HappyHourBaslangic,
            happyHourBitis = list.HappyHourBitis,
            happyHourGunler = list.HappyHourGunler,
        };
    }

    private object PriceListList()
    {
        // Every price-list handler below returns this array after a change, so the caller can
        // redraw the list.
        return _priceLists.List(false).Select(ToDto).ToArray();
    }

    private object CreatePriceList(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        string name = String(p, "ad").Trim();
        if (name.Length < 2) throw new BridgeException("Liste adi en az 2 karakter olmali.");
        long id;
        try
        {
            // A constraint failure from Create is reported as a duplicate list name.
            id = _priceLists.Create(name);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new BridgeException($"Bu isimde bir fiyat listesi zaten var: {name}");
        }

        return new { id, priceLists = PriceListList() };
    }

    private object RenamePriceList(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        string name = String(p, "ad").Trim();
        if (name.Length < 2) throw new BridgeException("Liste adi en az 2 karakter olmali.");
        try
        {
            // Rename maps a constraint failure to the same duplicate-name message as Create.
            _priceLists.Rename(Long(p, "id"), name);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new BridgeException($"Bu isimde bir fiyat listesi zaten var: {name}");
        }

        return new { priceLists = PriceListList() };
    }

    private object SetPriceListActive(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        // No existence check or audit entry is made here, and the list is returned in its new
        // state.
        _priceLists.SetActive(Long(p, "id"), Bool(p, "aktif"));
        return new { priceLists = PriceListList() };
    }

    /// <summary>Happy Hour pencerelerini kalici olarak kaydet.</summary>
    private object SetPriceListHappyHour(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        long id = Long(p, "id");
        string? start = OptionalString(p, "happyHourBaslangic");
        string? end = OptionalString(p, "happyHourBitis");
        string? days = OptionalString(p, "happyHourGunler");
        try
        {
            // Blank strings become null, so a cleared field is stored as absent. Any
            // InvalidOperationException from SetHappyHour is shown to the user with its own
            // message.
            _priceLists.SetHappyHour(id, string.IsNullOrWhiteSpace(start) ? null : start, string.IsNullOrWhiteSpace(end) ? null : end, string.IsNullOrWhiteSpace(days) ? null : days);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }

        return new { priceLists = PriceListList() };
    }

    private object DeletePriceList(long id)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        // Deleting a list writes no audit entry, unlike price line changes.
        _priceLists.Delete(id);
        return new { priceLists = PriceListList() };
    }

    private object PriceListLines(long priceListId)
    {
        // Each line carries both the raw cent price for editing and a formatted one for display.
        return _priceLists.Lines(priceListId)
            .Select(static line => new { urunId = line.ProductId, urun = line.ProductName, fiyatKurus = line.PriceCents, fiyat = Money.Format(line.PriceCents) })
            .ToArray();
    }

    private object SetPriceListLine(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        long priceListId = Long(p, "listeId");
        long productId = Long(p, "urunId");
        long priceCents = Long(p, "fiyatKurus");
        // Zero is accepted, and only negative prices are refused.
        if (priceCents < 0) throw new BridgeException("Fiyat negatif olamaz.");
        _priceLists.SetLine(priceListId, productId, priceCents);
        // The audit uses the same "fiyat.degistir" action as bulk changes, with the product as the
        // target and the list id in the note.
        _audit.Write("fiyat.degistir", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "price_list_line", productId, null, Money.Format(priceCents), $"liste {priceListId}");
        return PriceListLines(priceListId);
    }

    private object RemovePriceListLine(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        long priceListId = Long(p, "listeId");
        // Removing a line writes no audit entry.
        _priceLists.RemoveLine(priceListId, Long(p, "urunId"));
        return PriceListLines(priceListId);
    }

    /// <summary>Sepetteki aktif fiyat listesini degistir.</summary>
    private object SetCartPriceList(JsonElement p)
    {
        // No permission check applies here. A missing "listeId" passes null to SetPriceList, and
        // the updated cart state is returned.
        _sales.SetPriceList(OptionalLong(p, "listeId"));
        return CartState(null);
    }

    // --------- Cari hesap + alacaklar ---------

    /// <summary>JSON "tip" alani: 1 ise satici, aksi halde musteri.</summary>
    private static PartyKind Party(JsonElement p) => OptionalLong(p, "tip") == 1 ? PartyKind.Supplier : PartyKind.Customer;

    /// <summary>Cari arama; istege bagli olarak cari tipiyle sinirlanir ve tahsilat carilerini disarida birakir.</summary>
    private object CustomerSearch(string term, bool onlyDebtors, PartyKind kind = PartyKind.Customer, bool excludeSettlementAccounts = false) =>
        _customers.Search(term, onlyDebtors, 100, kind, excludeSettlementAccounts).Select(ToDto).ToArray();

    private object ToDto(Customer c)
    {
        // limit and uyariLimit are null when the amount is not positive, so 0 shows no limit.
        // borcuVar is true only for a balance above zero, and both limit flags are asked with an
        // extra amount of 0.
        return new
        {
            id = c.Id,
            ad = c.Name,
            telefon = c.Phone,
            bakiyeKurus = c.BalanceCents,
            bakiye = Money.Format(c.BalanceCents),
            borcuVar = c.BalanceCents > 0,
            limitKurus = c.CreditLimitCents,
            limit = c.CreditLimitCents > 0 ? Money.Format(c.CreditLimitCents) : null,
            limitAsildi = c.ExceedsLimit(0),
            uyariLimitKurus = c.CreditWarningLimitCents,
            uyariLimit = c.CreditWarningLimitCents > 0 ? Money.Format(c.CreditWarningLimitCents) : null,
            uyariLimitAsildi = c.ExceedsWarningLimit(0),
            indirim = c.DiscountRate,
            adres = c.Address,
            vergiNo = c.TaxNumber,
            aciklama = c.Note,
            aktif = c.IsActive,
            tip = (int)c.Kind,
            puan = c.Points,
            // SMS onay bayragi.
            smsOnay = c.SmsConsent,
            // "Detay" sekmesi — 3 ozellestirilebilir alan.
            ozel1 = c.Custom1,
            ozel2 = c.Custom2,
            ozel3 = c.Custom3,
            tahsilatCarisi = c.IsSettlementAccount,
        };
    }

    /// <summary>
    /// Unlike most write handlers here, adding a customer checks no permission.
    /// </summary>
    private object AddCustomer(JsonElement p)
    {
        string name = String(p, "ad").Trim();
        if (name.Length < 2) throw new BridgeException("Musteri adi en az 2 karakter olmali.");
        // Kind comes from "tip" via Party, so any value other than 1, including a missing one,
        // creates a customer rather than a supplier.
        var customer = new Customer
        {
            Name = name,
            Phone = OptionalString(p, "telefon"),
            Address = OptionalString(p, "adres"),
            TaxNumber = OptionalString(p, "vergiNo"),
            Note = OptionalString(p, "aciklama"),
            CreditLimitCents = OptionalLong(p, "limitKurus") ?? 0,
            CreditWarningLimitCents = OptionalLong(p, "uyariLimitKurus") ?? 0,
            DiscountRate = (int)(OptionalLong(p, "indirim") ?? 0),
            Kind = Party(p),
            Custom1 = OptionalString(p, "ozel1"),
            Custom2 = OptionalString(p, "ozel2"),
            Custom3 = OptionalString(p, "ozel3"),
            IsSettlementAccount = Bool(p, "tahsilatCarisi"),
        };
        long id = _customers.Insert(customer);
        _audit.Write("cari.ekle", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "customer", id, null, name);
        // The response re-reads the inserted row by id, so the returned DTO reflects the stored
        // row rather than the in-memory object.
        return ToDto(_customers.FindById(id)!);
    }

    private object UpdateCustomer(JsonElement p)
    {
        long id = Long(p, "id");
        // Every editable field is replaced from the payload, so an omitted optional field becomes
        // null or 0 instead of keeping its value. Kind is not read, so the account's type does not
        // change here.
        Customer customer = _customers.FindById(id) ?? throw new BridgeException("Musteri bulunamadi.");
        customer.Name = String(p, "ad").Trim();
        customer.Phone = OptionalString(p, "telefon");
        customer.Address = OptionalString(p, "adres");
        customer.TaxNumber = OptionalString(p, "vergiNo");
        customer.Note = OptionalString(p, "aciklama");
        customer.CreditLimitCents = OptionalLong(p, "limitKurus") ?? 0;
        customer.CreditWarningLimitCents = OptionalLong(p, "uyariLimitKurus") ?? 0;
        customer.DiscountRate = (int)(OptionalLong(p, "indirim") ?? 0);
        customer.Custom1 = OptionalString(p, "ozel1");
        customer.Custom2 = OptionalString(p, "ozel2");
        customer.Custom3 = OptionalString(p, "ozel3");
        customer.IsSettlementAccount = Bool(p, "tahsilatCarisi");
        _customers.Update(customer);
        _audit.Write("cari.guncelle", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "customer", id, null, customer.Name);
        // Returns the in-memory object after Update, not a fresh read as AddCustomer does.
        return ToDto(customer);
    }

    private object Statement(long customerId)
    {
        // Statement is called with 200, and each row's UTC timestamp is converted to local time
        // and shown as dd.MM.yyyy HH:mm.
        Customer customer = _customers.FindById(customerId) ?? throw new BridgeException("Musteri bulunamadi.");
        return new
        {
            customer = ToDto(customer),
            items = _customers.Statement(customerId, 200).Select(static item => new
            {
                tarih = item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                tip = item.Kind,
                tutar = Money.Format(item.AmountCents),
                bakiye = Money.Format(item.BalanceCents),
                aciklama = item.Note,
                kullanici = item.UserName,
            }).ToArray(),
        };
    }

    /// <summary>Cariden tahsilat: cari hareketi ve kasaya giris hareketi yazilir.</summary>
    private object CollectPayment(JsonElement p)
    {
        // This handler needs the "kasa" permission, unlike the other customer handlers, and it
        // also writes a cash movement.
        if (!CheckPermission("kasa")) return PermissionResponse("kasa");
        long id = Long(p, "id");
        long amountCents = Long(p, "tutarKurus");
        if (amountCents <= 0) throw new BridgeException("Tahsilat tutari sifirdan buyuk olmali.");
        Customer customer = _customers.FindById(id) ?? throw new BridgeException("Musteri bulunamadi.");
        string note = OptionalString(p, "aciklama") ?? "Tahsilat";
        // The customer transaction is written first and returns the new balance. The cash movement
        // follows, into the terminal's current shift, as a cash "giris" labelled with the customer
        // name.
        long balance = _customers.AddTransaction(id, "tahsilat", amountCents, null, note, _session.CurrentUserId, _session.CurrentUserName, _settings.TerminalId());
        _shifts.AddCashMovement(_shifts.CurrentShiftId(_settings.TerminalId()), _settings.TerminalId(), "giris", amountCents, "Cari tahsilat: " + customer.Name, _session.CurrentUserId, null, PaymentKind.Cash);
        _audit.Write("cari.tahsilat", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "customer", id, null, Money.Format(amountCents), customer.Name);
        return new { bakiyeKurus = balance, bakiye = Money.Format(balance), tutar = Money.Format(amountCents) };
    }

    private object Receivables(PartyKind kind = PartyKind.Customer)
    {
        // Returns the total and count for the given kind, which defaults to customers.
        var (totalCents, count) = _customers.Receivables(kind);
        return new { toplamKurus = totalCents, toplam = Money.Format(totalCents), adet = count };
    }

    // --------- Personel odemeleri ---------

    private object PayrollSummary(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // The window runs from local midnight days-1 days back to the next local midnight,
        // converted to UTC; for example, "gun" 30 covers today and the 29 days before it. Math.Abs
        // makes -30 act like 30, and 0 puts the start at tomorrow, which gives an empty window.
        int days = (int)(OptionalLong(p, "gun") ?? 30);
        DateTime to = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        DateTime from = DateTime.Now.Date.AddDays(-Math.Abs(days) + 1).ToUniversalTime();
        var rows = _payroll.Summary(from, to);
        return new
        {
            personel = rows.Select(static row => new
            {
                id = row.UserId,
                ad = row.Name,
                maas = Money.Format(row.SalaryCents),
                iseGiris = row.HiredOn?.ToString("dd.MM.yyyy"),
                odenen = Money.Format(row.PaidCents),
                avans = Money.Format(row.AdvanceCents),
                prim = Money.Format(row.BonusCents),
                kesinti = Money.Format(row.DeductionCents),
                net = Money.Format(row.NetCents),
            }).ToArray(),
            toplamNet = Money.Format(rows.Sum(static row => row.NetCents)),
        };
    }

    private object AddStaffPayment(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        try
        {
            // Any ArgumentException from AddPayment becomes a BridgeException with the same
            // message.
            _payroll.AddPayment(Long(p, "id"), String(p, "tip"), Long(p, "tutarKurus"), Trimmed(p, "donem"), Trimmed(p, "aciklama"), _settings.TerminalId(), _session.CurrentUserName);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }

        // The audit re-reads "id", "tip" and "tutarKurus" from the payload, and it runs only after
        // the payment was stored.
        _audit.Write("personel.odeme", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "app_user", Long(p, "id"), null, String(p, "tip") + " " + Money.Format(Long(p, "tutarKurus")));
        // Reusing the same payload means a "gun" field in it sets the summary window; without one,
        // the window is 30 days.
        return PayrollSummary(p);
    }

    private object StaffPayments(long userId)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // Payments is called with 100, and each row's timestamp is shown in local time.
        return _payroll.Payments(userId, 100)
            .Select(static row => new
            {
                tip = row.Kind,
                tutar = Money.Format(row.AmountCents),
                donem = row.Period,
                aciklama = row.Note,
                kaydeden = row.CreatedBy,
                tarih = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            })
            .ToArray();
    }

    private object StaffProfile(long userId)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        // A null profile means the user was not found. The hire date is returned as yyyy-MM-dd,
        // the same format UpdateStaffProfile parses.
        var (salaryCents, hiredOn, phone, note) = _payroll.Profile(userId) ?? throw new BridgeException("Personel bulunamadi.");
        return new
        {
            maasKurus = salaryCents,
            maas = Money.Format(salaryCents),
            iseGiris = hiredOn?.ToString("yyyy-MM-dd"),
            telefon = phone,
            aciklama = note,
        };
    }

    private object UpdateStaffProfile(JsonElement p)
    {
        if (!CheckPermission("kullanici")) return PermissionResponse("kullanici");
        DateTime? hiredOn = null;
        string? hiredText = OptionalString(p, "iseGiris");
        // An absent or empty "iseGiris" stores a null hire date rather than keeping the current
        // one.
        if (!string.IsNullOrEmpty(hiredText))
        {
            if (!DateTime.TryParseExact(hiredText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var hiredDate))
            {
                throw new BridgeException("Ise giris tarihi gecersiz: " + hiredText);
            }

            hiredOn = hiredDate.Date;
        }

        try
        {
            // A missing "maasKurus" sets the salary to 0, and the last two arguments are always
            // null here.
            _payroll.UpdateProfile(Long(p, "id"), OptionalLong(p, "maasKurus") ?? 0, hiredOn, Trimmed(p, "telefon"), Trimmed(p, "aciklama"), null, null);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
        {
            // Only ArgumentOutOfRangeException and InvalidOperationException become user messages,
            // and other exceptions propagate unchanged.
            throw new BridgeException(ex.Message);
        }

        return new { ok = true };
    }
}
