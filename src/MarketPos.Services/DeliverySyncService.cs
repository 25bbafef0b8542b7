using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Kayitli tum baglantilardan siparis ceker, yereldeki stok/fiyat degisikligini
/// platformlara gonderir. Zamanlayicidan cagrilir.
/// </summary>
public sealed class DeliverySyncService
{
    private readonly DeliveryRepository _delivery;
    private readonly DeliveryConnectorRegistry _connectors;
    private readonly ILogger<DeliverySyncService> _logger;

    /// <summary>
    /// Ayni anda iki senkron turu calismasin: timer ve manuel "Simdi senkron et" butonu
    /// cakisabilir. Biri calisirken digeri <c>WaitAsync(0)</c> ile beklemeden cikar.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeliverySyncService(
        DeliveryRepository delivery,
        DeliveryConnectorRegistry connectors,
        ILogger<DeliverySyncService> logger)
    {
        _delivery   = delivery;
        _connectors = connectors;
        _logger     = logger;
    }

    public SyncOutcome? Last { get; private set; }
    public DateTime? LastRunUtc { get; private set; }

    public async Task<SyncOutcome> RunAsync(CancellationToken ct = default)
    {
        // Never waits. While a run is in progress, the previous outcome is returned, or all zeros
        // if there is none, so the result may not describe a fresh run.
        if (!await _gate.WaitAsync(0, ct))
            return Last ?? new SyncOutcome(0, 0, 0, null);
        try
        {
            var errors = new List<string>();
            int fetched = 0, created = 0;

            // --- 1) Siparis cekimi (yalniz pollingi olanlar) --------------
            foreach (var connector in _connectors.All)
            {
                // Connectors that cannot poll or are not configured are skipped silently and add
                // no error.
                if (!connector.Capabilities.CanPoll) continue;
                if (!connector.State.Configured) continue;

                // Each connector has its own try, so one failing provider does not stop the others
                // or the stock push.
                try
                {
                    var incoming = await connector.FetchAsync(ct);
                    // Counts every order returned, including ones already stored.
                    fetched += incoming.Count;

                    foreach (var order in incoming)
                    {
                        // Upsert: ayni siparis iki kez gelirse yeni sayilmaz.
                        var (_, isNew) = _delivery.Upsert(
                            connector.Provider,
                            order.ExternalNo,
                            order.CustomerName,
                            order.CustomerNote,
                            order.OrderedAt,
                            order.RawJson,
                            order.Lines);
                        if (isNew) created++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{Provider}: siparis cekilemedi", connector.Provider);
                    errors.Add($"{DeliveryProvider.Label(connector.Provider)}: {ex.Message}");
                }
            }

            // --- 2) Stok/fiyat bildirimi -----------------------------------
            int stockSent = 0;
            // Stock push runs even when order fetching failed.
            try
            {
                stockSent = await PushStockAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stok bildirimi gonderilemedi");
                errors.Add($"Stok bildirimi: {ex.Message}");
            }

            // Updated even when errors occurred.
            LastRunUtc = DateTime.UtcNow;
            Last = new SyncOutcome(fetched, created, stockSent,
                errors.Count == 0 ? null : string.Join(" · ", errors));

            return Last;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Trendyol GO baglantisi yapilandirilmissa kuyruktaki stok/fiyat guncellemelerini
    /// gonderir; gonderilen satir sayisini doner.
    /// </summary>
    private async Task<int> PushStockAsync(CancellationToken ct)
    {
        if (_connectors.Find("trendyol") is not TgoConnector tgo) return 0;
        if (!tgo.State.Configured) return 0;

        // At most 1000 rows, the connector's per-request limit; the rest stay queued for the next
        // round.
        var batch = _delivery.PendingStockUpdates(1000);
        if (batch.Count == 0) return 0;

        var items = batch.Select(x => (x.Barcode, x.PriceCents, x.StockMilli)).ToList();
        // If this throws, the queue is not cleared, so the same rows are sent again next round.
        await tgo.UpdatePriceAndStockAsync(items, ct);

        // Yalniz basariyla kabul edilen paketteki satirlari temizle — diger
        // kuyruk icerigi (bu donguden sonra gelenler) bozulmasin.
        _delivery.ClearStockQueue(batch.Select(x => (x.ProductId, x.PriceCents, x.StockMilli)).ToList());
        _logger.LogInformation("Pazaryerine {Count} urun stok/fiyati gonderildi", batch.Count);
        return batch.Count;
    }
}
