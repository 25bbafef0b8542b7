/*
 * Records product waste and reports on it from the waste table, opening a fresh connection from
 * the shared Database on each call. Save writes the waste row in one transaction and, for
 * stock-tracked products, also lowers stock and appends a matching stock_movement row. The read
 * methods filter a half-open UTC range [from, to) against created_at stored as round-trip "O"
 * text. Totals is built on ByReason.
 */
using MarketPos.Domain;

namespace MarketPos.Data;

public sealed class WasteRepository
{
    /// <summary>
    /// Used only to open connections; no connection is kept between calls.
    /// </summary>
    Database database;

    public WasteRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>Fire olayini kaydeder + gerekirse stogu dusurur.</summary>
    public (long Id, long CostCents) Save(
        Product product,
        long quantityMilli,
        string reason,
        string? note,
        string terminalId,
        long? userId,
        string? userName)
    {
        // Invalid quantity or reason is rejected before any database work, so a failed check
        // writes nothing.
        if (quantityMilli <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantityMilli), "Fire miktari sifirdan buyuk olmali.");
        if (!WasteReason.IsValid(reason))
            throw new ArgumentException("Gecersiz fire nedeni: " + reason, nameof(reason));

        // Cost is computed once from the product's cost basis and the quantity, and that same
        // value is stored in the row and returned to the caller.
        long cost = Quantity.LineCost(product.CostBasisMilli, quantityMilli);

        using var connection = this.database.OpenConnection();
        // The waste insert, the stock update and the movement insert share this transaction; if
        // any step throws, disposal without Commit rolls all of them back.
        using var tx = connection.BeginTransaction();

        long id;
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // Product name, unit and cost basis are copied into the row, so reports still have
            // them as they stood when the waste was recorded.
            cmd.CommandText =
                @"INSERT INTO waste (product_id, product_name, unit, quantity_milli,
    cost_basis_milli, cost_cents, reason, note,
    user_id, user_name, terminal_id, created_at)
VALUES ($p, $n, $u, $q, $cb, $c, $r, $note, $uid, $uname, $t, $at);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$p", product.Id);
            cmd.Parameters.AddWithValue("$n", product.Name);
            cmd.Parameters.AddWithValue("$u", (int)product.Unit);
            cmd.Parameters.AddWithValue("$q", quantityMilli);
            cmd.Parameters.AddWithValue("$cb", product.CostBasisMilli);
            cmd.Parameters.AddWithValue("$c", cost);
            cmd.Parameters.AddWithValue("$r", reason);
            cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$uid", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$uname", (object?)userName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$t", terminalId);
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            // The scalar comes from the trailing SELECT last_insert_rowid(), which is the id of
            // the waste row just inserted.
            id = System.Convert.ToInt64(cmd.ExecuteScalar());
        }

        // Products that do not track stock get only the waste row; their stock and movement
        // history are left untouched.
        if (product.TracksStock)
        {
            long balance;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Both statements run in one command: the decrement is applied first, then the new
                // stock is read back, e.g. 5000 minus 1200 gives a balance of 3800.
                cmd.CommandText = "UPDATE product SET stock_milli = stock_milli - $q, updated_at = $at WHERE id = $id; SELECT stock_milli FROM product WHERE id = $id;";
                cmd.Parameters.AddWithValue("$q", quantityMilli);
                cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
                cmd.Parameters.AddWithValue("$id", product.Id);
                balance = System.Convert.ToInt64(cmd.ExecuteScalar());
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO stock_movement (product_id, kind, quantity_milli,
    balance_milli, reference, note, created_at)
VALUES ($p, 'fire', $q, $b, $ref, $note, $at)";
                cmd.Parameters.AddWithValue("$p", product.Id);
                // The quantity is negated to mark an outflow, so the example above is logged as
                // -1200 with balance 3800 and reference "fire#" plus the waste id.
                cmd.Parameters.AddWithValue("$q", -quantityMilli);
                cmd.Parameters.AddWithValue("$b", balance);
                cmd.Parameters.AddWithValue("$ref", "fire#" + id);
                cmd.Parameters.AddWithValue("$note", WasteReason.Label(reason));
                // Each command takes its own DateTime.UtcNow, so the waste row and movement
                // timestamps can differ slightly.
                cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            }
        }

        tx.Commit();
        return (id, cost);
    }

    /// <summary>Donemdeki fire kayitlarini listeler.</summary>
    public List<WasteEntry> List(DateTime fromUtc, DateTime toUtc, string? reason = null, int limit = 200)
    {
        using var connection = this.database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // A null reason makes the $r IS NULL branch true, so every reason is listed; rows come
        // newest first with id breaking ties, capped at limit (200 by default).
        cmd.CommandText =
            @"SELECT id, product_id, product_name, unit, quantity_milli, cost_cents,
       reason, note, user_name, created_at
FROM waste
WHERE created_at >= $from AND created_at < $to
  AND ($r IS NULL OR reason = $r)
ORDER BY created_at DESC, id DESC
LIMIT $l";
        cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$r", (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$l", limit);

        var result = new List<WasteEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Argument order must match the SELECT column order; unit is cast back from its stored
            // integer and created_at is parsed from its text form.
            result.Add(new WasteEntry(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                (Unit)reader.GetInt32(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                DateTime.Parse(reader.GetString(9))));
        }
        return result;
    }

    /// <summary>Nedene gore dagilim; en yuksek maliyet basta.</summary>
    public List<WasteByReason> ByReason(DateTime fromUtc, DateTime toUtc)
    {
        using var connection = this.database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // ORDER BY 2 sorts by summed cost, highest first, and COALESCE turns a NULL sum into 0.
        cmd.CommandText =
            @"SELECT reason, COALESCE(SUM(cost_cents), 0), COUNT(*)
FROM waste
WHERE created_at >= $from AND created_at < $to
GROUP BY reason
ORDER BY 2 DESC";
        cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));

        var result = new List<WasteByReason>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new WasteByReason(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.GetInt32(2)));
        }
        return result;
    }

    /// <summary>Urune gore dagilim.</summary>
    public List<WasteByProduct> ByProduct(DateTime fromUtc, DateTime toUtc, int limit = 20)
    {
        using var connection = this.database.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The LEFT JOIN uses the product's current name and falls back to the stored name when no
        // product row matches; grouping by product and unit gives separate rows for one product
        // logged under different units, sorted by total cost (column 5).
        cmd.CommandText =
            @"SELECT w.product_id, COALESCE(p.name, w.product_name), w.unit,
       COALESCE(SUM(w.quantity_milli), 0), COALESCE(SUM(w.cost_cents), 0), COUNT(*)
FROM waste w
LEFT JOIN product p ON p.id = w.product_id
WHERE w.created_at >= $from AND w.created_at < $to
GROUP BY w.product_id, w.unit
ORDER BY 5 DESC
LIMIT $l";
        cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$l", limit);

        var result = new List<WasteByProduct>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new WasteByProduct(
                reader.GetInt64(0),
                reader.GetString(1),
                (Unit)reader.GetInt32(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.GetInt32(5)));
        }
        return result;
    }

    /// <summary>(toplam maliyet, zarar sayilabilir olan).</summary>
    public (long Total, long Loss) Totals(DateTime fromUtc, DateTime toUtc)
    {
        long total = 0;
        long loss = 0;
        // Loss counts only the reasons WasteReason.IsLoss accepts, e.g. rows costing 500 (loss)
        // and 200 (not loss) give a total of 700 and a loss of 500.
        foreach (var row in this.ByReason(fromUtc, toUtc))
        {
            total += row.CostCents;
            if (WasteReason.IsLoss(row.Reason))
                loss += row.CostCents;
        }
        return (total, loss);
    }
}
