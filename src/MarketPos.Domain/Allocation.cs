namespace MarketPos.Domain;

/// <summary>
/// Tutar dagitimi (kurus): agirliklarla orantili paylar toplamla birebir esitlenir.
/// </summary>
public static class Allocation
{
    /// <summary>
    /// <paramref name="total"/> tutarini agirliklarla orantili dagitir; paylarin toplami
    /// tam olarak <paramref name="total"/> olur (buyuk kalan yontemi, esitlikte once gelen).
    /// Agirlik yoksa ya da toplami sifirsa hepsi 0.
    /// </summary>
    public static List<long> Distribute(long total, IReadOnlyList<long> weights)
    {
        var shares = new List<long>(weights.Count);
        // Negative weights count as zero in the sum and in each share. An empty list or all-zero
        // weights returns all zeros.
        decimal sum = weights.Sum(w => (decimal)Math.Max(0L, w));
        if (sum <= 0)
        {
            shares.AddRange(weights.Select(_ => 0L));
            return shares;
        }

        var remainders = new List<(int Index, decimal Remainder)>(weights.Count);
        long given = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            // Example: total 10 with weights 1,1,1 gives 3.33 each. These truncate to 3,3,3, and
            // the leftover 1 goes to index 0, giving 4,3,3.
            decimal exact = total * (Math.Max(0L, weights[i]) / sum);
            long share = (long)decimal.Truncate(exact);
            shares.Add(share);
            remainders.Add((i, exact - share));
            given += share;
        }

        long left = total - given;
        // Truncation moves toward zero, so a negative total leaves a negative remainder. The most
        // negative remainders then give back a unit first.
        int step = left >= 0 ? 1 : -1;
        var order = step > 0
            ? remainders.OrderByDescending(r => r.Remainder).ThenBy(r => r.Index)
            : remainders.OrderBy(r => r.Remainder).ThenBy(r => r.Index);
        foreach (var (index, _) in order.ToList())
        {
            if (left == 0) break;
            shares[index] += step;
            left -= step;
        }
        return shares;
    }

    /// <summary>
    /// Kumulatif pay: toplam miktarin (alreadyQty + qty) kismina dusen yuvarlanmis tutardan
    /// daha once verilen tutar cikarilir. Parca parca iadelerde paylarin toplami tam olarak
    /// <paramref name="total"/> olur. <paramref name="totalQty"/> sifirsa 0.
    /// </summary>
    public static long CumulativeShare(long total, long totalQty, long qty, long alreadyQty, long alreadyAmount)
    {
        if (totalQty == 0) return 0;
        // Example: total 1000 over 3 units, returned one at a time, gives 333, 334, 333.
        // alreadyAmount must be the sum of the earlier results.
        long cumulative = (long)Math.Round(
            (decimal)total * (alreadyQty + qty) / totalQty, MidpointRounding.AwayFromZero);
        return cumulative - alreadyAmount;
    }
}
