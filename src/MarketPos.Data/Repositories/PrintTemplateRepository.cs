/*
 * Stores print templates in the print_template table, one row per template, with a header and a
 * footer stored as text produced by PrintBlocks.Serialize and turned back into blocks by
 * PrintBlocks.Parse when read. Every method opens its own connection from Database and releases it
 * before returning. Save writes the name and blocks. SetDefault is the only method that changes
 * is_default, and it keeps at most one default per kind. List, Find and Default share the private
 * Read mapper, so every query must select the same six columns in the same order.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Yazdirma sablonu kaydi. Her tur (kind) icin bir varsayilan olur.
/// </summary>
public sealed class PrintTemplateRepository
{
    private readonly Database database;

    public PrintTemplateRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// Kind values used in the kind column and passed to List, Default and Save.
    /// </summary>
    public const string KindReceipt = "fis";
    public const string KindLabel = "etiket";

    public List<PrintTemplate> List(string? kind = null)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // With no kind the filter is empty and every template is returned. The parameter is added
        // only when the SQL actually contains $k.
        var filter = kind == null ? "" : " WHERE kind = $k";
        if (kind != null)
        {
            command.Parameters.AddWithValue("$k", kind);
        }

        command.CommandText =
            "SELECT id, name, kind, is_default, header, footer FROM print_template"
            + filter + " ORDER BY kind, is_default DESC, name";
        return Read(command);
    }

    public PrintTemplate? Find(long id)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, kind, is_default, header, footer FROM print_template WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // An unknown id yields an empty list, so the result is null.
        return Read(command).FirstOrDefault();
    }

    /// <summary>
    /// Ilgili turun varsayilan sablonu varsa onu, yoksa null (dusup kalemli yazdirma).
    /// </summary>
    public PrintTemplate? Default(string kind)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT id, name, kind, is_default, header, footer
FROM print_template WHERE kind = $k AND is_default = 1 LIMIT 1";
        // LIMIT 1 makes this return a single row even if several rows of the kind were ever marked
        // default. Null means the kind has no default.
        command.Parameters.AddWithValue("$k", kind);
        return Read(command).FirstOrDefault();
    }

    /// <summary>Yeni sablon ise id verilmez; guncelleme icin id verilir.</summary>
    public long Save(long? id, string name, string kind,
        IEnumerable<PrintBlock> header, IEnumerable<PrintBlock> footer)
    {
        // Round-trip "O" format of the UTC time, written as both created_at on insert and
        // updated_at on update.
        var now = DateTime.UtcNow.ToString("O");
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Each branch ends with a SELECT, so ExecuteScalar returns the new rowid after an INSERT
        // or echoes the given id after an UPDATE. An update therefore returns the id whether or
        // not a row matched it. The UPDATE binds $k but does not set kind, so a template keeps the
        // kind it was inserted with.
        command.CommandText = id == null
            ? @"INSERT INTO print_template (name, kind, header, footer, created_at, updated_at)
VALUES ($n, $k, $h, $f, $at, $at);
SELECT last_insert_rowid();"
            : @"UPDATE print_template SET name = $n, header = $h, footer = $f, updated_at = $at
WHERE id = $id;
SELECT $id;";
        if (id != null)
        {
            command.Parameters.AddWithValue("$id", id.Value);
        }

        command.Parameters.AddWithValue("$n", name);
        command.Parameters.AddWithValue("$k", kind);
        command.Parameters.AddWithValue("$h", PrintBlocks.Serialize(header));
        command.Parameters.AddWithValue("$f", PrintBlocks.Serialize(footer));
        command.Parameters.AddWithValue("$at", now);
        // ExecuteScalar returns an Int64 for either branch; Convert turns it into the long id.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Verilen sablonu varsayilan yapar; ayni turdeki diger varsayilani dusurur.</summary>
    public void SetDefault(long id)
    {
        using var connection = database.OpenConnection();
        // Both updates run in one transaction, so the kind is never left committed with its old
        // default cleared but the new one not yet set.
        using var transaction = connection.BeginTransaction();

        using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            // The subquery finds the kind of the target row, and every template of that kind is
            // reset, including the target. For an unknown id the subquery is NULL and "kind =
            // NULL" matches no row.
            clear.CommandText =
                @"UPDATE print_template SET is_default = 0
WHERE kind = (SELECT kind FROM print_template WHERE id = $id)";
            clear.Parameters.AddWithValue("$id", id);
            clear.ExecuteNonQuery();
        }

        using (var set = connection.CreateCommand())
        {
            set.Transaction = transaction;
            // Runs after the clear, so the target ends as the only default of its kind.
            set.CommandText = "UPDATE print_template SET is_default = 1 WHERE id = $id";
            set.Parameters.AddWithValue("$id", id);
            set.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public void Delete(long id)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM print_template WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    private static List<PrintTemplate> Read(SqliteCommand command)
    {
        var result = new List<PrintTemplate>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PrintTemplate(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt32(3) == 1,
                PrintBlocks.Parse(reader.GetString(4)),
                PrintBlocks.Parse(reader.GetString(5))));
        }

        return result;
    }
}
