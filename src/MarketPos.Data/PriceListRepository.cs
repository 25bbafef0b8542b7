/*
 * Stores and reads price lists, their per-product price lines and each list's optional happy-hour
 * window in SQLite through the shared Database. Every public method opens its own connection and
 * runs one command, so no state is kept between calls besides the injected database. List and Find
 * share the Select column list with ReadLists, which maps rows by position, and PriceFor answers
 * single-product lookups from the line table. SetHappyHour runs ValidateHappyHour before any
 * database work, so rejected input changes no row. Timestamps are written as UTC round-trip
 * strings and parsed back with RoundtripKind.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Fiyat listeleri ve urun-listesi fiyat satirlari.</summary>
public sealed class PriceListRepository
{
    private readonly Database _db;

    /// <summary>
    /// Column order here is the ordinal order ReadLists reads, so adding or moving a column means
    /// changing both together.
    /// </summary>
    private const string Select =
        "SELECT id, name, is_active, created_at, updated_at, happy_hour_baslangic, happy_hour_bitis, happy_hour_gunler FROM price_list";

    /// <summary>
    /// Accepts two-digit 24-hour times from 00:00 to 23:59: 22:00 passes, while 24:00 and 7:30
    /// fail.
    /// </summary>
    private static readonly Regex SaatRegex = new(@"^([01]\d|2[0-3]):[0-5]\d$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts one or more digits from 1 to 7 joined by commas with no spaces. Repeats and order
    /// are not checked, so 3,1,3 passes, while "1, 2" and 0 fail.
    /// </summary>
    private static readonly Regex GunlerRegex = new(@"^[1-7](,[1-7])*$", RegexOptions.Compiled);

    public PriceListRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Happy-hour pencere validasyonu: ya HEP BIRLIKTE (ikisi de
    /// verilmeli veya ikisi de null — dokumandaki SetHappyHour kontratla birebir),
    /// formati dogru, gunler YALNIZ pencere varkiyken anlamli (aksi hayaletlik).</summary>
    private static void ValidateHappyHour(string? baslangic, string? bitis, string? gunler)
    {
        // Fails when exactly one of the pair is set, which also guarantees below that bitis is
        // non-null whenever baslangic is.
        if ((baslangic is null) != (bitis is null))
        {
            throw new InvalidOperationException(
                "Happy hour baslangic ve bitis saati birlikte verilmeli (ya ikisi de, ya hicbiri).");
        }
        if (baslangic is not null)
        {
            // No order between the two times is checked, so a window such as 22:00 to 02:00 is
            // accepted.
            if (!SaatRegex.IsMatch(baslangic) || !SaatRegex.IsMatch(bitis!))
            {
                throw new InvalidOperationException("Saat bicimi SS:DD olmali (or. 22:00).");
            }
        }
        if (!string.IsNullOrWhiteSpace(gunler) && !GunlerRegex.IsMatch(gunler))
        {
            throw new InvalidOperationException(
                "Gunler '1-7' araliginda, virgulle ayrilmis ISO gun numaralari olmali (or. '1,2,3,4,5').");
        }
        // Days with no window fail even when their format is valid, for example gunler 1,2 with
        // both times null.
        if (!string.IsNullOrWhiteSpace(gunler) && baslangic is null)
        {
            throw new InvalidOperationException(
                "Gunler yalniz happy-hour baslangic/bitis saati TANIMLIYKEN verilebilir.");
        }
    }

    public List<PriceList> List(bool onlyActive = false)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The optional filter goes before ORDER BY, so results are sorted by name whether or not
        // only active lists are requested.
        command.CommandText = Select + (onlyActive ? " WHERE is_active = 1" : "") + " ORDER BY name";
        return ReadLists(command);
    }

    public PriceList? Find(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = Select + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Returns null when no row has this id, since the id filter yields zero or one row.
        return ReadLists(command).FirstOrDefault();
    }

    public long Create(string name)
    {
        // One timestamp is captured and bound to both created_at and updated_at, so a new list
        // starts with equal values.
        var now = DateTime.UtcNow.ToString("O");
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The insert and last_insert_rowid run in one command on the same connection, so the
        // returned id is the row just inserted. New lists are always created active.
        command.CommandText =
            """
            INSERT INTO price_list (name, is_active, created_at, updated_at)
            VALUES ($n, 1, $at, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void Rename(long id, string name)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // An unknown id matches no row, and the call returns without error.
        command.CommandText = "UPDATE price_list SET name = $n, updated_at = $at WHERE id = $id";
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void SetActive(long id, bool active)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE price_list SET is_active = $a, updated_at = $at WHERE id = $id";
        // Stored as 1 or 0 to match the == 1 test that ReadLists uses to read it back.
        command.Parameters.AddWithValue("$a", active ? 1 : 0);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // This statement removes only the price_list row itself.
        command.CommandText = "DELETE FROM price_list WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    // ---------------------------------------------------------- satirlar

    public List<PriceListLine> Lines(long priceListId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The inner join drops lines whose product_id has no product row, and results are sorted
        // by product name rather than by id.
        command.CommandText =
            """
            SELECT l.price_list_id, l.product_id, p.name, l.price_cents, l.updated_at
            FROM price_list_line l JOIN product p ON p.id = l.product_id
            WHERE l.price_list_id = $id
            ORDER BY p.name
            """;
        command.Parameters.AddWithValue("$id", priceListId);
        var result = new List<PriceListLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PriceListLine(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2),
                reader.GetInt64(3), DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind)));
        }
        return result;
    }

    public void SetLine(long priceListId, long productId, long priceCents)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // A missing pair is inserted, and an existing pair gets its price and updated_at
        // overwritten, so two calls leave one line holding the last price. SQLite needs a unique
        // key or index on (price_list_id, product_id) for this conflict target.
        command.CommandText =
            """
            INSERT INTO price_list_line (price_list_id, product_id, price_cents, updated_at)
            VALUES ($l, $p, $price, $at)
            ON CONFLICT(price_list_id, product_id) DO UPDATE SET
                price_cents = $price, updated_at = $at
            """;
        command.Parameters.AddWithValue("$l", priceListId);
        command.Parameters.AddWithValue("$p", productId);
        command.Parameters.AddWithValue("$price", priceCents);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    public void RemoveLine(long priceListId, long productId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Removing a pair that does not exist affects no row and raises no error.
        command.CommandText = "DELETE FROM price_list_line WHERE price_list_id = $l AND product_id = $p";
        command.Parameters.AddWithValue("$l", priceListId);
        command.Parameters.AddWithValue("$p", productId);
        command.ExecuteNonQuery();
    }

    /// <summary>Tek-urun fiyat cozunurlugu icin: listede bu urun tanimli mi?
    /// (Yoksa null doner.)</summary>
    public long? PriceFor(long priceListId, long productId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT price_cents FROM price_list_line WHERE price_list_id = $l AND product_id = $p";
        command.Parameters.AddWithValue("$l", priceListId);
        command.Parameters.AddWithValue("$p", productId);
        var value = command.ExecuteScalar();
        // ExecuteScalar gives null when no line matches and DBNull when the column holds NULL.
        // Both map to null, meaning the list defines no price for this product.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>Happy-hour penceresini ayarla/sil (hepsi null ise temizle).</summary>
    /// <exception cref="InvalidOperationException">Validator: saat bicimi SS:DD,
    /// gunler "1-7" araliginda ISO numaralar, pencere verilmeden gun olmaz.</exception>
    public void SetHappyHour(long id, string? baslangic, string? bitis, string? gunler)
    {
        // Validation runs before the connection opens, so an invalid window throws without
        // touching the database.
        ValidateHappyHour(baslangic, bitis, gunler);
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE price_list SET
                happy_hour_baslangic = $bas, happy_hour_bitis = $bit, happy_hour_gunler = $g,
                updated_at = $at
            WHERE id = $id
            """;
        // Nulls become DBNull, so passing all three as null clears the stored window. A
        // whitespace-only days string is not null and is written as given.
        command.Parameters.AddWithValue("$bas", (object?)baslangic ?? DBNull.Value);
        command.Parameters.AddWithValue("$bit", (object?)bitis ?? DBNull.Value);
        command.Parameters.AddWithValue("$g", (object?)gunler ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps each row by column position as laid out in Select. is_active counts as true only when
    /// it equals 1, and happy-hour fields stay null when the column is NULL.
    /// </summary>
    private static List<PriceList> ReadLists(SqliteCommand command)
    {
        var result = new List<PriceList>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PriceList
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                IsActive = reader.GetInt32(2) == 1,
                CreatedAt = DateTime.Parse(reader.GetString(3), null, DateTimeStyles.RoundtripKind),
                UpdatedAt = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                HappyHourBaslangic = reader.IsDBNull(5) ? null : reader.GetString(5),
                HappyHourBitis = reader.IsDBNull(6) ? null : reader.GetString(6),
                HappyHourGunler = reader.IsDBNull(7) ? null : reader.GetString(7),
            });
        }
        return result;
    }
}
