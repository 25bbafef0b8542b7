/*
 * Reads completed sales from a SQLite database to build the receipt archive list, a
 * count-and-turnover summary and a list of products nearing expiry. Each method opens its own
 * connection from the shared Database, runs one parameterized query and maps rows into domain
 * records. The receipt list and the summary are limited to one terminal and status 1 within a
 * half-open UTC window. The expiry list reads products with no terminal filter.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Receipt archive: receipt lookup, summary tiles, and the expiry list.
/// </summary>
public sealed class ReceiptArchiveRepository
{
    private readonly Database _database;
    public ReceiptArchiveRepository(Database database) { _database = database; }

    /// <summary>
    /// Completed receipts from this terminal in a UTC window, or one by exact no.
    /// Scoped to the terminal that made the transaction, since receipts with
    /// the same number can exist on other terminals.
    /// </summary>
    public List<ReceiptSummary> List(string terminalId, DateTime fromUtc, DateTime toUtc,
        long? receiptNo = null, int limit = 200)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Every query is limited to this terminal and status 1; the other conditions are joined
        // onto these with AND.
        var where = new List<string> { "s.terminal_id = $t", "s.status = 1" };
        // An exact receipt number replaces the time window, so the from and to arguments are
        // ignored in that case.
        if (receiptNo is not null)
        {
            where.Add("s.receipt_no = $no"); cmd.Parameters.AddWithValue("$no", receiptNo.Value);
        }
        else
        {
            where.Add("s.completed_at >= $from AND s.completed_at < $to");
            // Times are bound as round-trip strings and compared as text, so the range holds only
            // if completed_at is stored in the same format.
            cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        }
        // Per row this adds the line count, the payment kinds joined by commas, and whether
        // another sale of kind 1 names this one as its original sale.
        cmd.CommandText = @"SELECT s.id, s.receipt_no, s.kind, s.completed_at, s.total_cents, s.discount_cents,
       u.name, c.name,
       (SELECT COUNT(*) FROM sale_line l WHERE l.sale_id = s.id),
       (SELECT GROUP_CONCAT(p.kind) FROM sale_payment p WHERE p.sale_id = s.id),
       EXISTS(SELECT 1 FROM sale r WHERE r.original_sale_id = s.id AND r.kind = 1)
FROM sale s
LEFT JOIN app_user u ON u.id = s.user_id
LEFT JOIN customer c ON c.id = s.customer_id
WHERE " + string.Join(" AND ", where) + @"
ORDER BY s.completed_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$t", terminalId);
        cmd.Parameters.AddWithValue("$l", limit);
        var rows = new List<ReceiptSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A sale with no payments gets an empty string rather than null, and a missing user or
            // customer becomes null.
            rows.Add(new ReceiptSummary(
                r.GetInt64(0), r.GetInt64(1), (SaleKind)r.GetInt32(2),
                DateTime.Parse(r.GetString(3), null,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                r.GetInt64(4), r.GetInt64(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.IsDBNull(7) ? null : r.GetString(7),
                r.GetInt32(8),
                r.IsDBNull(9) ? "" : r.GetString(9),
                r.GetInt32(10) == 1));
        }
        return rows;
    }

    /// <summary>Receipt count + turnover in a window, for the summary tiles.</summary>
    public (int Count, long Turnover) Summary(string terminalId, DateTime fromUtc, DateTime toUtc)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // COALESCE turns the null SUM over zero matching rows into 0.
        cmd.CommandText = @"SELECT COUNT(*), COALESCE(SUM(total_cents), 0) FROM sale
WHERE terminal_id = $t AND status = 1
  AND completed_at >= $from AND completed_at < $to";
        cmd.Parameters.AddWithValue("$t", terminalId);
        cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetInt32(0), r.GetInt64(1)) : (0, 0);
    }

    /// <summary>Products expiring within N days, most urgent first. Spans terminals.</summary>
    public List<ExpiryRow> Expiring(int withinDays, DateTime localToday)
    {
        using var connection = _database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The stock value is cost times stock divided by a million and then rounded, with 1.0
        // forcing real division; cost 2500 and stock 3000 give 7.5, stored as 8.
        cmd.CommandText = @"SELECT id, name, barcode, expiry_date, stock_milli, unit,
       CAST(ROUND(1.0 * cost_basis_milli * stock_milli / 1000000) AS INTEGER)
FROM product
WHERE is_active = 1 AND expiry_date IS NOT NULL AND expiry_date <= $limit
  AND stock_milli > 0
ORDER BY expiry_date";
        // There is no lower bound, so products that have already expired are included.
        cmd.Parameters.AddWithValue("$limit", localToday.AddDays(withinDays).ToString("yyyy-MM-dd"));
        var rows = new List<ExpiryRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var expiry = DateTime.Parse(r.GetString(3));
            // Days left can be negative: a product that expired on the 8th, read on the 10th, gets
            // -2.
            rows.Add(new ExpiryRow(r.GetInt64(0), r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2), expiry,
                r.GetInt64(4), (Unit)r.GetInt32(5), r.GetInt64(6),
                (int)(expiry.Date - localToday.Date).TotalDays));
        }
        return rows;
    }
}
