namespace MarketPos.Services;

/// <summary>Bir pazaryeri baglantisinin yapabildikleri.</summary>
/// <param name="CanPoll">Siparisler periyodik olarak cekilebilir.</param>
/// <param name="HasWebhook">Platform siparisi kendisi bildirebilir.</param>
/// <param name="CanUpdateStatus">Siparis durumu platforma bildirilebilir.</param>
/// <param name="CanPushStock">Stok/fiyat platforma gonderilebilir.</param>
/// <param name="ManualEntry">Siparis elle girilebilir.</param>
public sealed record ConnectorCapabilities(bool CanPoll, bool HasWebhook, bool CanUpdateStatus, bool CanPushStock,
    bool ManualEntry);
