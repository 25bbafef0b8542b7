/*
 * Moves a point-of-sale cart into SQLite and back, so a terminal can set a sale aside and reopen
 * it later. Park writes a parked_sale header row and one parked_sale_line row per cart line in a
 * single transaction, numbering the lines from 1. List and Count read only the headers for one
 * terminal. Resume rebuilds a fresh Sale from the header and the lines in their saved order, then
 * deletes the header inside the same transaction. Discard deletes a header for a given terminal,
 * either on a new connection or on one the caller supplies.
 */
namespace MarketPos.Data;

using Microsoft.Data.Sqlite;
using MarketPos.Domain;

/// <summary>Bekletilen satis sepetleri (park/resume), terminal bazinda.</summary>
public sealed class ParkedSaleRepository(Database database)
{
    /// <summary>
    /// Returns the new parked_sale id. The header and all lines commit together, so an exception
    /// before Commit leaves no partial cart behind.
    /// </summary>
    public long Park(Sale sale, string? label)
    {
        using (SqliteConnection connection = database.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            long id;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Both statements run as one batch. The INSERT returns no rows, so ExecuteScalar
                // picks up last_insert_rowid() on this connection, which is the header id the line
                // rows refer to.
                command.CommandText =
                    """
                    INSERT INTO parked_sale (terminal_id, label, customer_id, discount_cents,
                        total_cents, line_count, parked_at)
                    VALUES ($terminal, $label, $customer, $discount, $total, $count, $at);
                    SELECT last_insert_rowid();
                    """;
                command.Parameters.AddWithValue("$terminal", sale.TerminalId);
                command.Parameters.AddWithValue("$label", (object?)label ?? DBNull.Value);
                command.Parameters.AddWithValue("$customer", (object?)sale.CustomerId ?? DBNull.Value);
                command.Parameters.AddWithValue("$discount", sale.DiscountCents);
                command.Parameters.AddWithValue("$total", sale.TotalCents);
                command.Parameters.AddWithValue("$count", sale.Lines.Count);
                // The round-trip "O" format on a UTC time gives fixed-width ISO 8601 text ending
                // in Z. Its text order matches time order, which List relies on for ORDER BY
                // parked_at.
                command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
                id = Convert.ToInt64(command.ExecuteScalar());
            }

            // Starts at 0 and is incremented before use, so stored line_no values run 1, 2, 3… in
            // the cart's own order. A three-line cart gets 1, 2 and 3.
            int lineNo = 0;
            foreach (SaleLine line in sale.Lines)
            {
                lineNo++;
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO parked_sale_line (parked_sale_id, product_id, name, barcode, unit,
                        quantity_milli, unit_price_cents, discount_cents, vat_rate, from_scale,
                        tare_milli, price_overridden, line_no, cost_cents,
                        added_by_user_id, added_by_name, cost_basis_milli, cost_source,
                        price_before_override_cents)
                    VALUES ($parked, $product, $name, $barcode, $unit, $quantity, $price, $discount,
                        $vat, $scale, $tare, $override, $lineNo, $cost, $addedBy, $addedByName,
                        $costBasis, $costSource, $beforeOverride)
                    """;
                command.Parameters.AddWithValue("$parked", id);
                // Optional line fields are written as DBNull, so absent values become SQL NULL.
                // Resume maps them back to null with IsDBNull.
                command.Parameters.AddWithValue("$cost", (object?)line.CostCents ?? DBNull.Value);
                command.Parameters.AddWithValue("$addedBy", (object?)line.AddedByUserId ?? DBNull.Value);
                command.Parameters.AddWithValue("$addedByName", (object?)line.AddedByName ?? DBNull.Value);
                command.Parameters.AddWithValue("$costBasis", (object?)line.CostBasisMilli ?? DBNull.Value);
                command.Parameters.AddWithValue("$costSource", (object?)line.CostSource ?? DBNull.Value);
                command.Parameters.AddWithValue("$product", line.ProductId);
                command.Parameters.AddWithValue("$name", line.Name);
                command.Parameters.AddWithValue("$barcode", (object?)line.Barcode ?? DBNull.Value);
                command.Parameters.AddWithValue("$unit", (int)line.Unit);
                command.Parameters.AddWithValue("$quantity", line.QuantityMilli);
                command.Parameters.AddWithValue("$price", line.UnitPriceCents);
                command.Parameters.AddWithValue("$discount", line.DiscountCents);
                command.Parameters.AddWithValue("$vat", line.VatRate);
                // Booleans are stored as 1 or 0. Resume reads them back by comparing with 1.
                command.Parameters.AddWithValue("$scale", line.FromScale ? 1 : 0);
                command.Parameters.AddWithValue("$tare", line.TareMilli);
                command.Parameters.AddWithValue("$override", line.PriceOverridden ? 1 : 0);
                command.Parameters.AddWithValue("$beforeOverride", (object?)line.PriceBeforeOverrideCents ?? DBNull.Value);
                command.Parameters.AddWithValue("$lineNo", lineNo);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return id;
        }
    }

    /// <summary>
    /// Returns headers only, without lines, oldest first. An unknown terminal gives an empty list
    /// rather than null.
    /// </summary>
    public List<ParkedSaleSummary> List(string terminalId)
    {
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, label, line_count, total_cents, parked_at FROM parked_sale
            WHERE terminal_id = $t ORDER BY parked_at
            """;
        command.Parameters.AddWithValue("$t", terminalId);
        List<ParkedSaleSummary> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // RoundtripKind keeps the trailing Z as DateTimeKind.Utc, so the parsed time is not
            // shifted to local time.
            result.Add(new ParkedSaleSummary(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt64(3),
                DateTime.Parse(
                    reader.GetString(4),
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind)));
        }

        return result;
    }

    public int Count(string terminalId)
    {
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM parked_sale WHERE terminal_id = $t";
        command.Parameters.AddWithValue("$t", terminalId);
        // COUNT(*) comes back as a 64-bit integer, hence the conversion to int.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Sepeti geri getirir ve bekletilen kaydi siler (atomik).</summary>
    public Sale? Resume(long parkedId, string terminalId)
    {
        using SqliteConnection connection = database.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Returns null when the id does not exist or belongs to another terminal. In that case the
        // transaction is disposed without Commit and nothing is deleted.
        Sale sale;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT customer_id, discount_cents FROM parked_sale
                WHERE id = $id AND terminal_id = $t
                """;
            command.Parameters.AddWithValue("$id", parkedId);
            command.Parameters.AddWithValue("$t", terminalId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            // Only customer and discount are restored from the header; total_cents and line_count
            // are not read back. The sale gets a new ClientUid and CreatedAt, so a resumed cart is
            // a new sale and not the one that was parked.
            sale = new Sale
            {
                TerminalId = terminalId,
                CustomerId = reader.IsDBNull(0) ? null : reader.GetInt64(0),
                DiscountCents = reader.GetInt64(1),
                CreatedAt = DateTime.UtcNow,
                ClientUid = Guid.NewGuid().ToString(),
            };
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Selects lines by parked_sale_id alone, because the terminal check was already done
            // on the header. ORDER BY line_no restores the order Park wrote.
            command.CommandText =
                """
                SELECT product_id, name, barcode, unit, quantity_milli, unit_price_cents,
                       discount_cents, vat_rate, from_scale, tare_milli, price_overridden,
                       cost_cents, added_by_user_id, added_by_name,
                       cost_basis_milli, cost_source, price_before_override_cents
                FROM parked_sale_line WHERE parked_sale_id = $id ORDER BY line_no
                """;
            command.Parameters.AddWithValue("$id", parkedId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column indexes here must match the SELECT list above. Adding a column means
                // updating the SQL, Park's INSERT and these ordinals together.
                sale.Lines.Add(new SaleLine
                {
                    ProductId = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Barcode = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Unit = (Unit)reader.GetInt32(3),
                    QuantityMilli = reader.GetInt64(4),
                    UnitPriceCents = reader.GetInt64(5),
                    DiscountCents = reader.GetInt64(6),
                    VatRate = reader.GetInt32(7),
                    FromScale = reader.GetInt32(8) == 1,
                    TareMilli = reader.GetInt64(9),
                    PriceOverridden = reader.GetInt32(10) == 1,
                    CostCents = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                    AddedByUserId = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                    AddedByName = reader.IsDBNull(13) ? null : reader.GetString(13),
                    CostBasisMilli = reader.IsDBNull(14) ? null : reader.GetInt64(14),
                    CostSource = reader.IsDBNull(15) ? null : reader.GetString(15),
                    PriceBeforeOverrideCents = reader.IsDBNull(16) ? null : reader.GetInt64(16),
                });
            }
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The DELETE runs in the same transaction as the reads. A resumed cart's header is
            // therefore removed only if the whole resume commits.
            command.CommandText = "DELETE FROM parked_sale WHERE id = $id";
            command.Parameters.AddWithValue("$id", parkedId);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return sale;
    }

    /// <summary>
    /// Opens its own connection and hands it to the overload below, which does the work.
    /// </summary>
    public void Discard(long parkedId, string terminalId)
    {
        using SqliteConnection connection = database.OpenConnection();
        Discard(parkedId, terminalId, connection);
    }

    /// <summary>
    /// Uses the caller's connection and does not dispose it. Rows affected are ignored, so a wrong
    /// id or terminal silently deletes nothing.
    /// </summary>
    public void Discard(long parkedId, string terminalId, SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Requiring terminal_id means one terminal cannot discard another terminal's parked cart
        // even if it knows the id.
        command.CommandText = "DELETE FROM parked_sale WHERE id = $id AND terminal_id = $t";
        command.Parameters.AddWithValue("$id", parkedId);
        command.Parameters.AddWithValue("$t", terminalId);
        command.ExecuteNonQuery();
    }
}
