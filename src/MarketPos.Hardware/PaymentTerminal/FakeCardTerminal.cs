namespace MarketPos.Hardware.PaymentTerminal;

/// <summary>Kart terminalinin yaniti: onay ve yetki kodu, ya da ret nedeni.</summary>
public sealed record CardTerminalResult(bool Approved, string? AuthCode, string? Error);

/// <summary>
/// Gercek cihaz yokken kullanilan sahte kart terminali. Ne yanit verecegini
/// <c>kartcihazi.sahteDavranis</c> ayarinin degeri belirler; bu deger <see cref="Davranis"/>'a
/// yazilir: "onayla" (varsayilan), "reddet", "zamanAsimi".
/// </summary>
public sealed class FakeCardTerminal : ICardTerminal
{
    /// <summary>
    /// Compared case-sensitively. Any value other than "reddet" or "zamanAsimi" approves.
    /// </summary>
    public string Davranis { get; set; } = "onayla";

    public Task<CardTerminalResult> ChargeAsync(long amountCents, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the answer is chosen, and the task is already
        // completed when returned.
        cancellationToken.ThrowIfCancellationRequested();
        // The approval code is six digits with leading zeros: 42 gives "000042".
        var result = Davranis switch
        {
            "reddet" => new CardTerminalResult(false, null, "Kart reddedildi (sahte terminal)."),
            "zamanAsimi" => new CardTerminalResult(false, null, "Terminal yanit vermedi: zaman asimi (sahte terminal)."),
            _ => new CardTerminalResult(true, Random.Shared.Next(0, 1_000_000).ToString("D6"), null),
        };
        return Task.FromResult(result);
    }
}
