namespace MarketPos.Hardware.PaymentTerminal;

/// <summary>
/// Kartlı ödeme terminali soyutlaması. Sonuçlar <see cref="CardTerminalResult"/> ile verilir.
/// </summary>
public interface ICardTerminal
{
    /// <summary>
    /// The amount is in minor units. For example, 1250 means 12.50.
    /// </summary>
    Task<CardTerminalResult> ChargeAsync(long amountCents, CancellationToken cancellationToken = default);
}
