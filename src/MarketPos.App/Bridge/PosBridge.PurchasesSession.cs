/*
 * Handles the bridge requests for purchase invoices (goods intake and purchase returns), for the
 * cashier session, and for staff, scope and setting writes. Each request arrives as a JsonElement
 * with Turkish keys, which helpers such as OptionalLong read. Repositories and services store the
 * data, and the methods return anonymous objects for the web side. Guarded actions go through
 * CheckPermission, which asks the session first and then uses the one-shot permission that
 * ManagerApprove leaves in _pendingApproval, so the approval call must come right before the
 * guarded request. User scope ("merkez" or "magaza") is read and written with direct SQL on
 * app_user, and CurrentScope decides whether the caller may change it.
 */
using System.Linq;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    #region Stok girişi / Fatura
    /// <summary>
    /// A missing "urun" permission returns a PermissionResponse object instead of throwing, so the
    /// caller can ask for a manager approval and retry. Here tur 1 maps to Return, and any other
    /// value or a missing value maps to Purchase.
    /// </summary>
    private object SavePurchase(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var purchase = new Purchase
        {
            TerminalId = _settings.TerminalId(),
            UserId = _session.CurrentUserId,
            UserName = _session.CurrentUserName,
            SupplierId = OptionalLong(p, "tedarikciId"),
            Kind = OptionalLong(p, "tur") == 1 ? PurchaseKind.Return : PurchaseKind.Purchase,
            DocumentNo = OptionalString(p, "belgeNo"),
            VatIncluded = Bool(p, "kdvDahil"),
            Note = OptionalString(p, "aciklama"),
            PaidCents = OptionalLong(p, "odenenKurus") ?? 0,
            PaymentEntered = Bool(p, "odemeGirildi"),
        };
        // belgeTarihi is optional; when it is absent or empty, DocumentDate keeps the value
        // Purchase gives it by default.
        var date = OptionalString(p, "belgeTarihi");
        if (date is { Length: > 0 })
        {
            // Only the exact yyyy-MM-dd layout under the invariant culture is accepted; any other
            // layout, or a value with a time part, throws BridgeException.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
                throw new BridgeException($"Belge tarihi gecersiz: {date}");
            purchase.DocumentDate = parsed.Date;
        }
        // The rows are validated here, before Save, so an unknown product or an empty row list
        // stops the request and nothing is stored.
        FillPurchaseLines(purchase, p);
        _purchases.Save(purchase);
        // ToDto reads the same instance that Save received, so any values Save assigns to it show
        // up in the response.
        return new { fatura = ToDto(purchase) };
    }

    /// <summary>
    /// Needs a "satirlar" array in which each row's urunId resolves to an existing product,
    /// otherwise it throws and names the id. Name, barcode and unit are copied from the product at
    /// this moment, so each line keeps a snapshot even if the product changes later.
    /// </summary>
    private void FillPurchaseLines(Purchase purchase, JsonElement p)
    {
        if (!p.TryGetProperty("satirlar", out var rows) || rows.ValueKind != JsonValueKind.Array)
            throw new BridgeException("Fatura satiri yok.");
        foreach (var row in rows.EnumerateArray())
        {
            var productId = Long(row, "urunId");
            var product = _products.FindById(productId)
                ?? throw new BridgeException($"Urun bulunamadi (#{productId}).");
            // A missing iskonto becomes 0, a missing kdv falls back to the product's VAT rate, and
            // a missing satisKurus stays null.
            purchase.Lines.Add(new PurchaseLine
            {
                ProductId = productId,
                Name = product.Name,
                Barcode = product.Barcode,
                Unit = product.Unit,
                QuantityMilli = Long(row, "miktarMilli"),
                CostCents = Long(row, "alisKurus"),
                DiscountPercent = (int)(OptionalLong(row, "iskonto") ?? 0),
                VatRate = (int)(OptionalLong(row, "kdv") ?? product.VatRate),
                SalePriceCents = OptionalLong(row, "satisKurus"),
            });
        }
        // An empty array passes the array check above, so this catches it with the same message.
        if (purchase.Lines.Count == 0)
            throw new BridgeException("Fatura satiri yok.");
    }

    /// <summary>
    /// Builds an unsaved Purchase with only the terminal and the VAT-included flag and reuses
    /// FillPurchaseLines for the same row validation. Nothing is stored and no permission is
    /// checked.
    /// </summary>
    private object PreviewPurchase(JsonElement p)
    {
        var purchase = new Purchase
        {
            TerminalId = _settings.TerminalId(),
            VatIncluded = Bool(p, "kdvDahil"),
        };
        FillPurchaseLines(purchase, p);
        // Runs after the lines are filled and before any figure is read, because the preview
        // reports line margins, net amounts and header totals.
        purchase.Recalculate();
        return new
        {
            satirlar = purchase.Lines.Select(l => new
            {
                l.Name,
                miktar = Quantity.Format(l.QuantityMilli, l.Unit),
                alis = Money.Format(l.CostCents),
                l.DiscountPercent,
                l.VatRate,
                satis = l.SalePriceCents is { } sale ? Money.Format(sale) : null,
                // Kampanya/iskonto SONRASI satır — web önizleme kaçak-sayacı böyle okur.
                l.MarginPercent,
                brut = Money.Format(l.NetCents),
                l.SellsAtLoss,
            }).ToArray(),
            araToplam = Money.Format(purchase.SubtotalCents),
            iskonto = Money.Format(purchase.DiscountCents),
            kdv = Money.Format(purchase.VatCents),
            toplam = Money.Format(purchase.TotalCents),
        };
    }

    /// <summary>'gir' düzeltme butonu (urun_stok_girisi.js): barkod→ürün→miktar, daha önce
    /// hiç fiş yoktu — ürünün son alış maliyetiyle tek satırlık bir fatura üretiyoruz ki
    /// her stok girişi Faturalar sekmesinde izlenebilir olsun. Maliyet gerçekten
    /// yazılmalı (fiziksel stok basitliğiyle birlikte). Miktar ana birimde (ondalık
    /// integer milli: ad-gram/gram/ml/350 gram paketi/5 adet/2.500 kg, nokta binlik ayırıcı).
    /// "kapat" (stok_girisi.js, verilen fiş iki kez basıldı): para kutuları boş gelebilir.
    /// Sayı gönderiliyorsa kullanılır (tercih kutusu işaretiliyken); yoksa maliyetsiz — eski
    /// son-alışla-kapatma, tercih kutusunda olanlar için çift basit faturasının KÖKÜ.</summary>
    private object QuickStockEntry(JsonElement p)
    {
        // Same permission pattern as SavePurchase: a missing permission returns the
        // PermissionResponse object rather than throwing.
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var product = _products.FindById(Long(p, "urunId"))
            ?? throw new BridgeException("Urun bulunamadi.");
        var quantity = Long(p, "miktarMilli");
        // Zero and negative quantities are both rejected, so this path can only add stock and
        // never serves as a return.
        if (quantity <= 0)
            throw new BridgeException("Miktar sifirdan buyuk olmali.");
        // Null when alisKurus is absent or not a number; this null drives both the cost fallback
        // and KeepCostBasis below.
        var cost = OptionalLong(p, "alisKurus");
        // No supplier, document number or kind is set, so the entry is stored with the Purchase
        // defaults for those fields.
        var purchase = new Purchase
        {
            TerminalId = _settings.TerminalId(),
            UserId = _session.CurrentUserId,
            UserName = _session.CurrentUserName,
            Note = "Hizli stok girisi",
            VatIncluded = Bool(p, "kdvDahil"),
        };
        // Exactly one line is added. An explicit cost wins; otherwise the product's
        // PurchasePriceCents is used and KeepCostBasis is true. For example, with alisKurus absent
        // and PurchasePriceCents 1250, the line costs 1250 and KeepCostBasis is true.
        purchase.Lines.Add(new PurchaseLine
        {
            ProductId = product.Id,
            Name = product.Name,
            Barcode = product.Barcode,
            Unit = product.Unit,
            QuantityMilli = quantity,
            CostCents = cost ?? product.PurchasePriceCents,
            // cost=null = maliyetsiz kapatma (kapat butonu): son alış olduğu gibi korunur;
            // göndermeyen eski çağıranda davranış aynı kalır.
            KeepCostBasis = cost is null,
            VatRate = (int)(OptionalLong(p, "kdv") ?? product.VatRate),
            SalePriceCents = OptionalLong(p, "satisKurus"),
        });
        long id;
        // An InvalidOperationException from Save becomes a BridgeException with the same message,
        // so the web side sees the repository's text as a normal error.
        try { id = _purchases.Save(purchase); }
        catch (InvalidOperationException ex) { throw new BridgeException(ex.Message); }
        // Reloads the product after Save so that stok shows the stock level after this entry; the
        // null-forgiving operator assumes the product still exists.
        var fresh = _products.FindById(product.Id)!;
        // miktar uses the unit read before the save, while stok uses the reloaded product's unit.
        return new
        {
            id,
            urun = fresh.Name,
            miktar = Quantity.Format(quantity, product.Unit),
            birim = Quantity.UnitSuffix(product.Unit),
            stok = Quantity.Format(fresh.StockMilli, fresh.Unit),
            toplam = Money.Format(purchase.TotalCents),
        };
    }

    /// <summary>{gun(30), tedarikciId?, limit(200)}.</summary>
    private object PurchaseList(JsonElement p)
    {
        // gun defaults to 30 days. Because of Math.Abs below, a negative value still looks back,
        // so gun = -7 covers the last 7 days.
        var days = (int)(OptionalLong(p, "gun") ?? 30);
        var until = DateTime.UtcNow; // sınır SQL'de n.utc ile karşılaştırılır: UTC ver
        var from = until.AddDays(-Math.Abs(days));
        var supplier = OptionalLong(p, "tedarikciId");
        // limit defaults to 200 rows.
        var limit = (int)(OptionalLong(p, "limit") ?? 200);
        // Asks for one row more than the limit to find out whether the list was cut. With limit
        // 200, 201 returned rows set truncated, and the extra row is then removed.
        var rows = _purchases.List(from, until, supplier, limit + 1);
        var truncated = rows.Count > limit;
        if (truncated) rows.RemoveRange(limit, rows.Count - limit);
        // Özet, yüklenen rows listesinden DEĞİL tamamından hesaplanır (tavan şeffaf).
        var (count, totalCents) = _purchases.Summary(from, until, supplier);
        // adet and toplam come from Summary over the whole range, while gosterilen is the number
        // of rows actually sent, so the two can differ when kirpildi is true.
        return new
        {
            liste = rows.Select(ToDto).ToArray(),
            adet = count,
            gosterilen = rows.Count,
            kirpildi = truncated,
            toplamKurus = totalCents,
            toplam = Money.Format(totalCents),
        };
    }

    /// <summary>
    /// The header comes from FindById and the lines from a separate Lines(id) query. Raw numbers
    /// (miktarMilli, alisMilli, satisMilli, brutMilli) are sent next to the formatted text so the
    /// editor can send the values back unchanged.
    /// </summary>
    private object PurchaseDetail(long id)
    {
        var purchase = _purchases.FindById(id) ?? throw new BridgeException("Fatura bulunamadi.");
        return new
        {
            fatura = ToDto(purchase),
            satirlar = _purchases.Lines(id).Select(l => new
            {
                urunId = l.ProductId,
                urun = l.Name,
                barkod = l.Barcode,
                miktarMilli = l.QuantityMilli,
                miktar = Quantity.Format(l.QuantityMilli, l.Unit),
                alisMilli = l.CostCents,
                alis = Money.Format(l.CostCents),
                l.DiscountPercent,
                l.VatRate,
                satisMilli = l.SalePriceCents,
                satis = l.SalePriceCents is { } sale ? Money.Format(sale) : null,
                // İskonto uygulanmış birim maliyet + kâr yüzdesi — fatura düzenle
                // (duzenleByGuid) ve envanter kaçak-sayacı bunu kullanır.
                brutMilli = l.NetCents,
                brut = Money.Format(l.NetCents),
                krYuzde = l.MarginPercent,
                l.SellsAtLoss,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Shared header shape used by SavePurchase, PurchaseList and PurchaseDetail. tur is the
    /// numeric kind and turAdi its label, the document date is written as yyyy-MM-dd, and kalan
    /// carries raw cents next to the formatted kalanMetni.
    /// </summary>
    private static object ToDto(Purchase x) => new
    {
        id = x.Id,
        tedarikciId = x.SupplierId,
        tedarikci = x.SupplierName,
        tur = (int)x.Kind,
        turAdi = x.Kind == PurchaseKind.Return ? "Alis iadesi" : "Mal girisi",
        belgeNo = x.DocumentNo,
        belgeTarihi = x.DocumentDate.ToString("yyyy-MM-dd"),
        kdv = Money.Format(x.SubtotalCents),
        iskonto = Money.Format(x.DiscountCents),
        kdvToplam = Money.Format(x.VatCents),
        toplamKurus = x.TotalCents,
        toplam = Money.Format(x.TotalCents),
        odenen = Money.Format(x.PaidCents),
        kalan = x.RemainingCents,
        kalanMetni = Money.Format(x.RemainingCents),
        aciklama = x.Note,
    };

    #endregion

    /// <summary>{musteriId|null} — sepetteki (park dahil) FATURA CARİ müşterisi.
    /// Servisin SetCustomer'ı aktif cart'a yazar; yeni satış varsayılanı buradan inşa edilir.</summary>
    private object SetCartCustomer(JsonElement p)
    {
        // customerId is null when the payload is not an object, when musteriId is missing, or when
        // it is not a number, such as null or a string. GetInt64 throws FormatException for a
        // number that does not fit a long, such as 1.5.
        long? customerId = p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("musteriId", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetInt64() : null;
        var result = _sales.SetCustomer(customerId);
        // A failed result from the sales service becomes a BridgeException carrying the service's
        // own error text.
        if (!result.Ok) throw new BridgeException(result.Error!);
        return CartState(null);
    }

    /// <summary>
    /// Returns null when the payload is not an object, the key is missing, or the value is not a
    /// JSON number; the string "5", for example, gives null. A fractional number such as 2.5 makes
    /// GetInt64 throw FormatException.
    /// </summary>
    private static long? OptionalLong(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var v))
            return null;
        return v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
    }

    /// <summary>KASIYER: U.ad / U.yonetici / U.ilkHarfler pencere="kasiyer'dan alınıyor.
    /// Öncesinde boot state bu alanı göndermediğinden kasiyer ekranı SIMGE GELMIYORDU ('—'
    /// hep görünüyordu).</summary>
    private object SessionState()
    {
        // Staff data is looked up only when a user id is signed in, taking the first entry from
        // _chain.Staff(null) whose UserId matches.
        var staff = _session.CurrentUserId is { } uid
            ? _chain.Staff(null).FirstOrDefault(s => s.UserId == uid) : null;
        // storeRole defaults to "personel". canManageStore is true when sign-in is not required,
        // when the store role allows it, or when the scope is "merkez". CurrentScope runs up to
        // three times here, and each run may query the database.
        return new
        {
            requiresSignIn = _session.RequiresSignIn,
            signedIn = _session.IsSignedIn,
            name = _session.CurrentUserName,
            manager = _session.CurrentUser?.Role == UserRole.Manager,
            permissions = _session.CurrentUser?.Granted.ToArray() ?? Array.Empty<string>(),
            initials = Initials(_session.CurrentUserName),
            staffNo = staff?.StaffNo,
            storeRole = staff?.StoreRole ?? "personel",
            canManageStore = !_session.RequiresSignIn || StoreRole.CanManageStore(staff?.StoreRole)
                || CurrentScope() == "merkez",
            scope = CurrentScope(),
            headquarters = CurrentScope() == "merkez",
        };
    }

    /// <summary>"Ad Soyad" → "A.S." — eski kasalardaki tek harflik simge.</summary>
    private static string Initials(string? name)
    {
        // Null, empty or whitespace-only names give an empty string.
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Splits on spaces, drops empty parts, keeps at most three words and uppercases each first
        // letter with TrCulture. For example, "ali veli yilmaz kaya" gives "A.V.Y.".
        return string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3)
            .Select(part => char.ToUpper(part[0], TrCulture) + "."));
    }

    /// <summary>Giriş yapmış kullanıcının kapsamı; app_user.scope sütunundan okunur.
    /// İstisnalar yalnız ilk kurulum içindir: PIN'siz kurulum ve henüz merkez kullanıcısı
    /// tanımlı değilken yönetici.</summary>
    private string CurrentScope()
    {
        if (!_session.RequiresSignIn) return "merkez"; // PIN'siz tek kasa kurulumu
        // Sign-in is required but nobody is signed in, so the caller gets the store scope.
        if (_session.CurrentUserId is not { } userId) return "magaza";
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(scope, 'magaza') FROM app_user WHERE id = $id";
        command.Parameters.AddWithValue("$id", userId);
        // A NULL column gives "magaza" through COALESCE, and a missing row gives a null scalar,
        // which also becomes "magaza".
        var scope = command.ExecuteScalar() as string ?? "magaza";
        if (scope == "merkez") return scope;
        // A manager counts as "merkez" while no active "merkez" user exists, so the first setup
        // can assign scopes; once such a user exists, the stored scope applies.
        return _session.CurrentUser?.Role == UserRole.Manager && !HeadquartersDefined()
            ? "merkez" : scope;
    }

    /// <summary>Verilen merkez kullanıcısından başka aktif merkez kapsamlı kullanıcı var mı?
    /// Son merkez kullanıcı şubeye çevrilirse/pasifleştirilirse magazalar yetim kalır.</summary>
    private bool LastActiveHeadquarters(long userId)
    {
        // Counts active "merkez" users other than userId and returns true when there are none. It
        // does not check userId's own scope, so callers test that first.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM app_user\r\nWHERE scope = 'merkez' AND is_active = 1 AND id <> $id";
        command.Parameters.AddWithValue("$id", userId);
        return Convert.ToInt64(command.ExecuteScalar()) == 0;
    }

    /// <summary>İşletmede EN AZ BİR aktif merkez kullanıcı tanımlı mı? (ilk kurulum kapısı)</summary>
    private bool HeadquartersDefined()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // EXISTS yields 1 or 0, which is why the result is compared with 1.
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM app_user WHERE scope = 'merkez' AND is_active = 1)";
        return Convert.ToInt64(command.ExecuteScalar()) == 1;
    }

    private void SetScope(long userId, string scope)
    {
        // The scope is checked with UserScope.IsValid before any write. An id with no row updates
        // zero rows and raises no error.
        if (!UserScope.IsValid(scope)) throw new BridgeException("Gecersiz kapsam.");
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE app_user SET scope = $s WHERE id = $id";
        command.Parameters.AddWithValue("$s", scope);
        command.Parameters.AddWithValue("$id", userId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses the same query and "magaza" fallbacks as CurrentScope, but for any user id.
    /// </summary>
    private string ScopeOf(long userId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(scope, 'magaza') FROM app_user WHERE id = $id";
        command.Parameters.AddWithValue("$id", userId);
        return command.ExecuteScalar() as string ?? "magaza";
    }

    private object SignIn(string pin)
    {
        // A wrong PIN throws; on success the fresh session state is returned, so the web side
        // updates its user display at once.
        if (!_session.SignIn(pin))
            throw new BridgeException("PIN hatali.");
        return SessionState();
    }

    /// <summary>Web kasiyer.html "Kullanıcı adı + Şifre" girişi.</summary>
    private object SignInWithPassword(JsonElement p)
    {
        // The username is trimmed but the password is not, so spaces in the password still count.
        var username = String(p, "kullaniciAdi").Trim();
        var password = String(p, "sifre");
        if (!_session.SignInWithPassword(username, password))
            throw new BridgeException("Kullanici adi veya sifre hatali.");
        return SessionState();
    }

    private object SignOut()
    {
        var shift = _shifts.Current(_settings.TerminalId());
        // Sign-out is blocked only when this terminal's open shift carries exactly the signed-in
        // user's name (ordinal match). A shift opened under another name does not block it.
        if (shift is not null && _session.CurrentUserName is { } currentName &&
            string.Equals(shift.UserName, currentName, StringComparison.Ordinal))
        {
            throw new BridgeException(
                "Vardiyaniz acik. Cikis icin once cekme belgesi (Z raporu) alip kasa sayimini tamamlayin.");
        }
        _session.SignOut();
        return SessionState();
    }

    private object ManagerApprove(string pin, string permission)
    {
        if (!_session.ManagerOverride(pin, permission, null))
            throw new BridgeException("Onay verilemedi: PIN hatali veya bu yetkisi yok.");
        // Only one approval is stored at a time, so a new approval replaces an earlier one that
        // was never used.
        _pendingApproval = permission;
        return new { onay = true };
    }

    /// <summary>Yönetici onayı tek kullanımlıktır; eski results sözleşmesinde aynı
    /// satış/iade/para çekme/gider isteği tekrar PIN sormadan işleniyordu.</summary>
    internal bool CheckPermission(string permission)
    {
        // A permission held by the session is granted without touching the pending approval.
        if (_session.Can(permission))
            return true;
        // The approval must match the permission string exactly and is cleared on first use, so a
        // second guarded request needs a new ManagerApprove call.
        if (_pendingApproval == permission)
        {
            _pendingApproval = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The izinGerekli flag tells the web side to ask for a manager PIN, and yetkiAd carries the
    /// readable name from Permissions.Describe.
    /// </summary>
    private static object PermissionResponse(string permission) =>
        new
        {
            izinGerekli = true,
            yetki = permission,
            yetkiAd = Permissions.Describe(permission),
        };

    /// <summary>
    /// Lists only active users. kullaniciAdi is null when a user has no username, and kapsam opens
    /// one database query per user through ScopeOf.
    /// </summary>
    private object UserList()
    {
        var usernames = _users.Usernames();
        return new
        {
            musteri = CurrentScope() == "merkez",
            liste = _users.All(onlyActive: true).Select(user => new
            {
                id = user.Id,
                ad = user.Name,
                kullaniciAdi = usernames.GetValueOrDefault(user.Id),
                rol = user.Role == UserRole.Manager ? "yonetici" : "kasiyer",
                kapsam = ScopeOf(user.Id),
                yetkiler = user.Granted.ToArray(),
                aktif = user.IsActive,
            }).ToArray(),
        };
    }

    /// <summary>
    /// An empty or missing username returns null. Otherwise the value is lowercased and must have
    /// at least 3 characters from a-z, 0-9, dot and underscore, so "Kasa.01" becomes "kasa.01". It
    /// is rejected when another user owns it; excludeUserId lets a user keep their own name.
    /// </summary>
    private string? NormalizeUsername(JsonElement p, long? excludeUserId)
    {
        var raw = OptionalString(p, "kullaniciAdi")?.Trim();
        if (string.IsNullOrEmpty(raw)) return null; // personel sadece PIN ile giriyorsa zorunlu değil
        var name = raw.ToLowerInvariant();
        if (name.Length < 3) throw new BridgeException("Kullanici adi en az 3 karakter olmali.");
        if (!name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.'))
            throw new BridgeException("Kullanici adi yalnizca ingilizce harf, rakam, nokta ve alt cizgi icerebilir (ornek: kasiyer1, kasa.01).");
        var owner = _users.UsernameOwner(name);
        if (owner.HasValue && owner != excludeUserId)
            throw new BridgeException($"'{name}' kullanici adi baska bir personelde.");
        return name;
    }

    private object AddUser(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        var name = String(p, "ad").Trim();
        if (name.Length < 2)
            throw new BridgeException("Ad en az 2 karakter olmali.");
        var pin = String(p, "pin").Trim();
        if (pin.Length < 4)
            throw new BridgeException("PIN en az 4 hane olmali.");
        var manager = Bool(p, "yonetici");
        var perms = ReadPermissions(p);
        // The username is checked before Insert, so a taken name stops the request before any user
        // row is created.
        var username = NormalizeUsername(p, null);
        // Read before the insert because adding the first user can change what CurrentScope
        // returns.
        var headquarters = CurrentScope() == "merkez"; // eklemeden once: ilk kullanici PIN'siz kurulumu kapatir
        // Managers get an empty Granted list, so permissions sent for a manager are ignored.
        var id = _users.Insert(new AppUser
        {
            Name = name,
            Role = manager ? UserRole.Manager : UserRole.Cashier,
            Granted = manager ? new List<string>() : perms,
        }, pin);
        if (username is not null)
            _users.SetUsername(id, username);
        // Kapsam yalnız merkez kullanıcının elindedir.
        if (headquarters && OptionalString(p, "kapsam") is { } newScope)
            SetScope(id, newScope);
        _audit.Write("personel.ekle", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "app_user", id, newValue: name);
        return UserList();
    }

    private object UpdateUser(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        var id = Long(p, "id");
        var user = _users.FindById(id) ?? throw new BridgeException("Personel bulunamadi.");
        user.Name = String(p, "ad").Trim();
        user.Role = Bool(p, "yonetici") ? UserRole.Manager : UserRole.Cashier;
        user.IsActive = Bool(p, "aktif");
        // Permissions are cleared and refilled only for cashiers, so turning a user into a manager
        // drops their explicit grants.
        user.Granted.Clear();
        if (user.Role == UserRole.Cashier)
            user.Granted.AddRange(ReadPermissions(p));
        var pin = OptionalString(p, "pin");
        // A blank PIN keeps the current one (null reaches Update below); a PIN of 1 to 3
        // characters is rejected.
        if (pin is not null && pin.Trim().Length > 0 && pin.Trim().Length < 4)
            throw new BridgeException("PIN en az 4 hane olmali.");
        var username = NormalizeUsername(p, id);
        // "En az bir kullanıcı kapsamlı 'merkez' kalsın" kuralı:
        // son merkez kapsamlı kullanıcı şubeye çevrilemez VE pasifleştirilemez (ikisi
        // de aynı sonucu verir — yetim kalmış merkez kullanıcı).
        var before = ScopeOf(id);
        // kapsam is honoured only when the caller's own scope is "merkez"; otherwise next stays
        // null and the scope is left alone.
        var next = CurrentScope() == "merkez" ? OptionalString(p, "kapsam") : null;
        // The user loses "merkez" when the stored scope was "merkez" and either "magaza" is
        // requested or the user is deactivated, including a deactivated user whose scope is not
        // changed.
        var losingHq = before == "merkez" && (next == "magaza" || !user.IsActive);
        if (losingHq && LastActiveHeadquarters(id))
            throw new BridgeException("Bu, tanimli tek merkez kullanicisi. Once baska bir merkez kullanicisi tanimlayin.");
        // Every check above runs before this write, so a rejected request leaves the stored user
        // unchanged; only the in-memory object was edited.
        _users.Update(user, string.IsNullOrWhiteSpace(pin) ? null : pin.Trim());
        _users.SetUsername(id, username);
        if (next is not null)
            SetScope(id, next);
        _audit.Write("personel.guncelle", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "app_user", id, newValue: user.Name);
        return UserList();
    }

    /// <summary>
    /// Keeps only keys found in Permissions.All; null array items are skipped and duplicates are
    /// kept. A non-string item such as a number makes GetString throw InvalidOperationException.
    /// </summary>
    private static List<string> ReadPermissions(JsonElement p)
    {
        var granted = new List<string>();
        if (p.TryGetProperty("yetkiler", out var perms) && perms.ValueKind == JsonValueKind.Array)
            foreach (var perm in perms.EnumerateArray())
                if (perm.GetString() is { } key && Permissions.All.Contains(key))
                    granted.Add(key);
        return granted;
    }

    /// <summary>{anahtar, deger} — istemci App web ilk açılışta barkod tipi/uzunluklarını
    /// buradan yazar. Sağlamlaştırıldı: bilinen anahtarlara karşı değer/uzunluk doğrulanır.</summary>
    private object WriteSetting(string key, string value)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");
        // Güvenlik: magaza.kod dogrudan settings'e yazilirsa HQ sifresi olmadan
        // terminal baska bir magazaya kaydolabilirdi. Kod degisimi YALNIZCA
        // MagazaService.TerminalKayit (doğru magaza sifresi) yoluyla yapilmali.
        if (key == "magaza.kod")
            throw new BridgeException("Magaza kodu dogrudan degistirilemez. Ayarlar > Magaza Bilgileri bolumunden 'Terminali Bagla' ile magaza sifresini girin.");
        // The width must parse as an integer and pass EscPosBuilder.GecerliKagitGenisligi.
        if (key == "yazici.kagit" && (!int.TryParse(value, out var paperMm) || !EscPosBuilder.GecerliKagitGenisligi(paperMm)))
            throw new BridgeException("Desteklenmeyen kagit genisligi. Sadece 58, 60 veya 80 mm kabul edilir.");
        if (key == "terazi.barkod.deger_tipi" && value != "agirlik" && value != "tutar")
            throw new BridgeException("Gomulu deger tipi 'agirlik' veya 'tutar' olmali.");
        var lengthKeys = key == "terazi.barkod.kod_uzunluk" || key == "terazi.barkod.deger_uzunluk";
        // Both barcode length keys accept only integers from 1 to 9, so "0" and "10" are rejected.
        if (lengthKeys && (!int.TryParse(value, out var len) || len < 1 || len > 9))
            throw new BridgeException("Hane uzunlugu 1-9 arasinda olmali.");
        // An empty or whitespace path is stored without validation; any other path must pass the
        // printer's logo check.
        if (key == "fis.logo_yolu" && value.Trim().Length > 0 && !_printer.ValidateReceiptLogo(value))
            throw new BridgeException("Logo dosyasi okunamadi (bulunamadi, cok buyuk (>5MB), cok yuksek cozunurluklu (>8 milyon piksel) veya desteklenmeyen/bozuk bicimde olabilir).");
        // Stored only after every key-specific check has passed, and the audit value is produced
        // by SettingsRepository.AuditValue.
        _settings.Set(key, value);
        _audit.Write("ayar.degistir", _settings.TerminalId(),
            _session.CurrentUserName, _session.CurrentUserId,
            "setting",
            newValue: SettingsRepository.AuditValue(key, value));
        // Any "kural." key makes the running sales and purchase services reload business rules and
        // the cost method from settings.
        if (key.StartsWith("kural.", StringComparison.Ordinal))
        {
            // Çalışan kasaya da uygula.
            AppComposition.ApplyBusinessRules(_sales, _settings);
            AppComposition.ApplyCostMethod(_purchases, _settings);
        }

        return StoreSettings();
    }

    /// <summary>
    /// An explicit aracId wins and returns whatever Find gives for it. Otherwise a method is chosen
    /// only when exactly one active method of the requested kind exists; none or several give null.
    /// </summary>
    private MarketPos.Data.PaymentMethod? ResolveMethod(
        JsonElement p, PaymentKind kind)
    {
        if (OptionalLong(p, "aracId") is { } id)
            return _methods.Find(id);
        var matches = _methods.List(onlyActive: true)
            .Where(row => row.Kind == kind)
            .ToList();
        return matches.Count == 1 ? matches[0] : null;
    }
}
