using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Breaks a day's trade down per store and keeps it as plain rows.
///
/// A sale, a waste entry and a leave day already own a wall-clock moment and,
/// except for a sale imported from the hand-run, a store. Grouping what is
/// already kept is the whole of it, so the comparison can rest on the same
/// definitions Analytics uses rather than duplicating them.
/// </summary>
public sealed class StoreMetricRepository
{
    private Database _database;

    public StoreMetricRepository(Database database) => _database = database;

    /// <summary>
    /// Rebuilds the rows for one store on one day.
    ///
    /// <paramref name="ownStore"/> is true for the store this install runs in.
    /// Its rows follow the same rule Sales.SaleDay uses: import hand-run in a
    /// visit rather than carrying it across, and a row with no recorded store
    /// still belongs here, falling back to this device's own code - which is
    /// already how the day's report counts it.
    /// </summary>
    public StoreMetric Rebuild(string storeCode, DateTime localDay, bool ownStore = true)
    {
        // The day runs from this machine's local midnight to the next. Both bounds become UTC "O"
        // strings so they compare as text against completed_at. In UTC+3, a day starts at 21:00
        // UTC on the previous date.
        var day = localDay.Date;
        var from = day.ToUniversalTime().ToString("O");
        var to = day.AddDays(1).ToUniversalTime().ToString("O");

        using var connection = _database.OpenConnection();

        // Both calls return absolute amounts, so the refund cost is subtracted here: a sale cost
        // of 4000 with a refund cost of 500 leaves 3500. The refund receipt count is discarded.
        var (sales, receipts, cost) = DaySales(connection, from, to, (int)SaleKind.Sale, storeCode, ownStore);
        var (refunds, _, refundCost) = DaySales(connection, from, to, (int)SaleKind.Refund, storeCode, ownStore);
        cost -= refundCost;
        // Waste is stock that left the building, so only the store's own rows
        // read as its - a figure attributed to another branch is not a fact.
        var waste = ownStore ? DayWaste(connection, from, to) : 0L;
        // The roster lives on this device, so another store's row carries zero staff rather than
        // this store's headcount.
        var (staff, onLeave) = ownStore ? StaffCounts(connection, day) : (0, 0);

        // Save upserts on (store_code, metric_date), so rebuilding a day replaces its row instead
        // of adding a second one.
        var metric = new StoreMetric(storeCode, day, sales, receipts, cost, waste, refunds, staff, onLeave);
        Save(metric);
        return metric;
    }

    /// <summary>
    /// One row per store with activity in the range, plus this store's own -
    /// so the day it has no sales a holiday is still comparable.
    /// </summary>
    public void RebuildRange(string ownStoreCode, DateTime fromDay, DateTime toDay)
    {
        // Rows with no store code are left out here. DaySales counts them under the own store,
        // which is added next. The set ignores case, so adding the own code never duplicates one
        // already read.
        var stores = StoreCodesWithSales(fromDay, toDay);
        stores.Add(ownStoreCode);

        // Both ends are inclusive: three days by two stores makes six Rebuild calls, each on its
        // own connection.
        for (var day = fromDay.Date; day <= toDay.Date; day = day.AddDays(1))
            foreach (var store in stores)
                Rebuild(store, day, string.Equals(store, ownStoreCode, StringComparison.OrdinalIgnoreCase));
    }

    private HashSet<string> StoreCodesWithSales(DateTime fromDay, DateTime toDay)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Uses the same status filter and half-open time window as DaySales, so a store listed
        // here has rows that Rebuild will count.
        command.CommandText = """
            SELECT DISTINCT store_code FROM sale
            WHERE store_code IS NOT NULL AND status = 1
              AND completed_at >= $f AND completed_at < $t
            """;
        command.Parameters.AddWithValue("$f", fromDay.Date.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$t", toDay.Date.AddDays(1).ToUniversalTime().ToString("O"));

        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read()) codes.Add(reader.GetString(0));
        return codes;
    }

    /// <summary>
    /// Upsert keyed on store and date. updated_at records when the row was last rebuilt, not the
    /// trade day.
    /// </summary>
    public void Save(StoreMetric metric)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO store_metric (store_code, metric_date, sales_cents, receipt_count,
                cost_cents, waste_cents, refund_cents, staff_total, staff_on_leave, updated_at)
            VALUES ($c, $d, $s, $r, $co, $w, $rf, $st, $sl, $at)
            ON CONFLICT(store_code, metric_date) DO UPDATE SET
                sales_cents    = excluded.sales_cents,
                receipt_count  = excluded.receipt_count,
                cost_cents     = excluded.cost_cents,
                waste_cents    = excluded.waste_cents,
                refund_cents   = excluded.refund_cents,
                staff_total    = excluded.staff_total,
                staff_on_leave = excluded.staff_on_leave,
                updated_at     = excluded.updated_at
            """;

        command.Parameters.AddWithValue("$c", metric.StoreCode);
        // Stored as fixed-width yyyy-MM-dd so Range can compare dates as text.
        command.Parameters.AddWithValue("$d", metric.Date.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$s", metric.SalesCents);
        command.Parameters.AddWithValue("$r", metric.ReceiptCount);
        command.Parameters.AddWithValue("$co", metric.CostCents);
        command.Parameters.AddWithValue("$w", metric.WasteCents);
        command.Parameters.AddWithValue("$rf", metric.RefundCents);
        command.Parameters.AddWithValue("$st", metric.StaffTotal);
        command.Parameters.AddWithValue("$sl", metric.StaffOnLeave);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    public List<StoreMetric> Range(DateTime fromDay, DateTime toDay)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT store_code, metric_date, sales_cents, receipt_count, cost_cents,
                   waste_cents, refund_cents, staff_total, staff_on_leave
            FROM store_metric
            WHERE metric_date >= $f AND metric_date <= $t
            ORDER BY metric_date, store_code
            """;
        // Both bounds are inclusive. Any time of day on the arguments is dropped by the format.
        command.Parameters.AddWithValue("$f", fromDay.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$t", toDay.ToString("yyyy-MM-dd"));

        var rows = new List<StoreMetric>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(new StoreMetric(
                reader.GetString(0), DateTime.Parse(reader.GetString(1)),
                reader.GetInt64(2), reader.GetInt32(3), reader.GetInt64(4),
                reader.GetInt64(5), reader.GetInt64(6), reader.GetInt32(7), reader.GetInt32(8)));
        return rows;
    }

    /// <summary>
    /// Sums the rows over the range into one record per store, ranked by trade.
    /// A figure summed per store for display, rather than left in rows the
    /// caller must remember to group again.
    /// </summary>
    public List<StoreMetric> TotalsByStore(DateTime fromDay, DateTime toDay) =>
        Range(fromDay, toDay)
            .GroupBy(row => row.StoreCode)
            .Select(group =>
            {
                // Staff figures are a headcount and don't add up over days, so the latest day's
                // figures are kept. Staff of 5, 5 and 6 over three days gives 6, not 16. The
                // record's date becomes that latest day.
                var latest = group.OrderBy(row => row.Date).Last();
                return new StoreMetric(
                    group.Key, latest.Date,
                    group.Sum(r => r.SalesCents),
                    group.Sum(r => r.ReceiptCount),
                    group.Sum(r => r.CostCents),
                    group.Sum(r => r.WasteCents),
                    group.Sum(r => r.RefundCents),
                    latest.StaffTotal,
                    latest.StaffOnLeave);
            })
            .OrderByDescending(row => row.SalesCents)
            .ToList();

    /// <summary>
    /// The line-cost subquery repeats the outer filters instead of joining lines in the outer
    /// query. A join there would repeat total_cents once per line and inflate the sum.
    /// </summary>
    private static (long Sales, int Receipts, long Cost) DaySales(
        Microsoft.Data.Sqlite.SqliteConnection connection, string fromUtc, string toUtc,
        int kind, string storeCode, bool ownStore)
    {
        // Import rows resolve to the visiting store, everything else to the
        // device's own code - the rule Sales.SaleDay uses, repeated as SQL.
        string Filter(string alias, bool own) => own
            ? $"({alias}.store_code IS NULL OR {alias}.store_code = $c COLLATE NOCASE)"
            : $"{alias}.store_code = $c COLLATE NOCASE";

        using var command = connection.CreateCommand();
        // Cost moves with the lines it belongs to, so a refund's cost must come
        // off the same day's figure.
        command.CommandText = $"""
            SELECT COALESCE(SUM(s.total_cents), 0), COUNT(*),
                   COALESCE((
                       SELECT SUM(l.cost_cents)
                       FROM sale_line l
                       JOIN sale x ON x.id = l.sale_id
                       WHERE x.status = 1 AND x.kind = $k
                         AND x.completed_at >= $f AND x.completed_at < $t
                         AND {Filter("x", ownStore)}
                   ), 0)
            FROM sale s
            WHERE s.status = 1 AND s.kind = $k
              AND s.completed_at >= $f AND s.completed_at < $t
              AND {Filter("s", ownStore)}
            """;
        command.Parameters.AddWithValue("$k", kind);
        command.Parameters.AddWithValue("$f", fromUtc);
        command.Parameters.AddWithValue("$t", toUtc);
        command.Parameters.AddWithValue("$c", storeCode);

        using var reader = command.ExecuteReader();
        // An aggregate without GROUP BY yields exactly one row, so Read is not checked. COALESCE
        // turns an empty day's NULL sums into 0. Math.Abs makes both amounts non-negative whatever
        // sign the rows carry.
        reader.Read();
        return (Math.Abs(reader.GetInt64(0)), reader.GetInt32(1), Math.Abs(reader.GetInt64(2)));
    }

    /// <summary>
    /// There is no store filter: every waste row in this database counts. This is why Rebuild calls
    /// this only for the own store.
    /// </summary>
    private static long DayWaste(Microsoft.Data.Sqlite.SqliteConnection connection, string fromUtc, string toUtc)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COALESCE(SUM(cost_cents), 0) FROM waste
            WHERE created_at >= $f AND created_at < $t
            """;
        command.Parameters.AddWithValue("$f", fromUtc);
        command.Parameters.AddWithValue("$t", toUtc);
        // COALESCE keeps the scalar non-null, so an empty day converts to 0.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Counted the way Staff counts its on-leave figure: a contractor who has
    /// since left the roster no longer shortens the roster the comparison uses.
    /// </summary>
    private static (int Total, int OnLeave) StaffCounts(
        Microsoft.Data.Sqlite.SqliteConnection connection, DateTime day)
    {
        // Both counts use the current is_active flag; only leave dates are matched against the
        // day. Leave bounds are inclusive, and DISTINCT counts a person with overlapping leave
        // rows once.
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
              (SELECT COUNT(*) FROM app_user WHERE is_active = 1),
              (SELECT COUNT(DISTINCT l.user_id)
                 FROM staff_leave l
                 JOIN app_user u ON u.id = l.user_id AND u.is_active = 1
                WHERE l.starts_on <= $d AND l.ends_on >= $d)
            """;
        command.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));

        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1));
    }
}
