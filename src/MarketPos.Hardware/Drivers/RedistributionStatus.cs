namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Sürücü paketinin yeniden dağıtım izni durumu.
/// </summary>
public enum RedistributionStatus
{
    /// <summary>Dağıtım izni doğrulanmadı.</summary>
    Unverified = 0,

    /// <summary>
    /// Unverified stays 0, so unset values never read as Allowed.
    /// </summary>
    Allowed = 1,
    Denied = 2,
}
