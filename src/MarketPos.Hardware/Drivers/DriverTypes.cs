using MarketPos.Hardware.Detection;

namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Windows Update'te bulunan bir surucu guncellemesi (WUA <c>IUpdate</c>: Identity.UpdateID, Title,
/// DriverManufacturer, MaxDownloadSize, DriverHardwareID).
/// </summary>
public sealed record AvailableDriver(
    string UpdateId,
    string Title,
    string? Manufacturer,
    long SizeBytes,
    string? HardwareId);

/// <summary>
/// Windows Update kurulum raporu. <see cref="ResultCode"/> WUA OperationResultCode'dur:
/// 2 basarili, 3 hatalarla basarili, 4 basarisiz, 5 iptal.
/// </summary>
public sealed record WindowsUpdateInstallReport(
    int ResultCode,
    bool RebootRequired,
    string? Error,
    IReadOnlyList<string> Titles);

/// <summary>Kullaniciya gosterilen kurulum sonucu.</summary>
public sealed record DriverInstallResult(
    DriverInstallOutcome Outcome,
    string Message,
    IReadOnlyList<string> Titles)
{
    /// <summary>Cihaz yeniden baslatma beklemeden kullanilabilir mi.</summary>
    public bool DeviceReady => Outcome is DriverInstallOutcome.Kuruldu or DriverInstallOutcome.ZatenGuncel;
}

/// <summary>Surucu gereken bir cihazla ona uyan Windows Update surucusu.</summary>
public sealed record DriverMatch(DeviceCandidate Device, AvailableDriver Driver);

/// <summary>Bir cihazin surucu ailesi, surucusunun karsilanip karsilanmadigi ve aciklamasi.</summary>
public sealed record DriverNeed(DriverFamily Family, bool Satisfied, string Detail);

/// <summary>Yerel katalogdaki bir USB-seri kopru surucu paketi.</summary>
public sealed class DriverPackage
{
    /// <summary>Yonga adi; <see cref="KnownUsbVendors.SerialBridgeName"/> ile ayni yazilir.</summary>
    public required string ChipName { get; init; }

    public required string Vendor { get; init; }

    /// <summary>
    /// Stays 0 when not set in the catalog entry.
    /// </summary>
    public int VendorId { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Only Allowed and Denied have their own text in BlockedReason. Every other value gets the
    /// not-verified message.
    /// </summary>
    public RedistributionStatus Redistribution { get; init; }

    /// <summary>Paketin MarketPos ile dagitilamamasinin nedeni (eksik surucu aciklamasina eklenir).</summary>
    public string BlockedReason => Redistribution switch
    {
        RedistributionStatus.Allowed => "Paket dagitilabilir; Windows Update ile de kurulabilir.",
        RedistributionStatus.Denied => "Uretici paketin dagitimina izin vermiyor; surucu Windows Update ile ya da ureticinin sitesinden kurulmali.",
        _ => "Paketin dagitim izni dogrulanmadi; surucu Windows Update ile aranmali.",
    };
}
