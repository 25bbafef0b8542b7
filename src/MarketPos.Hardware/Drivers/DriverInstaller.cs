/*
 * Wraps a Windows Update source to search for driver updates, pair them with detected devices that
 * lack a driver, and install chosen updates. Search, Match and Install are separate calls, and
 * Match works only on the lists the caller passes in. Install turns source exceptions into results
 * and passes a returned report to Yorumla, which maps it to an outcome and a user message.
 */
using MarketPos.Hardware.Detection;

namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Windows-Update-odakli surucu yoneticisi. <see cref="IWindowsUpdateSource"/>
/// uzerinden surucu arar, cihazlarla eslestirir ve kurar.
/// </summary>
public sealed class DriverInstaller
{
    private readonly IWindowsUpdateSource source;

    public DriverInstaller(IWindowsUpdateSource source) =>
        this.source = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>Surucu guncellemelerini arar — kurmaz.</summary>
    public IReadOnlyList<AvailableDriver> Search(CancellationToken ct = default) =>
        source.SearchDrivers(ct);

    /// <summary>
    /// Surucu gereken her cihaz icin ilk eslesen surucuyu bulur. Surucu kimligi cihazin
    /// donanim kimliklerinden birinin oneki ise ya da tersi gecerliyse eslesir (surucu
    /// '<c>USB\VID_0403&amp;PID_6001</c>', cihaz '<c>USB\VID_0403&amp;PID_6001&amp;REV_0600</c>').
    /// </summary>
    public IReadOnlyList<DriverMatch> Match(
        IReadOnlyList<AvailableDriver> available, IReadOnlyList<DeviceCandidate> devices)
    {
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(devices);
        // Each device that needs a driver contributes at most one match: the first fitting driver
        // in the order of available. Devices with no fitting driver are left out.
        var matches = new List<DriverMatch>();
        foreach (var device in devices)
        {
            if (!device.NeedsDriver)
            {
                continue;
            }

            foreach (var driver in available)
            {
                // A driver without a hardware ID can never match and is skipped.
                if (driver.HardwareId is not null && Matches(driver.HardwareId, device.Device.HardwareIds))
                {
                    matches.Add(new DriverMatch(device, driver));
                    break;
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// Returns true when any non-blank device ID and the driver ID are prefix-related, ignoring
    /// case. For example, device USB\VID_0403&amp;PID_6001&amp;REV_0600 starts with driver
    /// USB\VID_0403&amp;PID_6001. The reverse test covers a driver ID that is longer than the
    /// device's.
    /// </summary>
    private static bool Matches(string driverHardwareId, IReadOnlyList<string> deviceHardwareIds)
    {
        foreach (var deviceId in deviceHardwareIds)
        {
            // Every string starts with the empty string, so an empty device ID would otherwise
            // match any driver.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                continue;
            }

            if (deviceId.StartsWith(driverHardwareId, StringComparison.OrdinalIgnoreCase)
             || driverHardwareId.StartsWith(deviceId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public DriverInstallResult Install(IReadOnlyList<string> updateIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(updateIds);
        // Blank IDs are dropped first. If none remain, the source is never called and Bulunamadi
        // is returned.
        var ids = updateIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
        if (ids.Length == 0)
        {
            return new DriverInstallResult(DriverInstallOutcome.Bulunamadi, "Hangi surucunun kurulacagi belirtilmedi.", Array.Empty<string>());
        }

        WindowsUpdateInstallReport report;
        try
        {
            report = source.Install(ids, ct);
        }
        catch (UnauthorizedAccessException)
        {
            return new DriverInstallResult(DriverInstallOutcome.YetkiYok,
                "Surucu kurulumu icin yonetici hakki gerekiyor. Uygulamayi yonetici olarak calistirin.", Array.Empty<string>());
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller. Otherwise the general catch below would
            // report it as Basarisiz.
            throw;
        }
        catch (Exception ex)
        {
            return new DriverInstallResult(DriverInstallOutcome.Basarisiz, "Surucu kurulumu yapilamadi: " + ex.Message, Array.Empty<string>());
        }

        return Yorumla(report);
    }

    /// <summary>
    /// Kurulum raporunu kullaniciya gosterilecek sonuca cevirir. Yeniden baslatma bayragi
    /// sonuc kodundan once kontrol edilir.
    /// </summary>
    public static DriverInstallResult Yorumla(WindowsUpdateInstallReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Access-denied text in the error takes precedence over every result code, so even a
        // report with code 2 reads as YetkiYok.
        if (report.Error is not null && IsAccessDenied(report.Error))
        {
            return new DriverInstallResult(DriverInstallOutcome.YetkiYok,
                "Surucu kurulumu icin yonetici hakki gerekiyor. Uygulamayi yonetici olarak calistirin.", report.Titles);
        }

        // The pattern "is 2 or 3" applies to ResultCode alone. A code-3 result with the reboot
        // flag set is therefore reported as needing a restart, while code 4 with the flag falls
        // through to Basarisiz.
        if (report.RebootRequired && report.ResultCode is 2 or 3)
        {
            return new DriverInstallResult(DriverInstallOutcome.YenidenBaslatmaGerekli,
                "Surucu kuruldu. Cihazin calisabilmesi icin bilgisayari YENIDEN BASLATIN.", report.Titles);
        }

        return report.ResultCode switch
        {
            2 => new DriverInstallResult(DriverInstallOutcome.Kuruldu, "Surucu kuruldu, cihaz kullanima hazir.", report.Titles),
            3 => new DriverInstallResult(DriverInstallOutcome.Basarisiz, "Surucu kismen kuruldu, hatalar var. Cihazi cikarip takin; sorun surerse ureticinin kendi kurulumunu kullanin.", report.Titles),
            4 or 5 => new DriverInstallResult(DriverInstallOutcome.Basarisiz,
                report.Error is null ? "Surucu kurulumu basarisiz oldu." : "Surucu kurulumu basarisiz oldu: " + report.Error, report.Titles),
            _ => new DriverInstallResult(DriverInstallOutcome.Basarisiz,
                "Surucu kurulumu tamamlanmadi (Windows Update sonucu: " + report.ResultCode + ").", report.Titles),
        };
    }

    /// <summary>
    /// Does a case-insensitive substring search for a fixed error code or an access-denied message.
    /// The Turkish message is checked both with and without the Turkish letter.
    /// </summary>
    private static bool IsAccessDenied(string error) =>
        error.Contains("0x80070005", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Erisim engellendi", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Erişim engellendi", StringComparison.OrdinalIgnoreCase);
}
