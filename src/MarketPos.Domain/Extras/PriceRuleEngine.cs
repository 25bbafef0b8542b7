namespace MarketPos.Domain;

/// <summary>
/// Etkinleşmiş fiyat kurallarını kalem başına indirime çevirir — SAF
/// (yan etki yok; test edilebilir). İndirim satırın tutarını geçemez.
///
/// Davranış: kurallar öncelik sırasıyla (eşitlikte büyük indirim önce) değerlendirilir;
/// stackable olmayan bir kural uygulandıktan sonra satırdaki kalan kurallar atlanır.
/// </summary>
public static class PriceRuleEngine
{
    public static List<RuleDiscount> Apply(
        IReadOnlyList<RuleLine> lines,
        IReadOnlyList<PriceRule> rules,
        DateTime localNow)
    {
        var result = new List<RuleDiscount>();
        if (lines.Count == 0 || rules.Count == 0) return result;

        // Every line is checked against the same instant.
        var active = rules.Where(rule => rule.AppliesNow(localNow)).ToList();
        if (active.Count == 0) return result;

        for (int index = 0; index < lines.Count; index++)
        {
            RuleLine line = lines[index];
            // Ties are broken by the discount on the full line total, not on the remaining amount.
            var candidates = active
                .Where(rule => Matches(rule, line))
                .OrderBy(rule => rule.Priority)
                .ThenByDescending(rule => Discount(rule, line)) // beraberlikte en iyi (tüketici lehine)
                .ToList();

            long consumed = 0L;
            bool stop = false;
            foreach (PriceRule rule in candidates)
            {
                if (stop) break;
                long remaining = line.LineTotalCents - consumed;
                // Once the line is fully discounted, the remaining rules are skipped.
                if (remaining <= 0L) break;
                // FixedPrice yeniden tabanlanır: "17 TL" = satırın KALAN tutarına 17 TL.
                long raw = Discount(rule, line with { LineTotalCents = remaining });
                long discount = Math.Min(raw, remaining);
                // A zero discount skips the rule without setting stop, so a non-stackable rule
                // that gives nothing does not block later rules.
                if (discount <= 0L) continue;
                result.Add(new RuleDiscount(index, rule.Id, rule.Name, discount));
                consumed += discount;
                // Discounts already added by earlier stackable rules are kept.
                if (!rule.Stackable) stop = true;
            }
        }
        return result;
    }

    private static bool Matches(PriceRule rule, RuleLine line)
    {
        // A null TargetId never matches a product. A category rule also needs the line to have a
        // category.
        bool target = rule.Target switch
        {
            RuleTarget.Product => rule.TargetId == line.ProductId,
            RuleTarget.Category => rule.TargetId is not null && rule.TargetId == line.CategoryId,
            _ => true,
        };
        // The minimum thresholds use the full line values, not the remaining amount.
        return target
            && line.QuantityMilli >= rule.MinQuantityMilli
            && line.LineTotalCents >= rule.MinAmountCents;
    }

    /// <summary>Ham indirim (delta) — satır tutarını aşabilir; çağıran sınırlar.</summary>
    private static long Discount(PriceRule rule, RuleLine line) => rule.Kind switch
    {
        RuleKind.Percent => Percent(line.LineTotalCents, rule.Value),
        RuleKind.Amount => Math.Min(rule.Value, line.LineTotalCents),
        RuleKind.FixedPrice => FixedPrice(rule, line),
        RuleKind.BuyXPayY => BuyXPayY(rule, line),
        _ => 0L,
    };

    private static long Percent(long amount, long percent)
    {
        if (percent <= 0L) return 0L;
        // The percent is capped at 100. Example: 15% of 1999 is 299.85, which rounds to 300.
        long p = Math.Min(percent, 100L);
        return (long)Math.Round(amount * p / 100m, MidpointRounding.AwayFromZero);
    }

    /// <remarks>Sabit fiyat birim (adet/kg) başınadır: hedef = round(kural değeri × qty_milli /
    /// 1000); indirim = satır tutarı − hedef (negatifse 0).</remarks>
    private static long FixedPrice(PriceRule rule, RuleLine line)
    {
        if (line.QuantityMilli <= 0L) return 0L;
        long target = (long)Math.Round(
            (decimal)rule.Value * line.QuantityMilli / Quantity.Scale, MidpointRounding.AwayFromZero);
        // A target above the line total gives 0, never a surcharge.
        return Math.Max(0L, line.LineTotalCents - target);
    }

    /// <remarks>N al M öde: her tam buy adetlik grupta (buy − pay) adet ücretsiz; indirim =
    /// ücretsiz adet × birim fiyat, satır tutarıyla sınırlı.</remarks>
    private static long BuyXPayY(PriceRule rule, RuleLine line)
    {
        if (rule.BuyQuantity <= 0 || rule.PayQuantity <= 0) return 0L;
        if (rule.PayQuantity >= rule.BuyQuantity) return 0L;

        // Integer division drops the fraction, so 2.5 units count as 2.
        long units = line.QuantityMilli / Quantity.Scale; // kesirli ağırlık grubu sayılmaz
        if (units < rule.BuyQuantity) return 0L;

        long groups = units / rule.BuyQuantity;
        // Example: buy 3 pay 2 with 7 units makes 2 groups, so 2 free units.
        long freeUnits = groups * (rule.BuyQuantity - rule.PayQuantity);
        long discount = freeUnits * line.UnitPriceCents;
        return Math.Min(discount, line.LineTotalCents);
    }
}
