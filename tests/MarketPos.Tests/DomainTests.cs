/*
 * Unit tests for pure domain helpers: scale-barcode parsing, time-windowed price rules and the
 * rule engine, VAT grouping and cent allocation, happy-hour windows, label template JSON round
 * trips and money parsing. Each test builds its inputs in memory and checks exact integer cents or
 * milli-units. The expected numbers therefore also serve as worked examples of the rounding and
 * ordering rules.
 */
using MarketPos.Domain;

namespace MarketPos.Tests;

public class ScaleBarcodeTests
{
    /// <summary>
    /// Shared weight format with a two-digit prefix, a five-digit item code and a five-digit value;
    /// only the check-digit test uses it.
    /// </summary>
    private static readonly ScaleBarcodeFormat Weight = new() { Prefix = "27", CodeLength = 5, ValueLength = 5, ValueKind = ScaleValueKind.Weight };

    [Fact]
    public void PriceBarcode_DerivesQuantityFromUnitPrice()
    {
        // Only ValueKind is set, so the prefix and field lengths come from the format's defaults.
        var format = new ScaleBarcodeFormat { ValueKind = ScaleValueKind.Price };

        var parsed = ScaleBarcodeParser.TryParse("2700123007501", format);

        // Resolve turns a price read from the label into a quantity at the given unit price: 750
        // cents at 3000 per unit gives 750 × 1000 / 3000 = 250 milli-units, returned alongside the
        // price.
        Assert.Equal((250L, 750L), ScaleBarcodeParser.Resolve(parsed!, 3000));
    }

    /// <summary>
    /// A wrong check digit makes TryParse return null rather than a partly parsed result.
    /// </summary>
    [Fact]
    public void BadCheckDigit_IsNotAScaleBarcode() =>
        Assert.Null(ScaleBarcodeParser.TryParse("2700123010502", Weight));
}

public class PriceRuleTests
{
    [Fact]
    public void AppliesNow_WindowPastMidnight()
    {
        // An end minute below the start minute means the window wraps past midnight, here from
        // minute 1320 to minute 120.
        var rule = new PriceRule { StartMinute = 22 * 60, EndMinute = 2 * 60 };

        // 23:30 is minute 1410, at or after the start; 01:00 is minute 60, before the end; 03:00
        // is minute 180 and falls in neither part.
        Assert.True(rule.AppliesNow(new DateTime(2025, 3, 3, 23, 30, 0)));
        Assert.True(rule.AppliesNow(new DateTime(2025, 3, 4, 1, 0, 0)));
        Assert.False(rule.AppliesNow(new DateTime(2025, 3, 4, 3, 0, 0)));
    }

    [Fact]
    public void AppliesNow_DateRangeAndWeekdayMask()
    {
        // Weekdays is a bit mask, and the assertions expect the value 1 to select Monday only;
        // StartsOn and EndsOn bound the dates.
        var mondays = new PriceRule { Weekdays = 1, StartsOn = new DateTime(2025, 3, 1), EndsOn = new DateTime(2025, 3, 31) };

        Assert.True(mondays.AppliesNow(new DateTime(2025, 3, 3, 12, 0, 0)));   // Pazartesi
        Assert.False(mondays.AppliesNow(new DateTime(2025, 3, 8, 12, 0, 0)));  // Cumartesi
        // A Monday after EndsOn fails on the date range even though the weekday bit matches.
        Assert.False(mondays.AppliesNow(new DateTime(2025, 4, 7, 12, 0, 0)));  // aralik disi Pazartesi
    }

    [Fact]
    public void Engine_StopsAfterNonStackableRuleByPriority()
    {
        // Three units at 10,00 make a 30,00 line; quantities are milli-units and money is cents.
        var line = new RuleLine(ProductId: 7, CategoryId: null, QuantityMilli: 3000, UnitPriceCents: 1000, LineTotalCents: 3000);
        var rules = new[]
        {
            new PriceRule { Id = 1, Name = "yuzde10", Kind = RuleKind.Percent, Value = 10, Priority = 0 },
            new PriceRule { Id = 2, Name = "5TL", Kind = RuleKind.Amount, Value = 500, Priority = 1 },
        };

        // Rules run in ascending Priority, so the 10% rule goes first and yields 300 cents; as it
        // is not stackable, the 500-cent rule never runs.
        var discounts = PriceRuleEngine.Apply([line], rules, new DateTime(2025, 3, 3, 12, 0, 0));

        // Each RuleDiscount carries the line index, rule id, rule name and discount in cents.
        Assert.Equal([new RuleDiscount(0, 1, "yuzde10", 300)], discounts);
    }

    [Fact]
    public void Engine_BuyThreePayTwo_FreesOneUnit()
    {
        var line = new RuleLine(7, null, 4000, 1000, 4000);
        // Buy 3 pay 2 on four units frees one unit per full group of three: 4 / 3 gives 1 group,
        // so 1 × 1000 cents, and the fourth unit stays paid.
        var rule = new PriceRule { Id = 3, Name = "3al2ode", Kind = RuleKind.BuyXPayY, BuyQuantity = 3, PayQuantity = 2, Target = RuleTarget.Product, TargetId = 7 };

        var discount = Assert.Single(PriceRuleEngine.Apply([line], [rule], new DateTime(2025, 3, 3)));

        Assert.Equal(1000, discount.DiscountCents);
    }
}

public class VatAndAllocationTests
{
    [Fact]
    public void VatSummary_SplitsDiscountAcrossRatesAndBacksOutVat()
    {
        // The discount is split by gross share: 2300 is 10% of the 23000 total, so rate 20 (12000)
        // drops to 10800 and rate 10 (11000) to 9900. VAT is then backed out of each gross, so
        // 10800 / 1.2 gives 9000 net plus 1800 VAT.
        var groups = VatSummary.Build([(20, 10000), (10, 11000), (20, 2000)], discountCents: 2300);

        // Groups with the same rate are merged and ordered by rate ascending, each holding rate,
        // net, VAT and gross.
        Assert.Equal(
            [new VatGroup(10, 9000, 900, 9900), new VatGroup(20, 9000, 1800, 10800)],
            groups);
    }

    [Fact]
    public void Distribute_SumsExactlyToTotal()
    {
        // The leftover cent of 100 / 3 goes to the first share so the parts still sum to 100;
        // all-zero weights give all zeros instead of dividing by zero.
        Assert.Equal([34L, 33L, 33L], Allocation.Distribute(100, [1, 1, 1]));
        Assert.Equal([0L, 0L], Allocation.Distribute(100, [0, 0]));
    }

    [Fact]
    public void CumulativeShare_PartialRefundsAddUpToLineTotal()
    {
        // The expected values match giving each refund the share of the cumulative refunded
        // quantity less what earlier refunds took: 100 × 1000 / 3000 ≈ 33, then 100 × 2000 / 3000
        // ≈ 67 less 33 = 34, then 100 less 67 = 33.
        long first = Allocation.CumulativeShare(100, 3000, 1000, 0, 0);
        long second = Allocation.CumulativeShare(100, 3000, 1000, 1000, first);
        long third = Allocation.CumulativeShare(100, 3000, 1000, 2000, first + second);

        Assert.Equal((33L, 34L, 33L), (first, second, third));
    }
}

public class PriceListTests
{
    [Fact]
    public void HappyHour_OnlyInsideWindowOnListedDays()
    {
        // Start and end are HH:mm strings and the days are a comma-separated list of day numbers.
        var list = new PriceList { HappyHourBaslangic = "17:00", HappyHourBitis = "19:00", HappyHourGunler = "1,2,3,4,5" };

        Assert.True(list.HappyHourActiveNow(new DateTime(2025, 3, 3, 18, 0, 0)));
        // The end time is exclusive, so 19:00 on the same day is already outside the window.
        Assert.False(list.HappyHourActiveNow(new DateTime(2025, 3, 3, 19, 0, 0)));
        Assert.False(list.HappyHourActiveNow(new DateTime(2025, 3, 8, 18, 0, 0)));
        // A list with no window set is never in happy hour.
        Assert.False(new PriceList().HappyHourActiveNow(new DateTime(2025, 3, 3, 18, 0, 0)));
    }
}

public class LabelTemplateSchemaTests
{
    [Fact]
    public void Preset_RoundTripsThroughJson()
    {
        // Serializing, parsing and serializing again must give identical JSON, so no field is lost
        // or changed, and the last element's value string survives as is.
        var preset = LabelTemplatePresets.All["hazir-5"];

        var again = LabelTemplateSchema.Parse(LabelTemplateSchema.ToJson(preset));

        Assert.Equal(LabelTemplateSchema.ToJson(preset), LabelTemplateSchema.ToJson(again));
        Assert.Equal("@magaza.ad", again.Ogeler[^1].Deger);
    }
}

public class MoneyParseTests
{
    [Fact]
    public void TryParse_AcceptsCommaDotAndTurkishGrouping()
    {
        // With both separators, the dot is read as grouping and the comma as the decimal point,
        // while a lone dot is a decimal point. The result is whole cents, a minus sign is kept,
        // and text that is not a number yields null.
        Assert.Equal(123456, Money.TryParse("1.234,56"));
        Assert.Equal(1250, Money.TryParse("12.5"));
        Assert.Equal(-325, Money.TryParse("-3,25"));
        Assert.Null(Money.TryParse("on iki"));
    }
}
