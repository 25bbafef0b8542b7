using System.Diagnostics;
using System.Text;

namespace MarketPos.Hardware;

/// <summary>
/// Windows PowerShell'de bir betik calistirip standart ciktisini dondurur
/// (PnP listesi ve Windows Update sorgulari icin; yalniz Windows).
/// </summary>
internal static class PowerShellRunner
{
    public static string Run(string script, CancellationToken ct)
    {
        // -EncodedCommand UTF-16LE base64 bekler; tirnak kacislariyla ugrasmamak icin.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script));
        // The script sets console output to UTF-8 to match StandardOutputEncoding here, so
        // non-ASCII device names arrive intact.
        var info = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("PowerShell baslatilamadi.");
        // Cancellation kills the whole process tree. InvalidOperationException is ignored because
        // the process may already have exited.
        using var kill = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill up and block the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Checked after exit so that a killed process reports cancellation rather than a
        // PowerShell error.
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("PowerShell hatasi: " + error.Result.Trim());
        return output;
    }
}
