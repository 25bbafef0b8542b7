/*
 * Stores payment methods in the SQLite payment_method table and turns its rows into PaymentMethod
 * objects. Each public method opens its own connection through the shared Database and disposes it
 * before returning. EnsureDefaults inserts the built-in list only while the table holds no rows.
 * List, Find and FindByCode share one column list and pass their command to Read, which maps
 * columns by position. Save inserts when no id is given and updates otherwise, returning the row
 * id in both cases.
 */
using System.Collections.Generic;
using System.Linq;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Manages the customer-defined list of payment methods, and seeds a Turkish
/// market's usual suspects the first time the database is opened.
/// </summary>
public sealed class PaymentMethodRepository
{
    // code, name, kind, opens_drawer, counts_as_cash, blocks_restricted, sort_order
    private static readonly (string Code, string Name, PaymentKind Kind,
        bool OpensDrawer, bool CountsAsCash, bool BlocksRestricted, int SortOrder)[] Defaults =
    {
        ("nakit",         "Nakit",               PaymentKind.Cash,     true,  true,  false,  10),
        ("kredi_karti",   "Kredi Kartı",         PaymentKind.CreditCard,     false, false, false,  20),
        ("banka_karti",   "Banka Kartı",         PaymentKind.CreditCard,     false, false, false,  30),
        ("qr",            "QR ile Ödeme",        PaymentKind.CreditCard,     false, false, false,  40),
        ("multinet",      "Multinet",            PaymentKind.MealCard,  false, false, true,  100),
        ("sodexo",        "Sodexo (Pluxee)",     PaymentKind.MealCard,  false, false, true,  110),
        ("setcard",       "Setcard",             PaymentKind.MealCard,  false, false, true,  120),
        ("ticket",        "Ticket (Edenred)",    PaymentKind.MealCard,  false, false, true,  130),
        ("metropol",      "Metropol",            PaymentKind.MealCard,  false, false, true,  140),
        ("istanbulkart",  "İstanbulkart",        PaymentKind.CreditCard,     false, false, false, 200),
        ("gida_bankasi",  "Gıda Bankası Kartı",   PaymentKind.CreditCard,     false, false, true,  210),
        ("veresiye",      "Veresiye",            PaymentKind.OnAccount, false, false, false, 300),
        ("cek",           "Çek",                 PaymentKind.Cheque,   false, false, false, 310),
        ("personel",      "Personel Harcaması",  PaymentKind.OnAccount, false, false, false, 320),
        ("ikram",         "İkram",               PaymentKind.Complimentary,    false, false, false, 400),
    };

    /// <summary>
    /// Holds no connection itself; every method asks it for a fresh one, so instances carry no open
    /// handles between calls.
    /// </summary>
    private Database _database;

    /// <summary>
    /// The column order here fixes the ordinals Read uses (0 is id, 10 is settlement_customer_id),
    /// so adding or moving a column needs the matching change in Read.
    /// </summary>
    private const string SelectColumns =
        "SELECT id, code, name, kind, is_active, sort_order, opens_drawer, "
      + "counts_as_cash, blocks_restricted, commission_bp, settlement_customer_id FROM payment_method";

    public PaymentMethodRepository(Database database)
    {
        _database = database;
    }

    /// <summary>
    /// Inserts the standard list, only when the table is empty — so it is a
    /// one-time seed for a new database and leaves whatever the operator has
    /// already configured alone.
    /// </summary>
    public void EnsureDefaults()
    {
        using var connection = _database.OpenConnection();
        using (var count = connection.CreateCommand())
        {
            count.CommandText = "SELECT COUNT(*) FROM payment_method";
            // Any existing row, active or not, counts, so a table the operator has emptied down to
            // one inactive method is never reseeded.
            if (System.Convert.ToInt64(count.ExecuteScalar()) > 0) return;
        }

        // The round-trip "O" format of a UTC time gives an ISO 8601 string; one value is reused
        // for every default row and for both created_at and updated_at.
        var now = System.DateTime.UtcNow.ToString("O");
        // All defaults go in under one transaction; if any insert throws, the transaction is
        // disposed uncommitted and rolled back, leaving the table empty so the next call tries
        // again.
        using var transaction = connection.BeginTransaction();
        foreach (var d in Defaults)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO payment_method\r\n" +
                "    (code, name, kind, sort_order, opens_drawer, counts_as_cash,\r\n" +
                "     blocks_restricted, created_at, updated_at)\r\n" +
                "VALUES ($c, $n, $k, $s, $d, $cash, $b, $at, $at)";
            command.Parameters.AddWithValue("$c", d.Code);
            command.Parameters.AddWithValue("$n", d.Name);
            // The enum is stored as its integer value, and Read casts it back the same way, so
            // renumbering PaymentKind members would change the meaning of stored rows.
            command.Parameters.AddWithValue("$k", (int)d.Kind);
            command.Parameters.AddWithValue("$s", d.SortOrder);
            command.Parameters.AddWithValue("$d", d.OpensDrawer ? 1 : 0);
            command.Parameters.AddWithValue("$cash", d.CountsAsCash ? 1 : 0);
            command.Parameters.AddWithValue("$b", d.BlocksRestricted ? 1 : 0);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public List<PaymentMethod> List(bool onlyActive = true)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Sorting by sort_order and then name puts nakit (10) before kredi_karti (20); a new
        // method saved with 15 lands between them, and equal sort orders fall back to name order.
        command.CommandText = SelectColumns
            + (onlyActive ? " WHERE is_active = 1" : "")
            + " ORDER BY sort_order, name";
        return Read(command);
    }

    public PaymentMethod? Find(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Yields null when no row matches.
        return Read(command).FirstOrDefault();
    }

    public PaymentMethod? FindByCode(string code)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE code = $c";
        command.Parameters.AddWithValue("$c", code);
        // Returns null for an unknown code; if several rows share a code, the first one read is
        // returned.
        return Read(command).FirstOrDefault();
    }

    /// <summary>
    /// commissionBasisPoints is stored as given; in basis points, 175 would mean 1.75%. The code is
    /// written only on insert, since the UPDATE text never sets it.
    /// </summary>
    public long Save(
        long? id, string code, string name, PaymentKind kind, bool isActive,
        int sortOrder, bool opensDrawer, bool countsAsCash, bool blocksRestricted,
        int commissionBasisPoints, long? settlementCustomerId = null)
    {
        var now = System.DateTime.UtcNow.ToString("O");

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The INSERT branch appends SELECT last_insert_rowid() so that ExecuteScalar returns the
        // new id; the UPDATE branch selects $id back so callers get an id either way.
        command.CommandText = id is null
            ? "INSERT INTO payment_method\r\n" +
              "    (code, name, kind, is_active, sort_order, opens_drawer, counts_as_cash,\r\n" +
              "     blocks_restricted, commission_bp, settlement_customer_id, created_at, updated_at)\r\n" +
              "VALUES ($c, $n, $k, $a, $s, $d, $cash, $b, $cm, $settlement, $at, $at);\r\n"
              + "SELECT last_insert_rowid();"
            : "UPDATE payment_method\r\n" +
              "SET name = $n, kind = $k, is_active = $a, sort_order = $s, opens_drawer = $d,\r\n" +
              "    counts_as_cash = $cash, blocks_restricted = $b, commission_bp = $cm,\r\n" +
              "    settlement_customer_id = $settlement, updated_at = $at\r\n" +
              "WHERE id = $id;\r\nSELECT $id;";
        if (id is not null) command.Parameters.AddWithValue("$id", id.Value);
        command.Parameters.AddWithValue("$c", code);
        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$k", (int)kind);
        command.Parameters.AddWithValue("$a", isActive ? 1 : 0);
        command.Parameters.AddWithValue("$s", sortOrder);
        command.Parameters.AddWithValue("$d", opensDrawer ? 1 : 0);
        command.Parameters.AddWithValue("$cash", countsAsCash ? 1 : 0);
        command.Parameters.AddWithValue("$b", blocksRestricted ? 1 : 0);
        command.Parameters.AddWithValue("$cm", commissionBasisPoints);
        // AddWithValue needs DBNull rather than a C# null to write SQL NULL, so a missing
        // settlement customer is mapped explicitly.
        command.Parameters.AddWithValue("$settlement", (object?)settlementCustomerId ?? System.DBNull.Value);
        command.Parameters.AddWithValue("$at", now);
        return System.Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Reads every row the command returns into a list, which is empty when nothing matches; flag
    /// columns become true only when they hold exactly 1.
    /// </summary>
    private static List<PaymentMethod> Read(SqliteCommand command)
    {
        var result = new List<PaymentMethod>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new PaymentMethod(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                (PaymentKind)reader.GetInt32(3), reader.GetInt32(4) == 1, reader.GetInt32(5),
                reader.GetInt32(6) == 1, reader.GetInt32(7) == 1,
                reader.GetInt32(8) == 1, reader.GetInt32(9),
                reader.IsDBNull(10) ? null : reader.GetInt64(10)));
        return result;
    }
}
