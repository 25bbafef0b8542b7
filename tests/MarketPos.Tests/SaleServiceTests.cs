/*
 * Exercises the sale engine end to end against real repositories over a throwaway SQLite file.
 * Each test seeds products or customers through the repositories, drives the shared SaleService
 * through barcode adds, discounts, price lists or payments, and then reads totals back from
 * sales.Current. The constructor migrates the database before any repository is built, and Dispose
 * clears connection pools so the file can be deleted. Amounts are integer cents and quantities
 * integer thousandths, so 10_000 stock means ten units.
 */
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;
using Microsoft.Data.Sqlite;

namespace MarketPos.Tests;

/// <summary>Sepet motoru: gercek depolar, gecici veritabani.</summary>
public sealed class SaleServiceTests : IDisposable
{
    /// <summary>
    /// Unique per test-class instance; xUnit builds a new instance for every test, so each test
    /// gets its own empty database file.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "marketpos-sale-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly Database db;
    private readonly ProductRepository products;
    private readonly CustomerRepository customers;
    private readonly GiftVoucherRepository vouchers;
    private readonly PriceListRepository priceLists;
    private readonly PriceRuleRepository priceRules;
    private readonly SaleService sales;

    public SaleServiceTests()
    {
        db = new Database(path);
        // The schema must exist before the repositories below run their first query.
        db.Migrate();
        products = new ProductRepository(db);
        customers = new CustomerRepository(db);
        vouchers = new GiftVoucherRepository(db);
        priceLists = new PriceListRepository(db);
        priceRules = new PriceRuleRepository(db);
        // The same customers and vouchers instances are passed both to SaleRepository and to
        // SaleService itself.
        sales = new SaleService(db, products, new SaleRepository(db, customers, vouchers), new SettingsRepository(db), customers, vouchers,
            priceLists, priceRules, new StoreRepository(db), new AuditLogRepository(db));
    }

    public void Dispose()
    {
        // Pooled connections can keep the file open; clearing them first lets File.Delete remove
        // it.
        SqliteConnection.ClearAllPools();
        File.Delete(path);
    }

    /// <summary>
    /// Inserts a product with defaults (VAT 10, stock 10_000 milli) and returns the id from Insert;
    /// edit runs before the insert, so overrides such as Unit or CartonBarcode are stored.
    /// </summary>
    private long Product(string barcode, long priceCents, Action<Product>? edit = null)
    {
        var product = new Product { Name = "Urun " + barcode, Barcode = barcode, PriceCents = priceCents, VatRate = 10, StockMilli = 10_000 };
        edit?.Invoke(product);
        return products.Insert(product);
    }

    [Fact]
    public void Scale_barcode_adds_embedded_weight_at_kilo_price()
    {
        Product("8690000000028", 3990, p => { p.Code = "00001"; p.Unit = Unit.Kilogram; });
        // The body is 27, the product's Code 00001 and a five-digit field; the check digit is
        // appended so the barcode validates, and the field 01050 is expected back as 1050 milli,
        // that is 1.050 kg.
        string body = "27" + "00001" + "01050";

        Assert.True(sales.AddByBarcode(body + Pricing.Ean13CheckDigit(body)).Ok);

        Assert.Equal(1050, sales.Current.Lines[0].QuantityMilli);
        // 3990 per kilo times 1.050 is 4189.5 cents, expected as 4190.
        Assert.Equal(4190, sales.Current.TotalCents);
    }

    [Fact]
    public void Sale_discount_stays_under_its_ceiling_when_a_line_is_removed()
    {
        Product("8690000000011", 3000);
        Product("8690000000028", 1000);
        // Grants every permission request, so the discount is not held for approval.
        sales.Authorize = _ => true;
        sales.AddByBarcode("8690000000011");
        sales.AddByBarcode("8690000000028");
        // A 4000 discount equals the full 3000 + 1000 subtotal.
        Assert.True(sales.SetSaleDiscount(4000, null).Ok);

        Assert.True(sales.RemoveLine(0, null, null).Ok);

        // After the 3000 line goes, the discount is expected at the remaining 1000 subtotal rather
        // than 4000, leaving a total of 0 instead of a negative one.
        Assert.Equal((1000, 0), (sales.Current.DiscountCents, sales.Current.TotalCents));
    }

    [Fact]
    public void Carton_barcode_adds_carton_multiplier_pieces()
    {
        Product("8690000000035", 500, p => { p.CartonBarcode = "18690000000032"; p.CartonMultiplier = 12; });

        // Scanning the carton barcode, not the product's own barcode, must find the product.
        Assert.True(sales.AddByBarcode("18690000000032").Ok);

        // CartonMultiplier 12 gives 12 pieces, and 12 × 500 = 6000 cents.
        Assert.Equal(12_000, sales.Current.Lines[0].QuantityMilli);
        Assert.Equal(6000, sales.Current.TotalCents);
    }

    [Fact]
    public void Chosen_price_list_price_applies()
    {
        long id = Product("8690000000011", 1250);
        long list = priceLists.Create("Toptan");
        // The list price of 999 overrides the product's own 1250.
        priceLists.SetLine(list, id, 999);

        // The list is chosen before the scan, so the added line is priced from it.
        Assert.True(sales.SetPriceList(list).Ok);
        sales.AddByBarcode("8690000000011");

        Assert.Equal(999, sales.Current.TotalCents);
    }

    [Fact]
    public void Campaign_rule_discounts_the_line()
    {
        long id = Product("8690000000011", 1250);
        priceRules.Save(new PriceRule { Name = "Yuzde 10", Kind = RuleKind.Percent, Value = 10, Target = RuleTarget.Product, TargetId = id }, null);

        sales.AddByBarcode("8690000000011");

        // 10 percent of 1250 is 125, leaving 1125; the rule's cut is also reported on its own in
        // AppliedRuleDiscounts.
        Assert.Equal(1125, sales.Current.TotalCents);
        Assert.Equal(125, Assert.Single(sales.AppliedRuleDiscounts).DiscountCents);
    }

    [Fact]
    public void Age_restricted_product_waits_for_confirmation()
    {
        long id = Product("8690000000011", 1250, p => p.AgeRestricted = true);

        SaleResult result = sales.AddByBarcode("8690000000011");

        // The add is held rather than simply refused: the result carries the product, quantity and
        // scale flag needed to resume it, and no line exists yet.
        Assert.False(result.Ok);
        Assert.Equal(id, result.AgeConfirmation!.ProductId);
        Assert.Empty(sales.Current.Lines);
        // Passing back the held quantity and scale flag completes the add.
        Assert.True(sales.ConfirmAgeAndAdd(id, result.AgeConfirmation.QuantityMilli, result.AgeConfirmation.FromScale).Ok);
        Assert.Single(sales.Current.Lines);
    }

    [Fact]
    public void On_account_past_credit_limit_follows_limit_action()
    {
        Product("8690000000011", 1250);
        // A limit of 1000 is below the 1250 sale, so paying all of it on account goes past the
        // limit.
        long customer = customers.Insert(new Customer { Name = "Veresiye", CreditLimitCents = 1000 });
        sales.AddByBarcode("8690000000011");
        sales.SetCustomer(customer);

        sales.LimitAction = CreditLimitAction.Block;
        // Block refuses the payment outright.
        Assert.False(sales.AddPayment(PaymentKind.OnAccount, 1250, null, null, null, false).Ok);
        sales.LimitAction = CreditLimitAction.Approve;
        // Approve instead asks for the CreditLimitOverride permission; Authorize is not set here,
        // and neither attempt records a payment.
        Assert.Equal(Permissions.CreditLimitOverride,
            sales.AddPayment(PaymentKind.OnAccount, 1250, null, null, null, false).NeedsPermission);
        Assert.Empty(sales.Current.Payments);
    }

    [Fact]
    public void Gift_voucher_cannot_pay_more_than_its_balance()
    {
        Product("8690000000011", 1250);
        vouchers.Create("HC-1", 1000, null, null);
        sales.AddByBarcode("8690000000011");

        // The voucher balance is 1000, so 1250 is refused while exactly 1000 is accepted.
        Assert.False(sales.AddPayment(PaymentKind.GiftVoucher, 1250, null, null, null, false, hediyeKodu: "HC-1").Ok);
        Assert.True(sales.AddPayment(PaymentKind.GiftVoucher, 1000, null, null, null, false, hediyeKodu: "HC-1").Ok);
    }
}
