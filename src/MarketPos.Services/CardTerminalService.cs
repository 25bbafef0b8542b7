/*
 * Wraps a card terminal so that device failures reach the sale flow as an unapproved result
 * instead of an exception. ChargeAsync first checks the enable setting and returns a refusal
 * without touching the device when it is off. Otherwise it forwards the amount, and turns
 * cancellation or any other exception into an unapproved result with a cashier message, logging a
 * warning. The setting is read on every call, so a change takes effect at the next charge.
 */
using MarketPos.Data;
using MarketPos.Hardware.PaymentTerminal;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Kartli odeme terminali: ayar kapaliysa cihaza gidilmez; cihaz hatasi ya da zaman asimi
/// onaylanmamis sonuc olarak doner, satis akisi durmaz.
/// </summary>
public sealed class CardTerminalService
{
    /// <summary>Odeme terminali kullaniliyorsa "1".</summary>
    public const string KeyEnabled = "kartcihazi.etkin";

    private readonly ICardTerminal _terminal;
    private readonly SettingsRepository _settings;
    private readonly ILogger<CardTerminalService> _logger;

    public CardTerminalService(ICardTerminal terminal, SettingsRepository settings, ILogger<CardTerminalService> logger)
    {
        _terminal = terminal;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Only the exact string "1" enables the terminal; the default passed here is "0".
    /// </summary>
    public bool IsEnabled => _settings.GetOrDefault(KeyEnabled, "0") == "1";

    /// <summary>Tutari terminalden tahsil eder.</summary>
    public async Task<CardTerminalResult> ChargeAsync(long amountCents, CancellationToken ct = default)
    {
        if (!IsEnabled)
            return new CardTerminalResult(false, null, "Odeme terminali kapali. Ayarlar > Odeme terminali bolumunden acin.");
        // When the injected terminal is the fake one, its behaviour is refreshed from
        // kartcihazi.sahteDavranis (default "onayla") before each charge.
        if (_terminal is FakeCardTerminal fake) fake.Davranis = _settings.GetOrDefault("kartcihazi.sahteDavranis", "onayla");
        try
        {
            // Awaited inside the try so both synchronous throws and faulted tasks from the
            // terminal reach the catches below.
            return await _terminal.ChargeAsync(amountCents, ct);
        }
        catch (OperationCanceledException e)
        {
            // TaskCanceledException derives from OperationCanceledException, so this catch must
            // stay above the general one or timeouts would be reported as device errors.
            _logger.LogWarning(e, "Odeme terminali zaman asimi");
            return new CardTerminalResult(false, null, "Odeme terminalinden yanit gelmedi (zaman asimi).");
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Odeme terminali hatasi");
            // The exception text is appended to the cashier message.
            return new CardTerminalResult(false, null, "Odeme terminali hatasi: " + e.Message);
        }
    }
}
