namespace MarketPos.Domain;

/// <summary>
/// Magaza ici yetki duzeyi.
/// </summary>
public static class StoreRole
{
    /// <summary>
    /// These codes are compared ordinally and case-sensitively. Label maps any unlisted value to
    /// the store staff label.
    /// </summary>
    public const string RegionManager = "bolgeYoneticisi";
    public const string Manager = "mudur";
    public const string AssistantManager = "mudurYardimcisi";
    public const string Staff = "personel";

    public static readonly string[] All =
    [
        RegionManager, Manager, AssistantManager, Staff,
    ];

    public static bool IsValid(string? role) =>
        role is { } && All.Contains(role);

    /// <summary>Ekranda gosterilen Turkce etiket.</summary>
    public static string Label(string role) => role switch
    {
        RegionManager => "Bolge Muduru",
        Manager => "Magaza Muduru",
        AssistantManager => "Mudur Yardimcisi",
        _ => "Magaza Gorevlisi",
    };

    /// <summary>Magaza yonetimi yetkisi: mudur, mudur yardimcisi ve bolge yoneticisi.</summary>
    public static bool CanManageStore(string role) =>
        role is Manager or AssistantManager or RegionManager;

    /// <summary>Bolge muduru birden fazla magazaya ayni kullanıcı ile baglanir.</summary>
    public static bool IsMultiStore(string role) => role == RegionManager;
}
