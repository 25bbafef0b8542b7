/*
 * Contract for an order source: it reports whether it is ready to use, pulls incoming orders and
 * pushes status changes back by external number.
 */
namespace MarketPos.Services;

public interface IDeliveryConnector
{
    string Provider { get; }

    ConnectorCapabilities Capabilities { get; }

    ConnectorState State { get; }

    Task<IReadOnlyList<IncomingOrder>> FetchAsync(CancellationToken ct = default);

    Task UpdateStatusAsync(string externalNo, string status, CancellationToken ct = default);
}
