/*
 * Keeps one open Sale per service instance. Current creates it lazily, and StartNewSale replaces
 * it after completion, cancellation, parking or resume, clearing label adjustments, the chosen
 * price list, age confirmation and rule discounts. Methods that change lines finish with
 * Recalculate, which rebuilds each line discount from its label difference plus price-rule
 * discounts and caps the receipt discount. Payments are checked against the remaining amount,
 * credit limits and gift-card balances without recalculating. Guarded actions call the host-set
 * Authorize just before acting; by default it refuses, and CurrentUser and CurrentShiftId default
 * to nulls.
 */
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Kasanin sepet motoru: terminalde tek acik <see cref="Sale"/> tutar; urun ekleme, miktar,
/// fiyat, indirim, odeme, bekletme ve satisi tamamlama buradan yurur.
/// Yetki isteyen islemler <see cref="Authorize"/> ile islemden hemen once sorulur (mudur onayi
/// tek kullanimliktir); izin yoksa sonuc <see cref="SaleResult.NeedsPermission"/> tasir.
/// </summary>
public sealed class SaleService
{
    private readonly Database database;
    private readonly ProductRepository products;
    private readonly SaleRepository sales;
    private readonly SettingsRepository settings;
    private readonly CustomerRepository customers;
    private readonly GiftVoucherRepository giftVouchers;
    private readonly PriceListRepository priceLists;
    private readonly PriceRuleRepository priceRules;
    private readonly StoreRepository stores;
    private readonly AuditLogRepository audit;
    /// <summary>
    /// Created here rather than injected; RemoveLine uses it to archive the removed line inside its
    /// transaction.
    /// </summary>
    private readonly PosKalemIptalRepository removedLines = new();

    /// <summary>
    /// Null until Current is first read; code reads the basket through Current so one always
    /// exists.
    /// </summary>
    private Sale? current;

    // Tarti etiketindeki tutar ile birim fiyattan hesaplanan tutar farki (satir basina);
    // kural indirimleri bunun ustune eklenir.
    private readonly Dictionary<SaleLine, long> adjustments = [];
    /// <summary>
    /// Cleared only by StartNewSale; while true, Add skips the age question for every restricted
    /// product on this receipt.
    /// </summary>
    private bool ageConfirmed;

    public SaleService(Database database, ProductRepository products, SaleRepository sales,
        SettingsRepository settings, CustomerRepository customers, GiftVoucherRepository giftVouchers,
        PriceListRepository priceLists, PriceRuleRepository priceRules, StoreRepository stores,
        AuditLogRepository audit)
    {
        this.database = database;
        this.products = products;
        this.sales = sales;
        this.settings = settings;
        this.customers = customers;
        this.giftVouchers = giftVouchers;
        this.priceLists = priceLists;
        this.priceRules = priceRules;
        this.stores = stores;
        this.audit = audit;
    }

    /// <summary>Acik vardiya (satis kaydina yazilir).</summary>
    public Func<long?> CurrentShiftId { get; set; } = () => null;

    /// <summary>Yetki sorusu; mudur onayi tek seferliktir, islemden hemen once cagrilir.</summary>
    public Func<string, bool> Authorize { get; set; } = _ => false;

    /// <summary>Oturumdaki kullanici (satir ekleyen, denetim kaydi).</summary>
    public Func<(string? Name, long? Id)> CurrentUser { get; set; } = () => (null, null);

    /// <summary>kural.sifir_fiyat: fiyati sifir olan urun satilabilir mi.</summary>
    public bool AllowZeroPrice { get; set; }

    /// <summary>kural.eksi_stok.</summary>
    public NegativeStockAction NegativeStockAction { get; set; }

    /// <summary>kural.dara_sifirla: satis bitince dara sifirlanir.</summary>
    public bool ResetTareAfterSale { get; set; } = true;

    /// <summary>kural.karekod: okutulan karekoddan barkod ayiklanir.</summary>
    public bool AllowQrCodes { get; set; } = true;

    /// <summary>kural.limit_asimi: veresiye kredi limiti asilinca ne olur.</summary>
    public CreditLimitAction LimitAction { get; set; }

    /// <summary>Acik sepet.</summary>
    public Sale Current => current ??= NewSale();

    /// <summary>Sepete uygulanan kampanya (fiyat kurali) indirimleri.</summary>
    public IEnumerable<RuleDiscount> AppliedRuleDiscounts { get; private set; } = [];

    /// <summary>Ayarlanan dara (binde bir); kasa ekrani gosterir.</summary>
    public long TareMilli { get; private set; }

    /// <summary>Elle secilen fiyat listesi (null = otomatik).</summary>
    public long? ChosenPriceListId { get; private set; }

    /// <summary>
    /// Any text other than "engelle" or "uyar", including null, maps to Allow, which is written
    /// back as "izin".
    /// </summary>
    public static NegativeStockAction ParseNegativeStockAction(string? text) => text switch
    {
        "engelle" => NegativeStockAction.Block,
        "uyar" => NegativeStockAction.Warn,
        _ => NegativeStockAction.Allow,
    };

    public static string NegativeStockActionToText(NegativeStockAction action) => action switch
    {
        NegativeStockAction.Block => "engelle",
        NegativeStockAction.Warn => "uyar",
        _ => "izin",
    };

    // ------------------------------------------------------------------ ekleme

    /// <summary>Okutulan kod: karekod → tarti barkodu → barkod → koli barkodu → PLU kodu.</summary>
    public SaleResult AddByBarcode(string barcode)
    {
        string code = barcode.Trim();
        if (code.Length == 0) return SaleResult.Fail("Barkod bos.");
        // With QR support on, the payload is reduced to a code before lookup; the empty check
        // above covers only the raw input.
        if (AllowQrCodes) code = QrPayload.ExtractCode(code);

        // The scale-barcode format is tried first, so a code that fits it is never looked up as a
        // plain, carton or product code.
        ScaleBarcode? scale = ScaleBarcodeParser.TryParse(code, settings.ScaleBarcodeFormat());
        if (scale is not null)
        {
            Product? weighed = products.FindByCode(scale.ProductCode);
            if (weighed is null) return SaleResult.Fail("Urun bulunamadi: " + code);
            // The printed total returned here goes to Add, which stores its difference from the
            // computed total as an adjustment.
            var (quantityMilli, lineTotalCents) = ScaleBarcodeParser.Resolve(scale, PriceOf(weighed));
            return Add(weighed, quantityMilli, fromScale: true, code, lineTotalCents, ageChecked: false);
        }

        Product? product = products.FindByBarcode(code);
        if (product is not null) return Add(product, Quantity.Scale, fromScale: false, code, null, ageChecked: false);

        product = products.FindByCartonBarcode(code);
        if (product is not null)
        {
            // A missing or non-positive carton multiplier counts as one unit; a multiplier of 12
            // adds 12 × Quantity.Scale.
            int multiplier = product.CartonMultiplier <= 0 ? 1 : product.CartonMultiplier;
            return Add(product, multiplier * Quantity.Scale, fromScale: false, code, null, ageChecked: false);
        }

        product = products.FindByCode(code);
        // A product-code match stores the product's own barcode on the line, not the typed code.
        if (product is not null) return Add(product, Quantity.Scale, fromScale: false, product.Barcode, null, ageChecked: false);

        return SaleResult.Fail("Urun bulunamadi: " + code);
    }

    public SaleResult AddByProductId(long productId, long quantityMilli)
    {
        Product? product = products.FindById(productId);
        if (product is null) return SaleResult.Fail("Urun bulunamadi.");
        // The caller's quantity reaches the line unchanged except that Add subtracts the current
        // tare for non-piece units.
        return Add(product, quantityMilli, fromScale: false, product.Barcode, null, ageChecked: false);
    }

    /// <summary>Kasiyer musterinin yasini dogruladi: denetime yazilir, urun yas sorusu olmadan eklenir.</summary>
    public SaleResult ConfirmAgeAndAdd(long productId, long quantityMilli, bool fromScale)
    {
        Product? product = products.FindById(productId);
        if (product is null) return SaleResult.Fail("Urun bulunamadi.");
        // ageChecked lets this single add bypass the question; the audit entry and the
        // receipt-wide flag are set only after Add succeeds.
        SaleResult result = Add(product, quantityMilli, fromScale, product.Barcode, null, ageChecked: true);
        if (!result.Ok) return result;

        var (userName, userId) = CurrentUser();
        audit.Write(AuditActions.AgeConfirm, settings.TerminalId(), userName: userName, userId: userId,
            entity: "product", entityId: product.Id, note: product.Name);
        // Musterinin yasi bu fis icin dogrulandi; sonraki kisitli urunler tekrar sorulmaz.
        ageConfirmed = true;
        return result;
    }

    private SaleResult Add(Product product, long quantityMilli, bool fromScale, string? barcode,
        long? printedTotalCents, bool ageChecked)
    {
        // Restrictions use local time; a blocked product fails before any age, price or stock
        // check.
        RestrictionCheck check = SaleRestrictions.Check(product, DateTime.Now);
        if (!check.Allowed) return SaleResult.Fail(check.BlockedReason ?? "Urun su an satilamaz.");
        // The request carries the quantity before tare, so the repeat add through ConfirmAgeAndAdd
        // subtracts tare exactly once.
        if (check.RequiresAgeCheck && !ageChecked && !ageConfirmed)
        {
            return new SaleResult(false, "Yas kontrolu gerekli: " + product.Name)
            {
                AgeConfirmation = new AgeConfirmationRequest(product.Id, product.Name, quantityMilli, fromScale),
            };
        }

        // The price comes from the list effective at this moment; any price at or below zero is
        // refused unless AllowZeroPrice is set.
        long priceCents = PriceOf(product);
        if (priceCents <= 0 && !AllowZeroPrice) return SaleResult.Fail("Fiyati olmayan urun satilamaz: " + product.Name);

        // Dara yalniz kasada tartilan agirliktan duser; tarti etiketi zaten net agirligi tasir.
        long tare = !fromScale && product.Unit != Unit.Piece ? TareMilli : 0;
        // Example: 1250 typed with a 200 tare leaves 1050; a tare equal to or above the weight
        // fails below.
        quantityMilli -= tare;
        if (quantityMilli <= 0) return SaleResult.Fail("Miktar sifirdan buyuk olmali.");

        // Checked with the net quantity; under the Block rule the error comes back through the out
        // parameter and no line is added.
        string? warning = StockWarning(product, quantityMilli, out string? stockError);
        if (stockError is not null) return SaleResult.Fail(stockError);

        var (userName, userId) = CurrentUser();
        var line = new SaleLine
        {
            ProductId = product.Id,
            Name = product.Name,
            Barcode = barcode,
            Unit = product.Unit,
            QuantityMilli = quantityMilli,
            UnitPriceCents = priceCents,
            VatRate = product.VatRate,
            FromScale = fromScale,
            TareMilli = tare,
            AddedByUserId = userId,
            AddedByName = userName,
            CostBasisMilli = product.CostBasisMilli,
            CostSource = product.CostSource ?? CostSources.None,
            LoyaltyPoints = product.LoyaltyPoints,
        };
        // The adjustment below is keyed by this line instance, so later edits and removal look it
        // up by the same object.
        Current.Lines.Add(line);
        // Tutarli tarti etiketinde etiketteki tutar alinir: miktar yuvarlandigi icin
        // hesaplanan tutar birkac kurus sapabilir.
        long labelDifference = printedTotalCents is { } printed ? Quantity.LineTotal(priceCents, quantityMilli) - printed : 0;
        // Example: computed 1253 cents against a label of 1250 stores 3, which becomes part of the
        // line discount; a label above the computed total stores a negative value.
        if (labelDifference != 0) adjustments[line] = labelDifference;
        Recalculate();
        return SaleResult.Success(warning);
    }

    /// <summary>Eksi stok kurali: sepetteki ayni urun ile birlikte stok eksiye dusuyor mu.</summary>
    private string? StockWarning(Product product, long addedMilli, out string? error)
    {
        error = null;
        // Products without stock tracking, and the Allow rule, skip the check with neither warning
        // nor error.
        if (!product.TracksStock || NegativeStockAction == NegativeStockAction.Allow) return null;
        // Every basket line of the same product counts: stock 5000 with 3000 already in the basket
        // and 3000 added gives -1000, so the add warns or fails.
        long inCart = Current.Lines.Where(line => line.ProductId == product.Id).Sum(line => line.QuantityMilli);
        if (product.StockMilli - inCart - addedMilli >= 0) return null;
        // Block reports only through error and Warn only through the return value, so callers test
        // error first.
        if (NegativeStockAction == NegativeStockAction.Block)
        {
            error = "Stok yetersiz: " + product.Name;
            return null;
        }
        return "Stok eksiye dusuyor: " + product.Name;
    }

    // ------------------------------------------------------------------ satirlar

    public SaleResult SetQuantity(int line, long qtyMilli)
    {
        if (line < 0 || line >= Current.Lines.Count) return SaleResult.Fail("Gecersiz satir.");
        if (qtyMilli <= 0) return SaleResult.Fail("Miktar sifirdan buyuk olmali.");
        SaleLine target = Current.Lines[line];

        string? warning = null;
        // Stock is rechecked only when the quantity grows, and only for the increase, because the
        // line's current amount is already in the basket sum; a product no longer found skips the
        // check.
        if (qtyMilli > target.QuantityMilli && products.FindById(target.ProductId) is { } product)
        {
            warning = StockWarning(product, qtyMilli - target.QuantityMilli, out string? stockError);
            if (stockError is not null) return SaleResult.Fail(stockError);
        }

        target.QuantityMilli = qtyMilli;
        // An edited scale line is priced from unit price and quantity again instead of the label
        // total.
        adjustments.Remove(target);
        Recalculate();
        return SaleResult.Success(warning);
    }

    public SaleResult SetUnitPrice(int line, long unitPriceCents)
    {
        if (line < 0 || line >= Current.Lines.Count) return SaleResult.Fail("Gecersiz satir.");
        if (unitPriceCents < 0) return SaleResult.Fail("Fiyat negatif olamaz.");
        if (unitPriceCents == 0 && !AllowZeroPrice) return SaleResult.Fail("Sifir fiyatla satis kapali.");
        // Checks that can fail on input come before Authorize, so bad input does not ask for an
        // approval.
        if (!Authorize(Permissions.PriceOverride)) return SaleResult.Permission(Permissions.PriceOverride);

        SaleLine target = Current.Lines[line];
        var (userName, userId) = CurrentUser();
        // The audit runs before the change; its old value is the line's current price, which may
        // already be an override.
        audit.Write(AuditActions.PriceChange, settings.TerminalId(), userName: userName, userId: userId,
            entity: "product", entityId: target.ProductId,
            oldValue: Money.Format(target.UnitPriceCents), newValue: Money.Format(unitPriceCents), note: target.Name);

        // ??= keeps the first pre-override price, so repeated overrides still record the original
        // price.
        target.PriceBeforeOverrideCents ??= target.UnitPriceCents;
        target.UnitPriceCents = unitPriceCents;
        target.PriceOverridden = true;
        // A manual price also discards any label difference, so the line follows the new price.
        adjustments.Remove(target);
        Recalculate();
        return SaleResult.Success();
    }

    /// <summary>Satir silme: denetim kaydi ve kalem iptal arsivi tek transaction'da yazilir.</summary>
    public SaleResult RemoveLine(int line, long? reasonId, string? note)
    {
        if (line < 0 || line >= Current.Lines.Count) return SaleResult.Fail("Gecersiz satir.");
        // As in SetUnitPrice, index validation precedes the approval request.
        if (!Authorize(Permissions.LineRemove)) return SaleResult.Permission(Permissions.LineRemove);

        SaleLine target = Current.Lines[line];
        var (userName, userId) = CurrentUser();
        string terminalId = settings.TerminalId();
        try
        {
            // Audit entry and archive share one connection and transaction; if either throws
            // ArgumentException the transaction is disposed uncommitted and the line stays in the
            // basket. Other exceptions propagate with the line still present.
            using var connection = database.OpenConnection();
            using var transaction = connection.BeginTransaction();
            audit.Write(AuditActions.LineRemove, terminalId, connection, userName, userId,
                "product", target.ProductId,
                oldValue: $"{target.Name} {Quantity.Format(target.QuantityMilli, target.Unit)} {Money.Format(target.LineTotalCents)}",
                note: note, reasonId: reasonId);
            removedLines.Archive(connection, target, terminalId, userId, userName, reasonId, note);
            transaction.Commit();
        }
        catch (ArgumentException ex)
        {
            return SaleResult.Fail(ex.Message);
        }

        // The line leaves the basket only after the commit; later lines shift down one index.
        Current.Lines.RemoveAt(line);
        adjustments.Remove(target);
        Recalculate();
        return SaleResult.Success();
    }

    /// <summary>Fis altı indirim; tavan indirim.tavan_yuzde (ara toplamin yuzdesi).</summary>
    public SaleResult SetSaleDiscount(long discountCents, long? reasonId)
    {
        if (discountCents < 0) return SaleResult.Fail("Indirim negatif olamaz.");
        // Example: subtotal 20000 cents with indirim.tavan_yuzde 10 gives a ceiling of 2000;
        // integer division truncates, and the default percentage is 100.
        long ceiling = DiscountCeilingCents;
        if (discountCents > ceiling) return SaleResult.Fail("Indirim en fazla " + Money.Format(ceiling) + " olabilir.");
        if (!Authorize(Permissions.Discount)) return SaleResult.Permission(Permissions.Discount);
        // The audit needs a valid reason; if it is rejected, its message is returned and the
        // discount stays unchanged.
        if (WriteAudit(AuditActions.SaleDiscount, Money.Format(Current.DiscountCents), Money.Format(discountCents),
                reasonId: reasonId) is { } error)
            return SaleResult.Fail(error);

        // No Recalculate here; Recalculate later only lowers this value when line changes shrink
        // the ceiling.
        Current.DiscountCents = discountCents;
        return SaleResult.Success();
    }

    public SaleResult SetTare(long tareMilli)
    {
        if (tareMilli < 0) return SaleResult.Fail("Dara negatif olamaz.");
        // Only stored: existing lines keep their tare, and it applies to later non-piece lines
        // that do not come from a scale label.
        TareMilli = tareMilli;
        return SaleResult.Success();
    }

    /// <summary>Fisin musterisi (veresiye ve sadakat puani); null temizler.</summary>
    public SaleResult SetCustomer(long? customerId)
    {
        if (customerId is null)
        {
            Current.CustomerId = null;
            return SaleResult.Success();
        }
        Customer? customer = customers.FindById(customerId.Value);
        if (customer is null) return SaleResult.Fail("Musteri bulunamadi.");
        if (!customer.IsActive) return SaleResult.Fail("Musteri pasif.");
        Current.CustomerId = customer.Id;
        // A customer over the warning limit is still set, with a warning; inactive or unknown
        // customers are refused.
        return SaleResult.Success(customer.ExceedsWarningLimit() ? "Musteri uyari limitini asti: " + customer.Name : null);
    }

    /// <summary>Elle fiyat listesi secimi; null otomatik (happy hour). Elle fiyat verilmemis satirlar yeniden fiyatlanir.</summary>
    public SaleResult SetPriceList(long? listId)
    {
        // A given id must name an active list; null returns to automatic selection in PriceOf.
        if (listId is { } id && priceLists.Find(id) is not { IsActive: true })
            return SaleResult.Fail("Fiyat listesi bulunamadi ya da pasif.");
        ChosenPriceListId = listId;

        foreach (SaleLine line in Current.Lines)
        {
            // Lines with a manual price or a stored label difference keep their unit price; the
            // rest take the price now in effect.
            if (line.PriceOverridden || adjustments.ContainsKey(line)) continue;
            if (products.FindById(line.ProductId) is { } product) line.UnitPriceCents = PriceOf(product);
        }
        Recalculate();
        return SaleResult.Success();
    }

    // ------------------------------------------------------------------ odemeler

    public SaleResult AddPayment(PaymentKind kind, long amountCents, long? tenderedCents, long? methodId,
        string? methodName, bool blocksRestricted, long? sebepId = null, string? hediyeKodu = null)
    {
        Sale sale = Current;
        // A payment needs a non-empty basket and an outstanding amount; RemainingCents is read
        // once, before this payment is added.
        if (sale.Lines.Count == 0) return SaleResult.Fail("Sepet bos.");
        if (amountCents <= 0) return SaleResult.Fail("Tutar sifirdan buyuk olmali.");
        long remaining = sale.RemainingCents;
        if (remaining <= 0) return SaleResult.Fail("Fisin odemesi tamamlandi.");

        // The caller decides whether this method blocks restricted goods; if any basket product is
        // age-restricted, the whole payment is refused with the returned name.
        if (blocksRestricted && products.FirstAgeRestricted(sale.Lines.Select(line => line.ProductId)) is { } restricted)
            return SaleResult.Fail(restricted + " bu odeme yontemiyle odenemez.");

        var payment = new SalePayment
        {
            Kind = kind,
            MethodId = methodId,
            MethodName = methodName,
            AmountCents = amountCents,
            CreatedAt = DateTime.UtcNow,
        };
        string? warning = null;

        if (kind == PaymentKind.Cash)
        {
            // Fise kalan kadari yazilir; verilen para ustuyle birlikte saklanir.
            payment.AmountCents = Math.Min(amountCents, remaining);
            // Example: 4500 remaining, cash 5000 and no tendered amount records 4500 paid and 5000
            // tendered, so ChangeCents gives 500.
            payment.TenderedCents = tenderedCents ?? amountCents;
            // Cash tendered below the recorded amount is refused; every other kind must not exceed
            // the remaining amount.
            if (payment.TenderedCents < payment.AmountCents) return SaleResult.Fail("Alinan tutar yetersiz.");
        }
        else if (amountCents > remaining)
        {
            return SaleResult.Fail("Tutar kalan tutari (" + Money.Format(remaining) + ") asiyor.");
        }

        if (kind == PaymentKind.OnAccount)
        {
            if (sale.CustomerId is null) return SaleResult.Fail("Veresiye icin musteri secilmeli.");
            Customer? customer = customers.FindById(sale.CustomerId.Value);
            if (customer is null) return SaleResult.Fail("Musteri bulunamadi.");
            // The limit test gets this receipt's on-account total including the new payment, not
            // just the new amount.
            long onAccount = sale.Payments.Where(p => p.Kind == PaymentKind.OnAccount).Sum(p => p.AmountCents) + amountCents;
            if (customer.ExceedsLimit(onAccount))
            {
                // Block refuses, Warn adds a warning, and any other setting asks for the
                // limit-override permission; the warning-limit branch runs only when the hard
                // limit holds.
                switch (LimitAction)
                {
                    case CreditLimitAction.Block:
                        return SaleResult.Fail("Musteri kredi limiti asiliyor: " + customer.Name);
                    case CreditLimitAction.Warn:
                        warning = "Musteri kredi limiti asiliyor: " + customer.Name;
                        break;
                    default:
                        if (!Authorize(Permissions.CreditLimitOverride))
                            return SaleResult.Permission(Permissions.CreditLimitOverride);
                        break;
                }
            }
            else if (customer.ExceedsWarningLimit(onAccount))
            {
                warning = "Musteri uyari limitini asti: " + customer.Name;
            }
        }
        else if (kind == PaymentKind.GiftVoucher)
        {
            if (string.IsNullOrWhiteSpace(hediyeKodu)) return SaleResult.Fail("Hediye ceki kodu girilmeli.");
            GiftVoucher? voucher = giftVouchers.FindByCode(hediyeKodu.Trim());
            if (voucher is null || voucher.Status != "active") return SaleResult.Fail("Hediye ceki gecersiz.");
            // Amounts already taken from the same card on this receipt count against its balance:
            // balance 10000 with 6000 used allows at most 4000 more.
            long used = sale.Payments.Where(p => p.GiftVoucherCode == voucher.Code).Sum(p => p.AmountCents);
            if (used + amountCents > voucher.BalanceCents)
                return SaleResult.Fail("Hediye ceki bakiyesi yetersiz (kalan " + Money.Format(voucher.BalanceCents - used) + ").");
            payment.GiftVoucherCode = voucher.Code;
        }
        else if (kind is PaymentKind.Complimentary or PaymentKind.Free)
        {
            // Complimentary and free payments are audited when added, with the given reason; an
            // invalid reason stops the payment.
            if (WriteAudit(AuditActions.Complimentary, newValue: Money.Format(amountCents), note: methodName,
                    reasonId: sebepId) is { } error)
                return SaleResult.Fail(error);
        }

        // Payments do not call Recalculate; they change what is paid, not line prices.
        sale.Payments.Add(payment);
        return SaleResult.Success(warning);
    }

    public SaleResult RemovePayment(int index)
    {
        if (index < 0 || index >= Current.Payments.Count) return SaleResult.Fail("Gecersiz odeme satiri.");
        // No permission or audit is asked when a payment is removed.
        Current.Payments.RemoveAt(index);
        return SaleResult.Success();
    }

    // ------------------------------------------------------------------ fis

    /// <summary>Sepeti iptal eder; dolu sepet yetki ister ve denetime yazilir.</summary>
    public SaleResult CancelCurrent(long? reasonId)
    {
        // An empty basket is reset without permission or audit; a filled one needs the cancel
        // permission and a reason the audit accepts.
        if (Current.Lines.Count > 0)
        {
            if (!Authorize(Permissions.SaleCancel)) return SaleResult.Permission(Permissions.SaleCancel);
            if (WriteAudit(AuditActions.SaleCancel, Money.Format(Current.TotalCents), note: Current.Lines.Count + " kalem",
                    reasonId: reasonId) is { } error)
                return SaleResult.Fail(error);
        }
        StartNewSale();
        return SaleResult.Success();
    }

    /// <summary>
    /// Satisi tek transaction'da kaydeder (satis, stok, odemeler, hediye ceki, veresiye borcu,
    /// sadakat puani); ayni ClientUid ikinci kez gelirse ikinci fis acilmaz.
    /// </summary>
    public SaleResult CompleteSale()
    {
        Sale sale = Current;
        if (sale.Lines.Count == 0) return SaleResult.Fail("Sepet bos.");
        // Overpayment is allowed; only a shortfall stops completion.
        if (sale.PaidCents < sale.TotalCents) return SaleResult.Fail("Odeme tutari yetersiz.");

        var (userName, userId) = CurrentUser();
        string terminalId = settings.TerminalId();
        sale.TerminalId = terminalId;
        sale.UserId = userId;
        sale.ShiftId = CurrentShiftId();
        // Line cost is fixed at completion from the cost basis captured when the line was added; a
        // missing basis counts as zero.
        foreach (SaleLine line in sale.Lines)
            line.CostCents = Quantity.LineCost(line.CostBasisMilli ?? 0, line.QuantityMilli);

        long creditCents = sale.Payments.Where(p => p.Kind == PaymentKind.OnAccount).Sum(p => p.AmountCents);
        // Points count whole units only: a quantity of 2.5 × Quantity.Scale earns 2 ×
        // LoyaltyPoints.
        int points = sale.Lines.Sum(line => line.LoyaltyPoints * (int)(Math.Abs(line.QuantityMilli) / Quantity.Scale));
        bool wasNew;
        try
        {
            // wasNew is false when this ClientUid was already stored; only
            // InvalidOperationException becomes a failure, and the basket is kept so the cashier
            // can retry.
            sales.CompleteWithSideEffects(sale, customers,
                sale.CustomerId, creditCents, userId, userName, terminalId,
                sale.CustomerId, points, userName, out wasNew);
        }
        catch (InvalidOperationException ex)
        {
            return SaleResult.Fail(ex.Message);
        }

        // The completion audit is written only for a new record, so a repeated submit is not
        // logged twice.
        if (wasNew)
        {
            audit.Write(AuditActions.SaleComplete, terminalId, userName: userName, userId: userId,
                entity: "sale", entityId: sale.Id, newValue: Money.Format(sale.TotalCents), note: "Fis " + sale.ReceiptNo);
        }

        // Only the last gift card used is reloaded, to show its remaining balance.
        string? voucherCode = sale.Payments.LastOrDefault(p => p.GiftVoucherCode is not null)?.GiftVoucherCode;
        var result = new SaleResult(true, Warning: wasNew ? null : "Bu satis daha once kaydedilmis.")
        {
            Sale = sale,
            GiftVoucher = voucherCode is null ? null : giftVouchers.FindByCode(voucherCode),
        };

        // The completed Sale object is returned after the service has moved on to a fresh basket.
        StartNewSale();
        if (ResetTareAfterSale) TareMilli = 0;
        return result;
    }

    /// <summary>Sepeti bekletmeye ayirir ve yeni bos sepet acar.</summary>
    public Sale TakeForParking()
    {
        Sale sale = Current;
        // The parked sale keeps its ClientUid; StartNewSale drops its label adjustments and age
        // confirmation, and ResumeSale does not restore them.
        StartNewSale();
        return sale;
    }

    /// <summary>Bekletilen fisi acik sepet yapar; kampanyalar yeniden hesaplanir. Bekletme kaydi
    /// sadakat puanini tutmaz: satis kaydinin yuklenmesindeki gibi urunden alinir.</summary>
    public void ResumeSale(Sale sale)
    {
        // Clears per-basket state first; its new empty sale is then replaced by the resumed one.
        StartNewSale();
        current = sale;
        foreach (SaleLine line in sale.Lines)
            line.LoyaltyPoints = products.FindById(line.ProductId)?.LoyaltyPoints ?? 0;
        // With adjustments cleared, line discounts come from rules alone, and the stored receipt
        // discount is capped at the current ceiling.
        Recalculate();
    }

    // ------------------------------------------------------------------ yardimcilar

    private Sale NewSale() => new()
    {
        TerminalId = settings.TerminalId(),
        CreatedAt = DateTime.UtcNow,
        ClientUid = Guid.NewGuid().ToString(),
    };

    /// <summary>Denetim kaydi yazar; sebep gecersizse (zorunlu, turu ya da durumu tutmuyor) hata metnini doner.</summary>
    private string? WriteAudit(string action, string? oldValue = null, string? newValue = null, string? note = null,
        long? reasonId = null)
    {
        var (userName, userId) = CurrentUser();
        // Only ArgumentException becomes a returned message; other exceptions propagate to the
        // caller.
        try
        {
            audit.Write(action, settings.TerminalId(), userName: userName, userId: userId,
                oldValue: oldValue, newValue: newValue, note: note, reasonId: reasonId);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    private void StartNewSale()
    {
        // TareMilli is not reset here; only CompleteSale clears it, and only when
        // ResetTareAfterSale is set.
        current = NewSale();
        adjustments.Clear();
        ChosenPriceListId = null;
        ageConfirmed = false;
        AppliedRuleDiscounts = [];
    }

    /// <summary>Fis alti indirim tavani: ara toplamin indirim.tavan_yuzde kadari.</summary>
    private long DiscountCeilingCents => Current.SubtotalCents * settings.GetInt("indirim.tavan_yuzde", 100) / 100;

    /// <summary>Birim fiyat: etkin fiyat listesinde tanimliysa o, degilse urun fiyati.</summary>
    private long PriceOf(Product product)
    {
        // A chosen list wins; otherwise PriceListEngine picks one from the active lists at local
        // time. A product without a price in the list falls back to its own price.
        long? listId = ChosenPriceListId ?? PriceListEngine.AutomaticId(priceLists.List(true), DateTime.Now);
        return listId is { } id ? priceLists.PriceFor(id, product.Id) ?? product.PriceCents : product.PriceCents;
    }

    /// <summary>Kampanya indirimlerini yeniden hesaplar: satir indirimi = etiket farki + kural indirimleri;
    /// fis alti indirim satirlar degisince de tavanini asmaz.</summary>
    private void Recalculate()
    {
        List<SaleLine> lines = Current.Lines;
        // An empty basket clears rule discounts and the receipt discount.
        if (lines.Count == 0)
        {
            AppliedRuleDiscounts = [];
            Current.DiscountCents = 0;
            return;
        }

        Dictionary<long, long?> groups = products.GroupsOf(lines.Select(line => line.ProductId));
        // Rules see each line total minus its label difference: computed 1253 with a difference of
        // 3 enters as 1250, the printed amount.
        var ruleLines = lines.Select(line => new RuleLine(
            line.ProductId,
            groups.GetValueOrDefault(line.ProductId),
            line.QuantityMilli,
            line.UnitPriceCents,
            Quantity.LineTotal(line.UnitPriceCents, line.QuantityMilli) - adjustments.GetValueOrDefault(line))).ToList();

        string? storeCode = settings.Get("magaza.kod");
        Store? store = string.IsNullOrWhiteSpace(storeCode) ? null : stores.FindByCode(storeCode);
        // Rules are filtered by the store named in magaza.kod (none if blank or unknown) and by
        // the distinct product groups in the basket.
        List<PriceRule> rules = priceRules.ActiveFor(store, groups.Values.OfType<long>().Distinct());
        List<RuleDiscount> discounts = PriceRuleEngine.Apply(ruleLines, rules, DateTime.Now);

        for (int index = 0; index < lines.Count; index++)
        {
            // Line discount = label difference + rule discounts with this index; indexes match
            // because ruleLines were built in the same order.
            lines[index].DiscountCents = adjustments.GetValueOrDefault(lines[index])
                + discounts.Where(d => d.LineIndex == index).Sum(d => d.DiscountCents);
        }
        AppliedRuleDiscounts = discounts;
        // The receipt discount is only ever lowered here: 2000 against a new ceiling of 1500
        // becomes 1500.
        Current.DiscountCents = Math.Min(Current.DiscountCents, DiscountCeilingCents);
    }
}
