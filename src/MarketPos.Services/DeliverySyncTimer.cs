using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Pazaryeri senkronunu periyodik calistirir; calisan bir tur varsa yenisi atlanir
/// (bkz. <see cref="DeliverySyncService"/>). Yeni siparis veya hata varsa loglanir.
/// </summary>
public sealed class DeliverySyncTimer : IDisposable
{
    private readonly DeliverySyncService _sync;
    private readonly ILogger<DeliverySyncTimer> _logger;
    private readonly Timer _timer;

    public DeliverySyncTimer(
        DeliverySyncService sync,
        ILogger<DeliverySyncTimer> logger)
    {
        _sync   = sync;
        _logger = logger;
        _timer = new Timer(async _ => await TickAsync(),
            null,
            TimeSpan.FromMinutes(1),    // ilk tur hemen degil
            TimeSpan.FromMinutes(2));     // sonra iki dakikada bir
    }

    private async Task TickAsync()
    {
        // TimerCallback returns void, so this async lambda runs as async void. An exception
        // leaving TickAsync would go unobserved and could end the process, so every failure is
        // caught and logged here.
        try
        {
            var outcome = await _sync.RunAsync();
            // Rounds with no new orders log nothing.
            if (outcome.OrdersNew > 0)
                _logger.LogInformation("Pazaryeri: {Count} yeni siparis", outcome.OrdersNew);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pazaryeri senkron turu basarisiz");
        }
    }

    public void Dispose() => _timer.Dispose();
}
