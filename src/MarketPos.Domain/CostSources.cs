namespace MarketPos.Domain;

/// <summary>
/// <c>products.cost_source</c> kaynak kodlari: maliyetin nereden geldigini belirtir, boylece
/// <c>cost_cents</c> = 0 "kaydedilmemis" ile "sifir kabul edilmis" ayirt edilebilir.
/// </summary>
public static class CostSources
{
    /// <summary>
    /// These strings are stored in products.cost_source, so changing one leaves existing rows with
    /// an unrecognised code.
    /// </summary>
    public const string Purchase = "alis";
    public const string ProductCard = "urun_karti";
    public const string Production = "uretim";
    public const string Import = "ice_aktarim";
    public const string Legacy = "gecis";
    public const string None = "yok";

    /// <summary>Kod bilinen kaynaklardan biri mi.</summary>
    public static bool Gecerli(string? kaynak) => kaynak is not null && Hepsi.Contains(kaynak);

    public static IReadOnlyCollection<string> Tumu => Hepsi;

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Alis" is rejected.
    /// </summary>
    private static readonly HashSet<string> Hepsi = new(StringComparer.Ordinal)
    {
        Purchase, ProductCard, Production, Import, Legacy, None,
    };
}
