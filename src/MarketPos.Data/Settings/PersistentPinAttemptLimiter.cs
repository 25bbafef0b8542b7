using System.Linq;
using System.Threading;

namespace MarketPos.Data;

/// <summary>
/// Ayarlarda tutulan PIN/şifre deneme sınırlayıcı. Başarısız denemelerin
/// zaman damgaları (unix saniye, virgülle ayrılmış) verilen ayar anahtarında
/// saklanır; pencere içinde maxAttempts kadar başarısız deneme olursa, en eski
/// denemeden windowSeconds geçene kadar kilitlenir.
///
/// Süreçler arası atomiklik için veritabanı dosya yolunun SHA256 önekinden ve
/// ayar anahtarından türetilen isimli bir Mutex kullanılır; sayaç yazımı ayrıca
/// TryCompareAndSwap ile korunur.
/// </summary>
public sealed class PersistentPinAttemptLimiter
{
    /// <summary>
    /// A wait longer than this returns false without calling verify and without recording a
    /// failure.
    /// </summary>
    private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(10);
    private const int MaxCasRetries = 20;

    private readonly SettingsRepository settings;
    private readonly int maxAttempts;
    private readonly int windowSeconds;

    public PersistentPinAttemptLimiter(SettingsRepository settings, int maxAttempts = 5, int windowSeconds = 900)
    {
        this.settings = settings;
        this.maxAttempts = maxAttempts;
        this.windowSeconds = windowSeconds;
    }

    /// <summary>Kilitliyse kalan süre (sn), değilse 0.</summary>
    public int SecondsLocked(string settingKey)
    {
        var (fails, _) = ReadFailsRaw(settingKey);
        return SecondsRemaining(fails);
    }

    /// <param name="verify">Deneme hakkı varsa çağrılır (hash doğrulaması).</param>
    /// <returns>
    /// true = başarı (sayaç aynen bırakılır);
    /// false = kilitli, mutex zaman aşımı ya da başarısız deneme (sayaç artar).
    /// Başarısız denemede sayaç TryCompareAndSwap ile yazılır; başka bir süreç
    /// arada yazmışsa güncel değer yeniden okunup en fazla MaxCasRetries kez denenir.
    /// </returns>
    public bool Attempt(string settingKey, Func<bool> verify)
    {
        // The name is scoped to the database file and the key. "Global\\" makes it shared across
        // sessions on the machine.
        using var mutex = new Mutex(false, MutexAdi(settingKey));
        var tutuldu = false;
        try
        {
            try { tutuldu = mutex.WaitOne(MutexTimeout); }
            catch (AbandonedMutexException) { tutuldu = true; /* önceki sahip ölmüş; kilit bizde */ }
            if (!tutuldu) return false;

            var (fails, beklenen) = ReadFailsRaw(settingKey);
            // While locked, verify is not called and nothing is recorded, so repeated tries do not
            // extend the lock.
            if (SecondsRemaining(fails) > 0) return false;

            if (verify())
            {
                return true;
            }

            // If every swap is lost, the method returns false without recording this failure.
            for (var attempt = 0; attempt < MaxCasRetries; attempt++)
            {
                var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Pruning again with the current time keeps the stored list within the window.
                var guncel = Prune(fails, simdi);
                guncel.Add(simdi);
                var yeniDeger = string.Join(',', guncel);
                if (settings.TryCompareAndSwap(settingKey, beklenen, yeniDeger)) return false;
                (fails, beklenen) = ReadFailsRaw(settingKey);
            }
            return false;
        }
        finally
        {
            if (tutuldu) mutex.ReleaseMutex();
        }
    }

    private string MutexAdi(string settingKey)
    {
        var db = settings.DatabaseFilePath();
        // 24 hex characters are the first 12 bytes of the hash.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(db)))[..24];
        return "Global\\market_pos_pin_" + hash + "_" + settingKey;
    }

    /// <summary>Okur ve süresi geçmiş girdileri budar; ham değeri CAS karşılaştırması için döndürür.
    /// </summary>
    private (List<long> Fails, string Raw) ReadFailsRaw(string settingKey)
    {
        var raw = settings.Get(settingKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            // The blank or null raw value is returned as the CAS expected value, so the first
            // write compares against the current empty state.
            return (new List<long>(), raw);
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var fails = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0)
            .Where(v => v > 0)
            .ToList();
        fails = Prune(fails, now);
        return (fails, raw);
    }

    private int SecondsRemaining(List<long> fails)
    {
        if (fails.Count < maxAttempts)
        {
            return 0;
        }

        // Example with 5 attempts and a 900 s window: if the oldest failure is at t=1000, the lock
        // ends at 1900, so at t=1300 it returns 600.
        var unlockAt = fails.Min() + windowSeconds;
        var remaining = unlockAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return remaining <= 0 ? 0 : (int)remaining;
    }

    private List<long> Prune(List<long> fails, long simdi)
        => fails.Where(ts => ts > simdi - windowSeconds).ToList();
}
