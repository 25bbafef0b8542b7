namespace MarketPos.Domain;

/// <summary>
/// Masraf dagitimi ve verim hesaplari. Tutarlar KURUS, miktarlar milli.
/// </summary>
public static class CostAllocation
{
    /// <summary>Her cikti (sira) icin payi ve birim maliyeti dondurur. Dagitim agirligi
    /// ciktinin degeridir (miktar x birim kurus); tum degerler sifirsa miktar kullanilir.
    /// Agirliklar toplami da sifirsa her ciktinin payi ve birim maliyeti 0 olur. Son cikti
    /// kalan tutari alir, boylece yuvarlama kurusu kaybolmaz.</summary>
    public static List<CostShare> Distribute(long totalCostCents,
        IReadOnlyList<(long Milli, long Kurus)> outputs)
    {
        var shares = new List<CostShare>();
        if (outputs.Count == 0) return shares;

        // The output's value is its weight. When all values total zero, quantities are used
        // instead.
        var values = outputs.Select(o => Quantity.LineTotal(o.Kurus, o.Milli)).ToList();
        var sum = values.Sum();

        // Dagitim agirligi: deger toplami > 0 ise deger, degilse miktar.
        var pay = sum > 0
            ? values.Select(m => (double)m).ToList()
            : outputs.Select(o => (double)o.Milli).ToList();
        var sumPay = pay.Sum();

        // With no usable weight, every output gets a zero share, so the total cost is assigned to
        // none of them.
        if (sumPay <= 0)
        {
            foreach (var o in outputs)
                shares.Add(new CostShare(shares.Count, 0, 0));
            return shares;
        }

        long paid = 0;
        // Earlier outputs are rounded and the last takes the remainder. For example, 1000 kurus
        // over three equal weights gives 333, 333, 334.
        for (int i = 0; i < outputs.Count; i++)
        {
            // Son cikti kalan tutari alir - yuvarlama hatasiyla kurus kalmaz.
            long pay_i = i == outputs.Count - 1
                ? totalCostCents - paid
                : (long)Math.Round(totalCostCents * (pay[i] / sumPay));
            paid += pay_i;

            // Birim maliyet = pay / miktar.
            long birim = outputs[i].Milli > 0 ? Quantity.CostBasis(pay_i, outputs[i].Milli) : 0;
            shares.Add(new CostShare(i, pay_i, birim));
        }
        return shares;
    }

    /// <summary>Verim yuzdesi = cikti / girdi x 100; girdi 0 veya negatifse null.</summary>
    public static double? Yield(long inputMilli, long outputMilli) =>
        inputMilli > 0 ? 100.0 * outputMilli / inputMilli : null;
}
