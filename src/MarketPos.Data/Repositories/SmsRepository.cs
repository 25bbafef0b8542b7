/*
 * Stores outgoing SMS messages and moves each one through a status lifecycle. Queue inserts a
 * batch as 'kuyruk' rows under one generated batch id. A sender lists them with Pending, takes
 * each one with Claim and finishes it with MarkSent or MarkFailed, while MarkUnknown closes out
 * rows left in 'gonderiliyor'. Batches returns per-batch totals and Messages returns the rows of
 * one batch, through the shared Select and Read mapping. Every method opens its own connection.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

public sealed class SmsRepository
{
    private readonly Database _database;
    /// <summary>
    /// Read depends on this column order; the LEFT JOIN keeps messages whose customer_id is null or
    /// unmatched, giving a null name.
    /// </summary>
    private const string Select =
        """
        SELECT m.id, m.batch_id, m.customer_id, c.name, m.phone, m.body, m.kind,
               m.parts, m.status, m.error, m.user_name, m.created_at, m.sent_at
        FROM sms_message m
        LEFT JOIN customer c ON c.id = m.customer_id
        """;

    public SmsRepository(Database database)
    {
        _database = database;
    }

    public string Queue(
        IReadOnlyList<(long? CustomerId, string Phone, string Body)> messages,
        string kind,
        long? userId,
        string? userName)
    {
        // Throws before any connection is opened, so an empty list stores nothing and returns no
        // batch id.
        if (messages.Count == 0)
        {
            throw new InvalidOperationException("Gonderilecek mesaj yok.");
        }
        // Keeps the first 12 of the 32 hex digits of the dash-free GUID format as a short batch
        // key.
        var batchId = Guid.NewGuid().ToString("N")[..12];
        // All rows of a batch share this timestamp, so MIN(created_at) in Batches is the queue
        // time. The 'O' format sorts as text in time order.
        var now = DateTime.UtcNow.ToString("O");
        using var connection = _database.OpenConnection();
        // If any insert throws, the transaction is disposed without Commit and rolls back, so a
        // batch is stored whole or not at all.
        using var transaction = connection.BeginTransaction();
        foreach (var message in messages)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO sms_message
                    (batch_id, customer_id, phone, body, kind, parts, status,
                     user_id, user_name, created_at)
                VALUES ($batch, $customer, $phone, $body, $kind, $parts, 'kuyruk',
                        $user, $userName, $at)
                """;
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$customer", message.CustomerId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$phone", message.Phone);
            command.Parameters.AddWithValue("$body", message.Body);
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$parts", MarketPos.Domain.SmsText.PartCount(message.Body));
            command.Parameters.AddWithValue("$user", userId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$userName", userName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return batchId;
    }

    /// <summary>
    /// Mesajı yalnız henüz gönderilmemiş ise 'gönderiliyor'a alır (koşullu
    /// güncelleme). Aynı mesaj iki eşzamanlı gönderim akışı tarafından alınamaz.
    /// </summary>
    public bool Claim(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE sms_message SET status = 'gonderiliyor'
            WHERE id = $id AND status = 'kuyruk'
            """;
        command.Parameters.AddWithValue("$id", id);
        // True only when exactly one row changed; a missing id or a row no longer in 'kuyruk'
        // gives false, and the caller should skip that message.
        return command.ExecuteNonQuery() == 1;
    }

    public List<SmsRow> Pending(string? batchId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // A null batch id makes the first test true, so one statement lists queued messages for
        // all batches or for one, lowest id first.
        command.CommandText = Select +
            " WHERE ($b IS NULL OR m.batch_id = $b) AND m.status = 'kuyruk' ORDER BY m.id";
        command.Parameters.AddWithValue("$b", (object?)batchId ?? DBNull.Value);
        return Read(command);
    }

    public List<SmsBatchRow> Batches(int limit = 50)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // kind is not aggregated; SQLite takes it from one row of the group, and Queue writes a
        // single kind per batch. Columns five and six count sent rows and failed-or-uncertain
        // rows. Sorting by the earliest timestamp puts the newest batches first.
        command.CommandText = """
            SELECT batch_id, kind, COUNT(*), COALESCE(SUM(parts), 0),
                   SUM(CASE WHEN status = 'gonderildi' THEN 1 ELSE 0 END),
                   SUM(CASE WHEN status IN ('hata', 'belirsiz') THEN 1 ELSE 0 END),
                   MAX(user_name), MIN(created_at)
            FROM sms_message
            GROUP BY batch_id
            ORDER BY MIN(created_at) DESC
            LIMIT $l
            """;
        command.Parameters.AddWithValue("$l", limit);
        var results = new List<SmsBatchRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SmsBatchRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                ParseUtc(reader.GetString(7))));
        }
        return results;
    }

    public List<SmsRow> Messages(string batchId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = Select + " WHERE m.batch_id = $b ORDER BY m.id";
        command.Parameters.AddWithValue("$b", batchId);
        return Read(command);
    }

    /// <summary>
    /// Neither mark checks the current status, and both stamp sent_at with the current time,
    /// failures included.
    /// </summary>
    public void MarkSent(long id) => SetStatus(id, "gonderildi", null);

    public void MarkFailed(long id, string error) => SetStatus(id, "hata", error);

    /// <summary>
    /// Only rows of the batch still in 'gonderiliyor' change, meaning claimed rows with no recorded
    /// outcome. Sent or failed rows stay as they are. Returns the count changed, zero if none.
    /// </summary>
    public int MarkUnknown(string batchId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE sms_message SET status = 'belirsiz', error = $e, sent_at = $at
            WHERE batch_id = $b AND status = 'gonderiliyor'
            """;
        command.Parameters.AddWithValue("$b", batchId);
        command.Parameters.AddWithValue("$e", "Gonderim yarida kesildi; sonuc bilinmiyor.");
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return command.ExecuteNonQuery();
    }

    private void SetStatus(long id, string status, string? error)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE sms_message
            SET status = $s, error = $e, sent_at = $at
            WHERE id = $id
            """;
        command.Parameters.AddWithValue("$s", status);
        command.Parameters.AddWithValue("$e", error ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps rows by ordinal; customer id, customer name, error, user name and sent_at may be null.
    /// </summary>
    private static List<SmsRow> Read(SqliteCommand command)
    {
        var results = new List<SmsRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SmsRow(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt32(7),
                reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                ParseUtc(reader.GetString(11)),
                reader.IsDBNull(12) ? null : ParseUtc(reader.GetString(12))));
        }
        return results;
    }

    /// <summary>
    /// RoundtripKind keeps the UTC kind of the 'O' strings this class writes, so the values are not
    /// shifted to local time.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
}
