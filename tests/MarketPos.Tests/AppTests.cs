/*
 * Builds the App's generic host through AppComposition.AddServices, using a database file in a
 * fresh temp folder and a random 32-byte key. It checks two things: that after
 * AppComposition.Prepare the resolved PosBridge answers JSON frames on an empty cart, and that
 * Prepare reads the rule settings stored before it runs. Each test gets its own host and folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MarketPos.App;
using MarketPos.App.Bridge;
using MarketPos.Data;
using MarketPos.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MarketPos.Tests;

/// <summary>App'in acilisi: host AppComposition ile, gecici veritabani ve test anahtariyla kurulur.</summary>
public sealed class AppTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("marketpos-app-").FullName;
    private readonly IHost _host;

    public AppTests()
    {
        // The key is made once and captured by the lambda, so every call for the key during the
        // host's life returns these same bytes.
        var key = RandomNumberGenerator.GetBytes(32);
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
                AppComposition.AddServices(services, Path.Combine(_dir, "marketpos.db"), () => key))
            .Build();
    }

    [Fact]
    public async Task ComposedHostGivesAWorkingBridge()
    {
        AppComposition.Prepare(_host.Services);
        var bridge = _host.Services.GetRequiredService<PosBridge>();

        // Frames carry only an id and a method name with no params, and the reply echoes that id,
        // which is checked below.
        using var reply = JsonDocument.Parse(await bridge.HandleAsync("""{"id":1,"method":"sepet.durum"}"""));
        using var screen = JsonDocument.Parse(await bridge.HandleAsync("""{"id":5,"method":"musteriEkran.sepet"}"""));

        // The test never calls Migrate, yet the database file exists after Prepare and the two
        // bridge calls.
        Assert.True(File.Exists(Path.Combine(_dir, "marketpos.db")));
        Assert.Equal(1, reply.RootElement.GetProperty("id").GetInt32());
        Assert.True(reply.RootElement.GetProperty("isSuccessful").GetBoolean());
        var cart = reply.RootElement.GetProperty("result");
        Assert.Equal(0, cart.GetProperty("satirlar").GetArrayLength());
        Assert.Equal(0, cart.GetProperty("odemeler").GetArrayLength());
        Assert.Equal(0, cart.GetProperty("toplamKurus").GetInt64());
        Assert.True(screen.RootElement.GetProperty("isSuccessful").GetBoolean());
        Assert.False(screen.RootElement.GetProperty("result").GetProperty("satirVar").GetBoolean());
    }

    [Fact]
    public void PrepareAppliesTheStoredRules()
    {
        // Migrated by hand because the settings must be written before Prepare runs, and Prepare
        // is meant to pick them up.
        _host.Services.GetRequiredService<Database>().Migrate();
        var settings = _host.Services.GetRequiredService<SettingsRepository>();
        settings.Set("kural.limit_asimi", "engelle");
        settings.Set("kural.maliyet_yontemi", "ortalama");

        AppComposition.Prepare(_host.Services);

        // "engelle" is expected to end up as CreditLimitAction.Block on SaleService, and
        // "ortalama" as CostMethod.Average on PurchaseRepository.
        Assert.Equal(CreditLimitAction.Block, _host.Services.GetRequiredService<SaleService>().LimitAction);
        Assert.Equal(CostMethod.Average, _host.Services.GetRequiredService<PurchaseRepository>().Method);
    }

    public void Dispose()
    {
        _host.Dispose();
        // Clears pooled SQLite connections so that none keeps the database file open while the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
