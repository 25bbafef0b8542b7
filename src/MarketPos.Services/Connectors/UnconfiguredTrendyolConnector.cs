namespace MarketPos.Services;

// Stands in for the Trendyol connector when none is given to DeliveryConnectorRegistry,
// so Trendyol is reported as not configured rather than silently absent.
internal sealed class UnconfiguredTrendyolConnector : IDeliveryConnector
{
    public string Provider => "trendyol";

    /// <summary>
    /// CanPoll is false, so the sync loop never calls FetchAsync on this connector.
    /// </summary>
    public ConnectorCapabilities Capabilities => new(false, false, false, false, false);

    public ConnectorState State => new(
        Configured: false,
        Message: "Trendyol Carsi baglayicisi baslatilamadi (ayar servisi yok).");

    /// <summary>
    /// Throws as soon as it is called, not from a returned task.
    /// </summary>
    public Task<IReadOnlyList<IncomingOrder>> FetchAsync(CancellationToken ct = default) =>
        throw new NotConfiguredException(Provider, State.Message);

    public Task UpdateStatusAsync(string externalNo, string status, CancellationToken ct = default) =>
        throw new NotConfiguredException(Provider, State.Message);
}
