/*
 * Stores stock counts in SQLite and reconciles them. Open writes a count header and takes a
 * snapshot of active, stock-tracked products (one group or all) as lines that carry the expected
 * quantity and cost basis. SetCounted records counted quantities line by line. Complete checks
 * each counted line against current stock, writes corrective stock and movement rows, and marks
 * the count done, all in one transaction. Status is 0 while open and 1 once completed. Timestamps
 * are stored as round-trip "O" UTC strings, so text order matches time order.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

public sealed class StockCountRepository
{
    /// <summary>
    /// Only the connection source is kept; each method opens and disposes its own connection.
    /// </summary>
    private readonly Database db;
    public StockCountRepository(Database database) => db = database;

    // --- sayim basi ve beklenen stok ---------------------------------

    /// <summary>
    /// <paramref name="groupId"/> verilirse yalniz o gruptaki stoklu
    /// urunler satirlanir (raf sayimi); verilmezse tum stoklu urunler.
    /// Beklenen miktar urunun o anki stogundan alinir.
    /// </summary>
    public long Open(long? groupId, string? note, string terminalId,
        long? userId, string? userName)
    {
        using var c = db.OpenConnection();
        // The header and its lines commit together, so a failed line insert also rolls back the
        // header row.
        using var t = c.BeginTransaction();

        long id;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = t;
            cmd.CommandText = """
                INSERT INTO stock_count (group_id, note, status, terminal_id, user_id, user_name, created_at)
                VALUES ($group, $note, 0, $terminal, $uid, $uname, $at);
                SELECT last_insert_rowid();
                """;
            // Null optional values are sent as DBNull so SQLite stores NULL rather than failing to
            // bind.
            cmd.Parameters.AddWithValue("$group", groupId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$terminal", terminalId);
            cmd.Parameters.AddWithValue("$uid", userId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$uname", userName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            id = Convert.ToInt64(cmd.ExecuteScalar());
        }

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = t;
            // The group clause and the $group parameter are added only together; without a group
            // every active stock-tracked product is included, and a group with no matching
            // products yields a count with zero lines.
            string groupFilter = groupId is null ? "" : " AND group_id = $group";
            cmd.CommandText = $"""
                INSERT INTO stock_count_line
                    (count_id, product_id, name, barcode, unit, expected_milli,
                     cost_basis_milli, line_no)
                SELECT $count, id, name, barcode, unit, stock_milli, cost_basis_milli,
                       ROW_NUMBER() OVER (ORDER BY name)
                FROM product
                WHERE is_active = 1 AND tracks_stock = 1{groupFilter}
                """;
            cmd.Parameters.AddWithValue("$count", id);
            if (groupId is not null) cmd.Parameters.AddWithValue("$group", groupId.Value);
            cmd.ExecuteNonQuery();
        }

        // Disposing the transaction without reaching Commit rolls back both inserts.
        t.Commit();
        return id;
    }

    public StockCount? Find(long id)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = CountSelect + " WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapCount(r) : null;
    }

    /// <summary>Su an acik olan en yeni sayim; yoksa null.</summary>
    public StockCount? FindOpen()
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Several counts can be open at once; only the one with the latest created_at is returned.
        cmd.CommandText = CountSelect + " WHERE status = 0 ORDER BY created_at DESC LIMIT 1";
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapCount(r) : null;
    }

    public List<StockCount> Recent(int limit = 20)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        // In SQLite a negative LIMIT means no upper bound, so a negative limit returns every
        // count.
        cmd.CommandText = CountSelect + " ORDER BY created_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        var list = new List<StockCount>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapCount(r));
        return list;
    }

    // --- satirlar -----------------------------------------------------

    /// <summary>
    /// <paramref name="onlyDifferences"/>: sayilmis ama beklenenden farkli
    /// satirlar; <paramref name="term"/>: ad/barkod kismi eslesmesi.
    /// </summary>
    public List<StockCountLine> Lines(long countId, bool onlyDifferences = false,
        string? term = null)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();

        // The filters are joined with AND. Only fixed SQL fragments enter the text; the user term
        // is passed as a parameter.
        var where = new List<string> { "count_id = $c" };
        if (onlyDifferences)
            where.Add("counted_milli IS NOT NULL AND counted_milli <> expected_milli");
        if (!string.IsNullOrWhiteSpace(term))
        {
            where.Add("(name LIKE $t OR barcode LIKE $t)");
            // The trimmed term is wrapped in % wildcards, so "elma" matches any name or barcode
            // that contains it.
            cmd.Parameters.AddWithValue("$t", "%" + term.Trim() + "%");
        }

        cmd.CommandText = $"""
            SELECT id, product_id, name, barcode, unit, expected_milli, counted_milli,
                   cost_basis_milli, line_no, counted_at
            FROM stock_count_line
            WHERE {string.Join(" AND ", where)}
            ORDER BY line_no
            """;
        cmd.Parameters.AddWithValue("$c", countId);

        var list = new List<StockCountLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapLine(r));
        return list;
    }

    /// <summary>
    /// Sayilan miktari yazar; null basinca satir yeniden "sayilmadi"ya doner.
    /// </summary>
    public void SetCounted(long countId, long productId, long? countedMilli)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE stock_count_line SET counted_milli = $q, counted_at = $at
            WHERE count_id = $c AND product_id = $p
            """;
        // A null quantity also clears counted_at, so Complete treats the line as uncounted and
        // skips it.
        cmd.Parameters.AddWithValue("$q", countedMilli ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$at",
            countedMilli is null ? DBNull.Value : DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$c", countId);
        cmd.Parameters.AddWithValue("$p", productId);
        // This throws when the count has no line for that product, for example a product added
        // after Open or one outside the counted group.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Sayim satiri bulunamadi.");
    }

    // --- uzlastirma ----------------------------------------------------

    /// <summary>
    /// Sayimi kapatir: sayilan satirlar icin beklenen miktari urunun
    /// anlik stogundan, satir sayildiktan sonra yazilan hareketleri dusurerek
    /// yeniden hesaplar (sayim boyunca satis yapilmis olabilir). Fark varsa
    /// urun stogunu duzeltir ve bir "sayim" hareketi yazar; notta
    /// kayit ve sayilan miktar izi kalir.
    /// </summary>
    /// <returns>(duzlenen satir sayisi, toplam mali fark).</returns>
    public (int Adjusted, long DifferenceCents) Complete(long countId)
    {
        // A missing count does not throw here. Lines then returns nothing, and the final status
        // update affects zero rows and throws, which rolls back the transaction.
        var count = Find(countId);
        if (count is not null && count.IsCompleted)
            throw new InvalidOperationException("Sayim zaten tamamlanmis veya bulunamadi.");

        var lines = Lines(countId);
        using var c = db.OpenConnection();
        using var t = c.BeginTransaction();

        int adjusted = 0;
        long differenceCents = 0;
        // One timestamp is shared by every stock update, every movement and completed_at.
        string at = DateTime.UtcNow.ToString("O");

        foreach (var line in lines)
        {
            // Lines with no counted quantity keep their snapshot expectation and leave product
            // stock untouched.
            if (line.CountedMilli is not { } counted) continue; // sayilmayan: dokunma

            long current;
            using (var q = c.CreateCommand())
            {
                q.Transaction = t;
                q.CommandText = "SELECT stock_milli FROM product WHERE id = $id";
                q.Parameters.AddWithValue("$id", line.ProductId);
                // ExecuteScalar returns null when no product row exists, and that is turned into
                // an exception that aborts the whole completion.
                current = Convert.ToInt64(q.ExecuteScalar()
                    ?? throw new InvalidOperationException($"Urun {line.ProductId} bulunamadi."));
            }

            // Satir sayildiktan sonra yazilan hareketler: sayilan deger o anki
            // stogu gosterir, sonraki hareketler anlik stoktan geri alinir.
            long movedSince = 0;
            // Movements after the moment of counting are backed out of current stock. Example:
            // counted 8 at T, current stock 7, movements since T sum to -3, so expected = 7 - (-3)
            // = 10.
            if (line.CountedAt is { } since)
            {
                using var s = c.CreateCommand();
                s.Transaction = t;
                s.CommandText = """
                    SELECT COALESCE(SUM(quantity_milli), 0) FROM stock_movement
                    WHERE product_id = $p AND created_at > $after
                    """;
                s.Parameters.AddWithValue("$p", line.ProductId);
                // created_at is compared as text, which matches time order only while movements
                // use the same "O" UTC format.
                s.Parameters.AddWithValue("$after", since.ToString("O"));
                movedSince = Convert.ToInt64(s.ExecuteScalar());
            }

            long expected = current - movedSince;
            // The recomputed expectation is stored for every counted line, so Summary after
            // completion reports against it.
            using (var u = c.CreateCommand())
            {
                u.Transaction = t;
                u.CommandText = "UPDATE stock_count_line SET expected_milli = $e WHERE id = $id";
                u.Parameters.AddWithValue("$e", expected);
                u.Parameters.AddWithValue("$id", line.Id);
                u.ExecuteNonQuery();
            }

            if (counted == expected) continue;

            // Continuing the example: adjustment = 8 - 10 = -2 and balance = 7 + (-2) = 5. Later
            // sales stay reflected in the new stock.
            long adjustment = counted - expected;
            long balance = current + adjustment;

            using (var u = c.CreateCommand())
            {
                u.Transaction = t;
                u.CommandText = "UPDATE product SET stock_milli = $q, updated_at = $at WHERE id = $id";
                u.Parameters.AddWithValue("$q", balance);
                u.Parameters.AddWithValue("$at", at);
                u.Parameters.AddWithValue("$id", line.ProductId);
                // A product that vanished mid-transaction aborts completion, and no partial
                // adjustments are kept.
                if (u.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException($"Urun {line.ProductId} stogu guncellenemedi.");
            }
            using (var m = c.CreateCommand())
            {
                m.Transaction = t;
                m.CommandText = """
                    INSERT INTO stock_movement
                        (product_id, kind, quantity_milli, balance_milli, reference, note, created_at)
                    VALUES ($p, 'sayim', $q, $balance, $ref, $note, $at)
                    """;
                m.Parameters.AddWithValue("$p", line.ProductId);
                m.Parameters.AddWithValue("$q", adjustment);
                m.Parameters.AddWithValue("$balance", balance);
                // The reference ties each correction movement back to this count id.
                m.Parameters.AddWithValue("$ref", $"sayim/{countId}");
                m.Parameters.AddWithValue("$note",
                    $"Kayit {Quantity.Format(expected, line.Unit)}, " +
                    $"sayim {Quantity.Format(counted, line.Unit)}");
                m.Parameters.AddWithValue("$at", at);
                m.ExecuteNonQuery();
            }

            adjusted++;
            // The cost basis is the value snapshotted at Open, not the product's current cost.
            differenceCents += Quantity.LineCost(line.CostBasisMilli, adjustment);
        }

        using (var u = c.CreateCommand())
        {
            u.Transaction = t;
            // The status = 0 guard makes a second or concurrent completion update zero rows and
            // throw, which rolls back all adjustments made above.
            u.CommandText = "UPDATE stock_count SET status = 1, completed_at = $at " +
                            "WHERE id = $id AND status = 0";
            u.Parameters.AddWithValue("$at", at);
            u.Parameters.AddWithValue("$id", countId);
            if (u.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Sayim zaten tamamlanmis veya bulunamadi.");
        }

        // Stock corrections, movements, recomputed expectations and the completed status become
        // visible together.
        t.Commit();
        return (adjusted, differenceCents);
    }

    public void Cancel(long countId)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Yalniz acik sayimlar iptal edilir: tamamlanmisa stok dokunulmustu.
        cmd.CommandText = "DELETE FROM stock_count WHERE id = $id AND status = 0";
        cmd.Parameters.AddWithValue("$id", countId);
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Tamamlanmis sayim silinemez.");
    }

    /// <summary>(toplam, sayilan, farkli, toplam mali fark).</summary>
    public (int Lines, int Counted, int Differing, long DifferenceCents) Summary(long countId)
    {
        var lines = Lines(countId);
        // Built from Lines in memory. Differing counts only counted lines, and the money total
        // sums each line's DifferenceCents.
        return (lines.Count,
            lines.Count(l => l.Counted),
            lines.Count(l => l.Counted && l.DifferenceMilli != 0),
            lines.Sum(l => l.DifferenceCents));
    }

    /// <summary>
    /// The column order here fixes the ordinals that MapCount reads, and the two must change
    /// together.
    /// </summary>
    private const string CountSelect = """
        SELECT id, group_id, note, status, terminal_id, user_id, user_name,
               created_at, completed_at
        FROM stock_count
        """;

    /// <summary>
    /// Timestamps are parsed with RoundtripKind so the stored "O" strings come back as UTC values.
    /// </summary>
    private static StockCount MapCount(SqliteDataReader r) => new(
        Id: r.GetInt64(0),
        GroupId: r.IsDBNull(1) ? null : r.GetInt64(1),
        Note: r.IsDBNull(2) ? null : r.GetString(2),
        Status: r.GetInt32(3),
        TerminalId: r.GetString(4),
        UserId: r.IsDBNull(5) ? null : r.GetInt64(5),
        UserName: r.IsDBNull(6) ? null : r.GetString(6),
        CreatedAt: DateTime.Parse(r.GetString(7), null,
            System.Globalization.DateTimeStyles.RoundtripKind),
        CompletedAt: r.IsDBNull(8) ? null
            : DateTime.Parse(r.GetString(8), null,
                System.Globalization.DateTimeStyles.RoundtripKind));

    /// <summary>
    /// Values are positional: the order must match both the SELECT in Lines and the StockCountLine
    /// constructor. Unit is cast from its stored integer.
    /// </summary>
    private static StockCountLine MapLine(SqliteDataReader r) => new(
        r.GetInt64(0),
        r.GetInt64(1),
        r.GetString(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        (Unit)r.GetInt32(4),
        r.GetInt64(5),
        r.IsDBNull(6) ? null : r.GetInt64(6),
        r.GetInt64(7),
        r.GetInt32(8),
        r.IsDBNull(9) ? null
            : DateTime.Parse(r.GetString(9), null,
                System.Globalization.DateTimeStyles.RoundtripKind));
}
