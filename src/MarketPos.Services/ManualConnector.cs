namespace MarketPos.Services;

/// <summary>
/// "elle" — no remote channel. Orders come in by hand, and the status does not need
/// to leave the terminal.
/// </summary>
public sealed class ManualConnector : IDeliveryConnector
{
    public string Provider => "elle";

    public ConnectorCapabilities Capabilities => new(false, false, true, false, true);

    public ConnectorState State => new(Configured: true, Message: "Siparisler elle girilir.");

    /// <summary>
    /// This returns an empty list rather than null, so polling code can iterate without a null
    /// check.
    /// </summary>
    public Task<IReadOnlyList<IncomingOrder>> FetchAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<IncomingOrder>>(Array.Empty<IncomingOrder>());

    /// <summary>
    /// The status does not leave the terminal, so this finishes at once.
    /// </summary>
    public Task UpdateStatusAsync(string externalNo, string status, CancellationToken ct = default) =>
        Task.CompletedTask;
}
