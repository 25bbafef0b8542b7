// Stand-in for a serial (COM) device: the till scale that ScaleReader listens to on `terazi.port`, or the 2x20
// pole display that CustomerDisplay writes to on `musteri_ekran.port`. socat makes a pseudo-terminal (PortName,
// opened by System.IO.Ports as the device's port) whose other end is socat's stdin/stdout, held here: scale
// frames are written in the format ScaleReader reads, and every byte the program writes to the port is kept.
// Needs socat on PATH (Linux; .ci/run installs it).
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace MarketPos.Stubs;

public sealed class SerialDeviceStub : IDisposable
{
    private readonly Process _socat;
    private readonly MemoryStream _received = new();

    public SerialDeviceStub()
    {
        PortName = Path.Combine(Path.GetTempPath(), $"marketpos-tty-{Guid.NewGuid():N}");
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} stdio")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        for (var i = 0; i < 250 && !File.Exists(PortName); i++) Thread.Sleep(20);
        _ = Task.Run(LoopAsync);
    }

    public static bool Available =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => File.Exists(Path.Combine(dir, "socat")));

    /// <summary>The port name the program opens (a link to the /dev/pts/N socat made).</summary>
    public string PortName { get; }

    public byte[] Received
    {
        get { lock (_received) return _received.ToArray(); }
    }

    /// <summary>Sends one scale frame, e.g. <c>ST,GS,+001.250kg</c> for 1250 g, stable.</summary>
    public void SendWeight(long grams, bool stable)
    {
        var weight = (grams / 1000m).ToString("+000.000;-000.000", CultureInfo.InvariantCulture);
        var frame = Encoding.ASCII.GetBytes($"{(stable ? "ST" : "US")},GS,{weight}kg\r\n");
        _socat.StandardInput.BaseStream.Write(frame);
        _socat.StandardInput.BaseStream.Flush();
    }

    private async Task LoopAsync()
    {
        var stream = _socat.StandardOutput.BaseStream;
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
            lock (_received) _received.Write(buffer, 0, read);
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        _socat.Dispose();
        File.Delete(PortName);
    }
}
