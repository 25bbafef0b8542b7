/*
 * Reads product batches for display and for stock queries and never writes them. The date filters
 * match ProductBatchLedger: expiry dates are yyyy-MM-dd text compared as strings, and a batch
 * counts as unexpired through its expiry day. Every method opens its own connection. Callers pass
 * localToday, so the reference date is chosen by the caller rather than read from the clock here.
 */
using System.Globalization;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Urun parti/SKT okuma (salt-okunur) — parti kaydi
/// <see cref="ProductBatchLedger"/> uzerinden yazilir, buradan degil.
/// </summary>
public sealed class ProductBatchRepository
{
    private readonly Database database;

    public ProductBatchRepository(Database database)
    {
        this.database = database;
    }

    public List<ProductBatch> List(long productId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT id, product_id, batch_no, expiry_date, quantity_milli, purchase_id,
       received_at, created_at
FROM product_batch
WHERE product_id = $product
ORDER BY (expiry_date IS NULL), expiry_date, received_at, id";
        command.Parameters.AddWithValue("$product", productId);

        var batches = new List<ProductBatch>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            batches.Add(Read(reader));
        }

        return batches;
    }

    /// <summary>
    /// There is no lower bound on the date, so batches that have already expired are listed as
    /// well. With withinDays 0, the result is the batches expiring today plus all expired ones that
    /// still hold stock.
    /// </summary>
    public List<ProductBatch> Expiring(int withinDays, DateTime localToday)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT id, product_id, batch_no, expiry_date, quantity_milli, purchase_id,
       received_at, created_at
FROM product_batch
WHERE quantity_milli > 0 AND expiry_date IS NOT NULL AND expiry_date <= $limit
ORDER BY expiry_date, received_at, id";
        command.Parameters.AddWithValue("$limit", localToday.AddDays(withinDays).ToString("yyyy-MM-dd"));

        var batches = new List<ProductBatch>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            batches.Add(Read(reader));
        }

        return batches;
    }

    /// <summary>
    /// Urunun satilabilir stogu (bugune gore, suresi dolmamis partiler toplami).
    /// Hic parti kaydi yoksa (eskiden kalan urun) null doner.
    /// </summary>
    public long? SellableMilli(long productId, DateTime localToday)
    {
        using var connection = database.OpenConnection();

        using (var exists = connection.CreateCommand())
        {
            exists.CommandText = "SELECT EXISTS(SELECT 1 FROM product_batch WHERE product_id = $product)";
            exists.Parameters.AddWithValue("$product", productId);
            // Any batch row, even one that is empty or expired, makes the product count as
            // batch-tracked.
            if (Convert.ToInt64(exists.ExecuteScalar()) == 0)
            {
                // Null means the product has no batch rows, which is different from a tracked
                // product whose sellable stock is 0.
                return null;
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT COALESCE(SUM(quantity_milli), 0) FROM product_batch
WHERE product_id = $product AND quantity_milli > 0
    AND (expiry_date IS NULL OR expiry_date >= $today)";
        command.Parameters.AddWithValue("$product", productId);
        command.Parameters.AddWithValue("$today", localToday.ToString("yyyy-MM-dd"));
        // COALESCE turns an empty sum into 0 when all batches are empty or expired.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Suresi gecmis partilerde kalan urun miktari (atik uyarisi).</summary>
    public long ExpiredMilli(long productId, DateTime localToday)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT COALESCE(SUM(quantity_milli), 0) FROM product_batch
WHERE product_id = $product AND quantity_milli > 0
    AND expiry_date IS NOT NULL AND expiry_date < $today";
        command.Parameters.AddWithValue("$product", productId);
        command.Parameters.AddWithValue("$today", localToday.ToString("yyyy-MM-dd"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    private static ProductBatch Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        ProductId = reader.GetInt64(1),
        BatchNo = reader.IsDBNull(2) ? null : reader.GetString(2),
        ExpiryDate = reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)),
        QuantityMilli = reader.GetInt64(4),
        PurchaseId = reader.IsDBNull(5) ? null : reader.GetInt64(5),
        ReceivedAt = DateTime.Parse(reader.GetString(6)),
        CreatedAt = DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind)
    };
}
