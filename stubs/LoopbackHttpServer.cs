// Stand-in plumbing: a plain HTTP server on 127.0.0.1 with a free port, for the stand-ins of the web services
// MarketPos calls (Trendyol Go, the SMS provider, the activation server). Not part of the program.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MarketPos.Stubs;

public sealed record StubRequest(string Method, string Path, System.Collections.Specialized.NameValueCollection Query,
    System.Collections.Specialized.NameValueCollection Headers, string Body);

public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<StubRequest, (int Status, string Body)> _handle;

    public LoopbackHttpServer(Func<StubRequest, (int Status, string Body)> handle)
    {
        _handle = handle;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new StubRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.QueryString, context.Request.Headers, await reader.ReadToEndAsync());
            (int status, string body) reply;
            lock (_listener) reply = _handle(request);
            var bytes = Encoding.UTF8.GetBytes(reply.body);
            context.Response.StatusCode = reply.status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
