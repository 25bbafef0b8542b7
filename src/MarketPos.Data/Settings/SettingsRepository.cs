/*
 * Stores key/value settings in the setting table, opening a new connection from Database for each
 * call. Get decrypts values that AlanSifreleme.SifreliMi recognizes, and Set encrypts non-empty
 * values of the three SecretKeys before an upsert. GetOrDefault, GetInt, ScaleBarcodeFormat and
 * TerminalId all build on Get. TerminalId pairs Get with TryCompareAndSwap so that concurrent
 * first calls settle on one stored id. The key provider and the strict-mode flag are optional
 * delegates that are invoked on each use, not read once at construction.
 */
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Anahtar/deger ayarlari (setting tablosu). Gizli degerler (sifre, API
/// anahtari) alan sifreleme anahtariyla AES-GCM ile sifreli saklanir ve
/// Get'te cozulur. KesinMod acikken anahtarsiz yazma ve sifresiz kalmis
/// gizli degerin okunmasi reddedilir; kapaliyken eski duz degerler okunur.
/// </summary>
public sealed class SettingsRepository
{
    private const string TerminalKey = "terminal.id";

    /// <summary>Sifreli saklanan ve denetim kaydina maskeli yazilan ayarlar.</summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.Ordinal)
    {
        "sms.sifre",
        "tgo.api_key",
        "tgo.api_secret",
    };

    private readonly Database database;
    /// <summary>
    /// The key provider is called on every encrypt or decrypt. Null means no key is configured, and
    /// each path handles that case separately.
    /// </summary>
    private readonly Func<byte[]>? alanSifrelemeAnahtari;
    /// <summary>
    /// Kesin treats a null delegate as strict mode off.
    /// </summary>
    private readonly Func<bool>? kesinMod;

    public SettingsRepository(Database database, Func<byte[]>? AlanSifrelemeAnahtari = null, Func<bool>? KesinMod = null)
    {
        this.database = database;
        alanSifrelemeAnahtari = AlanSifrelemeAnahtari;
        kesinMod = KesinMod;
    }

    public string? Get(string key)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM setting WHERE key = $k";
        command.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when no row matches, and the as-cast also turns a non-string
        // value into null, so both cases return null.
        var value = command.ExecuteScalar() as string;
        if (value is null) return null;

        // The encrypted check runs before the SecretKeys check, so a value stored encrypted is
        // decrypted whatever its key.
        if (AlanSifreleme.SifreliMi(value))
        {
            return Coz(key, value);
        }
        // A plain non-empty secret is refused only in strict mode. An empty string passes, because
        // Set never encrypts empty values.
        if (SecretKeys.Contains(key) && value.Length > 0 && Kesin())
        {
            throw new InvalidOperationException($"'{key}' ayari sifresiz saklanmis; kesin modda okunamaz. Degeri yeniden girin.");
        }
        return value;
    }

    public string GetOrDefault(string key, string fallback) => Get(key) ?? fallback;

    /// <summary>
    /// A missing row gives null, which TryParse rejects, so fallback is returned; non-numeric text
    /// is handled the same way.
    /// </summary>
    public int GetInt(string key, int fallback)
        => int.TryParse(Get(key), out var value) ? value : fallback;

    public void Set(string key, string value)
    {
        // Empty secret values are written without encryption, which matches the Length > 0
        // allowance in Get.
        var stored = SecretKeys.Contains(key) && value.Length > 0 ? Sifrele(key, value) : value;
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // ON CONFLICT(key) keeps one row per key: a second Set for the same key replaces value and
        // updated_at.
        command.CommandText = """
            INSERT INTO setting (key, value, updated_at) VALUES ($k, $v, $at)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
            """;
        command.Parameters.AddWithValue("$k", key);
        command.Parameters.AddWithValue("$v", stored);
        // The "O" format writes round-trip ISO 8601 text that carries the UTC marker.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deger hala <paramref name="expected"/> ise (null = kayit yok) yenisini
    /// yazar; tek SQL cumlesi oldugu icin surecler arasi atomiktir.
    /// </summary>
    public bool TryCompareAndSwap(string key, string? expected, string newValue)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // When expected is null, the insert runs only if no row exists. Otherwise the update
        // matches only when the stored text equals expected, so a value changed by another writer
        // leaves 0 rows affected.
        command.CommandText = expected is null
            ? """
              INSERT INTO setting (key, value, updated_at)
              SELECT $k, $v, $at WHERE NOT EXISTS (SELECT 1 FROM setting WHERE key = $k)
              """
            : "UPDATE setting SET value = $v, updated_at = $at WHERE key = $k AND value = $expected";
        command.Parameters.AddWithValue("$k", key);
        command.Parameters.AddWithValue("$v", newValue);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        if (expected is not null) command.Parameters.AddWithValue("$expected", expected);
        // One affected row means the swap happened. Zero means the row already existed or held a
        // different value.
        return command.ExecuteNonQuery() == 1;
    }

    public string DatabaseFilePath() => database.Path;

    /// <summary>Bu kurulumun kasa kimligi; ilk istekte uretilip saklanir.</summary>
    public string TerminalId()
    {
        var id = Get(TerminalKey);
        if (!string.IsNullOrEmpty(id)) return id;
        // The id is "KASA-" followed by the first 8 hex digits of a new GUID in upper case. If
        // another process inserts first, this insert affects no rows and the re-read returns that
        // other id.
        TryCompareAndSwap(TerminalKey, null, "KASA-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant());
        return Get(TerminalKey)!;
    }

    /// <summary>Tarti barkodu bicimi (terazi.barkod.* ayarlari); uzunluga EAN-13 kontrol hanesi dahildir.</summary>
    public ScaleBarcodeFormat ScaleBarcodeFormat()
    {
        // Each setting falls back on its own. With no terazi rows the result is prefix 27, 5 code
        // digits, 5 value digits and weight, giving TotalLength 13. Any deger_tipi other than
        // exactly "tutar" means weight.
        return new ScaleBarcodeFormat
        {
            Prefix = GetOrDefault("terazi.barkod.onek", "27"),
            CodeLength = GetInt("terazi.barkod.kod_uzunluk", 5),
            ValueLength = GetInt("terazi.barkod.deger_uzunluk", 5),
            ValueKind = GetOrDefault("terazi.barkod.deger_tipi", "agirlik") == "tutar"
                ? ScaleValueKind.Price
                : ScaleValueKind.Weight,
        };
    }

    /// <summary>Denetim kaydina yazilacak deger: gizli ayarlar maskelenir.</summary>
    public static string AuditValue(string key, string? value)
        => SecretKeys.Contains(key) && !string.IsNullOrEmpty(value) ? "***" : value ?? "";

    private bool Kesin() => kesinMod?.Invoke() ?? false;

    private string Sifrele(string key, string value)
    {
        if (alanSifrelemeAnahtari is null)
        {
            // Without a key and outside strict mode, the secret is stored as plain text; Get
            // returns it as-is until strict mode is turned on.
            if (Kesin())
                throw new InvalidOperationException($"'{key}' gizli ayari icin sifreleme anahtari yok; kesin modda duz yazilamaz.");
            return value;
        }
        // The setting key goes to both AlanSifreleme.Sifrele and Coz, so both sides receive the
        // same key name for a given row.
        return AlanSifreleme.Sifrele(alanSifrelemeAnahtari(), value, key);
    }

    private string Coz(string key, string stored)
    {
        // Unlike Sifrele, a missing key throws here whether or not strict mode is on.
        if (alanSifrelemeAnahtari is null)
            throw new InvalidOperationException($"'{key}' ayari sifreli; sifreleme anahtari yok.");
        return AlanSifreleme.Coz(alanSifrelemeAnahtari(), stored, key);
    }
}
