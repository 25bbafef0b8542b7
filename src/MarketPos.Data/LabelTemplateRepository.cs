/*
 * Stores and reads label templates by combining built-in presets with rows in the label_template
 * SQLite table. Preset keys and saved numeric ids share one string id space: List returns the
 * presets first and then the saved rows sorted by name. Get checks the presets before it looks up
 * the table. Save takes the name and bicim columns from the parsed JSON, and each method opens its
 * own connection.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

public sealed class LabelTemplateRepository
{
    private readonly Database db;

    public LabelTemplateRepository(Database database)
    {
        db = database;
    }

    public List<LabelTemplateSummary> List()
    {
        var rows = new List<LabelTemplateSummary>();
        // Each preset is listed with its dictionary key as its id. Saved rows below use their
        // numeric id as text, so either kind can be passed back to Get.
        foreach (var (key, doc) in LabelTemplatePresets.All)
        {
            rows.Add(new LabelTemplateSummary(key, doc.Ad, doc.Bicim, true, false));
        }

        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, name, bicim, is_default FROM label_template ORDER BY name";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // is_default is stored as an integer, and only the value 1 counts as default.
            rows.Add(new LabelTemplateSummary(
                reader.GetInt64(0).ToString(),
                reader.GetString(1),
                reader.GetString(2),
                false,
                reader.GetInt32(3) == 1));
        }

        return rows;
    }

    public LabelTemplateDocument? Get(string id)
    {
        // Presets are checked first, so a preset key that matched a saved row's id text would
        // return the preset.
        if (LabelTemplatePresets.All.TryGetValue(id, out var preset))
        {
            return preset;
        }

        // An id that is neither a preset key nor a number cannot match a row, so null is returned
        // without a query.
        if (!long.TryParse(id, out var savedId))
        {
            return null;
        }

        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT template_json FROM label_template WHERE id = $id";
        command.Parameters.AddWithValue("$id", savedId);
        var json = command.ExecuteScalar() as string;
        // A missing row gives a null scalar and therefore null, so only found rows are parsed.
        return json is null ? null : LabelTemplateSchema.Parse(json);
    }

    public LabelTemplateRow? FindSaved(long id)
    {
        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, name, bicim, template_json, is_default FROM label_template WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new LabelTemplateRow(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetInt32(4) == 1);
    }

    public long Save(long? id, string templateJson)
    {
        // Parsing first makes invalid JSON throw before any write.
        var doc = LabelTemplateSchema.Parse(templateJson);
        var now = DateTime.UtcNow.ToString("O");
        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        if (id is null)
        {
            // New rows start as non-default, and created_at and updated_at get the same round-trip
            // UTC timestamp.
            command.CommandText =
                "INSERT INTO label_template (name, bicim, template_json, is_default, created_at, updated_at)\r\n" +
                "VALUES ($n, $b, $j, 0, $at, $at);\r\n" +
                "SELECT last_insert_rowid();";
        }
        else
        {
            // SELECT $id returns the given id whether or not the UPDATE matched a row.
            command.CommandText =
                "UPDATE label_template SET name = $n, bicim = $b, template_json = $j, updated_at = $at\r\n" +
                "WHERE id = $id;\r\n" +
                "SELECT $id;";
            command.Parameters.AddWithValue("$id", id.Value);
        }

        command.Parameters.AddWithValue("$n", doc.Ad);
        command.Parameters.AddWithValue("$b", doc.Bicim);
        command.Parameters.AddWithValue("$j", templateJson);
        command.Parameters.AddWithValue("$at", now);

        var result = command.ExecuteScalar();
        // Updating a missing id changes nothing, so this lookup on a fresh connection turns that
        // case into an exception.
        if (id is not null && FindSaved(id.Value) is null)
        {
            throw new InvalidOperationException("Sablon bulunamadi.");
        }

        return Convert.ToInt64(result);
    }

    public void SetDefault(long id)
    {
        using var connection = db.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            // For an unknown id, the subquery yields NULL and nothing is cleared. The next update
            // then matches no row and rolls back.
            clear.CommandText =
                "UPDATE label_template SET is_default = 0\r\n" +
                "WHERE bicim = (SELECT bicim FROM label_template WHERE id = $id)";
            clear.Parameters.AddWithValue("$id", id);
            clear.ExecuteNonQuery();
        }

        using (var set = connection.CreateCommand())
        {
            set.Transaction = transaction;
            set.CommandText = "UPDATE label_template SET is_default = 1 WHERE id = $id";
            set.Parameters.AddWithValue("$id", id);
            if (set.ExecuteNonQuery() == 0)
            {
                transaction.Rollback();
                throw new InvalidOperationException("Sablon bulunamadi.");
            }
        }

        transaction.Commit();
    }

    public void Delete(long id)
    {
        using var connection = db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM label_template WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Sablon bulunamadi.");
        }
    }
}
