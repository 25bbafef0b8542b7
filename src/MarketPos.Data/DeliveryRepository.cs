/*
 * Stores delivery-platform orders in SQLite and drives their workflow. Upsert records an order
 * once per provider and order number, linking each line to a product at intake. MapProduct saves a
 * platform code mapping and fills unlinked lines on open orders. SetStatus moves orders along
 * until they are completed. A separate queue of changed products is read by PendingStockUpdates
 * and trimmed by ClearStockQueue, which keeps entries whose product changed after they were sent.
 * Every public method opens its own connection, and multi-step writes run in one transaction.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Platform siparisleri: alim, urun kodu eslemesi ve is akisi.
/// Stok dusumu burada degil; yerlesen siparis satis olarak
/// <see cref="SaleService.Record"/> uzerinden islenir.
/// </summary>
public sealed class DeliveryRepository
{
    /// <summary>
    /// Source of connections; no connection is kept between calls, so each method opens and
    /// disposes its own.
    /// </summary>
    private readonly Database _database;

    public DeliveryRepository(Database database) => _database = database;

    /// <summary>Siparisi kaydeder - zaten varsa mevcut kayit doner, Created false olur.</summary>
    public (long Id, bool Created) Upsert(
        string provider, string externalNo, string? customerName,
        string? customerNote, DateTime? orderedAt, string? rawJson,
        IReadOnlyList<(string? Code, string Name, long QuantityMilli,
            long UnitPriceCents)> lines)
    {
        // Validation runs before any connection is opened, so bad input never touches the
        // database.
        if (!DeliveryProvider.IsValid(provider))
        {
            throw new ArgumentException("Gecersiz saglayici: " + provider, nameof(provider));
        }

        if (string.IsNullOrWhiteSpace(externalNo))
        {
            throw new ArgumentException(
                "Siparis numarasi bos olamaz.", nameof(externalNo));
        }

        // The existence check and the inserts share one transaction, so the order row and all its
        // lines are committed together or not at all.
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Ayni platform siparisi iki kez alinmaz: kayit zaten varsa yeni
        // siparis uretilmez, mevcut kaydin kimligi doner.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT id FROM delivery_order
WHERE provider = $p AND external_no = $n COLLATE NOCASE
""";
            command.Parameters.AddWithValue("$p", provider);
            command.Parameters.AddWithValue("$n", externalNo.Trim());

            if (command.ExecuteScalar() is long existing)
            {
                // Nothing was written on this path; committing only closes the transaction before
                // the existing id is returned with Created false.
                transaction.Commit();
                return (existing, false);
            }
        }

        // Timestamps are stored as round-trip "O" strings; Orders parses them back with
        // RoundtripKind so the UTC kind survives.
        var now = DateTime.UtcNow.ToString("O");
        long orderId;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO delivery_order (provider, external_no, status, customer_name,
    customer_note, total_cents, raw_json, ordered_at, created_at, updated_at)
VALUES ($p, $n, $s, $cn, $note, $total, $raw, $ordered, $at, $at);
SELECT last_insert_rowid();
""";
            command.Parameters.AddWithValue("$p", provider);
            command.Parameters.AddWithValue("$n", externalNo.Trim());
            // New orders always start in status "yeni", which Orders, OpenCount and MapProduct
            // count as open.
            command.Parameters.AddWithValue("$s", "yeni");
            command.Parameters.AddWithValue(
                "$cn", (object?)customerName ?? DBNull.Value);
            command.Parameters.AddWithValue(
                "$note", (object?)customerNote ?? DBNull.Value);
            // The stored total is the sum of Quantity.LineTotal over the lines, worked out once at
            // intake; an empty line list gives 0.
            command.Parameters.AddWithValue(
                "$total", lines.Sum(line => Quantity.LineTotal(line.UnitPriceCents, line.QuantityMilli)));
            command.Parameters.AddWithValue(
                "$raw", (object?)rawJson ?? DBNull.Value);
            command.Parameters.AddWithValue(
                "$ordered", orderedAt is null ? DBNull.Value : orderedAt.Value.ToString("O"));
            command.Parameters.AddWithValue("$at", now);
            // The second statement returns the new rowid, which ExecuteScalar reads as the order
            // id for the line inserts.
            orderId = Convert.ToInt64(command.ExecuteScalar());
        }

        var index = 0;
        foreach (var line in lines)
        {
            // Lines without a code get no product. Otherwise the product is fixed now, and later
            // mappings only reach this line while the order is still open.
            long? productId = string.IsNullOrWhiteSpace(line.Code)
                ? null
                : ResolveProduct(connection, transaction, provider, line.Code!);

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO delivery_order_line (order_id, external_code, name,
    quantity_milli, unit_price_cents, product_id, line_no)
VALUES ($o, $c, $n, $q, $u, $pid, $ln)
""";
            command.Parameters.AddWithValue("$o", orderId);
            command.Parameters.AddWithValue("$c", (object?)line.Code ?? DBNull.Value);
            command.Parameters.AddWithValue("$n", line.Name);
            command.Parameters.AddWithValue("$q", line.QuantityMilli);
            command.Parameters.AddWithValue("$u", line.UnitPriceCents);
            command.Parameters.AddWithValue("$pid", (object?)productId ?? DBNull.Value);
            // line_no keeps the input order; Lines sorts by it, with id as the tiebreaker.
            command.Parameters.AddWithValue("$ln", index++);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return (orderId, true);
    }

    // Kod once bu platform icin ogrenilmis eslemeye, sonra urun barkoduna bakilir.
    private static long? ResolveProduct(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string provider,
        string code)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A mapping learned for this provider wins; otherwise the code is tried as a product
        // barcode. If both subqueries are empty, COALESCE yields NULL.
        command.CommandText = """
SELECT COALESCE(
    (SELECT product_id FROM delivery_product_map
      WHERE provider = $p AND external_code = $c COLLATE NOCASE),
    (SELECT id FROM product WHERE barcode = $c COLLATE NOCASE LIMIT 1)
)
""";
        command.Parameters.AddWithValue("$p", provider);
        command.Parameters.AddWithValue("$c", code.Trim());
        // A NULL result arrives as DBNull, which fails the long pattern and becomes null.
        return command.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>
    /// Platform kodunu urunle eslestirir ve o kodu bekleyen siparis satirlarini
    /// baglar. Siparis satirinin urunu ALIM ANINDA baglanir; sonradan yapilan
    /// eslestirme eskileri etkilemez. Iade gecmisi boyle korunur.
    /// </summary>
    public void MapProduct(string provider, string externalCode, long productId)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // One mapping per provider and code: a repeat call replaces only product_id and leaves
            // the first created_at.
            command.CommandText = """
INSERT INTO delivery_product_map (provider, external_code, product_id, created_at)
VALUES ($p, $c, $pid, $at)
ON CONFLICT(provider, external_code) DO UPDATE SET product_id = excluded.product_id
""";
            command.Parameters.AddWithValue("$p", provider);
            command.Parameters.AddWithValue("$c", externalCode.Trim());
            command.Parameters.AddWithValue("$pid", productId);
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        // Yalnizca acik siparislerdeki bagsiz satirlar baglanir; tamamlanmis ve
        // iptal edilmis siparisler oldugu gibi kalir (fatura-gecmis disiplini).
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The code match ignores case. Lines that already have a product are skipped, so an
            // earlier link is never overwritten.
            command.CommandText = """
UPDATE delivery_order_line SET product_id = $pid
WHERE external_code = $c COLLATE NOCASE
  AND product_id IS NULL
  AND order_id IN (SELECT id FROM delivery_order
                    WHERE provider = $p AND status IN ('yeni', 'hazirlaniyor'))
""";
            command.Parameters.AddWithValue("$pid", productId);
            command.Parameters.AddWithValue("$c", externalCode.Trim());
            command.Parameters.AddWithValue("$p", provider);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>Listelenen siparisler. onlyOpen yalnizca acik olanlar icindir.</summary>
    public List<DeliveryOrder> Orders(bool onlyOpen = false, int limit = 100)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // When $o is 0 the status test is bypassed and every order qualifies. Newest ids come
        // first, capped by $l.
        command.CommandText = """
SELECT id, provider, external_no, status, customer_name, customer_note,
       total_cents, sale_id, ordered_at, created_at, raw_json
FROM delivery_order
WHERE ($o = 0 OR status IN ('yeni', 'hazirlaniyor'))
ORDER BY id DESC LIMIT $l
""";
        command.Parameters.AddWithValue("$o", onlyOpen ? 1 : 0);
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<DeliveryOrder>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new DeliveryOrder(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt64(6),
                reader.IsDBNull(7) ? null : reader.GetInt64(7),
                reader.IsDBNull(8)
                    ? null
                    : DateTime.Parse(reader.GetString(8), null,
                        System.Globalization.DateTimeStyles.RoundtripKind),
                DateTime.Parse(reader.GetString(9), null,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                reader.IsDBNull(10) ? null : reader.GetString(10)));
        }

        return rows;
    }

    /// <summary>
    /// Reads all orders through Orders with no effective limit and picks the matching id in memory;
    /// an unknown id gives null.
    /// </summary>
    public DeliveryOrder? Find(long id)
        => Orders(false, int.MaxValue).FirstOrDefault(order => order.Id == id);

    public List<DeliveryLine> Lines(long orderId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // LEFT JOIN keeps unlinked lines; their product name and barcode come back null.
        command.CommandText = """
SELECT l.id, l.order_id, l.external_code, l.name, l.quantity_milli,
       l.unit_price_cents, l.product_id, p.name, p.barcode
FROM delivery_order_line l
LEFT JOIN product p ON p.id = l.product_id
WHERE l.order_id = $o
ORDER BY l.line_no, l.id
""";
        command.Parameters.AddWithValue("$o", orderId);

        var rows = new List<DeliveryLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new DeliveryLine(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetInt64(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8)));
        }

        return rows;
    }

    /// <summary>
    /// Any status that passes DeliveryOrderStatus.IsValid may be set, but once an order is
    /// "tamamlandi" this method no longer changes it.
    /// </summary>
    public void SetStatus(long orderId, string status, long? saleId = null)
    {
        if (!DeliveryOrderStatus.IsValid(status))
        {
            throw new ArgumentException("Gecersiz siparis durumu: " + status, nameof(status));
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE delivery_order
SET status = $s,
    sale_id = COALESCE($sale, sale_id),
    updated_at = $at
WHERE id = $id AND status <> 'tamamlandi'
""";
        command.Parameters.AddWithValue("$s", status);
        command.Parameters.AddWithValue("$sale", (object?)saleId ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", orderId);

        // Zero affected rows covers both an unknown id and a completed order, which is why one
        // message names both.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException(
                "Siparis bulunamadi ya da zaten tamamlanmis. Tamamlanmis siparis " +
                "geri alinmaz; duzeltme iade ile yapilir.");
        }
    }

    /// <summary>
    /// Stok degisen ve gonderilmemis urunler; urunun guncel durumu gonderilir.
    /// Barkodu olmayan urunler gonderilemez; kuyrukta kalirlar.
    /// </summary>
    public List<(long ProductId, string Barcode, long PriceCents, long StockMilli)>
        PendingStockUpdates(int limit = 1000)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Only active products with a non-blank barcode are returned, oldest queue entry first.
        // Other products stay queued and appear again once they qualify.
        command.CommandText = """
SELECT q.product_id, p.barcode, p.price_cents, p.stock_milli
FROM delivery_stock_queue q
JOIN product p ON p.id = q.product_id
WHERE p.barcode IS NOT NULL AND TRIM(p.barcode) <> ''
  AND p.is_active = 1
ORDER BY q.queued_at
LIMIT $l
""";
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<(long, string, long, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetInt64(0), reader.GetString(1),
                      reader.GetInt64(2), reader.GetInt64(3)));
        }

        return rows;
    }

    /// <summary>
    /// Gonderilen satirlari kuyruktan siler; gonderildikten sonra fiyati ya da stogu
    /// degisen urun kuyrukta kalir.
    /// </summary>
    public void ClearStockQueue(IReadOnlyCollection<(long ProductId, long PriceCents, long StockMilli)> sent)
    {
        // An empty batch returns before any connection is opened.
        if (sent.Count == 0)
        {
            return;
        }

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Each tuple is the price and stock that were sent. The queue entry is deleted only if the
        // product still has exactly those values. For example, if stock 5000 was sent but a sale
        // has since left 4000, the entry stays and is sent again.
        foreach (var (id, priceCents, stockMilli) in sent)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
DELETE FROM delivery_stock_queue
WHERE product_id = $id
  AND EXISTS (SELECT 1 FROM product
               WHERE id = $id AND price_cents = $pc AND stock_milli = $sm)
""";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$pc", priceCents);
            command.Parameters.AddWithValue("$sm", stockMilli);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>Gonderilmemis (ama gonderilebilir - barkodlu) stok degisimi sayisi.</summary>
    public int StockQueueCount()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Uses the same filter as PendingStockUpdates but without its limit, so the count can
        // exceed what one batch returns.
        command.CommandText = """
SELECT COUNT(*) FROM delivery_stock_queue q
JOIN product p ON p.id = q.product_id
WHERE p.barcode IS NOT NULL AND TRIM(p.barcode) <> '' AND p.is_active = 1
""";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public int OpenCount()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Open means "yeni" or "hazirlaniyor", the same set used by Orders when onlyOpen is set
        // and by MapProduct.
        command.CommandText =
            "SELECT COUNT(*) FROM delivery_order WHERE status IN ('yeni', 'hazirlaniyor')";
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
