/*
 * Delivers finished printer bytes either over a raw TCP socket or through the Windows print
 * spooler as RAW data. SendAsync picks the path from the connection type and races the job against
 * a fixed 10-second delay. Spooler calls block, so that path runs on the thread pool. On timeout
 * the caller gets an exception while the job keeps running, and its eventual outcome is raised
 * through the static Gecikmis event.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MarketPos.Hardware.Printing;

/// <summary>
/// Hazir yazici baytlarini (ESC/POS) hedefe gonderir: "ag" baglantisinda ham TCP ile
/// (yazicinin 9100 portu), aksi halde Windows baski kuyruguna RAW veri olarak.
/// </summary>
/// <remarks>
/// Yazici <see cref="Zamanasimi"/> icinde bitirmezse cagirana hata doner ama is arkada
/// surer; sonradan bitince <see cref="Gecikmis"/> (yazici adi, hata ya da null) bildirilir —
/// "basilamadi" denen fis sonradan basilmis olabilir.
/// </remarks>
public static class PrinterTransport
{
    /// <summary>
    /// Compared ordinally and case-sensitively; any other value, including empty, goes to the
    /// spooler.
    /// </summary>
    private const string AgBaglantisi = "ag";

    private static readonly TimeSpan Zamanasimi = TimeSpan.FromSeconds(10);

    /// <summary>Zaman asimindan sonra biten isin sonucu: (yazici, hata; basariliysa null).</summary>
    public static event Action<string, string?>? Gecikmis;

    public static async Task SendAsync(PrinterTarget target, byte[] data, CancellationToken ct)
    {
        var job = target.BaglantiTip == AgBaglantisi
            ? SendTcpAsync(target, data)
            : Task.Run(() => SendToSpooler(target, data));

        // The delay takes ct but the job does not. Cancellation therefore takes the timeout branch
        // and raises OperationCanceledException there, while the job keeps running.
        var finished = await Task.WhenAny(job, Task.Delay(Zamanasimi, ct));
        if (finished != job)
        {
            // The continuation runs on the thread pool whether the job succeeds or faults.
            // Subscribers are called on that thread with a null message on success.
            _ = job.ContinueWith(t => Gecikmis?.Invoke(target.Ad, t.Exception?.GetBaseException().Message),
                TaskScheduler.Default);
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{target.Ad} {Zamanasimi.TotalSeconds:0} saniyede yanit vermedi.");
        }
        // Awaiting rethrows the job's own exception when it finished first.
        await job;
    }

    private static async Task SendTcpAsync(PrinterTarget target, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(target.Ip))
            throw new InvalidOperationException("Ag yazicisinin adresi tanimlanmamis.");
        var host = target.Ip.Trim();
        var port = target.Port;
        var colon = host.LastIndexOf(':');
        if (colon > 0 && int.TryParse(host[(colon + 1)..], out var explicitPort))
        {
            port = explicitPort;
            host = host[..colon];
        }

        // Nothing is read back from the printer; disposing the client closes the connection.
        using var client = new TcpClient();
        await client.ConnectAsync(host, port);
        var stream = client.GetStream();
        await stream.WriteAsync(data);
        await stream.FlushAsync();
    }

    private static void SendToSpooler(PrinterTarget target, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(target.WindowsYazici))
            throw new InvalidOperationException("Windows yazici adi tanimlanmamis.");
        if (!OpenPrinter(target.WindowsYazici, out var printer, IntPtr.Zero))
            throw new InvalidOperationException($"Yazici acilamadi: {target.WindowsYazici} (hata {Marshal.GetLastWin32Error()}).");
        try
        {
            // Level 1 document info with the RAW data type, so the spooler passes the bytes to the
            // printer unchanged.
            var document = new DocInfo1 { DocName = "MarketPos " + target.Ad, OutputFile = null, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref document) == 0)
                throw new InvalidOperationException($"Baski isi baslatilamadi (hata {Marshal.GetLastWin32Error()}).");
            try
            {
                StartPagePrinter(printer);
                // A short write counts as failure; the StartPagePrinter result is not checked.
                if (!WritePrinter(printer, data, data.Length, out var written) || written != data.Length)
                    throw new InvalidOperationException($"Yaziciya yazilamadi (hata {Marshal.GetLastWin32Error()}).");
                EndPagePrinter(printer);
            }
            finally
            {
                // A started document is ended even when writing throws; ClosePrinter then releases
                // the handle in the outer finally.
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Sequential Unicode layout matching DOC_INFO_1W: the name, output file and data type
    /// pointers, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error supply the codes shown in the error messages.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);
}
