/*
 * Manages product groups in the product_group table and counts the active products assigned to
 * each group. All lists groups ordered by sort_order and then name. ProductCounts and Delete look
 * only at products with is_active = 1. Update and Delete throw InvalidOperationException when the
 * given id matches no row, and Delete also refuses while active products still point at the group.
 * Every method opens its own connection.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Urun gruplari (kategori). Silerken bagli urun varsa engeller.
/// </summary>
public sealed class ProductGroupRepository
{
    private readonly Database database;

    public ProductGroupRepository(Database database)
    {
        this.database = database;
    }

    public List<ProductGroup> All()
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT id, name, color, image, sort_order FROM product_group
ORDER BY sort_order, name";

        var result = new List<ProductGroup>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ProductGroup
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Color = reader.IsDBNull(2) ? null : reader.GetString(2),
                Image = reader.IsDBNull(3) ? null : reader.GetString(3),
                SortOrder = reader.GetInt32(4)
            });
        }

        return result;
    }

    public Dictionary<long, int> ProductCounts()
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT group_id, COUNT(*) FROM product
WHERE is_active = 1 AND group_id IS NOT NULL
GROUP BY group_id";

        var result = new Dictionary<long, int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = reader.GetInt32(1);
        }

        return result;
    }

    public long Insert(ProductGroup group)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO product_group (name, color, image, sort_order) VALUES ($n, $c, $i, $s);
SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$n", group.Name);
        // Null properties are bound as DBNull so that they are stored as SQL NULL.
        command.Parameters.AddWithValue("$c", (object?)group.Color ?? DBNull.Value);
        command.Parameters.AddWithValue("$i", (object?)group.Image ?? DBNull.Value);
        command.Parameters.AddWithValue("$s", group.SortOrder);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void Update(ProductGroup group)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"UPDATE product_group SET name = $n, color = $c, image = $i, sort_order = $s
WHERE id = $id";
        command.Parameters.AddWithValue("$n", group.Name);
        command.Parameters.AddWithValue("$c", (object?)group.Color ?? DBNull.Value);
        command.Parameters.AddWithValue("$i", (object?)group.Image ?? DBNull.Value);
        command.Parameters.AddWithValue("$s", group.SortOrder);
        command.Parameters.AddWithValue("$id", group.Id);
        // An unknown id changes no rows, and that is reported as an exception instead of passing
        // silently.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"Kategori {group.Id} bulunamadi.");
        }
    }

    public void Delete(long id)
    {
        using var connection = database.OpenConnection();
        using (var countCommand = connection.CreateCommand())
        {
            // Only active products block deletion; inactive products that still carry this
            // group_id do not.
            countCommand.CommandText = "SELECT COUNT(*) FROM product WHERE group_id = $id AND is_active = 1";
            countCommand.Parameters.AddWithValue("$id", id);
            var productCount = Convert.ToInt32(countCommand.ExecuteScalar());
            if (productCount > 0)
            {
                // Message shown to the user: the group still has the counted products and they
                // must be moved to another group first.
                throw new InvalidOperationException(
                    $"Kategoride {productCount} urun var. Once urunleri baska kategoriye tasiyin.");
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM product_group WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Zero rows affected means no group had this id.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"Kategori {id} bulunamadi.");
        }
    }

    public int Count()
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Counts every group, including groups with no products.
        command.CommandText = "SELECT COUNT(*) FROM product_group";
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
