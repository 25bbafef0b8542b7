/*
 * Stores and reads staff pay data in SQLite. Current salary, hire date, phone and note live on
 * app_user, salary changes are logged in staff_salary_history, and salary payouts, advances,
 * bonuses and deductions are rows in staff_payment. Each method opens its own connection from
 * Database and disposes it before returning; only UpdateProfile wraps its steps in a transaction.
 * All money is long cents, while payment and audit timestamps are round-trip strings.
 * SalaryCentsAt reads the history rows that UpdateProfile writes and falls back to the current
 * salary when there are none.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Personel ücreti: maaş (user tablosunda), avans/prim/kesinti hareketleri.
/// </summary>
public sealed class PayrollRepository
{
    private readonly Database database;

    public PayrollRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// The only values AddPayment accepts for staff_payment.kind; Summary has one CASE column for
    /// each of these four literals, in the same order.
    /// </summary>
    public static readonly string[] Kinds = ["maas", "avans", "prim", "kesinti"];

    public long AddPayment(long userId, string kind, long amountCents, string? period,
        string? note, string terminalId, string? createdBy)
    {
        // Array Contains uses ordinal, case-sensitive string equality, so "Maas" is rejected; the
        // check runs before any connection is opened.
        if (!Kinds.Contains(kind))
        {
            throw new ArgumentException("Odeme turu 'maas', 'avans', 'prim' veya 'kesinti' olmali.", nameof(kind));
        }

        // Zero and negative amounts are refused, so deductions are stored as positive cents and
        // are told apart only by kind.
        if (amountCents <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountCents), "Tutar sifirdan buyuk olmali.");
        }

        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // The INSERT and SELECT last_insert_rowid() run as one batch on the same connection;
        // ExecuteScalar returns the first value of the only result set, which is the new row id.
        command.CommandText = """
            INSERT INTO staff_payment (user_id, kind, amount_cents, period, note,
                terminal_id, created_by, created_at)
            VALUES ($user, $kind, $amount, $period, $note, $terminal, $by, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$user", userId);
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$amount", amountCents);
        // Optional fields that are null are bound as DBNull so they are stored as SQL NULL rather
        // than as empty text.
        command.Parameters.AddWithValue("$period", period is null ? DBNull.Value : period);
        command.Parameters.AddWithValue("$note", note is null ? DBNull.Value : note);
        command.Parameters.AddWithValue("$terminal", terminalId);
        command.Parameters.AddWithValue("$by", createdBy is null ? DBNull.Value : createdBy);
        // Summary filters on this column by comparing text against bounds formatted with the same
        // "O" pattern, and Payments sorts on it as text.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public long SalaryCents(long userId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT salary_cents FROM app_user WHERE id = $u";
        command.Parameters.AddWithValue("$u", userId);
        // A missing user makes ExecuteScalar return null and a NULL salary returns DBNull; neither
        // matches the long pattern, so both yield 0.
        return command.ExecuteScalar() is long s ? s : 0;
    }

    /// <summary>Verilen tarihteki geçerli maas.
    /// Oncesinde hic kayit yoksa en erken tarihli maas, o da yoksa mevcut maas.</summary>
    public long SalaryCentsAt(long userId, DateTime asOfLocal)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Picks the latest row effective on or before the given day, and id DESC breaks ties
        // between rows sharing a date in favour of the last inserted. For example, with rows
        // effective from the 1st of month 1 at 30000 and month 6 at 35000, a day in month 3
        // returns 30000. The yyyy-MM-dd text sorts in calendar order.
        command.CommandText = """
            SELECT salary_cents FROM staff_salary_history
            WHERE user_id = $u AND effective_from <= $asOf
            ORDER BY effective_from DESC, id DESC LIMIT 1
            """;
        command.Parameters.AddWithValue("$u", userId);
        // Only the date part is used, so any time of day on asOfLocal is ignored.
        command.Parameters.AddWithValue("$asOf", asOfLocal.ToString("yyyy-MM-dd"));
        if (command.ExecuteScalar() is long v)
        {
            return v;
        }

        // The command is reused with $u still bound ($asOf stays bound but unused). When the date
        // precedes every row, the earliest recorded salary is returned. With no history rows at
        // all, the value falls through to app_user.salary_cents via SalaryCents.
        command.CommandText = """
            SELECT salary_cents FROM staff_salary_history
            WHERE user_id = $u ORDER BY effective_from ASC, id ASC LIMIT 1
            """;
        return command.ExecuteScalar() is long first ? first : SalaryCents(userId);
    }

    public List<SalaryHistoryEntry> SalaryHistory(long userId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT user_id, salary_cents, effective_from FROM staff_salary_history
            WHERE user_id = $u ORDER BY effective_from DESC, id DESC
            """;
        command.Parameters.AddWithValue("$u", userId);
        var list = new List<SalaryHistoryEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // ParseExact requires effective_from to be exactly yyyy-MM-dd; any other stored text
            // throws FormatException.
            list.Add(new SalaryHistoryEntry(reader.GetInt64(0), reader.GetInt64(1),
                DateTime.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        return list;
    }

    public List<StaffPayment> Payments(long userId, int limit = 100)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Returns the newest payments first, up to limit rows; id DESC orders rows whose
        // created_at text is identical. In SQLite a negative LIMIT means no upper bound.
        command.CommandText = """
            SELECT id, user_id, kind, amount_cents, period, note, created_by, created_at
            FROM staff_payment WHERE user_id = $u
            ORDER BY created_at DESC, id DESC LIMIT $l
            """;
        command.Parameters.AddWithValue("$u", userId);
        command.Parameters.AddWithValue("$l", limit);
        var list = new List<StaffPayment>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Nullable columns 4 to 6 map to null. RoundtripKind keeps the kind encoded in
            // created_at, so a trailing Z yields a Utc DateTime.
            list.Add(new StaffPayment(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind)));
        }

        return list;
    }

    public List<StaffSummary> Summary(DateTime fromUtc, DateTime toUtc)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // The date range sits in the LEFT JOIN's ON clause rather than in WHERE, so active users
        // with no payments in [from, to) still appear, and COALESCE turns their NULL sums into 0.
        // The start bound is inclusive and the end bound exclusive. Inactive users are left out
        // whatever their payments.
        command.CommandText = """
            SELECT u.id, u.name, u.salary_cents, u.hired_on,
                   COALESCE(SUM(CASE WHEN p.kind = 'maas' THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.kind = 'avans' THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.kind = 'prim' THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.kind = 'kesinti' THEN p.amount_cents ELSE 0 END), 0)
            FROM app_user u
            LEFT JOIN staff_payment p ON p.user_id = u.id
                AND p.created_at >= $from AND p.created_at < $to
            WHERE u.is_active = 1
            GROUP BY u.id, u.name, u.salary_cents, u.hired_on
            ORDER BY u.name
            """;
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        var list = new List<StaffSummary>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Constructor arguments follow the SELECT order: id, name, salary, hire date, then the
            // maas, avans, prim and kesinti totals.
            list.Add(new StaffSummary(
                reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2),
                reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)),
                reader.GetInt64(4), reader.GetInt64(5), reader.GetInt64(6), reader.GetInt64(7)));
        }

        return list;
    }

    /// <summary>
    /// Returns null when no app_user row matches; a NULL salary is read as 0 through COALESCE.
    /// </summary>
    public (long SalaryCents, DateTime? HiredOn, string? Phone, string? Note)? Profile(long userId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COALESCE(salary_cents, 0), hired_on, phone, note
            FROM app_user WHERE id = $id
            """;
        command.Parameters.AddWithValue("$id", userId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return (reader.GetInt64(0),
            reader.IsDBNull(1) ? null : DateTime.Parse(reader.GetString(1)),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3));
    }

    /// <summary>
    /// Overwrites all four profile fields, so passing null clears hire date, phone or note. A
    /// history row is added only when the salary value changes.
    /// </summary>
    public void UpdateProfile(long userId, long salaryCents, DateTime? hiredOn, string? phone, string? note,
        string? createdBy = null, DateTime? effectiveFrom = null)
    {
        if (salaryCents < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(salaryCents), "Maas negatif olamaz.");
        }

        using var connection = database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        long? oldSalary = null;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT salary_cents FROM app_user WHERE id = $id";
            read.Parameters.AddWithValue("$id", userId);
            var value = read.ExecuteScalar();
            // A missing row gives null and a NULL salary gives DBNull, and both leave oldSalary
            // null, so both lead to the exception below.
            oldSalary = value is null or DBNull ? null : Convert.ToInt64(value);
        }
        if (oldSalary is null)
        {
            // The exception is thrown before any write, and disposing the uncommitted transaction
            // rolls it back.
            throw new InvalidOperationException("Personel bulunamadi.");
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE app_user SET salary_cents = $salary, hired_on = $hired,
                    phone = $phone, note = $note
                WHERE id = $id
                """;
            command.Parameters.AddWithValue("$salary", salaryCents);
            command.Parameters.AddWithValue("$hired", hiredOn is null ? DBNull.Value : hiredOn.Value.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("$phone", phone is null ? DBNull.Value : phone);
            command.Parameters.AddWithValue("$note", note is null ? DBNull.Value : note);
            command.Parameters.AddWithValue("$id", userId);
            command.ExecuteNonQuery();
        }

        // For example, changing 30000 to 35000 logs one row holding 35000, while saving 30000
        // again logs nothing, even when effectiveFrom is given.
        if (oldSalary != salaryCents)
        {
            using var hist = connection.CreateCommand();
            hist.Transaction = transaction;
            hist.CommandText = """
                INSERT INTO staff_salary_history (user_id, salary_cents, effective_from, created_at, created_by)
                VALUES ($u, $salary, $from, $at, $by)
                """;
            hist.Parameters.AddWithValue("$u", userId);
            hist.Parameters.AddWithValue("$salary", salaryCents);
            // Defaults to today's local date. SalaryCentsAt compares this text against the
            // yyyy-MM-dd form of its asOf date.
            hist.Parameters.AddWithValue("$from", (effectiveFrom ?? DateTime.Now.Date).ToString("yyyy-MM-dd"));
            hist.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            hist.Parameters.AddWithValue("$by", createdBy is null ? DBNull.Value : createdBy);
            hist.ExecuteNonQuery();
        }

        // The profile update and the history insert become visible together; an exception before
        // this line leaves neither applied.
        transaction.Commit();
    }
}
