namespace MarketPos.Domain;

/// <summary>
/// Zayi/fire sebebi — serbest metin yerine sabit kume.
/// </summary>
public static class WasteReason
{
    public const string Spoilage = "bozulma";
    public const string Breakage = "kirilma";
    public const string Theft = "calinma";
    public const string Expired = "skt";
    public const string Sample = "numune";
    /// <summary>
    /// "personel" is also StoreRole.Staff. Keep the two code sets apart.
    /// </summary>
    public const string StaffUse = "personel";
    public const string ColdChain = "soguk";
    public const string Other = "diger";

    public static readonly string[] All =
    [
        Spoilage, Breakage, Theft, Expired, Sample, StaffUse, ColdChain, Other,
    ];

    /// <summary>
    /// Null and unlisted codes are invalid. IsLoss returns true for any unlisted code, so validate
    /// first.
    /// </summary>
    public static bool IsValid(string? reason) =>
        reason is { } && All.Contains(reason);

    /// <summary>
    /// Any unlisted reason gets the "Diger" label.
    /// </summary>
    public static string Label(string reason) => reason switch
    {
        Spoilage => "Bozulma",
        Breakage => "Kirilma / dokulme",
        Theft => "Calinma / kayip",
        Expired => "Son kullanma tarihi gecti",
        Sample => "Numune / tadim",
        StaffUse => "Personel kullanimi",
        ColdChain => "Soguk zincir arizasi",
        _ => "Diger",
    };

    /// <summary>Numune ve personel kullanimi disindaki nedenler kayip sayilir.</summary>
    public static bool IsLoss(string reason) => reason is not (Sample or StaffUse);

    /// <summary>
    /// Imha tutanagi gereken nedenler: bozulma, kirilma, son kullanma tarihi
    /// ve soguk zincir arizasi.
    /// </summary>
    public static bool RequiresDestructionReport(string reason) =>
        reason is Spoilage or Breakage or Expired or ColdChain;
}
