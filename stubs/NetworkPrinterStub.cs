// Stand-in for a network receipt/label printer: the raw TCP socket (port 9100 on a real printer) to which
// PrinterTransport sends ESC/POS bytes when `yazici.baglanti` is the network kind. It accepts connections on
// 127.0.0.1 and keeps every byte it receives.
using System.Net;
using System.Net.Sockets;

namespace MarketPos.Stubs;

public sealed class NetworkPrinterStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly MemoryStream _received = new();

    public NetworkPrinterStub(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public byte[] Received
    {
        get { lock (_received) return _received.ToArray(); }
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                    lock (_received) _received.Write(buffer, 0, read);
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
