/*
 * Stores production recipes and records production runs in SQLite through the shared Database.
 * Recipes and their input and output lines are read, rewritten as a whole on save, and hidden by
 * clearing an active flag. Apply checks a run, costs its inputs and splits that cost across the
 * outputs with CostAllocation. In one transaction it then writes the run header, a line per item,
 * stock changes with movement records, and new cost bases for the outputs. List and Lines read
 * those records back for display.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

// Uretim: Girdiler stoktan dusulur; Ciktilar stoga eklenir VE uretim maliyeti
// atanir. Girdilerin tuketilen toplam maliyeti, ciktilara miktar ve satis
// fiyatlarina gore paylastirilir.
public sealed class ProductionRepository
{
    /// <summary>
    /// Only the source of connections; every method opens and disposes its own connection, so no
    /// connection or transaction is shared between calls.
    /// </summary>
    private readonly Database _database;

    public ProductionRepository(Database database)
    {
        _database = database;
    }

    public List<Recipe> Recipes(bool onlyActive = true)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // When $a is 1 only active recipes match; when it is 0 the first condition is already true
        // and inactive recipes are returned too. The subquery gives each recipe its line count.
        command.CommandText = """
SELECT r.id, r.name, r.note, r.is_active,
       (SELECT COUNT(*) FROM recipe_line l WHERE l.recipe_id = r.id)
FROM recipe r
WHERE ($a = 0 OR r.is_active = 1)
ORDER BY r.name COLLATE NOCASE
""";
        // onlyActive true binds 1, which filters to is_active = 1; false binds 0 and lists every
        // recipe.
        command.Parameters.AddWithValue("$a", onlyActive ? 1 : 0);

        var list = new List<Recipe>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Recipe(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt32(3) == 1,
                reader.GetInt32(4)));
        }

        return list;
    }

    public List<RecipeLine> RecipeLines(long recipeId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Ordering by role DESC compares the role strings as text, so "girdi" lines come before
        // "cikti" lines; line_no keeps the order they were saved in within each role.
        command.CommandText = """
SELECT product_id, role, quantity_milli
FROM recipe_line WHERE recipe_id = $r ORDER BY role DESC, line_no
""";
        command.Parameters.AddWithValue("$r", recipeId);

        var list = new List<RecipeLine>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new RecipeLine(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetInt64(2)));
        }

        return list;
    }

    /// <summary>
    /// For a null id this inserts a new recipe marked active; otherwise it updates the named
    /// recipe. In both cases it replaces all lines and returns the recipe id.
    /// </summary>
    public long SaveRecipe(long? id, string name, string? note, IReadOnlyList<RecipeLine> lines)
    {
        // Both checks run before any connection is opened, so a recipe missing either role writes
        // nothing.
        if (lines.Count(l => l.Role == "cikti") == 0)
        {
            throw new InvalidOperationException("Recetede en az bir cikti urunu olmali.");
        }

        if (lines.Count(l => l.Role == "girdi") == 0)
        {
            throw new InvalidOperationException("Recetede en az bir girdi urunu olmali.");
        }

        // One timestamp is taken so created_at and updated_at match on insert.
        var now = DateTime.UtcNow.ToString("O");

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        long recipeId;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;

            // Each variant ends in a SELECT, so ExecuteScalar yields the new rowid after an insert
            // or the given id after an update.
            command.CommandText = id is null
                ? """
INSERT INTO recipe (name, note, is_active, created_at, updated_at)
VALUES ($n, $note, 1, $at, $at);
SELECT last_insert_rowid();
"""
                : """
UPDATE recipe SET name = $n, note = $note, updated_at = $at WHERE id = $id;
SELECT $id;
""";

            if (id is not null)
            {
                command.Parameters.AddWithValue("$id", id.Value);
            }

            command.Parameters.AddWithValue("$n", name);
            command.Parameters.AddWithValue("$note", note is null ? DBNull.Value : note);
            command.Parameters.AddWithValue("$at", now);

            // Convert.ToInt64 is used because ExecuteScalar returns object.
            recipeId = Convert.ToInt64(command.ExecuteScalar());
        }

        // Satirlar her kayitta bastan yazilir; sira ayni kalir.
        using (var deleted = connection.CreateCommand())
        {
            deleted.Transaction = transaction;
            deleted.CommandText = "DELETE FROM recipe_line WHERE recipe_id = $r";
            deleted.Parameters.AddWithValue("$r", recipeId);
            // Runs inside the same transaction as the inserts that follow, so a failure part way
            // through rolls back to the old lines.
            deleted.ExecuteNonQuery();
        }

        // line_no starts at 0 and follows the order of the lines argument, which RecipeLines reads
        // back within each role.
        var lineNo = 0;
        foreach (var line in lines)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO recipe_line (recipe_id, product_id, role, quantity_milli, line_no)
VALUES ($r, $p, $role, $q, $no)
""";
            command.Parameters.AddWithValue("$r", recipeId);
            command.Parameters.AddWithValue("$p", line.ProductId);
            command.Parameters.AddWithValue("$role", line.Role);
            command.Parameters.AddWithValue("$q", line.QuantityMilli);
            command.Parameters.AddWithValue("$no", lineNo++);
            command.ExecuteNonQuery();
        }

        transaction.Commit();

        return recipeId;
    }

    public void DeleteRecipe(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // A soft delete: the recipe row and its lines stay in the database, and only Recipes(true)
        // stops returning it.
        command.CommandText = "UPDATE recipe SET is_active = 0, updated_at = $at WHERE id = $id";
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    // ---------------------------------------------------- kaydet & maliyetlendir

    public long Apply(long? recipeId,
                      string? recipeName,
                      IReadOnlyList<ProductionItem> inputs,
                      IReadOnlyList<ProductionItem> outputs,
                      string? note,
                      string terminalId,
                      long? userId,
                      string? userName)
    {
        // All validation finishes before the connection opens, so a rejected run leaves stock,
        // costs and history untouched.
        if (inputs.Count == 0)
        {
            throw new InvalidOperationException("Girdi urunu secilmedi.");
        }

        if (outputs.Count == 0)
        {
            throw new InvalidOperationException("Cikti urunu secilmedi.");
        }

        foreach (var item in inputs)
        {
            if (item.QuantityMilli <= 0)
            {
                throw new InvalidOperationException($"{item.Product.Name}: miktar sifirdan buyuk olmali.");
            }

            // The stock check applies only to products that track stock. It compares against the
            // StockMilli already loaded on the Product object, not a fresh database read.
            if (item.Product.TracksStock && item.QuantityMilli > item.Product.StockMilli)
            {
                throw new InvalidOperationException(
                    $"{item.Product.Name}: elde {Quantity.Format(item.Product.StockMilli, item.Product.Unit)} var, {Quantity.Format(item.QuantityMilli, item.Product.Unit)} isteniyor.");
            }
        }

        foreach (var output in outputs)
        {
            if (output.QuantityMilli <= 0)
            {
                throw new InvalidOperationException($"{output.Product.Name}: miktar sifirdan buyuk olmali.");
            }
        }

        // Tuketilen toplam maliyet: urun basina maliyet tabani x harcanan miktar.
        var inputCost = inputs.Sum(item => Quantity.LineCost(item.Product.CostBasisMilli, item.QuantityMilli));

        // Paylastirma agirligi: ciktinin miktari ve satis fiyati.
        var shares = new List<(long Quantity, long Value)>();
        // Each share is one output's quantity and sale price. Distribute must return results in
        // the same order, because the loop below pairs distributed[i] with outputs[i].
        shares.AddRange(outputs.Select(o => (o.QuantityMilli, o.Product.PriceCents)));

        // Allocation is computed before the transaction starts, so the costs written below come
        // only from the in-memory product data.
        var distributed = CostAllocation.Distribute(inputCost, shares);
        var now = DateTime.UtcNow.ToString("O");

        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        long productionId;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO production (recipe_id, recipe_name, input_cost_cents, note,
    user_id, user_name, terminal_id, created_at)
VALUES ($r, $rn, $c, $note, $uid, $un, $t, $at);
SELECT last_insert_rowid();
""";
            // recipeId and userId are cast to object? so that null can fall through to
            // DBNull.Value and be stored as SQL NULL.
            command.Parameters.AddWithValue("$r", (object?)recipeId ?? DBNull.Value);
            command.Parameters.AddWithValue("$rn", recipeName is null ? DBNull.Value : recipeName);
            command.Parameters.AddWithValue("$c", inputCost);
            command.Parameters.AddWithValue("$note", note is null ? DBNull.Value : note);
            command.Parameters.AddWithValue("$uid", (object?)userId ?? DBNull.Value);
            command.Parameters.AddWithValue("$un", userName is null ? DBNull.Value : userName);
            command.Parameters.AddWithValue("$t", terminalId);
            command.Parameters.AddWithValue("$at", now);

            productionId = Convert.ToInt64(command.ExecuteScalar());
        }

        // One counter runs across inputs and then outputs. With two inputs and one output the
        // inputs get line_no 0 and 1 and the output gets 2.
        var lineNo = 0;

        // Girdiler: miktar stoktan eksilir.
        foreach (var item in inputs)
        {
            // Satıra yazılan = O satirin GERCEKTE TUKETILEN maliyeti.
            var consumed = Quantity.LineCost(item.Product.CostBasisMilli, item.QuantityMilli);

            // The input line stores its consumed cost alongside the cost basis it was priced at.
            WriteLine(connection, transaction, productionId, item, "girdi", consumed, item.Product.CostBasisMilli, lineNo++);
            // The quantity is negated so the input is removed from stock.
            MoveStock(connection, transaction, item.Product, -item.QuantityMilli, productionId, "Uretim girdisi");
        }

        // Ciktilar: miktar artar, maliyet ATANIR.
        for (var i = 0; i < outputs.Count; i++)
        {
            var item = outputs[i];
            var cost = distributed[i];

            // The output line stores the cost share allocated to it, not the product's previous
            // basis.
            WriteLine(connection, transaction, productionId, item, "cikti", cost.CostCents, cost.CostBasisMilli, lineNo++);
            MoveStock(connection, transaction, item.Product, item.QuantityMilli, productionId, "Uretim ciktisi");
            // Called after MoveStock, but it averages against the product's StockMilli as loaded
            // before this run, not the balance just written.
            UpdateCostBasis(connection, transaction, item, cost.CostCents);
        }

        transaction.Commit();

        return productionId;
    }

    /// <summary>
    /// Copies the product's name and unit onto the line, so the history reads them from
    /// production_line instead of joining to product.
    /// </summary>
    private static void WriteLine(SqliteConnection connection, SqliteTransaction transaction,
                                  long productionId, ProductionItem item, string role,
                                  long costCents, long costBasisMilli, int lineNo)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO production_line (production_id, product_id, product_name, unit,
    role, quantity_milli, cost_cents, cost_basis_milli, line_no)
VALUES ($pr, $p, $n, $u, $role, $q, $c, $cb, $no)
""";
        command.Parameters.AddWithValue("$pr", productionId);
        command.Parameters.AddWithValue("$p", item.Product.Id);
        command.Parameters.AddWithValue("$n", item.Product.Name);
        command.Parameters.AddWithValue("$u", (int)item.Product.Unit);
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$q", item.QuantityMilli);
        command.Parameters.AddWithValue("$c", costCents);
        command.Parameters.AddWithValue("$cb", costBasisMilli);
        command.Parameters.AddWithValue("$no", lineNo);
        command.ExecuteNonQuery();
    }

    private static void MoveStock(SqliteConnection connection, SqliteTransaction transaction,
                                  Product product, long deltaMilli, long productionId, string note)
    {
        // Products that do not track stock get neither a stock change nor a movement record.
        if (!product.TracksStock)
        {
            return;
        }

        long balance;

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The UPDATE and SELECT share one command, so ExecuteScalar returns the balance after
            // the delta was applied inside this transaction.
            command.CommandText = "UPDATE product SET stock_milli = stock_milli + $d, updated_at = $at WHERE id = $id; SELECT stock_milli FROM product WHERE id = $id;";
            command.Parameters.AddWithValue("$d", deltaMilli);
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", product.Id);
            balance = Convert.ToInt64(command.ExecuteScalar());
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO stock_movement (product_id, kind, quantity_milli,
    balance_milli, reference, note, created_at)
VALUES ($p, 'uretim', $q, $b, $ref, $note, $at)
""";
            command.Parameters.AddWithValue("$p", product.Id);
            // The signed delta is recorded, so input movements appear negative and output
            // movements positive, each with its resulting balance.
            command.Parameters.AddWithValue("$q", deltaMilli);
            command.Parameters.AddWithValue("$b", balance);
            // The reference ties the movement to the run; production 42 gives "uretim#42".
            command.Parameters.AddWithValue("$ref", $"uretim#{productionId}");
            command.Parameters.AddWithValue("$note", note);
            command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    // Cikti urune bu islemde atanan maliyet, urunun islem oncesi stoguyla
    // agirlikli ortalama maliyet tabanina katilir.
    private static void UpdateCostBasis(SqliteConnection connection, SqliteTransaction transaction,
                                        ProductionItem item, long incomingNetCents)
    {
        // Negative stock is treated as zero before averaging. For example, stock of -500 milli
        // counts as 0, so the new basis comes only from this run's quantity and cost.
        var basisQuantity = Math.Max(0L, item.Product.StockMilli);
        var newBasis = Quantity.AverageCostBasis(basisQuantity, item.Product.CostBasisMilli,
                                                 item.QuantityMilli, incomingNetCents);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE product
SET cost_basis_milli = $cb,
    purchase_price_cents = $pp,
    -- Maliyet URETIMDEN hesaplandi (recete girdileri).
    cost_source = 'uretim',
    updated_at = $at
WHERE id = $id
""";
        command.Parameters.AddWithValue("$cb", newBasis);
        // purchase_price_cents is derived from the new basis, so both columns are updated
        // together.
        command.Parameters.AddWithValue("$pp", Quantity.CostToDisplayCents(newBasis));
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", item.Product.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns runs with created_at from fromUtc inclusive to toUtc exclusive, newest first, with
    /// at most limit rows.
    /// </summary>
    public List<ProductionEntry> List(DateTime fromUtc, DateTime toUtc, int limit = 100)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // created_at is stored as round-trip text, so the bounds are formatted the same way and
        // compared as strings. p.id breaks ties between equal timestamps.
        command.CommandText = """
SELECT p.id, p.recipe_name, p.input_cost_cents, p.note, p.user_name, p.created_at,
       (SELECT COUNT(*) FROM production_line l WHERE l.production_id = p.id)
FROM production p
WHERE p.created_at >= $from AND p.created_at < $to
ORDER BY p.created_at DESC, p.id DESC
LIMIT $l
""";
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        command.Parameters.AddWithValue("$l", limit);

        var list = new List<ProductionEntry>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ProductionEntry(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                DateTime.Parse(reader.GetString(5)),
                reader.GetInt32(6)));
        }

        return list;
    }

    /// <summary>
    /// Returns a run's lines in line_no order, which puts inputs before outputs as Apply wrote
    /// them.
    /// </summary>
    public List<ProductionLine> Lines(long productionId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT product_id, product_name, unit, role, quantity_milli,
       cost_cents, cost_basis_milli
FROM production_line WHERE production_id = $p ORDER BY line_no
""";
        command.Parameters.AddWithValue("$p", productionId);

        var list = new List<ProductionLine>();

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ProductionLine(
                reader.GetInt64(0),
                reader.GetString(1),
                (Unit)reader.GetInt32(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6)));
        }

        return list;
    }
}
