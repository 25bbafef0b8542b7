/*
 * Reads and writes stores, store groups and group membership in SQLite. Every method opens its own
 * connection from the shared Database and disposes it before returning. All methods that return
 * Store rows go through Read, so their SELECTs must list the same seven columns in the same order.
 * Save and SaveGroup share one insert-or-update pattern that returns the row id. SetGroupStores
 * replaces a group's membership in a single transaction.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

public sealed class StoreRepository
{
    private readonly Database _db;

    public StoreRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Tüm şubeler. Varsayılan olarak yalnız aktifler.</summary>
    public List<Store> List(bool onlyActive = true)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The active filter is added before the ORDER BY. onlyActive = false returns inactive
        // stores too, still sorted by code.
        command.CommandText = "SELECT id, code, name, region, city, format, is_active FROM store"
                              + (onlyActive ? " WHERE is_active = 1" : "") + """
             ORDER BY code
            """;
        return Read(command);
    }

    public Store? Find(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Read yields at most one row for an id, and FirstOrDefault turns an empty result into
        // null.
        command.CommandText = "SELECT id, code, name, region, city, format, is_active FROM store WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        return Read(command).FirstOrDefault();
    }

    public Store? FindByCode(string code)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // This returns the first row read for the code, or null when no store has it.
        command.CommandText = "SELECT id, code, name, region, city, format, is_active FROM store WHERE code = $c";
        command.Parameters.AddWithValue("$c", code);
        return Read(command).FirstOrDefault();
    }

    /// <summary>Şubeyi oluşturur veya günceller; kimliği döner.</summary>
    public long Save(long? id, string code, string name, string? region, string? city, string? format,
        bool isActive)
    {
        // The "O" round-trip format in UTC is bound once as $at. An insert writes it to both
        // created_at and updated_at, and an update writes only updated_at.
        var now = DateTime.UtcNow.ToString("O");
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Each batch ends with a SELECT so that ExecuteScalar gets an id. An insert returns
        // last_insert_rowid(). An update echoes $id, which comes back even when no row has that
        // id.
        command.CommandText = id is null
            ? """
              INSERT INTO store (code, name, region, city, format, is_active, created_at, updated_at)
              VALUES ($c, $n, $r, $ci, $f, $a, $at, $at);
              SELECT last_insert_rowid();
              """
            : """
              UPDATE store SET code = $c, name = $n, region = $r, city = $ci,
                  format = $f, is_active = $a, updated_at = $at
              WHERE id = $id;
              SELECT $id;
              """;
        if (id is not null)
        {
            command.Parameters.AddWithValue("$id", id.Value);
        }

        command.Parameters.AddWithValue("$c", code);
        command.Parameters.AddWithValue("$n", name);
        // Missing optional fields are bound as DBNull.Value so they are stored as SQL NULL. Read
        // maps these back to null.
        command.Parameters.AddWithValue("$r", (object?)region ?? DBNull.Value);
        command.Parameters.AddWithValue("$ci", (object?)city ?? DBNull.Value);
        command.Parameters.AddWithValue("$f", (object?)format ?? DBNull.Value);
        // Active is stored as 1 or 0. Read treats only 1 as active.
        command.Parameters.AddWithValue("$a", isActive ? 1 : 0);
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    // --- Mahal grupları ---

    /// <summary>Gruplar, her birinde üye şube sayısıyla.</summary>
    public List<StoreGroup> Groups()
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps groups that have no members. COUNT(m.store_id) skips the NULL from
        // the join, so such groups report 0 rather than 1.
        command.CommandText = """
            SELECT g.id, g.name, g.note, COUNT(m.store_id)
            FROM store_group g
            LEFT JOIN store_group_member m ON m.group_id = g.id
            GROUP BY g.id, g.name, g.note
            ORDER BY g.name
            """;
        var groups = new List<StoreGroup>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            groups.Add(new StoreGroup(reader.GetInt64(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetInt32(3)));
        }

        return groups;
    }

    public long SaveGroup(long? id, string name, string? note)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // This mirrors Save. created_at is set only on insert, and $at is bound in both cases even
        // though the UPDATE does not use it.
        command.CommandText = id is null
            ? "INSERT INTO store_group (name, note, created_at) VALUES ($n, $note, $at);\nSELECT last_insert_rowid();"
            : "UPDATE store_group SET name = $n, note = $note WHERE id = $id; SELECT $id;";
        if (id is not null)
        {
            command.Parameters.AddWithValue("$id", id.Value);
        }

        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void DeleteGroup(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM store_group WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Grubun şubeleri.</summary>
    public List<Store> GroupStores(long groupId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The inner join returns only member stores, and inactive members are included.
        command.CommandText = """
            SELECT s.id, s.code, s.name, s.region, s.city, s.format, s.is_active
            FROM store s JOIN store_group_member m ON m.store_id = s.id
            WHERE m.group_id = $g ORDER BY s.code
            """;
        command.Parameters.AddWithValue("$g", groupId);
        return Read(command);
    }

    /// <summary>Grup üyeliğini verilen şubelerle değiştirir.</summary>
    public void SetGroupStores(long groupId, IEnumerable<long> storeIds)
    {
        using var connection = _db.OpenConnection();
        // The clear and the inserts share one transaction, so the old membership is replaced all
        // at once. If an insert throws before Commit, disposing the transaction rolls back the
        // delete as well.
        using var transaction = connection.BeginTransaction();
        using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM store_group_member WHERE group_id = $g";
            clear.Parameters.AddWithValue("$g", groupId);
            clear.ExecuteNonQuery();
        }

        // Distinct stops the same pair from being inserted twice; for example, ids [3, 3, 5] add
        // two rows. An empty sequence leaves the group with no members.
        foreach (var storeId in storeIds.Distinct())
        {
            using var add = connection.CreateCommand();
            add.Transaction = transaction;
            add.CommandText = "INSERT INTO store_group_member (group_id, store_id) VALUES ($g, $s)";
            add.Parameters.AddWithValue("$g", groupId);
            add.Parameters.AddWithValue("$s", storeId);
            add.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>Bölge / şehir / format kriterine göre aktif şubeler.</summary>
    public List<Store> ByCriteria(string? region = null, string? city = null, string? format = null)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Starting with is_active = 1 keeps the WHERE clause non-empty, and blank criteria are
        // skipped. For example, region "Ege" with city "" gives "is_active = 1 AND region = $r".
        var conditions = new List<string> { "is_active = 1" };
        if (!string.IsNullOrWhiteSpace(region))
        {
            conditions.Add("region = $r");
            command.Parameters.AddWithValue("$r", region);
        }

        if (!string.IsNullOrWhiteSpace(city))
        {
            conditions.Add("city = $ci");
            command.Parameters.AddWithValue("$ci", city);
        }

        if (!string.IsNullOrWhiteSpace(format))
        {
            conditions.Add("format = $f");
            command.Parameters.AddWithValue("$f", format);
        }

        command.CommandText = "SELECT id, code, name, region, city, format, is_active FROM store WHERE "
                              + string.Join(" AND ", conditions) + " ORDER BY code";
        return Read(command);
    }

    /// <summary>Mevcut bölge listesi.</summary>
    public List<string> Regions() => Distinct("region");

    /// <summary>Mevcut şehir listesi.</summary>
    public List<string> Cities() => Distinct("city");

    /// <summary>Mevcut format listesi.</summary>
    public List<string> Formats() => Distinct("format");

    /// <summary>
    /// column comes only from the three wrappers above. Rows that are NULL or empty are excluded,
    /// and ORDER BY 1 sorts by the selected column.
    /// </summary>
    private List<string> Distinct(string column)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Sabit ad; parametre alanadı olmadığı için interpolasyon güvenli.
        command.CommandText = $"SELECT DISTINCT {column} FROM store WHERE {column} IS NOT NULL"
                              + $" AND {column} <> '' ORDER BY 1";
        var values = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            values.Add(reader.GetString(0));
        }

        return values;
    }

    /// <summary>
    /// Columns are read by position in the order id, code, name, region, city, format, is_active.
    /// Every query passed in must select them in that order.
    /// </summary>
    private static List<Store> Read(SqliteCommand command)
    {
        var stores = new List<Store>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            stores.Add(new Store(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt32(6) == 1));
        }

        return stores;
    }
}
