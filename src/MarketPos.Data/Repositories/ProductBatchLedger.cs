/*
 * Records product stock as dated batches in the product_batch table and draws sales down from them
 * in first-expiry-first-out order. Every method runs on a connection and transaction supplied by
 * the caller, so these writes commit or roll back together with the caller's other work. Add
 * inserts a batch, ConsumeFefo reduces the quantity_milli of existing batches, and HasAny tells
 * whether a product has any batch rows at all.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Urun partilerinin (son kullanma tarihli) ic defteri (FEFO/SKT).
/// </summary>
internal static class ProductBatchLedger
{
    internal static void Add(SqliteConnection connection, SqliteTransaction transaction, long productId,
        string? batchNo, DateTime? expiryDate, long quantityMilli, long? purchaseId, DateTime receivedAt)
    {
        // Zero or negative quantities insert no row.
        if (quantityMilli <= 0)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO product_batch (product_id, batch_no, expiry_date, quantity_milli,
    purchase_id, received_at, created_at)
VALUES ($product, $batchNo, $expiry, $quantity, $purchase, $received, $created)";
        command.Parameters.AddWithValue("$product", productId);
        command.Parameters.AddWithValue("$batchNo", (object?)batchNo ?? DBNull.Value);
        // Dates are stored as yyyy-MM-dd text, so string comparison in SQL follows calendar order.
        // A missing expiry date is stored as NULL.
        command.Parameters.AddWithValue("$expiry", expiryDate?.ToString("yyyy-MM-dd") is { } e ? e : DBNull.Value);
        command.Parameters.AddWithValue("$quantity", quantityMilli);
        command.Parameters.AddWithValue("$purchase", (object?)purchaseId ?? DBNull.Value);
        command.Parameters.AddWithValue("$received", receivedAt.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// FEFO: stokta kalan partilerden en yakin SKT'li olandan, sonra tarihsizden,
    /// en eski partiden tuketir. Parti kaydi yoksa hicbir sey yapmaz.
    /// Dusulen toplam miktari doner.
    /// </summary>
    internal static long ConsumeFefo(SqliteConnection connection, SqliteTransaction transaction,
        long productId, long quantityMilli)
    {
        // Returns 0 without reading any batches.
        if (quantityMilli <= 0)
        {
            return 0;
        }

        var batches = new List<(long Id, long Quantity)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Expired batches are skipped. "(expiry_date IS NULL)" evaluates to 0 for dated rows
            // and 1 for undated rows, so dated batches come first, soonest expiry first, then
            // undated ones. Ties are broken by receipt date and id.
            read.CommandText =
                @"SELECT id, quantity_milli FROM product_batch
WHERE product_id = $product AND quantity_milli > 0
    AND (expiry_date IS NULL OR expiry_date >= $today)
ORDER BY (expiry_date IS NULL), expiry_date, received_at, id";
            read.Parameters.AddWithValue("$product", productId);
            // Uses the machine's local date, so a batch expiring today can still be sold today.
            read.Parameters.AddWithValue("$today", DateTime.Today.ToString("yyyy-MM-dd"));
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                batches.Add((reader.GetInt64(0), reader.GetInt64(1)));
            }
        }

        var remaining = quantityMilli;
        long sold = 0;
        foreach (var batch in batches)
        {
            if (remaining <= 0)
            {
                break;
            }

            // Example: asking for 1500 with batches of 1000 and 800 takes 1000, then 500, and
            // returns 1500. If only 1000 were available, the method would return 1000 and the
            // caller would see the shortfall.
            var take = Math.Min(remaining, batch.Quantity);
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE product_batch SET quantity_milli = quantity_milli - $take WHERE id = $id";
            update.Parameters.AddWithValue("$take", take);
            update.Parameters.AddWithValue("$id", batch.Id);
            update.ExecuteNonQuery();
            remaining -= take;
            sold += take;
        }

        return sold;
    }

    internal static bool HasAny(SqliteConnection connection, SqliteTransaction transaction, long productId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM product_batch WHERE product_id = $product)";
        command.Parameters.AddWithValue("$product", productId);
        // Counts rows of any quantity, including empty or expired batches.
        return Convert.ToInt64(command.ExecuteScalar()) == 1;
    }
}
