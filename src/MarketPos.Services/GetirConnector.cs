namespace MarketPos.Services;

/// <summary>
/// Getir Carsi connector. No endpoints are defined yet, so every remote call fails
/// with <see cref="NotConfiguredException"/>.
/// </summary>
public sealed class GetirConnector : IDeliveryConnector
{
    public string Provider => "getir";

    /// <summary>
    /// Every capability is off, in line with every remote call throwing.
    /// </summary>
    public ConnectorCapabilities Capabilities => new(false, false, false, false, false);

    public ConnectorState State => new(
        Configured: false,
        Message: "Getir Carsi entegrasyonu icin bayi hesabinizdan alinan API dokumantasyonu ve kimlik bilgileri gerekiyor. Resmi gelistirici sayfasina programla erisilemedigi icin uc noktalar tanimlanmadi.");

    /// <summary>
    /// This is not async, so the exception is thrown at the call itself, before any await, rather
    /// than through a faulted task.
    /// </summary>
    public Task<IReadOnlyList<IncomingOrder>> FetchAsync(CancellationToken ct = default) =>
        throw new NotConfiguredException(Provider, State.Message);

    public Task UpdateStatusAsync(string externalNo, string status, CancellationToken ct = default) =>
        throw new NotConfiguredException(Provider, State.Message);
}
