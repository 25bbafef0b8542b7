namespace MarketPos.Services;

/// <summary>
/// One place to find each delivery channel by its provider name.
/// </summary>
public sealed class DeliveryConnectorRegistry
{
    private readonly Dictionary<string, IDeliveryConnector> _connectors;

    /// <summary>
    /// <paramref name="tgo"/> is nullable on purpose. Without it a stand-in takes the
    /// Trendyol slot and reports itself as not configured.
    /// </summary>
    public DeliveryConnectorRegistry(TgoConnector? tgo = null) => _connectors = new IDeliveryConnector[]
    {
        new GetirConnector(),
        tgo ?? (IDeliveryConnector)new UnconfiguredTrendyolConnector(),
        new ManualConnector()
    }.ToDictionary(c => c.Provider, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for an unknown provider.
    /// </summary>
    public IDeliveryConnector? Find(string provider) =>
        _connectors.GetValueOrDefault(provider);

    public IReadOnlyCollection<IDeliveryConnector> All => _connectors.Values;
}
