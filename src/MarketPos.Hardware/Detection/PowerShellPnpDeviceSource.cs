using System.Text.Json;
using System.Text.RegularExpressions;

namespace MarketPos.Hardware.Detection;

/// <summary>
/// PnP cihaz listesini PowerShell ile CIM'in <c>Win32_PnPEntity</c> sinifindan okur (yalniz Windows).
/// Hata kodu 28 surucunun kurulu olmadigini gosterir.
/// </summary>
public sealed partial class PowerShellPnpDeviceSource : IPnpDeviceSource
{
    /// <summary>
    /// Compared with ConfigManagerErrorCode. Any other nonzero code leaves DriverMissing false.
    /// </summary>
    private const int DriverMissingCode = 28;

    /// <summary>
    /// Both @() and -InputObject keep the output a JSON array even for one device or none, which
    /// EnumerateArray requires. Where-Object drops null or empty IDs.
    /// </summary>
    private const string Script = """
        $list = @(Get-CimInstance Win32_PnPEntity | ForEach-Object {
            [pscustomobject]@{
                InstanceId    = $_.PNPDeviceID
                Name          = $_.Name
                Class         = $_.PNPClass
                HardwareIds   = @($_.HardwareID | Where-Object { $_ })
                CompatibleIds = @($_.CompatibleID | Where-Object { $_ })
                ErrorCode     = [int]$_.ConfigManagerErrorCode
            }
        })
        ConvertTo-Json -InputObject $list -Depth 3 -Compress
        """;

    public IReadOnlyList<PnpDevice> Enumerate(CancellationToken ct = default)
    {
        var json = PowerShellRunner.Run(Script, ct);
        using var document = JsonDocument.Parse(json);
        var devices = new List<PnpDevice>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var instanceId = Text(item, "InstanceId");
            // InstanceId is required, so entries without a string InstanceId are skipped.
            if (instanceId is null) continue;
            var name = Text(item, "Name");
            // PortName is the first "(COMn)" in the name, kept as written: "USB Serial Port
            // (COM3)" gives "COM3". DriverMissing needs a numeric ErrorCode equal to 28.
            devices.Add(new PnpDevice
            {
                InstanceId = instanceId,
                FriendlyName = name,
                DeviceClass = Text(item, "Class"),
                HardwareIds = List(item, "HardwareIds"),
                CompatibleIds = List(item, "CompatibleIds"),
                PortName = name is null ? null : PortPattern().Match(name) is { Success: true } m ? m.Groups[1].Value : null,
                DriverMissing = item.TryGetProperty("ErrorCode", out var code) && code.ValueKind == JsonValueKind.Number
                    && code.GetInt32() == DriverMissingCode,
            });
        }
        return devices;
    }

    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Non-string elements are dropped. A missing or non-array property gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> List(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
            : Array.Empty<string>();

    /// <summary>Port adlari Windows'ta cihaz adinin sonunda durur: "USB Serial Port (COM3)".</summary>
    [GeneratedRegex(@"\((COM\d+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PortPattern();
}
