namespace MarketPos.Tests;

/// <summary>PosBridge, App'in kurdugu gibi (AppComposition) gecici bir veritabani uzerinde.</summary>
public sealed class BridgeTests
{
    [Fact]
    public async Task CartStateOfANewTillIsEmpty()
    {
        using var host = new BridgeHost();
        var reply = await host.Call("sepet.durum");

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
        using var host = new BridgeHost();

        Assert.Contains("Bilinmeyen metot", await host.Error("boyle.bir.metot.yok"));
    }
}
