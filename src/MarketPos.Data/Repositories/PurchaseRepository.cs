/*
 * Persists purchase invoices and their side effects in one SQLite transaction, and reads headers,
 * lines and period totals back. Save recalculates the invoice and inserts the header to get its
 * id. For each line it inserts the detail row and calls ApplyStockAndPrice, which updates stock,
 * batches, cost basis and, when needed, sale price, price history and label queue. It then books
 * the supplier balance and the audit row before committing. Every helper attaches its commands to
 * the same transaction, so a throw before Commit leaves nothing written, while the read methods
 * share ListSelect and MapHeader by column position.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Reads and writes alis (purchase) invoices. Saving one raises stock, refreshes the current
/// cost, and — when the clerk keyed a new sale price — enters that price in the price history
/// and the label queue.
///
/// One header + its detail lines, one transaction. Whatever happens after the header insert
/// raises, the whole invoice goes away with it.
/// </summary>
public sealed class PurchaseRepository
{
    /// <summary>
    /// Column order here is exactly what MapHeader reads by position. The LEFT JOIN keeps invoices
    /// whose supplier_id is null or matches no customer row, giving them a null supplier name.
    /// created_at is selected at position 12 but not mapped.
    /// </summary>
    private const string ListSelect = @"SELECT p.id, p.supplier_id, c.name, p.kind, p.document_no, p.document_date,
       p.subtotal_cents, p.discount_cents, p.vat_cents, p.total_cents, p.paid_cents,
       p.note, p.created_at, p.vat_included
FROM purchase p LEFT JOIN customer c ON c.id = p.supplier_id";

    private readonly Database _database;

    /// <summary>
    /// Holds only the Database; each public method opens and disposes its own connection.
    /// </summary>
    public PurchaseRepository(Database database) => _database = database;

    /// <summary>Cost-basis method.</summary>
    public CostMethod Method { get; set; }

    /// <summary>
    /// Returns the new row id, which is also stored in purchase.Id before any line is processed
    /// because stock movements and batch entries reference it. Line, stock, price, balance and
    /// audit writes happen in that order inside one transaction. An exception from any step
    /// propagates, and the transaction is disposed without Commit, so the invoice rolls back as a
    /// whole.
    /// </summary>
    public long Save(Purchase purchase)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        // Totals are recomputed before binding so the stored subtotal, VAT and total, and the
        // remaining amount ApplySupplierBalance uses later, agree with the current lines.
        purchase.Recalculate();

        // The INSERT and last_insert_rowid() share one command text, so ExecuteScalar returns the
        // id of the header just inserted on this connection.
        const string invoiceSql = @"INSERT INTO purchase (supplier_id, kind, document_no, document_date, vat_included,
    subtotal_cents, discount_cents, vat_cents, total_cents, paid_cents, note,
    terminal_id, user_id, user_name, created_at)
VALUES ($supplier, $kind, $docNo, $docDate, $vatIncluded, $subtotal, $discount,
    $vat, $total, $paid, $note, $terminal, $userId, $userName, $at);
SELECT last_insert_rowid();";

        long id;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = invoiceSql;
            command.Parameters.AddWithValue("$supplier", (object?)purchase.SupplierId ?? DBNull.Value);
            command.Parameters.AddWithValue("$kind", (int)purchase.Kind);
            command.Parameters.AddWithValue("$docNo", (object?)purchase.DocumentNo ?? DBNull.Value);
            // The document date is stored date-only as text; MapHeader parses it back with
            // DateTime.Parse.
            command.Parameters.AddWithValue("$docDate", purchase.DocumentDate.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("$vatIncluded", purchase.VatIncluded ? 1 : 0);
            command.Parameters.AddWithValue("$subtotal", purchase.SubtotalCents);
            command.Parameters.AddWithValue("$discount", purchase.DiscountCents);
            command.Parameters.AddWithValue("$vat", purchase.VatCents);
            command.Parameters.AddWithValue("$total", purchase.TotalCents);
            command.Parameters.AddWithValue("$paid", purchase.PaidCents);
            command.Parameters.AddWithValue("$note", (object?)purchase.Note ?? DBNull.Value);
            command.Parameters.AddWithValue("$terminal", purchase.TerminalId);
            command.Parameters.AddWithValue("$userId", (object?)purchase.UserId ?? DBNull.Value);
            command.Parameters.AddWithValue("$userName", (object?)purchase.UserName ?? DBNull.Value);
            // created_at is UTC in round-trip format, the same text that List and Summary compare
            // their range bounds against.
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            id = Convert.ToInt64(command.ExecuteScalar());
            purchase.Id = id;
        }

        // line_no is 1-based and follows the order of purchase.Lines, which is the order Lines
        // later sorts by.
        var lineNo = 0;
        foreach (var line in purchase.Lines)
        {
            lineNo++;
            const string lineSql = @"INSERT INTO purchase_line (purchase_id, product_id, name, barcode, unit,
    quantity_milli, cost_cents, discount_percent, vat_rate, sale_price_cents, line_no,
    batch_no, expiry_date)
VALUES ($purchase, $product, $name, $barcode, $unit, $quantity, $cost,
    $discount, $vat, $salePrice, $lineNo, $batchNo, $expiry)";

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = lineSql;
                command.Parameters.AddWithValue("$purchase", id);
                command.Parameters.AddWithValue("$product", line.ProductId);
                command.Parameters.AddWithValue("$name", line.Name);
                command.Parameters.AddWithValue("$barcode", (object?)line.Barcode ?? DBNull.Value);
                command.Parameters.AddWithValue("$unit", (int)line.Unit);
                command.Parameters.AddWithValue("$quantity", line.QuantityMilli);
                command.Parameters.AddWithValue("$cost", line.CostCents);
                command.Parameters.AddWithValue("$discount", line.DiscountPercent);
                command.Parameters.AddWithValue("$vat", line.VatRate);
                // A missing sale price stays NULL, so a reloaded line still carries no keyed price
                // and ApplyStockAndPrice would skip the price step for it.
                command.Parameters.AddWithValue("$salePrice", line.SalePriceCents ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$lineNo", lineNo);
                command.Parameters.AddWithValue("$batchNo", (object?)line.BatchNo ?? DBNull.Value);
                command.Parameters.AddWithValue("$expiry",
                    line.ExpiryDate is { } e ? e.ToString("yyyy-MM-dd") : (object)DBNull.Value);
                command.ExecuteNonQuery();
            }

            // Runs right after each line's insert. Each call rereads the product row inside the
            // same transaction, so two lines for one product see each other's changes. For
            // example, the second line's price check compares against the price the first line
            // just set.
            ApplyStockAndPrice(connection, transaction, purchase, line);
        }

        // Runs after all lines. An unknown or non-supplier account therefore still undoes the
        // line, stock and price writes already made.
        ApplySupplierBalance(connection, transaction, purchase);
        WriteAudit(connection, transaction, purchase);
        transaction.Commit();
        return id;
    }

    /// <summary>Writes the audit entry for a saved purchase or supplier return.</summary>
    private static void WriteAudit(SqliteConnection connection, SqliteTransaction transaction, Purchase purchase)
    {
        // The action text depends only on Kind: returns log "alis.iade" and every other kind
        // "alis.kaydet". The new value is the formatted invoice total, not the remaining amount.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO audit_log (at, user_id, user_name, terminal_id, action, entity,
    entity_id, new_value)
VALUES ($at, $uid, $uname, $terminal, $action, 'purchase', $id, $value)";
        command.Parameters.AddWithValue("$action", purchase.Kind == PurchaseKind.Return ? "alis.iade" : "alis.kaydet");
        command.Parameters.AddWithValue("$id", purchase.Id);
        command.Parameters.AddWithValue("$value", Money.Format(purchase.TotalCents));
        command.Parameters.AddWithValue("$uid", (object?)purchase.UserId ?? DBNull.Value);
        command.Parameters.AddWithValue("$uname", (object?)purchase.UserName ?? DBNull.Value);
        command.Parameters.AddWithValue("$terminal", purchase.TerminalId);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Books the unpaid part of the invoice on the supplier's account: a purchase adds it to
    /// the balance as debt, a return to the supplier takes it off again.
    ///
    /// A fully paid invoice changes nothing.
    /// </summary>
    private static void ApplySupplierBalance(SqliteConnection connection, SqliteTransaction transaction,
        Purchase purchase)
    {
        // Invoices without a supplier skip balance booking entirely.
        if (purchase.SupplierId is not { } supplierId) return;

        long balance;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT balance_cents, kind FROM customer WHERE id = $id";
            command.Parameters.AddWithValue("$id", supplierId);
            using var reader = command.ExecuteReader();
            // The account is validated before the zero-remaining check. Even a fully paid invoice
            // therefore throws and rolls back if the id is unknown or belongs to a party that is
            // not a supplier.
            if (!reader.Read())
                throw new InvalidOperationException($"Tedarikci {supplierId} bulunamadi.");
            balance = reader.GetInt64(0);
            if ((PartyKind)reader.GetInt32(1) != PartyKind.Supplier)
                throw new InvalidOperationException(
                    $"Cari {supplierId} tedarikci degil; alis faturasina baglanamaz.");
        }

        var owed = purchase.RemainingCents;
        if (owed == 0L) return;

        // The row kind carries the direction, while amount_cents stays RemainingCents. Example:
        // balance 10000 and a purchase totalling 5000 with 2000 paid give owed 3000, a 'borc' row
        // and balance 13000. The same figures on a return give a 'tahsilat' row and balance 7000.
        var kind = purchase.Kind == PurchaseKind.Return ? "tahsilat" : "borc";
        balance += kind == "borc" ? owed : -owed;
        var now = DateTime.UtcNow.ToString("O");
        // Without a document number, the note falls back to '#' plus the id Save just assigned.
        var note = ("Alis faturasi " + (purchase.DocumentNo ?? "#" + purchase.Id)).Trim();

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO customer_transaction (customer_id, kind, amount_cents, balance_cents,
    sale_id, note, user_id, user_name, terminal_id, created_at)
VALUES ($c, $kind, $amount, $balance, NULL, $note, $uid, $uname, $terminal, $at)";
            command.Parameters.AddWithValue("$c", supplierId);
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$amount", owed);
            // balance_cents records the running balance after this entry, the same value written
            // to the customer row below.
            command.Parameters.AddWithValue("$balance", balance);
            command.Parameters.AddWithValue("$note", note);
            command.Parameters.AddWithValue("$uid", (object?)purchase.UserId ?? DBNull.Value);
            command.Parameters.AddWithValue("$uname", (object?)purchase.UserName ?? DBNull.Value);
            command.Parameters.AddWithValue("$terminal", purchase.TerminalId);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }

        using var balanceCommand = connection.CreateCommand();
        balanceCommand.Transaction = transaction;
        balanceCommand.CommandText =
            "UPDATE customer SET balance_cents = $b, updated_at = $at WHERE id = $id";
        balanceCommand.Parameters.AddWithValue("$b", balance);
        balanceCommand.Parameters.AddWithValue("$at", now);
        balanceCommand.Parameters.AddWithValue("$id", supplierId);
        // Any affected count other than one throws, which rolls back the whole invoice, including
        // its ledger row.
        if (balanceCommand.ExecuteNonQuery() != 1)
            throw new InvalidOperationException($"Tedarikci {supplierId} bakiyesi guncellenemedi.");
    }

    /// <summary>
    /// Raises stock (a return lowers it), refreshes the cost, and — only when the
    /// clerk actually keyed a different one — enters a new sale price with label.
    /// </summary>
    private void ApplyStockAndPrice(SqliteConnection connection, SqliteTransaction transaction,
        Purchase purchase, PurchaseLine line)
    {
        // These hold the product state before this line. priceCents decides whether the keyed
        // price is new and becomes the label's old price, and costBasis feeds the average-cost
        // blend.
        bool tracksStock;
        long stockMilli, priceCents, costBasis;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT tracks_stock, stock_milli, price_cents, cost_basis_milli FROM product WHERE id = $id";
            command.Parameters.AddWithValue("$id", line.ProductId);
            using var reader = command.ExecuteReader();
            // A missing product throws inside the transaction, so the header and earlier lines are
            // discarded too.
            if (!reader.Read())
                throw new InvalidOperationException(
                    $"Alis satirindaki urun bulunamadi (urun {line.ProductId}, '{line.Name}').");
            // Only a stored 1 counts as tracked. Any other value skips the stock, movement and
            // batch steps, but cost and price are still updated.
            tracksStock = reader.GetInt32(0) == 1;
            stockMilli = reader.GetInt64(1);
            priceCents = reader.GetInt64(2);
            costBasis = reader.GetInt64(3);
        }

        // Returns take stock out, so the quantity is negated. For example, a return with
        // QuantityMilli 2500 on stock_milli 10000 leaves 7500.
        var signed = purchase.Kind == PurchaseKind.Return ? -line.QuantityMilli : line.QuantityMilli;

        if (tracksStock)
        {
            // The new stock is computed from the value read above and written as an absolute
            // value, not incremented in SQL.
            stockMilli += signed;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "UPDATE product SET stock_milli = $s WHERE id = $id";
                command.Parameters.AddWithValue("$s", stockMilli);
                command.Parameters.AddWithValue("$id", line.ProductId);
                RequireSingleRow(command, "stok guncellemesi", line.ProductId);
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"INSERT INTO stock_movement (product_id, kind, quantity_milli, balance_milli,
    reference, note, created_at)
VALUES ($product, $kind, $quantity, $balance, $reference, $note, $at)";
                command.Parameters.AddWithValue("$product", line.ProductId);
                command.Parameters.AddWithValue("$kind", purchase.Kind == PurchaseKind.Return ? "alis_iade" : "alis");
                command.Parameters.AddWithValue("$quantity", signed);
                // balance_milli is the stock after this movement, so successive movement rows read
                // as a running ledger.
                command.Parameters.AddWithValue("$balance", stockMilli);
                command.Parameters.AddWithValue("$reference", $"alis:{purchase.Id}");
                command.Parameters.AddWithValue("$note", (object?)purchase.DocumentNo ?? DBNull.Value);
                command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
                // Returns draw batches down through ConsumeFefo by the unsigned quantity.
                // Purchases record a batch only when a batch number or expiry date was given;
                // otherwise the stock rises with no batch row.
                if (purchase.Kind == PurchaseKind.Return)
                    ProductBatchLedger.ConsumeFefo(connection, transaction, line.ProductId,
                        line.QuantityMilli);
                else if (line.BatchNo != null || line.ExpiryDate != null)
                    ProductBatchLedger.Add(connection, transaction, line.ProductId, line.BatchNo,
                        line.ExpiryDate, line.QuantityMilli, purchase.Id, purchase.DocumentDate);
            }
        }

        // Average cost blends the new delivery into the stock held before it; otherwise the
        // line's own net cost becomes the cost basis.
        if (!line.KeepCostBasis)
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"UPDATE product SET purchase_price_cents = $c, cost_basis_milli = $basis,
    -- Maliyeti ALIS FATURASI yazdi. Kurus-alti hassasiyet
    -- burada dogar; satirda bu kaynak gorunsun.
    cost_source = 'alis',
    updated_at = $at WHERE id = $id";
            // stockMilli - signed recovers the stock held before this line. Averaging applies only
            // to tracked, non-return lines; returns and untracked products take the line's own net
            // cost over its quantity. When KeepCostBasis is set, this whole update is skipped and
            // both cost columns keep their old values.
            var basis = Method == CostMethod.Average && purchase.Kind != PurchaseKind.Return && tracksStock
                ? Quantity.AverageCostBasis(stockMilli - signed, costBasis, line.QuantityMilli, line.NetCents)
                : Quantity.CostBasis(line.NetCents, line.QuantityMilli);
            command.Parameters.AddWithValue("$basis", basis);
            // purchase_price_cents stays in display cents for every display reader.
            command.Parameters.AddWithValue("$c", Quantity.CostToDisplayCents(basis));
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", line.ProductId);
            RequireSingleRow(command, "alis fiyati guncellemesi", line.ProductId);
        }

        // No keyed price, or one equal to the price read above, ends here with no price change,
        // history row or label. Example: with a current price of 1250, keying 1250 returns here,
        // while keying 1400 continues.
        if (line.SalePriceCents is not { } newPrice || newPrice == priceCents) return;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE product SET price_cents = $p WHERE id = $id";
            command.Parameters.AddWithValue("$p", newPrice);
            command.Parameters.AddWithValue("$id", line.ProductId);
            RequireSingleRow(command, "satis fiyati guncellemesi", line.ProductId);
        }

        // The history row and the label entry share one timestamp.
        var now = DateTime.UtcNow.ToString("O");
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO price_history (product_id, price_cents, valid_from, user_id, note)
VALUES ($p, $price, $at, $user, $note)";
            command.Parameters.AddWithValue("$p", line.ProductId);
            command.Parameters.AddWithValue("$price", newPrice);
            command.Parameters.AddWithValue("$at", now);
            command.Parameters.AddWithValue("$user", (object?)purchase.UserId ?? DBNull.Value);
            // With a null document number the concatenation leaves a trailing space, and Trim
            // removes it, so the note reads just "Alis faturasi".
            command.Parameters.AddWithValue("$note", ("Alis faturasi " + purchase.DocumentNo).Trim());
            command.ExecuteNonQuery();
        }

        // The upsert keeps one label row per product. Example: price 100 queued to 120 and not yet
        // printed, then a new invoice keys 130: old_price stays 100 and new_price becomes 130. Had
        // the 120 label been printed, old_price would become 120. In both cases printed_at resets
        // to NULL and queued_at moves to now.
        using var labelCommand = connection.CreateCommand();
        labelCommand.Transaction = transaction;
        labelCommand.CommandText = @"INSERT INTO label_queue (product_id, old_price, new_price, queued_at, printed_at)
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
        labelCommand.Parameters.AddWithValue("$p", line.ProductId);
        // $old applies only when the product has no queued row yet; on conflict, the CASE above
        // picks old_price instead.
        labelCommand.Parameters.AddWithValue("$old", priceCents);
        labelCommand.Parameters.AddWithValue("$new", newPrice);
        labelCommand.Parameters.AddWithValue("$at", now);
        labelCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the command and throws unless exactly one row was affected. The message names the
    /// product and the step, and the exception unwinds the caller's transaction.
    /// </summary>
    private static void RequireSingleRow(SqliteCommand command, string what, long productId)
    {
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException($"Urun {productId} icin {what} uygulanamadi.");
    }

    /// <summary>
    /// Loads the header only, with no lines; callers that need them call Lines(id). Returns null
    /// when no row has this id.
    /// </summary>
    public Purchase? FindById(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = ListSelect + " WHERE p.id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapHeader(reader) : null;
    }

    /// <summary>
    /// Filters created_at over a half-open range, from inclusive and to exclusive, compared as text
    /// against the round-trip strings Save writes. Results run newest first and stop at limit rows.
    /// The supplier condition is appended, and its parameter bound, only when supplierId is given.
    /// </summary>
    public List<Purchase> List(DateTime fromUtc, DateTime toUtc, long? supplierId = null, int limit = 200)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        var filter = supplierId == null ? "" : " AND p.supplier_id = $supplier";
        command.CommandText =
            $@"{ListSelect}
WHERE p.created_at >= $from AND p.created_at < $to{filter}
ORDER BY p.created_at DESC LIMIT $l";
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        command.Parameters.AddWithValue("$l", limit);
        if (supplierId != null) command.Parameters.AddWithValue("$supplier", supplierId.Value);

        var list = new List<Purchase>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            list.Add(MapHeader(reader));
        return list;
    }

    /// <summary>
    /// Reads by position in ListSelect order and skips column 12. DocumentDate parsing accepts the
    /// yyyy-MM-dd text Save writes.
    /// </summary>
    private static Purchase MapHeader(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        SupplierId = r.IsDBNull(1) ? null : r.GetInt64(1),
        SupplierName = r.IsDBNull(2) ? null : r.GetString(2),
        Kind = (PurchaseKind)r.GetInt32(3),
        DocumentNo = r.IsDBNull(4) ? null : r.GetString(4),
        DocumentDate = DateTime.Parse(r.GetString(5)),
        SubtotalCents = r.GetInt64(6),
        DiscountCents = r.GetInt64(7),
        VatCents = r.GetInt64(8),
        TotalCents = r.GetInt64(9),
        PaidCents = r.GetInt64(10),
        Note = r.IsDBNull(11) ? null : r.GetString(11),
        VatIncluded = r.GetInt32(13) == 1,
        // TerminalId isn't selected for the header.
        TerminalId = ""
    };

    /// <summary>
    /// Returns a purchase's lines in saved line_no order, or an empty list for an unknown id.
    /// CostIsVatIncluded comes from the header's vat_included through the join, so every line of
    /// one invoice carries the same flag.
    /// </summary>
    public List<PurchaseLine> Lines(long purchaseId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT l.product_id, l.name, l.barcode, l.unit, l.quantity_milli, l.cost_cents,
       l.discount_percent, l.vat_rate, l.sale_price_cents, p.vat_included,
       l.batch_no, l.expiry_date
FROM purchase_line l JOIN purchase p ON p.id = l.purchase_id
WHERE l.purchase_id = $id ORDER BY l.line_no";
        command.Parameters.AddWithValue("$id", purchaseId);

        var lines = new List<PurchaseLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            lines.Add(new PurchaseLine
            {
                ProductId = reader.GetInt64(0),
                Name = reader.GetString(1),
                Barcode = reader.IsDBNull(2) ? null : reader.GetString(2),
                Unit = (Unit)reader.GetInt32(3),
                QuantityMilli = reader.GetInt64(4),
                CostCents = reader.GetInt64(5),
                DiscountPercent = reader.GetInt32(6),
                VatRate = reader.GetInt32(7),
                SalePriceCents = reader.IsDBNull(8) ? null : reader.GetInt64(8),
                CostIsVatIncluded = reader.GetInt32(9) == 1,
                BatchNo = reader.IsDBNull(10) ? null : reader.GetString(10),
                ExpiryDate = reader.IsDBNull(11) ? null : DateTime.Parse(reader.GetString(11))
            });
        return lines;
    }

    /// <summary>Count and signed total (positive = alis, negative iade) for the period.</summary>
    public (int Count, long TotalCents) Summary(DateTime fromUtc, DateTime toUtc, long? supplierId = null)
    {
        // Rows of kind 0 add their total and every other kind subtracts it. Example: totals of
        // 5000 with kind 0 and 1500 with kind 1 give (2, 3500). COALESCE turns an empty period's
        // NULL sum into 0, and the (0, 0) fallback covers a missing result row.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The supplier condition is appended, and its parameter bound, only when a supplier id is
        // given, the same way List does it.
        var filter = supplierId == null ? "" : " AND supplier_id = $supplier";
        command.CommandText =
            "SELECT COUNT(*), COALESCE(SUM(CASE WHEN kind = 0 THEN total_cents ELSE -total_cents END), 0)\r\n" +
            "FROM purchase WHERE created_at >= $from AND created_at < $to" + filter;
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        if (supplierId != null) command.Parameters.AddWithValue("$supplier", supplierId.Value);
        using var reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetInt32(0), reader.GetInt64(1)) : (0, 0);
    }
}
