using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MarketPos.App;
using MarketPos.App.Bridge;
using MarketPos.Data;
using MarketPos.Services;
using MarketPos.Stubs;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MarketPos.Tests;

/// <summary>
/// PosBridge as the App composes it (AppComposition), on a temporary database; one per test. The folders the App
/// keeps under the user's profile (backups, recovery envelope, customer-screen ads) go to the test's own folder,
/// through the constructor parameters those classes already have.
/// </summary>
public sealed class BridgeHost : IDisposable
{
    private int _id;

    /// <param name="configure">Replaces registrations that cannot run here (e.g. the Windows label spooler).</param>
    public BridgeHost(Action<IServiceCollection>? configure = null)
    {
        // Everything this host writes lives under this per-test folder.
        Folder = Directory.CreateTempSubdirectory("marketpos-").FullName;
        var database = Path.Combine(Folder, "marketpos.db");
        var services = new ServiceCollection();
        services.AddLogging();
        AppComposition.AddServices(services, database, () => Key);
        // These are registered after AddServices, so the resolved singletons are the ones built
        // with test-folder paths; the later registration wins.
        services.AddSingleton(sp => new BackupService(sp.GetRequiredService<Database>(), Path.Combine(Folder, "backups"),
            database, () => Key, () => KurtarmaDeposu.ZarfBaytlariniOkuVarsa(ZarfYolu)));
        services.AddSingleton(sp => new CustomerScreenAdStore(
            sp.GetRequiredService<ILogger<CustomerScreenAdStore>>(), Path.Combine(Folder, "ekran-reklam")));
        // The key factory and the envelope path are passed explicitly. The other constructor
        // arguments come from the container.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<PosBridge>(sp, (Func<byte[]?>)(() => Key), ZarfYolu));
        // This runs last, so a test can replace any registration above, including the test-folder
        // ones.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        AppComposition.Prepare(Services);
        Bridge = Services.GetRequiredService<PosBridge>();
    }

    public string Folder { get; }
    /// <summary>
    /// Created once per host. Every key factory above returns this same array.
    /// </summary>
    public byte[] Key { get; } = RandomNumberGenerator.GetBytes(32);
    public string ZarfYolu => Path.Combine(Folder, "anahtar", "veri-anahtari.kurtarma.bin");
    public ServiceProvider Services { get; }
    public PosBridge Bridge { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Sends one frame and returns the whole reply (id, isSuccessful, result, errorMessage).</summary>
    public async Task<JsonElement> Call(string method, object? parameters = null)
    {
        // Ids count up from 1 per host. Missing parameters become an empty object, never null.
        var frame = JsonSerializer.Serialize(new { id = ++_id, method, @params = parameters ?? new { } });
        using var reply = JsonDocument.Parse(await Bridge.HandleAsync(frame));
        // The element is cloned because it cannot be used once the document is disposed.
        return reply.RootElement.Clone();
    }

    /// <summary>Calls a method that must succeed and returns its result.</summary>
    public async Task<JsonElement> Ok(string method, object? parameters = null)
    {
        var reply = await Call(method, parameters);
        Assert.True(reply.GetProperty("isSuccessful").GetBoolean(),
            method + ": " + (reply.TryGetProperty("errorMessage", out var e) ? e.ToString() : ""));
        return reply.GetProperty("result");
    }

    /// <summary>Calls a method that must fail and returns its error message.</summary>
    public async Task<string> Error(string method, object? parameters = null)
    {
        var reply = await Call(method, parameters);
        Assert.False(reply.GetProperty("isSuccessful").GetBoolean(), method + " should have failed");
        return reply.GetProperty("errorMessage").GetString()!;
    }

    /// <summary>A network-printer stand-in that the receipt printer settings point at; the test disposes it.</summary>
    public NetworkPrinterStub NetworkPrinter()
    {
        var printer = new NetworkPrinterStub();
        var settings = Get<SettingsRepository>();
        settings.Set("yazici.baglanti", "ag");
        // The stub listens on loopback, and the port comes from it.
        settings.Set("yazici.adres", "127.0.0.1:" + printer.Port);
        return printer;
    }

    /// <summary>The bytes the printer stand-in got so far (as text), once they hold <paramref name="expected"/> (at most 2.5 s).</summary>
    public static async Task<string> Printed(NetworkPrinterStub printer, string expected)
    {
        // Polls every 50 ms, up to 50 times (2.5 s). Latin1 maps each byte to one char, so control
        // bytes survive one to one.
        for (int i = 0; i < 50 && !Encoding.Latin1.GetString(printer.Received).Contains(expected); i++)
            await Task.Delay(50);
        // Returns whatever arrived even on timeout, so the caller's assert shows the actual
        // output.
        return Encoding.Latin1.GetString(printer.Received);
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        // A folder that is still held open is left behind instead of failing the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
