/*
 * Manages reason entries in pos_sebep and the setting that makes choosing a reason mandatory. Each
 * method opens its own connection from the shared Database. Entries are created active, can be
 * renamed and are switched on or off with SetActive; no method deletes them. ZorunlulukAktifMi and
 * ZorunluMu read the setting row under ZorunlulukKey and treat a missing row as off. Validate
 * checks a chosen reason id against the expected type and the active flag, and returns a message
 * instead of throwing.
 */
using System.Globalization;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Bir ikram/iptal/indirim sebebi (pos_sebep).</summary>
public sealed record PosSebep(long Id, string Tip, string Ad, bool Aktif, DateTime CreatedAt);

/// <summary>
/// Ikram / iptal / indirim sebepleri (pos_sebep) ve sebep zorunlulugu ayari
/// (<c>sebep_zorunlulugu_aktif</c>). Sebep silinmez, pasife alinir; gecmis audit_log
/// kayitlari okunabilir kalir. Zorunluluk ve dogrulama kurallari
/// <see cref="AuditLogRepository.Write(string, string, SqliteConnection, string?, long?, string?, long?, string?, string?, string?, long?)"/>
/// ile AYNI: biri degisirse oteki de degismeli.
/// </summary>
public sealed class PosSebepRepository
{
    /// <summary>
    /// Key of the row in the shared setting table. Its value is the text '1' for on and '0' for
    /// off.
    /// </summary>
    private const string ZorunlulukKey = "sebep_zorunlulugu_aktif";

    private readonly Database _db;

    /// <summary />
    public PosSebepRepository(Database database)
    {
        _db = database;
    }

    public List<PosSebep> List(bool activeOnly = false)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT id, tip, ad, aktif, created_at FROM pos_sebep"
            + (activeOnly ? " WHERE aktif = 1" : "") + " ORDER BY tip, ad";
        List<PosSebep> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PosSebep(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3) == 1,
                DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind)));
        }

        return result;
    }

    public long Create(string tip, string ad)
    {
        // The type is checked with SaleReasonType.Gecerli before any database work, so an unknown
        // type never opens a connection.
        if (!SaleReasonType.Gecerli(tip))
        {
            throw new ArgumentException($"Gecersiz sebep tipi: '{tip}'.", nameof(tip));
        }

        // The name is trimmed before it is stored. Null or whitespace-only input throws here.
        string name = RequireName(ad);
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO pos_sebep (tip, ad, aktif, created_at) VALUES ($tip, $ad, 1, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$tip", tip);
        command.Parameters.AddWithValue("$ad", name);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void Rename(long id, string ad)
    {
        string name = RequireName(ad);
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE pos_sebep SET ad = $ad WHERE id = $id";
        command.Parameters.AddWithValue("$ad", name);
        command.Parameters.AddWithValue("$id", id);
        // An unmatched id throws here, whereas SetActive reports the same case as a returned
        // message.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new ArgumentException($"Sebep bulunamadi: {id}.", nameof(id));
        }
    }

    /// <summary>Hata metni ya da basariliysa null.</summary>
    public string? SetActive(long id, bool aktif)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE pos_sebep SET aktif = $aktif WHERE id = $id";
        command.Parameters.AddWithValue("$aktif", aktif ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        // Returns null on success. Setting the flag to its current value still counts as a matched
        // row, so that also succeeds.
        return command.ExecuteNonQuery() == 0 ? $"Sebep bulunamadi: {id}." : null;
    }

    public bool ZorunlulukAktifMi()
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // COALESCE falls back to '0' when the setting row is missing. The comparison yields 1 or
        // 0, which is read as a long.
        command.CommandText = "SELECT COALESCE((SELECT value FROM setting WHERE key = $zk), '0') = '1'";
        command.Parameters.AddWithValue("$zk", ZorunlulukKey);
        return Convert.ToInt64(command.ExecuteScalar()) == 1L;
    }

    /// <summary>
    /// Zorunlulugu acar/kapatir. Hic aktif sebep yokken acmak anlamsiz (secilecek sebep
    /// olmaz, kural hic uygulanmaz): hata metni doner. Basariliysa null.
    /// </summary>
    public string? SetZorunlulukAktif(bool aktif)
    {
        using SqliteConnection connection = _db.OpenConnection();
        // Turning the requirement on is refused while no active reason of any type exists. Turning
        // it off skips this check.
        if (aktif)
        {
            using SqliteCommand check = connection.CreateCommand();
            check.CommandText = "SELECT EXISTS(SELECT 1 FROM pos_sebep WHERE aktif = 1)";
            if (Convert.ToInt64(check.ExecuteScalar()) == 0L)
            {
                return "Zorunluluk icin once en az bir aktif sebep tanimlanmali.";
            }
        }

        using SqliteCommand command = connection.CreateCommand();
        // Upsert on the key: the first call inserts the setting, and later calls overwrite value
        // and updated_at.
        command.CommandText = """
            INSERT INTO setting (key, value, updated_at) VALUES ($zk, $v, $at)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
            """;
        command.Parameters.AddWithValue("$zk", ZorunlulukKey);
        command.Parameters.AddWithValue("$v", aktif ? "1" : "0");
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        return null;
    }

    /// <summary>
    /// Bu tipte sebep secimi zorunlu mu: ayar acik VE o tipte en az bir aktif sebep var
    /// (AuditLogRepository.Write ile ayni kural).
    /// </summary>
    public bool ZorunluMu(string tip)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // One query tests both conditions. If the setting is '1' but no active reason of the asked
        // type exists, it yields 0, so that type is not forced.
        command.CommandText = """
            SELECT
                (COALESCE((SELECT value FROM setting WHERE key = $zk), '0') = '1')
                AND EXISTS(SELECT 1 FROM pos_sebep WHERE tip = $t AND aktif = 1)
            """;
        command.Parameters.AddWithValue("$zk", ZorunlulukKey);
        command.Parameters.AddWithValue("$t", tip);
        return Convert.ToInt64(command.ExecuteScalar()) == 1L;
    }

    /// <summary>
    /// Secilen sebep bu tipe ait ve aktif mi. Hata metni (AuditLogRepository ile ayni) ya da
    /// gecerliyse null.
    /// </summary>
    public string? Validate(long id, string tip)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT tip, aktif FROM pos_sebep WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return $"Sebep bulunamadi: {id}.";
        }

        string reasonTip = reader.GetString(0);
        // The type is compared before the active flag, so a reason of the wrong type reports the
        // mismatch even when it is also inactive.
        if (reasonTip != tip)
        {
            return $"Sebep turu uyusmuyor: secilen '{reasonTip}', beklenen '{tip}'.";
        }

        return reader.GetInt32(1) == 1 ? null : "Secilen sebep artik kullanilmiyor (pasif).";
    }

    private static string RequireName(string? ad)
    {
        // Null becomes an empty string, so one length check covers null, empty and whitespace-only
        // names.
        string name = ad?.Trim() ?? "";
        if (name.Length == 0)
        {
            throw new ArgumentException("Sebep adi bos olamaz.", nameof(ad));
        }

        return name;
    }
}
