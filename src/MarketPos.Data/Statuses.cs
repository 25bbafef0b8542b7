namespace MarketPos.Data;

/// <summary>Uretim emrinin durumu.</summary>
public enum OrderStatus
{
    /// <summary>Acik.</summary>
    Open = 0,
    /// <summary>Kapali.</summary>
    Closed = 1,
    /// <summary>Iptal edilmis.</summary>
    Cancelled = 2,
}

/// <summary>
/// Uretim satirinin rolu: girilen hammadde ya da uretilen urun.
/// </summary>
public static class ProductionRole
{
    /// <summary>
    /// Roles are string constants rather than an enum, so any comparison must match these exact
    /// lowercase texts.
    /// </summary>
    public const string Input = "girdi";
    public const string Output = "cikti";
}

/// <summary>Kampanyanin durumu.</summary>
public enum CampaignStatus
{
    /// <summary>Planlandi.</summary>
    Planned = 0,
    /// <summary>Yurumede.</summary>
    Running = 1,
    /// <summary>Bitti.</summary>
    Finished = 2,
    /// <summary>Iptal.</summary>
    Cancelled = 3,
}
