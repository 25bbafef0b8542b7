/*
 * Stores purchase orders and their lines in SQLite and reads them back. Create inserts an open
 * order (status 0) and returns its id. SetLine and RemoveLine then edit that order's lines, and
 * Lines, List and Find read orders and lines back. Close, Cancel and SetSupplier change the header
 * only while the status is still 0, and throw when no row matches. Every method opens and disposes
 * its own connection from Database, so calls share nothing but the database itself. Suggestions
 * works out reorder quantities from stock levels and then loads each matching product.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

public sealed class PurchaseOrderRepository
{
    /// <summary>
    /// The only state; each method opens a fresh connection from it.
    /// </summary>
    private readonly Database _database;

    public PurchaseOrderRepository(Database database)
    {
        _database = database;
    }

    // Siparis acar. Id doner; satirlar SetLine ile eklenir.
    public long Create(long? supplierId, string? note, DateTime? expectedAt,
        string terminalId, long? userId, string? userName)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The insert and last_insert_rowid run on the same connection, so the returned id is this
        // order's row id.
        command.CommandText = """
            INSERT INTO purchase_order (supplier_id, status, note, expected_at,
                terminal_id, user_id, user_name, created_at)
            VALUES ($supplier, 0, $note, $expected, $terminal, $uid, $uname, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$supplier", supplierId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        // Only the date part is stored, so any time of day in expectedAt is dropped.
        command.Parameters.AddWithValue("$expected", expectedAt?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$terminal", terminalId);
        command.Parameters.AddWithValue("$uid", userId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$uname", userName ?? (object)DBNull.Value);
        // Round-trip "O" format in UTC; List parses created_at back with RoundtripKind, and these
        // ISO strings sort chronologically for its ORDER BY.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void SetLine(long orderId, Product product, long quantityMilli, long costCents)
    {
        // Zero or negative quantities are rejected; lines are taken out with RemoveLine, not by
        // setting them to zero.
        if (quantityMilli <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantityMilli), "Miktar sifirdan buyuk olmali.");
        }
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO purchase_order_line
                (order_id, product_id, name, barcode, unit, quantity_milli, cost_cents, line_no)
            VALUES ($order, $product, $name, $barcode, $unit, $quantity, $cost,
                (SELECT COALESCE(MAX(line_no), 0) + 1 FROM purchase_order_line WHERE order_id = $order))
            ON CONFLICT(order_id, product_id) DO UPDATE SET
                quantity_milli = excluded.quantity_milli,
                cost_cents = excluded.cost_cents
            """;
        command.Parameters.AddWithValue("$order", orderId);
        command.Parameters.AddWithValue("$product", product.Id);
        command.Parameters.AddWithValue("$name", product.Name);
        command.Parameters.AddWithValue("$barcode", product.Barcode ?? (object)DBNull.Value);
        // Unit is stored as its integer value; Lines casts it back the same way.
        command.Parameters.AddWithValue("$unit", (int)product.Unit);
        command.Parameters.AddWithValue("$quantity", quantityMilli);
        command.Parameters.AddWithValue("$cost", costCents);
        command.ExecuteNonQuery();
    }

    public void RemoveLine(long orderId, long productId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Removing a line leaves a gap in line_no; SetLine still numbers the next line from the
        // highest remaining value plus one.
        command.CommandText = "DELETE FROM purchase_order_line WHERE order_id = $order AND product_id = $product";
        command.Parameters.AddWithValue("$order", orderId);
        command.Parameters.AddWithValue("$product", productId);
        command.ExecuteNonQuery();
    }

    public List<PurchaseOrderLine> Lines(long orderId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Rows come back in line_no order, which is the order the products were first added.
        command.CommandText = """
            SELECT id, product_id, name, barcode, unit, quantity_milli, cost_cents, line_no
            FROM purchase_order_line WHERE order_id = $id ORDER BY line_no
            """;
        command.Parameters.AddWithValue("$id", orderId);
        var lines = new List<PurchaseOrderLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            lines.Add(new PurchaseOrderLine(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                (Unit)reader.GetInt32(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt32(7)));
        }
        return lines;
    }

    /// <summary>
    /// Passes no status filter and the id, so List returns at most one row; null when the id does
    /// not exist.
    /// </summary>
    public PurchaseOrder? Find(long id) => List(null, id).FirstOrDefault();

    // Liste. id verilirse sadece o siparis.
    public List<PurchaseOrder> List(OrderStatus? status = null, long? orderId = null, int limit = 100)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The WHERE clause is built only from fixed fragments, while the values stay parameters.
        // With no filters the query returns the newest orders up to limit.
        var filters = new List<string>();
        if (status.HasValue)
        {
            filters.Add("o.status = $status");
            command.Parameters.AddWithValue("$status", (int)status.Value);
        }
        if (orderId.HasValue)
        {
            filters.Add("o.id = $id");
            command.Parameters.AddWithValue("$id", orderId.Value);
        }
        var where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";
        // The supplier name comes from the customer table through a LEFT JOIN, so it is null when
        // no supplier is set or no customer row matches. The two subqueries give the line count
        // and the total in cents.
        command.CommandText = $"""
            SELECT o.id, o.supplier_id, c.name, o.status, o.note, o.expected_at,
                   o.purchase_id, o.user_name, o.created_at, o.closed_at,
                   (SELECT COUNT(*) FROM purchase_order_line l WHERE l.order_id = o.id),
                   (SELECT COALESCE(SUM(
                        CAST(ROUND(1.0 * l.cost_cents * l.quantity_milli / 1000) AS INTEGER)), 0)
                    FROM purchase_order_line l WHERE l.order_id = o.id)
            FROM purchase_order o LEFT JOIN customer c ON c.id = o.supplier_id
            {where}
            ORDER BY o.created_at DESC LIMIT $l
            """;
        command.Parameters.AddWithValue("$l", limit);
        var rows = new List<PurchaseOrder>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PurchaseOrder(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetInt64(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                (OrderStatus)reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                reader.IsDBNull(6) ? null : reader.GetInt64(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                DateTime.Parse(reader.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetInt32(10),
                reader.GetInt64(11)));
        }
        return rows;
    }

    // Acik siparis, mal girisi faturasina baglanip kapatilir. Baska
    // tedarikcinin faturasina baglamaya kod izin vermez.
    public void Close(long orderId, long purchaseId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The update only succeeds if the order is open and the purchase exists with kind 0. If
        // the order has a supplier, it must also equal the purchase's supplier. An order without a
        // supplier accepts a purchase from any supplier. IS compares the two supplier ids with
        // null-aware equality.
        command.CommandText = """
            UPDATE purchase_order SET status = 1, purchase_id = $purchase, closed_at = $at
            WHERE id = $id AND status = 0
              AND EXISTS (
                  SELECT 1 FROM purchase p
                  WHERE p.id = $purchase AND p.kind = 0
                    AND (purchase_order.supplier_id IS NULL
                         OR p.supplier_id IS purchase_order.supplier_id)
              )
            """;
        command.Parameters.AddWithValue("$purchase", purchaseId);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", orderId);
        // Zero affected rows covers every failed condition alike, so the message cannot say which
        // one failed.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Siparis kapatilamadi: zaten kapali olabilir ya da fatura mal girisi degil veya baska bir tedarikciye ait.");
        }
    }

    /// <summary>
    /// Goes through Update with no purchase, so closed_at is also set for a cancellation.
    /// </summary>
    public void Cancel(long orderId) => Update(orderId, OrderStatus.Cancelled, null);

    public void SetSupplier(long orderId, long? supplierId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Passing null clears the supplier. Only open orders can change it, which keeps a closed
        // order's supplier tied to its purchase.
        command.CommandText = "UPDATE purchase_order SET supplier_id = $s WHERE id = $id AND status = 0";
        command.Parameters.AddWithValue("$s", supplierId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", orderId);
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Siparis bulunamadi veya kapanmis.");
        }
    }

    /// <summary>
    /// Shared status change used by Cancel. Like Close, it only moves an order out of status 0, so
    /// calling it on a closed or cancelled order throws.
    /// </summary>
    private void Update(long orderId, OrderStatus status, long? purchaseId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE purchase_order SET status = $status, purchase_id = $purchase, closed_at = $at
            WHERE id = $id AND status = 0
            """;
        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue("$purchase", purchaseId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", orderId);
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Siparis bulunamadi veya zaten kapanmis.");
        }
    }

    // Minimum seviyesinde veya altindaki stoklu urunler: onerilen siparis miktari.
    // Oneri = optimum stok (yoksa minimumun iki kati, max ile sinirli) eksi mevcut stok.
    public List<(Product Product, long SuggestedMilli)> Suggestions(int limit = 100, long? storeId = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // $store selects the per-store levels. When storeId is null, l.store_id = NULL never
        // matches, so the product's own min, max and optimal levels are used. Store values
        // override product values column by column through COALESCE.
        command.CommandText = """
            WITH etkin AS (
                SELECT p.id AS product_id, p.stock_milli AS stock_milli,
                       COALESCE(l.min_stock_milli, p.min_stock_milli) AS min_milli,
                       COALESCE(l.max_stock_milli, p.max_stock_milli) AS max_milli,
                       COALESCE(l.optimal_stock_milli, p.optimal_stock_milli) AS optimal_milli
                FROM product p
                LEFT JOIN product_store_stock_level l
                    ON l.product_id = p.id AND l.store_id = $store
                WHERE p.is_active = 1 AND p.tracks_stock = 1
            )
            SELECT product_id, min_milli, stock_milli, max_milli, optimal_milli
            FROM etkin
            WHERE min_milli > 0 AND stock_milli <= min_milli
            ORDER BY (stock_milli - min_milli) LIMIT $l
            """;
        command.Parameters.AddWithValue("$store", storeId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$l", limit);
        var picks = new List<(long Id, long Suggested)>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var min = reader.GetInt64(1);
                var stock = reader.GetInt64(2);
                var max = reader.GetInt64(3);
                var optimal = reader.GetInt64(4);
                // The target is optimal stock if set, otherwise twice the minimum, capped at max
                // when max is set. For example, min 5000, optimal 0, max 8000 and stock 2000 give
                // a target of 10000, capped to 8000, so 6000 is suggested.
                var target = optimal > 0 ? optimal : min * 2;
                if (max > 0 && target > max)
                {
                    target = max;
                }
                // Clamped at zero: when max is below the current stock, the product is still
                // listed with a suggestion of 0.
                picks.Add((reader.GetInt64(0), Math.Max(0, target - stock)));
            }
        }
        // Products are loaded only after the reader's using block has closed it. A product not
        // found by FindById is left out, so the list can be shorter than the rows read.
        var repository = new ProductRepository(_database);
        var list = new List<(Product, long)>();
        foreach (var (id, suggested) in picks)
        {
            var product = repository.FindById(id);
            if (product != null)
            {
                list.Add((product, suggested));
            }
        }
        return list;
    }
}
