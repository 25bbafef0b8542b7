/*
 * Writes a removed sale line into the pos_kalem_iptal table and reads the newest removals back.
 * Archive runs on a connection the caller supplies, so it joins whatever transaction that
 * connection carries. Recent opens and disposes its own connection from Database. Archive stamps
 * removed_at as a UTC round-trip string, which Recent both sorts on and parses back with
 * RoundtripKind. The class keeps no state between calls.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// <c>pos_kalem_iptal</c> arşivi. Yalnız ekleme + okuma — denetim izi silinmez.
/// </summary>
public sealed class PosKalemIptalRepository
{
    /// <summary>
    /// Copies every field of the line into one new row, together with who removed it, why, and from
    /// which terminal. Nullable inputs become DBNull, so those columns store NULL. The connection
    /// is neither opened nor disposed here, so the caller must pass it already open.
    /// </summary>
    public void Archive(
        SqliteConnection connection,
        SaleLine line,
        string terminalId,
        long? removedByUserId,
        string? removedByName,
        long? reasonId,
        string? note)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO pos_kalem_iptal (
                product_id, name, barcode, unit, quantity_milli, unit_price_cents,
                discount_cents, vat_rate, cost_cents, cost_basis_milli, cost_source,
                price_overridden, added_by_user_id, added_by_name,
                terminal_id, removed_by_user_id, removed_by_name, reason_id, note, removed_at
            ) VALUES (
                $productId, $name, $barcode, $unit, $qty, $price,
                $discount, $vat, $cost, $costBasis, $costSource,
                $overridden, $addedById, $addedByName,
                $terminal, $removedById, $removedByName, $reasonId, $note, $at
            )
            """;
        cmd.Parameters.AddWithValue("$productId", line.ProductId);
        cmd.Parameters.AddWithValue("$name", line.Name);
        cmd.Parameters.AddWithValue("$barcode", (object?)line.Barcode ?? DBNull.Value);
        // The enum is stored as its integer value, and PriceOverridden below is stored as 1 or 0,
        // so the row holds plain numbers only.
        cmd.Parameters.AddWithValue("$unit", (int)line.Unit);
        cmd.Parameters.AddWithValue("$qty", line.QuantityMilli);
        cmd.Parameters.AddWithValue("$price", line.UnitPriceCents);
        cmd.Parameters.AddWithValue("$discount", line.DiscountCents);
        cmd.Parameters.AddWithValue("$vat", line.VatRate);
        cmd.Parameters.AddWithValue("$cost", line.CostCents ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$costBasis", line.CostBasisMilli ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$costSource", (object?)line.CostSource ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$overridden", line.PriceOverridden ? 1 : 0);
        cmd.Parameters.AddWithValue("$addedById", line.AddedByUserId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$addedByName", (object?)line.AddedByName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$terminal", terminalId);
        cmd.Parameters.AddWithValue("$removedById", removedByUserId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$removedByName", (object?)removedByName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$reasonId", reasonId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        // The O format gives a fixed-width UTC text ending in Z, so string order in the ORDER BY
        // of Recent matches time order.
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Read model for Recent: a subset of the archived columns plus ReasonAd, the name joined from
    /// pos_sebep.
    /// </summary>
    public sealed record ArchivedLine(
        long Id, long ProductId, string Name, long QuantityMilli, long UnitPriceCents,
        int VatRate, string TerminalId, string? RemovedByName,
        long? ReasonId, string? ReasonAd, string? Note, DateTime RemovedAt);

    /// <summary>
    /// Returns up to limit rows, newest removal first; an empty table yields an empty list.
    /// </summary>
    public List<ArchivedLine> Recent(Database database, int limit = 200)
    {
        using var connection = database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT k.id, k.product_id, k.name, k.quantity_milli, k.unit_price_cents, k.vat_rate,
                   k.terminal_id, k.removed_by_name, k.reason_id, s.ad, k.note, k.removed_at
            FROM pos_kalem_iptal k
            LEFT JOIN pos_sebep s ON s.id = k.reason_id
            -- `k.id DESC` ESIT ZAMAN DAMGASI icin belirleyici: `removed_at`
            -- ISO-8601 metin ve ayni tick'te iki satir olusabilir (hizli ard
            -- arda iptal). Tek basina `removed_at` ile sira BELIRSIZ kalirdi.
            -- `id` AUTOINCREMENT oldugu icin ekleme
            -- sirasini kesin verir.
            ORDER BY k.removed_at DESC, k.id DESC LIMIT $l
            """;
        cmd.Parameters.AddWithValue("$l", limit);

        var list = new List<ArchivedLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals follow the SELECT column order, so any column added to the query must be
            // read at its matching index. ReasonAd is null both when reason_id is null and when
            // the LEFT JOIN finds no pos_sebep row.
            list.Add(new ArchivedLine(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2),
                reader.GetInt64(3), reader.GetInt64(4), reader.GetInt32(5),
                reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                // UTC gidip UTC geliyor (Archive `O` ile UTC yaziyor): Parse'ta
                // RoundtripKind ZORUNLU, yoksa zaman damgasinin turu korunmaz.
                DateTime.Parse(reader.GetString(11), null,
                    DateTimeStyles.RoundtripKind)));
        }
        return list;
    }
}
