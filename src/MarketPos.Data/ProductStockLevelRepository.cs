/*
 * Reads and writes per-store minimum, maximum and optimal stock thresholds for products in the
 * product_store_stock_level table, and each method opens and disposes its own connection from the
 * shared Database. ListForProduct joins store rows for display, ordered by store code, and
 * OverridesForStore returns a product-keyed map for bulk lookups. Resolve uses a store's row when
 * one exists and otherwise the product's own values. Save validates its input and then upserts on
 * (product_id, store_id), and Delete removes that row so Resolve falls back again. All quantities
 * are in milli-units.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>Per-store critical stock (kritik stok) overrides.</summary>
public sealed class ProductStockLevelRepository
{
    /// <summary>
    /// Source of connections; no connection is kept open between calls.
    /// </summary>
    private readonly Database _db;

    public ProductStockLevelRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Every store's override for one product.</summary>
    public List<ProductStockLevel> ListForProduct(long productId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The inner JOIN leaves out any override row whose store_id has no matching store row.
        cmd.CommandText = """
            SELECT l.product_id, l.store_id, s.code, s.name,
                   l.min_stock_milli, l.max_stock_milli, l.optimal_stock_milli
            FROM product_store_stock_level l
            JOIN store s ON s.id = l.store_id
            WHERE l.product_id = $p
            ORDER BY s.code
            """;
        cmd.Parameters.AddWithValue("$p", productId);

        var list = new List<ProductStockLevel>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns are read by position, so these ordinals must follow the order of the SELECT
            // list.
            list.Add(new ProductStockLevel(
                productId: r.GetInt64(0),
                storeId: r.GetInt64(1),
                storeCode: r.GetString(2),
                storeName: r.GetString(3),
                minMilli: r.GetInt64(4),
                maxMilli: r.GetInt64(5),
                optimalMilli: r.GetInt64(6)));
        }

        // The list is empty when the product has no overrides.
        return list;
    }

    /// <summary>All product overrides of one store.</summary>
    /// <param name="storeId">Store whose override rows are returned.</param>
    /// <returns>Map from product id to min/max/optimal milli-units; missing rows fall back.</returns>
    public Dictionary<long, (long minMilli, long maxMilli, long optimalMilli)> OverridesForStore(long storeId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT product_id, min_stock_milli, max_stock_milli, optimal_stock_milli
            FROM product_store_stock_level WHERE store_id = $s
            """;
        cmd.Parameters.AddWithValue("$s", storeId);

        var map = new Dictionary<long, (long, long, long)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Assigning through the indexer overwrites a repeated key instead of throwing. Product
            // ids are unique within one store anyway, because the ON CONFLICT key in Save is
            // (product_id, store_id).
            map[r.GetInt64(0)] = (r.GetInt64(1), r.GetInt64(2), r.GetInt64(3));
        }

        return map;
    }

    /// <summary>
    /// Returns the effective thresholds for a product. A null storeId skips the database and
    /// returns the product's global values. Otherwise all three values come from the override row
    /// as a whole, so an override with min 0 replaces a nonzero global min instead of being merged
    /// with it.
    /// </summary>
    public (long minMilli, long maxMilli, long optimalMilli) Resolve(Product product, long? storeId)
    {
        if (storeId == null)
        {
            return (product.MinStockMilli, product.MaxStockMilli, product.OptimalStockMilli);
        }

        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT min_stock_milli, max_stock_milli, optimal_stock_milli
            FROM product_store_stock_level WHERE product_id = $p AND store_id = $s
            """;
        cmd.Parameters.AddWithValue("$p", product.Id);
        cmd.Parameters.AddWithValue("$s", storeId.Value);
        using var r = cmd.ExecuteReader();
        // If there is no row for this product and store, the product's own values are returned.
        if (!r.Read())
        {
            return (product.MinStockMilli, product.MaxStockMilli, product.OptimalStockMilli);
        }

        return (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2));
    }

    /// <summary>Sets a store's critical stock threshold for one product.</summary>
    /// <param name="productId">Parent product id.</param>
    /// <param name="storeId">Store whose override is written.</param>
    /// <param name="minMilli">Kritik stok threshold in milli-units (0 = none).</param>
    /// <param name="maxMilli">Maximum allowed stock in milli-units (0 = none).</param>
    /// <param name="optimalMilli">Optimum stok target in milli-units (0 = not set).</param>
    /// <exception cref="ArgumentOutOfRangeException">A threshold is negative.</exception>
    public void Save(long productId, long storeId, long minMilli, long maxMilli, long optimalMilli)
    {
        // Each value is checked for a negative on its own before the cross-checks between values
        // run.
        if (minMilli < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minMilli), "Kritik stok negatif olamaz.");
        }

        if (maxMilli < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxMilli), "Maksimum stok negatif olamaz.");
        }

        if (optimalMilli < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(optimalMilli), "Optimum stok negatif olamaz.");
        }

        // These cross-checks run only when both values are nonzero, because 0 means unset. For
        // example, min 5000 with max 3000 throws, while min 0 with max 3000 passes, and min 5000
        // with optimal 0 also passes.
        if (maxMilli > 0 && minMilli > 0 && maxMilli < minMilli)
        {
            throw new ArgumentException("Maksimum stok, kritik stok esiginden kucuk olamaz.");
        }

        if (optimalMilli > 0 && minMilli > 0 && optimalMilli < minMilli)
        {
            throw new ArgumentException("Optimum stok, kritik stok esiginden kucuk olamaz.");
        }

        if (optimalMilli > 0 && maxMilli > 0 && optimalMilli > maxMilli)
        {
            throw new ArgumentException("Optimum stok, maksimum stoktan buyuk olamaz.");
        }

        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The timestamp is UTC in round-trip "O" format, and on insert the same string fills both
        // created_at and updated_at.
        var now = DateTime.UtcNow.ToString("O");

        // The update branch leaves created_at out, so an existing row keeps its first insert time
        // and only updated_at changes.
        cmd.CommandText = """
            INSERT INTO product_store_stock_level
                (product_id, store_id, min_stock_milli, max_stock_milli, optimal_stock_milli,
                 created_at, updated_at)
            VALUES ($p, $s, $min, $max, $opt, $at, $at)
            ON CONFLICT(product_id, store_id) DO UPDATE SET
                min_stock_milli = excluded.min_stock_milli,
                max_stock_milli = excluded.max_stock_milli,
                optimal_stock_milli = excluded.optimal_stock_milli,
                updated_at = excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$s", storeId);
        cmd.Parameters.AddWithValue("$min", minMilli);
        cmd.Parameters.AddWithValue("$max", maxMilli);
        cmd.Parameters.AddWithValue("$opt", optimalMilli);
        cmd.Parameters.AddWithValue("$at", now);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Removes a store's threshold override, falling back to the global value.</summary>
    public void Delete(long productId, long storeId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // If no such row exists, the delete affects nothing and raises no error.
        cmd.CommandText = "DELETE FROM product_store_stock_level WHERE product_id = $p AND store_id = $s";
        cmd.Parameters.AddWithValue("$p", productId);
        cmd.Parameters.AddWithValue("$s", storeId);
        cmd.ExecuteNonQuery();
    }
}
