// Stand-in for the MarketPos activation (licence) server that GirisPenceresi and AktivasyonTazele call
// (POST {server}/api/desktop/v1/...). A licence server stand-in must never grant anything: it refuses every
// request with 403 and records what it was asked.
namespace MarketPos.Stubs;

public sealed class ActivationServerStub : IDisposable
{
    private readonly LoopbackHttpServer _server;

    public ActivationServerStub() => _server = new LoopbackHttpServer(request =>
    {
        Requests.Add(request);
        return (403, "{\"basarili\":false,\"mesaj\":\"Lisans dogrulanamadi.\"}");
    });

    public string BaseUrl => _server.BaseUrl;

    public List<StubRequest> Requests { get; } = new();

    public void Dispose() => _server.Dispose();
}
