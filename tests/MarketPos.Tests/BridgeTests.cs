using System.Security.Cryptography;
using System.Text.Json;
using MarketPos.App;
using MarketPos.App.Bridge;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace MarketPos.Tests;

/// <summary>PosBridge, App'in kurdugu gibi (AppComposition) gecici bir veritabani uzerinde.</summary>
public sealed class BridgeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("marketpos-bridge-").FullName;
    private readonly ServiceProvider _provider;
    private readonly PosBridge _bridge;

    public BridgeTests()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var services = new ServiceCollection();
        services.AddLogging();
        AppComposition.AddServices(services, Path.Combine(_dir, "marketpos.db"), () => key);
        _provider = services.BuildServiceProvider();
        AppComposition.Prepare(_provider);
        _bridge = _provider.GetRequiredService<PosBridge>();
    }

    private async Task<JsonElement> Send(string frame)
    {
        using var reply = JsonDocument.Parse(await _bridge.HandleAsync(frame));
        return reply.RootElement.Clone();
    }

    [Fact]
    public async Task CartStateOfANewTillIsEmpty()
    {
        var reply = await Send("""{"id":1,"method":"sepet.durum"}""");

        Assert.Equal(1, reply.GetProperty("id").GetInt32());
        Assert.True(reply.GetProperty("isSuccessful").GetBoolean());
        var cart = reply.GetProperty("result");
        Assert.Equal(0, cart.GetProperty("satirlar").GetArrayLength());
        Assert.Equal(0, cart.GetProperty("odemeler").GetArrayLength());
        Assert.Equal(0, cart.GetProperty("toplamKurus").GetInt64());
    }

    [Fact]
    public async Task UnknownMethodAnswersWithAnErrorFrame()
    {
        var reply = await Send("""{"id":2,"method":"boyle.bir.metot.yok"}""");

        Assert.Equal(2, reply.GetProperty("id").GetInt32());
        Assert.False(reply.GetProperty("isSuccessful").GetBoolean());
        Assert.Contains("Bilinmeyen metot", reply.GetProperty("errorMessage").GetString());
    }

    public void Dispose()
    {
        _provider.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
