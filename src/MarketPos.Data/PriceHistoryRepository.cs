/*
 * Keeps two SQLite-backed stores over a shared Database: a timestamped log of product prices, and
 * a one-row-per-product queue of shelf labels still waiting to be printed. Every method opens its
 * own connection, runs one parameterised statement and disposes both before returning, so no
 * connection or transaction is held between calls. Times are written as round-trip ("O") strings
 * and compared as text in SQL, so callers should pass UTC values for that ordering to match time
 * order. The queue keeps the price now on the shelf in old_price until its label is marked
 * printed.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Ürün fiyat değişimlerinin zaman damgalı geçmişi; referans ("önceki") fiyat
/// bu geçmişten hesaplanır.
/// </summary>
public sealed class PriceHistoryRepository
{
    /// <summary>
    /// Only a source of connections; the repository keeps no other state between calls.
    /// </summary>
    private readonly Database db;
    public PriceHistoryRepository(Database database) => db = database;

    /// <summary>Bir fiyatı verilen andan itibaren geçerli olarak kaydeder.</summary>
    public void Record(long productId, long priceCents, DateTime atUtc, long? userId = null,
        string? note = null)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO price_history (product_id, price_cents, valid_from, user_id, note)
VALUES ($p, $price, $at, $user, $note)";
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$price", priceCents);
        // Stored as round-trip text; ReferencePrice and History compare and sort this column as a
        // string.
        cmd.Parameters.AddWithValue("$at", atUtc.ToString("O"));
        // A missing user or note must be sent as DBNull, because a plain null parameter value is
        // not accepted as SQL NULL.
        cmd.Parameters.AddWithValue("$user", userId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Referans ("önceki") fiyat. Bozulabilir üründe verilen andan önceki son fiyattır;
    /// diğer ürünlerde son <see cref="LookbackDays"/> gün içinde geçerli olmuş fiyatlarla
    /// pencerenin başında geçerli olan fiyatın en düşüğüdür. Kayıt yoksa null.
    /// </summary>
    public long? ReferencePrice(long productId, DateTime nowUtc, bool perishable)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Both branches bind $p and $now after this if; only the windowed query also needs $from.
        if (perishable)
        {
            cmd.CommandText = @"SELECT price_cents FROM price_history
WHERE product_id = $p AND valid_from < $now
ORDER BY valid_from DESC LIMIT 1";
        }
        else
        {
            // The last price before the window is wrapped in its own subquery because SQLite only
            // allows ORDER BY and LIMIT on the last member of a UNION. Example with now on day 20
            // (window from day 10) and prices of 1000 on day 5, 900 on day 12 and 1100 on day 15:
            // MIN(900, 1100, 1000) gives 900.
            cmd.CommandText = @"SELECT MIN(price_cents) FROM (
    SELECT price_cents FROM price_history
    WHERE product_id = $p AND valid_from >= $from AND valid_from < $now
    UNION ALL
    SELECT price_cents FROM (
        SELECT price_cents FROM price_history
        WHERE product_id = $p AND valid_from < $from
        ORDER BY valid_from DESC LIMIT 1
    )
)";
            cmd.Parameters.AddWithValue("$from", nowUtc.AddDays(-LookbackDays).ToString("O"));
        }
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$now", nowUtc.ToString("O"));
        var scalar = cmd.ExecuteScalar();
        // No matching row gives null from the perishable query and a DBNull from MIN, and both
        // become null here.
        return scalar is null || scalar is DBNull ? null : Convert.ToInt64(scalar);
    }

    /// <summary>
    /// Length of the window in days that ReferencePrice uses for products that are not perishable.
    /// </summary>
    public const int LookbackDays = 10;

    /// <summary>Bir ürünün kayıtlı fiyat geçmişi, en yeniden eskiye.</summary>
    public List<PriceHistoryEntry> History(long productId, int limit = 50)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT product_id, price_cents, valid_from, note FROM price_history
WHERE product_id = $p ORDER BY valid_from DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$l", limit);
        var list = new List<PriceHistoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new PriceHistoryEntry(reader.GetInt64(0), reader.GetInt64(1),
                DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        return list;
    }
}

/// <summary>
/// Fiyatı değişen ve raf etiketi henüz basılmamış ürünlerin kuyruğu.
/// </summary>
public sealed class LabelQueueRepository
{
    /// <summary>
    /// Only a source of connections, as in PriceHistoryRepository.
    /// </summary>
    private readonly Database db;
    public LabelQueueRepository(Database database) => db = database;

    /// <summary>
    /// Ürünü yeni fiyatla kuyruğa alır. Ürün zaten kuyruktaysa old_price, etiket
    /// basılmamışsa korunur; basılmışsa o kaydın new_price değerine geçer.
    /// </summary>
    public void Enqueue(long productId, long? oldPrice, long newPrice, DateTime atUtc)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // ON CONFLICT(product_id) needs a unique key on product_id, so each product has at most
        // one queue row, and $old is used only when that row is first inserted. Example: enqueuing
        // 1000→1200 and then 1300 before printing keeps old_price at 1000; if the label was
        // printed before the second call, old_price becomes 1200.
        cmd.CommandText = @"INSERT INTO label_queue (product_id, old_price, new_price, queued_at, printed_at)
VALUES ($p, $old, $new, $at, NULL)
ON CONFLICT(product_id) DO UPDATE SET
    -- old_price = RAFTA FIILEN ASILI fiyat. Fiyat Etiketi Yonetmeligi md.10/1: etiket ile
    -- kasa fiyati farkliysa TUKETICI LEHINE olan uygulanir (bkz.
    -- PriceHistoryRepository.ShelfPriceIfCheaper). Bu yuzden KOSULLU:
    --   satir HENUZ BASILMADIYSA -> raf hala eski old_price'i gosteriyor  -> KORU
    --   satir BASILDIYSA         -> raf artik o satirin new_price'ini gosteriyor -> GECIS
    -- Kosulsuz `old_price = $old` YANLIS olurdu: basilmamis durumda rafta OLMAYAN bir
    -- fiyati 'raf fiyati' sayar ve musteriden FAZLA tahsilata yol acar (md.10/1 ihlali).
    old_price = CASE WHEN label_queue.printed_at IS NOT NULL
                     THEN label_queue.new_price
                     ELSE label_queue.old_price END,
    new_price = $new, queued_at = $at, printed_at = NULL";
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$old", oldPrice ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$new", newPrice);
        cmd.Parameters.AddWithValue("$at", atUtc.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the label printed only if the pending row still carries expectedPrice. A price queued
    /// after the label was produced leaves the row pending, and the method returns false.
    /// </summary>
    public bool MarkPrintedIf(long productId, long expectedPrice, DateTime atUtc)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE label_queue SET printed_at = $at
WHERE product_id = $p AND printed_at IS NULL AND new_price = $price";
        cmd.Parameters.AddWithValue("$at", atUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$price", expectedPrice);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Sets printed_at whatever the queued price is or was, and it overwrites an earlier print
    /// time; with no row for the product nothing changes.
    /// </summary>
    public void MarkPrinted(long productId, DateTime atUtc)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE label_queue SET printed_at = $at WHERE product_id = $p";
        cmd.Parameters.AddWithValue("$at", atUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Etiket henüz basılmamışsa ve raftaki eski fiyat yeni fiyattan düşükse
    /// raftaki fiyatı, değilse null döndürür.</summary>
    public long? ShelfPriceIfCheaper(long productId)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT old_price FROM label_queue
WHERE product_id = $p AND printed_at IS NULL
  AND old_price IS NOT NULL AND old_price < new_price";
        cmd.Parameters.AddWithValue("$p", productId);
        // SQLite integers come back as long, so a missing row, a null old_price or a shelf price
        // that is not below the new one all give null. Example: old 1000 and new 1200 gives 1000;
        // old 1200 and new 1000 gives null.
        return cmd.ExecuteScalar() is long price ? price : null;
    }

    /// <summary>
    /// <see cref="ShelfPriceIfCheaper"/> toplu hali: yalnız raf fiyatı daha ucuz olan
    /// ürünler için ürün kimliği → raf fiyatı.</summary>
    public Dictionary<long, long> ShelfPricesIfCheaper(IEnumerable<long> productIds)
    {
        // Ids of zero or less are dropped and duplicates removed; if none remain, the empty result
        // returns without opening a connection.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        var result = new Dictionary<long, long>();
        if (ids.Count == 0) return result;
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // One named parameter is built per id ($p0, $p1, …), so only these generated names, and no
        // id values, are joined into the IN list.
        var names = ids.Select((_, i) => "$p" + i).ToList();
        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(names[i], ids[i]);
        cmd.CommandText = @"SELECT product_id, old_price FROM label_queue
WHERE printed_at IS NULL AND old_price IS NOT NULL AND old_price < new_price
  AND product_id IN (" + string.Join(",", names) + ")";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetInt64(1);
        return result;
    }

    /// <summary>Hâlâ basılmamış tüm etiketler, en eski önce.</summary>
    public List<(long ProductId, string ProductName, long NewPrice, long? OldPrice)> Pending(int limit = 500)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The inner join leaves out queue rows whose product is missing from the product table;
        // the oldest queued rows come first.
        cmd.CommandText = @"SELECT q.product_id, p.name, q.new_price, q.old_price
FROM label_queue q JOIN product p ON p.id = q.product_id
WHERE q.printed_at IS NULL
ORDER BY q.queued_at LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        var list = new List<(long, string, long, long?)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add((reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetInt64(3)));
        return list;
    }

    /// <summary>Ürün kuyrukta basılmamış bekliyorsa kaydın old_price değeri.
    /// Kuyrukta yoksa null.</summary>
    public long? QueuedOldPrice(long productId)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT old_price FROM label_queue
WHERE product_id = $p AND printed_at IS NULL
ORDER BY queued_at DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$p", productId);
        // A null result means either that no label is pending or that the pending row has no
        // old_price; callers cannot tell the two apart.
        var scalar = cmd.ExecuteScalar();
        return scalar is null || scalar is DBNull ? null : Convert.ToInt64(scalar);
    }

    /// <summary>Tek ürünün bekleyen etiket kaydı, yoksa null.</summary>
    public (long ProductId, string ProductName, long NewPrice, long? OldPrice, DateTime QueuedAt)? FindPending(long productId)
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT q.product_id, p.name, q.new_price, q.old_price, q.queued_at
FROM label_queue q JOIN product p ON p.id = q.product_id
WHERE q.product_id = $p AND q.printed_at IS NULL";
        cmd.Parameters.AddWithValue("$p", productId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return (
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetInt64(2),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind)
        );
    }

    public int PendingCount()
    {
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Counts pending rows directly, without the product join or row limit that Pending
        // applies.
        cmd.CommandText = "SELECT COUNT(*) FROM label_queue WHERE printed_at IS NULL";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}
