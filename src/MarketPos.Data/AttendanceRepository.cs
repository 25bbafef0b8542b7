/*
 * Stores staff shift clock-ins and clock-outs and staff documents in SQLite, and reads them back
 * as StaffShift and StaffDocument records. Every public method opens its own connection from the
 * shared Database and disposes it before returning, so calls share no state between them. Start
 * and End both call Open first, so the rule of one open shift per user rests on that lookup. Shift
 * times are kept as round-trip UTC text and document dates as yyyy-MM-dd text, and the range
 * filters compare these strings directly.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Personel puantajı (vardiya giriş/çıkış) ve personel belgelerinin kaydı.
/// </summary>
public sealed class AttendanceRepository
{
    /// <summary>
    /// Used only to open a new connection inside each method; no connection or transaction outlives
    /// a call.
    /// </summary>
    private readonly Database _db;

    public AttendanceRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Puantajı açar. Açık vardiyası olan bir kişi yeniden
    /// açılamaz — null döner.</summary>
    public long? Start(long userId, string terminalId, string? note = null)
    {
        // A user with a shift still lacking ended_at gets null here, and no row is inserted.
        if (Open(userId) != null) return null;
        // The same "O" round-trip string fills both started_at and created_at, so the two columns
        // match exactly.
        var now = DateTime.UtcNow.ToString("O");

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO staff_shift (user_id, started_at, note, terminal_id, created_at)
            VALUES ($u, $at, $note, $t, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$u", userId);
        command.Parameters.AddWithValue("$at", now);
        command.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$t", terminalId);
        // The second statement, last_insert_rowid(), returns the id of the row just inserted.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Puantajı kapatır. Aktif vardiya yoksa false döner.</summary>
    public bool End(long userId, int? breakMinutes = null)
    {
        // The lookup gives the id of the shift to close; with no open shift nothing is updated and
        // false is returned.
        var open = Open(userId);
        if (open is null) return false;

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE staff_shift SET ended_at = $at, break_minutes = $b
            WHERE id = $id AND ended_at IS NULL
            """;
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        // A null break is stored as NULL, and ReadShifts later reads NULL as 0 minutes.
        command.Parameters.AddWithValue("$b", (object?)breakMinutes ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", open.Id);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>Şu anda içeride olan vardiya; yoksa null.</summary>
    public StaffShift? Open(long userId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // LIMIT 1 together with FirstOrDefault yields a single shift even if the table holds more
        // than one open row for the user.
        command.CommandText = $"{ShiftSelect} WHERE s.user_id = $u AND s.ended_at IS NULL LIMIT 1";
        command.Parameters.AddWithValue("$u", userId);
        return ReadShifts(command).FirstOrDefault();
    }

    /// <summary>Açık vardiyalar — “şu an kim burada”.</summary>
    public List<StaffShift> OpenShifts()
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Oldest clock-in first, so those who have been in longest are listed at the top.
        command.CommandText = $"{ShiftSelect} WHERE s.ended_at IS NULL ORDER BY s.started_at";
        return ReadShifts(command);
    }

    /// <summary>Vardiya defteri — RFC 3339 UTC aralığı, yeniden eskiye.</summary>
    public List<StaffShift> Shifts(DateTime fromUtc, DateTime toUtc, long? userId = null)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        var filter = userId is null ? "" : " AND s.user_id = $u";
        command.CommandText =
            $"{ShiftSelect} WHERE s.started_at >= $from AND s.started_at < $to{filter} ORDER BY s.started_at DESC";
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        // $u is bound only when the filter text adds it, which keeps the parameters in step with
        // the SQL.
        if (userId is not null) command.Parameters.AddWithValue("$u", userId.Value);
        return ReadShifts(command);
    }

    /// <summary>Belge kaydı — <c>id</c> verilirse aynı kayıt
    /// güncellenir, yoksa yeni belge açılır.</summary>
    public long SaveDocument(
        long? id,
        long userId,
        string kind,
        string? number,
        DateTime? issuedOn,
        DateTime? expiresOn,
        string? note)
    {
        var now = DateTime.UtcNow.ToString("O");

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // With no id a row is inserted and its new rowid returned. With an id, kind, number, dates
        // and note are overwritten but user_id is left unchanged, and SELECT $id returns that same
        // id whether or not a row matched.
        command.CommandText = id is null
            ? """
              INSERT INTO staff_document
                  (user_id, kind, number, issued_on, expires_on, note, created_at, updated_at)
              VALUES ($u, $k, $n, $i, $e, $note, $at, $at);
              SELECT last_insert_rowid();
              """
            : """
              UPDATE staff_document
              SET kind = $k, number = $n, issued_on = $i, expires_on = $e,
                  note = $note, updated_at = $at
              WHERE id = $id;
              SELECT $id;
              """;
        if (id is not null) command.Parameters.AddWithValue("$id", id.Value);
        command.Parameters.AddWithValue("$u", userId);
        command.Parameters.AddWithValue("$k", kind);
        command.Parameters.AddWithValue("$n", (object?)number ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$i",
            (object?)issuedOn?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$e",
            (object?)expiresOn?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void DeleteDocument(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM staff_document WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Deleting an id that does not exist changes nothing and raises no error.
        command.ExecuteNonQuery();
    }

    /// <summary>Belge listesi — vadesiz belgeler en sona; vadeli olanlar
    /// yakından uzağa.</summary>
    public List<StaffDocument> Documents(long? userId = null)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        var filter = userId is null ? "" : " WHERE d.user_id = $u";
        command.CommandText =
            $"{DocumentSelect}{filter} ORDER BY d.expires_on IS NULL, d.expires_on";
        if (userId is not null) command.Parameters.AddWithValue("$u", userId.Value);
        return ReadDocuments(command);
    }

    /// <summary>Süresi dolmuş veya <paramref name="withinDays"/> içinde
    /// dolacak belgeler — “yenile”.</summary>
    public List<StaffDocument> Expiring(int withinDays, DateTime today)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            {DocumentSelect}
            WHERE d.expires_on IS NOT NULL AND d.expires_on <= $limit
            ORDER BY d.expires_on
            """;
        // Math.Abs makes the sign irrelevant: withinDays of -30 or 30 both give today plus 30
        // days. The yyyy-MM-dd text sorts in the same order as the dates, so <= works as a date
        // comparison.
        var limit = today.AddDays(Math.Abs(withinDays)).ToString("yyyy-MM-dd");
        command.Parameters.AddWithValue("$limit", limit);
        return ReadDocuments(command);
    }

    private const string ShiftSelect = """
        SELECT s.id, s.user_id, u.name, s.started_at, s.ended_at,
               s.break_minutes, s.note, s.terminal_id
        FROM staff_shift s
        JOIN app_user u ON u.id = s.user_id
        """;

    private const string DocumentSelect = """
        SELECT d.id, d.user_id, u.name, d.kind, d.number,
               d.issued_on, d.expires_on, d.note
        FROM staff_document d
        JOIN app_user u ON u.id = d.user_id
        """;

    private static List<StaffShift> ReadShifts(SqliteCommand command)
    {
        var result = new List<StaffShift>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new StaffShift(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                ParseUtc(reader.GetString(3)),
                reader.IsDBNull(4) ? null : ParseUtc(reader.GetString(4)),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(5) ? 0 : reader.GetInt32(5)));
        }
        return result;
    }

    /// <summary>Belge türleri.</summary>
    public static readonly string[] DocumentKinds =
        ["is_sozlesmesi", "sgk_giris", "saglik_raporu", "adli_sicil",
         "kimlik", "diploma", "ehliyet", "diger"];

    private static List<StaffDocument> ReadDocuments(SqliteCommand command)
    {
        var result = new List<StaffDocument>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new StaffDocument(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                reader.IsDBNull(6) ? null : DateTime.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetString(7)));
        }
        return result;
    }

    /// <summary>
    /// RoundtripKind keeps the "Z" suffix as DateTimeKind.Utc instead of converting the value to
    /// local time.
    /// </summary>
    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(
            value,
            null,
            DateTimeStyles.RoundtripKind);
}
