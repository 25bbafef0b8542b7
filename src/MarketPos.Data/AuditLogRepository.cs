using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Append-only denetim izi. Bu depo kayit yalnizca ekler; silme ya da guncelleme sunmaz.
/// <para>
/// Korunan eylemde (<see cref="AuditActions.RequiredReasonTip"/> doluysa) verilen sebep kaydi
/// o tipe ait ve aktif olmalidir. Secilen sebebin tipi eylemin sebep tipinden farkliysa kayit
/// acilmaz — iade'nin "fire" sebebi ile acilmasi gibi bir etiket uyusmazligi, denetim izinde
/// sonradan fark edilemeyecek bir belirsizlik olarak kalirdi.
/// </para>
/// </summary>
public sealed class AuditLogRepository
{
    private readonly Database _db;

    /// <summary>
    /// <see cref="Suspicious"/> ve <see cref="ActionCountsByUser"/>'in filtreledigi ve
    /// raporladigi eylem kumesi. Tek kaynak: iki sorgu ayni listeden parametre uretir,
    /// rapor toplami gosterdigi detay listesiyle asla ayrisamaz.
    /// </summary>
    internal static readonly string[] WatchedActions =
    [
        "fiyat.degistir",
        "satir.indirim",
        "fis.indirim",
        "satir.sil",
        "fis.iptal",
        "iade",
        "kisit.gecersiz_kil",
        "fis.ikram",
    ];

    /// <summary />
    public AuditLogRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Bir eylemin bilincli bir kararla yapildigini sonradan kanitlamak icin.</summary>
    public void Write(
        string action,
        string terminalId,
        string? userName = null,
        long? userId = null,
        string? entity = null,
        long? entityId = null,
        string? oldValue = null,
        string? newValue = null,
        string? note = null,
        long? reasonId = null,
        string? entityType = null,
        string? detail = null,
        string? summary = null,
        string? message = null,
        string? targetLabel = null,
        string? reason = null)
    {
        // Kopru cagrilari: entityType kayit turu (verilmisse entity etiket olarak nota gecer),
        // targetLabel yeni deger; detail/summary/message/reason aciklama metnine eklenir.
        var notes = new[] { entityType is null ? null : entity, note, detail, summary, message, reason }
            .Where(text => !string.IsNullOrEmpty(text)).ToArray();
        using SqliteConnection connection = _db.OpenConnection();
        // Example: entity "A", entityType "T", note null, detail "D" store entity "T" and note "A
        // — D". Without entityType, "A" is stored as the entity and not repeated in the note.
        // targetLabel is used only when newValue is null.
        Write(action, terminalId, connection, userName, userId, entityType ?? entity, entityId, oldValue,
            newValue ?? targetLabel, notes.Length == 0 ? null : string.Join(" — ", notes), reasonId);
    }

    /// <summary>
    /// Disaridan verilen aktif baglanti uzerinden audit satiri yazar — kayit, cagiran is
    /// akisinin baglantisi (ve varsa transaction'i) icinde atilir; boylece ana is basarisiz
    /// olursa denetim satiri da geri alinabilir. Sebep dogrulamalari (zorunluluk, secilenin
    /// tipi/aktifligi) ayni baglantinin gorunumunde yapilir.
    /// </summary>
    public void Write(
        string action,
        string terminalId,
        SqliteConnection connection,
        string? userName = null,
        long? userId = null,
        string? entity = null,
        long? entityId = null,
        string? oldValue = null,
        string? newValue = null,
        string? note = null,
        long? reasonId = null)
    {
        // Sebep kabul etmeyen bir eyleme sebep verilmesi anlamsiz — cagiran yanilgisi.
        string? requiredTip = AuditActions.RequiredReasonTip(action);
        // A reason for an action that has no reason type is rejected before any query runs.
        if (requiredTip == null && reasonId.HasValue)
        {
            throw new ArgumentException($"'{action}' eylemi sebep kabul etmiyor.", nameof(reasonId));
        }

        // Zorunluluk yalnizca ayar aciksa ve bu tipte en az bir aktif sebep varsa uygulanir —
        // aksi halde secilebilecek bir sebep olmadan eylem tamamen kilitlenirdi.
        if (requiredTip != null && !reasonId.HasValue)
        {
            using SqliteCommand enforce = connection.CreateCommand();
            // A missing setting counts as '0', so enforcement stays off until the setting is
            // exactly '1'. The SELECT yields 1 only when both conditions hold.
            enforce.CommandText = """
                SELECT
                    (COALESCE((SELECT value FROM setting WHERE key = $zk), '0') = '1')
                    AND EXISTS(SELECT 1 FROM pos_sebep WHERE tip = $t AND aktif = 1)
                """;
            enforce.Parameters.AddWithValue("$zk", "sebep_zorunlulugu_aktif");
            enforce.Parameters.AddWithValue("$t", requiredTip);
            if (Convert.ToInt64(enforce.ExecuteScalar()) == 1L)
            {
                throw new ArgumentException($"'{action}' eylemi icin sebep secilmeli.", nameof(reasonId));
            }
        }

        // Ayni baglanti uzerinden okunuyor ki eszamanli bir pasife alma sonrasi eksik/yanlis
        // sebep yazilmasin.
        if (reasonId.HasValue)
        {
            // The checks run in this order: unknown id, wrong type, then inactive. Each one throws
            // ArgumentException, and no audit row is written.
            string? reasonTip = null;
            bool reasonActive = false;
            bool reasonFound = false;
            using (SqliteCommand lookup = connection.CreateCommand())
            {
                lookup.CommandText = "SELECT tip, aktif FROM pos_sebep WHERE id = $id";
                lookup.Parameters.AddWithValue("$id", reasonId.Value);
                using SqliteDataReader reader = lookup.ExecuteReader();
                if (reader.Read())
                {
                    reasonFound = true;
                    reasonTip = reader.GetString(0);
                    reasonActive = reader.GetInt32(1) == 1;
                }
            }

            if (!reasonFound)
            {
                throw new ArgumentException($"Sebep bulunamadi: {reasonId}.", nameof(reasonId));
            }

            // requiredTip is non-null here, because a reason id for an action without a type was
            // already rejected above.
            if (reasonTip != requiredTip)
            {
                // Secilen sebep baska bir eylemin sebebiyse bu hicbir zaman "bu kaydin nedeni"
                // degil — derhal reddedilir.
                throw new ArgumentException(
                    $"Sebep turu uyusmuyor: secilen '{reasonTip}', beklenen '{requiredTip}'.", nameof(reasonId));
            }

            if (!reasonActive)
            {
                throw new ArgumentException("Secilen sebep artik kullanilmiyor (pasif).", nameof(reasonId));
            }
        }

        using SqliteCommand command = connection.CreateCommand();
        // The row is written only after every reason check passes. It uses the caller's
        // connection, so it joins the caller's transaction if one is open.
        command.CommandText = """
            INSERT INTO audit_log (at, user_id, user_name, terminal_id, action, entity, entity_id,
                old_value, new_value, note, reason_id)
            VALUES ($at, $uid, $uname, $terminal, $action, $entity, $eid, $old, $new, $note, $reasonId)
            """;
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$uid", (object?)userId ?? DBNull.Value);
        // A missing user name is stored as NULL.
        command.Parameters.AddWithValue("$uname", userName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$terminal", terminalId);
        command.Parameters.AddWithValue("$action", action);
        command.Parameters.AddWithValue("$entity", entity ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$eid", (object?)entityId ?? DBNull.Value);
        command.Parameters.AddWithValue("$old", oldValue ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$new", newValue ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$reasonId", (object?)reasonId ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Izlenmesi gereken eylemlerin kullanici bazli sayilari — "kasiyerler arasi kiyas"
    /// raporu icin. Yalniz <see cref="WatchedActions"/>.
    /// </summary>
    public List<(string User, string Action, int Count)> ActionCountsByUser(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Example: eight actions give "$a0, $a1, ..., $a7". Only the placeholder names are built
        // into the SQL, and the values stay parameters.
        string actionList = string.Join(", ", WatchedActions.Select((_, i) => $"$a{i}"));
        // All rows with a NULL user_name are counted together under '-'.
        command.CommandText = $"""
            SELECT COALESCE(user_name, '-'), action, COUNT(*)
            FROM audit_log
            WHERE at >= $from AND at < $to AND action IN ({actionList})
            GROUP BY COALESCE(user_name, '-'), action
            """;
        for (int i = 0; i < WatchedActions.Length; i++)
        {
            command.Parameters.AddWithValue($"$a{i}", WatchedActions[i]);
        }

        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        List<(string, string, int)> rows = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));
        }

        return rows;
    }

    /// <summary>Iade/iptal/indirim/fiyat degisimi gibi izlenmesi gereken eylemler (bkz.
    /// <see cref="WatchedActions"/>), yeniden eskiye.</summary>
    public List<AuditEntry> Suspicious(DateTime fromUtc, DateTime toUtc, int limit = 500)
    {
        string[] actions = WatchedActions;
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        string actionList = string.Join(", ", actions.Select((_, i) => $"$a{i}"));
        // This uses the same half-open [from, to) window as ActionCountsByUser. The LEFT JOIN
        // keeps entries with no reason or an unknown reason id, and their reason name is null.
        command.CommandText = $"""
            SELECT a.at, a.action, a.user_name, a.terminal_id, a.entity, a.entity_id, a.old_value,
                   a.new_value, a.note, a.reason_id, s.ad
            FROM audit_log a
            LEFT JOIN pos_sebep s ON s.id = a.reason_id
            WHERE a.at >= $from AND a.at < $to AND a.action IN ({actionList})
            ORDER BY a.at DESC LIMIT $l
            """;
        for (int i = 0; i < actions.Length; i++)
        {
            command.Parameters.AddWithValue($"$a{i}", actions[i]);
        }

        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        // In SQLite a negative LIMIT means no limit, so -1 returns every matching row.
        command.Parameters.AddWithValue("$l", limit);
        return Read(command);
    }

    /// <summary />
    public List<AuditEntry> Recent(int limit = 200)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT a.at, a.action, a.user_name, a.terminal_id, a.entity, a.entity_id, a.old_value,
                   a.new_value, a.note, a.reason_id, s.ad
            FROM audit_log a
            LEFT JOIN pos_sebep s ON s.id = a.reason_id
            ORDER BY a.at DESC LIMIT $l
            """;
        command.Parameters.AddWithValue("$l", limit);
        return Read(command);
    }

    private static List<AuditEntry> Read(SqliteCommand command)
    {
        List<AuditEntry> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column 10 is the reason name from pos_sebep. It is null when no reason row matches.
            result.Add(new AuditEntry(
                DateTime.Parse(reader.GetString(0), null, DateTimeStyles.RoundtripKind),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetInt64(9),
                reader.IsDBNull(10) ? null : reader.GetString(10)));
        }

        return result;
    }
}
