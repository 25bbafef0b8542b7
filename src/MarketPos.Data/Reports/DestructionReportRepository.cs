/*
 * Keeps destruction reports for waste records in SQLite. Candidates lists waste rows that have a
 * qualifying reason, belong to no report yet, and fall inside a UTC window. Create checks the
 * chosen ids again inside one transaction, assigns a per-year number, writes a header row with the
 * count, total and date span, and links each waste row through waste_report_line. That link table
 * is what marks a row as enclosed, which is why the two open-row queries filter with LEFT JOIN and
 * IS NULL. Find, List and Lines read the data back through the shared converters ReadLines and
 * Map.
 */
using System.Globalization;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// XV.3 — imha tutanagi; legal record for the account-investigation file.
/// Never edited after signing (a correction aciklamasi is a separate note).
/// </summary>
public sealed class DestructionReportRepository
{
    private readonly Database database;

    public DestructionReportRepository(Database database) => this.database = database;

    /// <summary>Waste without a report whose reason requires one — what the clerk ticks off.</summary>
    public List<DestructionLine> Candidates(DateTime fromUtc, DateTime toUtc)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();

        // The qualifying reasons are taken from WasteReason at each call, and each gets its own
        // numbered $r placeholder, so the IN list grows or shrinks with that set.
        var reasons = WasteReason.All.Where(WasteReason.RequiresDestructionReport).ToArray();
        var placeholders = string.Join(", ", reasons.Select((_, i) => $"$r{i}"));
        command.CommandText = $"""
            SELECT w.id, w.product_name, w.unit, w.quantity_milli, w.cost_cents,
                   w.reason, w.note, w.created_at
            FROM waste w
            LEFT JOIN waste_report_line l ON l.waste_id = w.id
            WHERE l.waste_id IS NULL
              AND w.reason IN ({placeholders})
              AND w.created_at >= $from AND w.created_at < $to
            ORDER BY w.created_at, w.id
            """;

        for (var i = 0; i < reasons.Length; i++)
        {
            command.Parameters.AddWithValue($"$r{i}", reasons[i]);
        }

        // The window is half-open, from inclusive and to exclusive, so adjacent windows never list
        // a row twice. The comparison is on text, so it holds only while stored created_at values
        // use this same round-trip format.
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));

        return ReadLines(command);
    }

    /// <summary>Creates a report over the chosen waste; the numbering is a plain year-resetting sequence.</summary>
    public DestructionReport Create(
        IReadOnlyCollection<long> wasteIds,
        string? place, string? method, string witness1, string? witness2, string? note,
        string? createdBy, DateTime nowLocal)
    {
        // An empty selection is rejected before any connection is opened.
        if (wasteIds.Count == 0)
        {
            throw new ArgumentException("Tutanak bos olamaz.", nameof(wasteIds));
        }

        if (string.IsNullOrWhiteSpace(witness1))
        {
            throw new ArgumentException("Tutanagi imzalayan yazilmali.", nameof(witness1));
        }

        using var connection = database.OpenConnection();
        // The check, the numbering, the header and the links share this transaction, so they
        // commit together. If anything throws, the transaction is disposed without Commit and
        // nothing is written.
        using var transaction = connection.BeginTransaction();

        // Only rows that are still open and still a destruction-type reason may be
        // enclosed — anything changed between the query and the click drops out here.
        var lines = LoadForReport(connection, transaction, wasteIds);
        // LoadForReport drops ids that are already linked or no longer qualify, so any shortfall
        // aborts the whole report. Duplicate ids also fail here: the IN list collapses them, so
        // ids {5, 5} return one row, and 1 is not equal to 2.
        if (lines.Count != wasteIds.Count)
        {
            throw new InvalidOperationException(
                "Secilen fire kayitlarindan bazilari baska bir tutanakta ya da imha kapsaminda degil. "
                + "Listeyi yenileyip tekrar deneyin.");
        }

        // The number is read inside the same transaction, so it sees the highest number already
        // stored for that year.
        var reportNo = NextReportNo(connection, transaction, nowLocal.Year);
        using var header = connection.CreateCommand();
        header.Transaction = transaction;
        header.CommandText = """
            INSERT INTO waste_report (report_no, from_date, to_date, line_count,
                total_cents, place, method, witness1, witness2, note, created_by, created_at)
            VALUES ($no, $from, $to, $n, $total, $place, $method, $w1, $w2, $note, $by, $at);
            SELECT last_insert_rowid();
            """;
        header.Parameters.AddWithValue("$no", reportNo);
        // The span runs from the earliest to the latest waste timestamp, shifted to local time and
        // cut to a date. Min and Max cannot fail on an empty list here, because the count check
        // above guarantees at least one line.
        header.Parameters.AddWithValue("$from", lines.Min(l => l.WastedAt).ToLocalTime().ToString("yyyy-MM-dd"));
        header.Parameters.AddWithValue("$to", lines.Max(l => l.WastedAt).ToLocalTime().ToString("yyyy-MM-dd"));
        header.Parameters.AddWithValue("$n", lines.Count);
        header.Parameters.AddWithValue("$total", lines.Sum(l => l.CostCents));
        header.Parameters.AddWithValue("$place", place ?? (object)DBNull.Value);
        header.Parameters.AddWithValue("$method", method ?? (object)DBNull.Value);
        // Only witness1 is trimmed; the other optional texts are stored as given, with null mapped
        // to DBNull.
        header.Parameters.AddWithValue("$w1", witness1.Trim());
        header.Parameters.AddWithValue("$w2", witness2 ?? (object)DBNull.Value);
        header.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        header.Parameters.AddWithValue("$by", createdBy ?? (object)DBNull.Value);
        // created_at is taken from the UTC clock; nowLocal only chooses the numbering year.
        header.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));

        // The batch ends with SELECT last_insert_rowid(), so the scalar is the new header id that
        // the link rows refer to.
        var id = Convert.ToInt64(header.ExecuteScalar());

        foreach (var line in lines)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO waste_report_line (report_id, waste_id) VALUES ($r, $w)";
            command.Parameters.AddWithValue("$r", id);
            command.Parameters.AddWithValue("$w", line.WasteId);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        // The report is read back through Find on a fresh connection after the commit, so the
        // caller gets the stored row.
        return Find(id)!;
    }

    private static string NextReportNo(SqliteConnection connection, SqliteTransaction transaction, int year)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // substr is 1-based in SQLite. Position 6 skips the four-digit year and the dash, and
        // positions 1 to 4 hold the year. For example, if the year's highest number is Y-0007, the
        // query yields 8. If the year has no reports yet, MAX is NULL and COALESCE makes the
        // result 1.
        command.CommandText = """
            SELECT COALESCE(MAX(CAST(substr(report_no, 6) AS INTEGER)), 0) + 1
            FROM waste_report WHERE substr(report_no, 1, 4) = $y
            """;
        command.Parameters.AddWithValue("$y", year.ToString());

        // The :0000 format pads to four digits, so 8 becomes Y-0008. Values above 9999 print five
        // digits, which the CAST above still reads.
        return $"{year}-{Convert.ToInt64(command.ExecuteScalar()):0000}";
    }

    private static List<DestructionLine> LoadForReport(
        SqliteConnection connection, SqliteTransaction transaction, IReadOnlyCollection<long> wasteIds)
    {
        var reasons = WasteReason.All.Where(WasteReason.RequiresDestructionReport).ToArray();
        var reasonSql = string.Join(", ", reasons.Select((_, i) => $"$r{i}"));
        // There is one $i placeholder per id, bound below in the collection's enumeration order.
        var idSql = string.Join(", ", wasteIds.Select((_, i) => $"$i{i}"));

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT w.id, w.product_name, w.unit, w.quantity_milli, w.cost_cents,
                   w.reason, w.note, w.created_at
            FROM waste w
            LEFT JOIN waste_report_line l ON l.waste_id = w.id
            WHERE l.waste_id IS NULL
              AND w.reason IN ({reasonSql})
              AND w.id IN ({idSql})
            ORDER BY w.created_at, w.id
            """;
        for (var i = 0; i < reasons.Length; i++)
        {
            command.Parameters.AddWithValue($"$r{i}", reasons[i]);
        }

        var n = 0;
        foreach (var id in wasteIds)
        {
            command.Parameters.AddWithValue($"$i{n++}", id);
        }

        return ReadLines(command);
    }

    /// <summary>
    /// Every line query must select these eight columns in this order. The unit integer is cast to
    /// Unit, and note may be null. created_at is parsed with RoundtripKind so a UTC suffix keeps
    /// the Utc kind, which lets ToLocalTime in Create convert it correctly.
    /// </summary>
    private static List<DestructionLine> ReadLines(SqliteCommand command)
    {
        var lines = new List<DestructionLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lines.Add(new DestructionLine(
                reader.GetInt64(0),
                reader.GetString(1),
                (Unit)reader.GetInt32(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind)));
        }

        return lines;
    }

    public DestructionReport? Find(long id)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, report_no, from_date, to_date, line_count, total_cents,
                   place, method, witness1, witness2, note, created_by, created_at
            FROM waste_report WHERE id = $id
            """;
        command.Parameters.AddWithValue("$id", id);

        using var reader = command.ExecuteReader();
        // Returns null when no report has this id.
        return reader.Read() ? Map(reader) : null;
    }

    public List<DestructionReport> List(int limit = 100)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Sorting by id descending puts the newest reports first, and the limit caps how many are
        // returned.
        command.CommandText = """
            SELECT id, report_no, from_date, to_date, line_count, total_cents,
                   place, method, witness1, witness2, note, created_by, created_at
            FROM waste_report ORDER BY id DESC LIMIT $l
            """;
        command.Parameters.AddWithValue("$l", limit);

        var list = new List<DestructionReport>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(Map(reader));
        }

        return list;
    }

    /// <summary>Lines of one signed report — reprinting the tutanak must show the same lines.</summary>
    public List<DestructionLine> Lines(long reportId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Lines are found through the link table rather than by reason or date, so later changes
        // to a waste row's reason do not drop it from a signed report.
        command.CommandText = """
            SELECT w.id, w.product_name, w.unit, w.quantity_milli, w.cost_cents,
                   w.reason, w.note, w.created_at
            FROM waste_report_line l
            JOIN waste w ON w.id = l.waste_id
            WHERE l.report_id = $r
            ORDER BY w.created_at, w.id
            """;
        command.Parameters.AddWithValue("$r", reportId);

        return ReadLines(command);
    }

    /// <summary>
    /// The column indexes follow the SELECT lists in Find and List. witness1 is read as non-null,
    /// matching Create, which always stores it.
    /// </summary>
    private static DestructionReport Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), DateTime.Parse(r.GetString(2)), DateTime.Parse(r.GetString(3)),
        r.GetInt32(4), r.GetInt64(5),
        r.IsDBNull(6) ? null : r.GetString(6),
        r.IsDBNull(7) ? null : r.GetString(7),
        r.GetString(8),
        r.IsDBNull(9) ? null : r.GetString(9),
        r.IsDBNull(10) ? null : r.GetString(10),
        r.IsDBNull(11) ? null : r.GetString(11),
        DateTime.Parse(r.GetString(12), null, DateTimeStyles.RoundtripKind));
}
