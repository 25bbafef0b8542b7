/*
 * Quick-sale buttons live in a SQLite table keyed by page and slot position, each pointing at a
 * product, and every call opens its own connection. All joins each button to its product to add
 * the name, image, price and unit. Assign upserts one slot and Clear deletes one, and both write
 * only the button row.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Hizli satis 3 sayfa x 12 slot. Aktif olmayan urunun butonu listelenmez,
/// ama buton kaydi kalir.
/// </summary>
public sealed class QuickButtonRepository
{
    private readonly Database _db;

    /// <summary>
    /// Pages are 1-based (1 to 3) while positions are 0-based (0 to 11), as Assign enforces.
    /// </summary>
    public const int SlotsPerPage = 12;
    public const int MaxPages = 3;

    public QuickButtonRepository(Database database) => _db = database;

    public List<QuickButton> All()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The inner join also drops buttons whose product row is missing, and ordering by page
        // then position yields the on-screen layout order.
        cmd.CommandText = """
            SELECT q.id, q.page, q.position, q.product_id, p.name, q.label, q.color,
                   p.image, p.price_cents, p.unit
            FROM quick_button q JOIN product p ON p.id = q.product_id
            WHERE p.is_active = 1
            ORDER BY q.page, q.position
            """;
        var result = new List<QuickButton>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Label, color and image may be NULL and become null, and the unit column is an
            // integer cast straight to the Unit enum.
            result.Add(new QuickButton(
                Id: reader.GetInt64(0), Page: reader.GetInt32(1), Position: reader.GetInt32(2),
                ProductId: reader.GetInt64(3), Name: reader.GetString(4),
                Label: reader.IsDBNull(5) ? null : reader.GetString(5),
                Color: reader.IsDBNull(6) ? null : reader.GetString(6),
                Image: reader.IsDBNull(7) ? null : reader.GetString(7),
                PriceCents: reader.GetInt64(8), Unit: (Unit)reader.GetInt32(9)));
        }
        return result;
    }

    /// <summary>Ayni sayfa+yer doluysa ustune yazar (degistirme).</summary>
    public void Assign(int page, int position, long productId,
        string? label = null, string? color = null)
    {
        // Checked before any connection is opened, so page 4 or position 12 throws without
        // touching the database.
        if (page is < 1 or > MaxPages)
            throw new ArgumentOutOfRangeException(nameof(page), $"Sayfa 1-{MaxPages} arasi olmali.");
        if (position is < 0 or >= SlotsPerPage)
            throw new ArgumentOutOfRangeException(nameof(position), $"Konum 0-{SlotsPerPage - 1} arasi olmali.");

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Overwriting a slot replaces label and color too, so omitting them clears any previous
        // values to NULL.
        cmd.CommandText = """
            INSERT INTO quick_button (page, position, product_id, label, color)
            VALUES ($page, $pos, $product, $label, $color)
            ON CONFLICT(page, position) DO UPDATE SET
                product_id = excluded.product_id,
                label = excluded.label,
                color = excluded.color
            """;
        cmd.Parameters.AddWithValue("$page", page);
        cmd.Parameters.AddWithValue("$pos", position);
        cmd.Parameters.AddWithValue("$product", productId);
        cmd.Parameters.AddWithValue("$label", (object?)label ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$color", (object?)color ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// No range check here, so an out-of-range or already empty slot simply deletes nothing.
    /// </summary>
    public void Clear(int page, int position)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM quick_button WHERE page = $page AND position = $pos";
        cmd.Parameters.AddWithValue("$page", page);
        cmd.Parameters.AddWithValue("$pos", position);
        cmd.ExecuteNonQuery();
    }
}
