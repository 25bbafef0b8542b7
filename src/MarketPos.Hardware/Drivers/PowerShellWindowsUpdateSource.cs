using System.Text.Json;

namespace MarketPos.Hardware.Drivers;

/// <summary>
/// Windows Update Agent'i (<c>Microsoft.Update.Session</c> COM nesnesi) PowerShell uzerinden
/// kullanir: kurulmamis surucu guncellemelerini arar, secilenleri indirip kurar.
/// Yalniz Windows; kurulum yonetici hakki ister.
/// </summary>
public sealed class PowerShellWindowsUpdateSource : IWindowsUpdateSource
{
    /// <summary>
    /// WUA search syntax that selects only driver updates not yet installed. Install searches with
    /// the same criteria, so an ID found here can be found again there.
    /// </summary>
    private const string SearchCriteria = "IsInstalled=0 and Type='Driver'";

    public IReadOnlyList<AvailableDriver> SearchDrivers(CancellationToken ct = default)
    {
        // In this $$ raw string only {{...}} is interpolated, so the single braces of the
        // PowerShell script pass through unchanged.
        var script = $$"""
            $session = New-Object -ComObject Microsoft.Update.Session
            $result = $session.CreateUpdateSearcher().Search("{{SearchCriteria}}")
            $list = @($result.Updates | ForEach-Object {
                [pscustomobject]@{
                    UpdateId     = $_.Identity.UpdateID
                    Title        = $_.Title
                    Manufacturer = $_.DriverManufacturer
                    SizeBytes    = [long]$_.MaxDownloadSize
                    HardwareId   = $_.DriverHardwareID
                }
            })
            ConvertTo-Json -InputObject $list -Depth 3 -Compress
            """;
        // The @() wrapping and -InputObject keep a single result, or none, parseable as an array.
        using var document = JsonDocument.Parse(PowerShellRunner.Run(script, ct));
        // Entries without an UpdateId are dropped because Install selects by it. A missing size
        // becomes 0 and a missing title an empty string.
        return document.RootElement.EnumerateArray()
            .Select(item => new AvailableDriver(
                Text(item, "UpdateId") ?? "",
                Text(item, "Title") ?? "",
                Text(item, "Manufacturer"),
                item.TryGetProperty("SizeBytes", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : 0,
                Text(item, "HardwareId")))
            .Where(driver => driver.UpdateId.Length > 0)
            .ToArray();
    }

    public WindowsUpdateInstallReport Install(IReadOnlyList<string> updateIds, CancellationToken ct = default)
    {
        // Each ID becomes a single-quoted PowerShell literal with embedded quotes doubled, so a'b
        // becomes 'a''b'. An empty list gives @(), matches nothing and reports ResultCode 4.
        var ids = string.Join(",", updateIds.Select(id => "'" + id.Replace("'", "''") + "'"));
        // Each run is a separate PowerShell process, so the update objects are searched for again
        // here and not carried over from SearchDrivers.
        var script = $$"""
            $ids = @({{ids}})
            try {
                $session = New-Object -ComObject Microsoft.Update.Session
                $result = $session.CreateUpdateSearcher().Search("{{SearchCriteria}}")
                $updates = New-Object -ComObject Microsoft.Update.UpdateColl
                foreach ($u in $result.Updates) { if ($ids -contains $u.Identity.UpdateID) { [void]$updates.Add($u) } }
                if ($updates.Count -eq 0) {
                    $report = [pscustomobject]@{ ResultCode = 4; RebootRequired = $false; Error = 'Secilen surucu Windows Update listesinde yok.'; Titles = @() }
                } else {
                    $downloader = $session.CreateUpdateDownloader()
                    $downloader.Updates = $updates
                    [void]$downloader.Download()
                    $installer = $session.CreateUpdateInstaller()
                    $installer.Updates = $updates
                    $installed = $installer.Install()
                    $report = [pscustomobject]@{
                        ResultCode     = [int]$installed.ResultCode
                        RebootRequired = [bool]$installed.RebootRequired
                        Error          = $null
                        Titles         = @($updates | ForEach-Object { $_.Title })
                    }
                }
            } catch {
                $report = [pscustomobject]@{
                    ResultCode = 4; RebootRequired = $false; Titles = @()
                    Error = ('0x{0:X8} {1}' -f $_.Exception.HResult, $_.Exception.Message)
                }
            }
            ConvertTo-Json -InputObject $report -Depth 3 -Compress
            """;
        // The script prints a report even after a caught error (ResultCode 4 with the HRESULT and
        // message), so ResultCode and RebootRequired are read as required.
        using var document = JsonDocument.Parse(PowerShellRunner.Run(script, ct));
        var root = document.RootElement;
        return new WindowsUpdateInstallReport(
            root.GetProperty("ResultCode").GetInt32(),
            root.GetProperty("RebootRequired").GetBoolean(),
            Text(root, "Error"),
            root.TryGetProperty("Titles", out var titles) && titles.ValueKind == JsonValueKind.Array
                ? titles.EnumerateArray().Select(t => t.GetString() ?? "").ToArray()
                : Array.Empty<string>());
    }

    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
