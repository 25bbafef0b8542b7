namespace MarketPos.Services;

/// <summary>
/// Thrown when a delivery channel is asked for something it has not been set up to do.
/// </summary>
public sealed class NotConfiguredException : InvalidOperationException
{
    /// <summary>
    /// Being an InvalidOperationException, it is also caught by handlers for that type.
    /// </summary>
    public NotConfiguredException(string provider, string message) : base(message) => Provider = provider;

    public string Provider { get; }
}
