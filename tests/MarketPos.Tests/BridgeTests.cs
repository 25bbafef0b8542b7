namespace MarketPos.Tests;

/// <summary>PosBridge, App'in kurdugu gibi (AppComposition) gecici bir veritabani uzerinde.</summary>
public sealed class BridgeTests
{
    [Fact]
    public async Task UnknownMethodAnswersWithAnErrorFrame()
    {
        using var host = new BridgeHost();

        // An unknown method answers with a failed frame rather than an exception.
        Assert.Contains("Bilinmeyen metot", await host.Error("boyle.bir.metot.yok"));
    }
}
