/*
 * Keeps a barcode-to-name catalog in the barkod_katalog table, opening a fresh connection from the
 * shared Database on every call. Single lookups and the row count only read; BulkUpsert writes
 * many rows in one transaction and overwrites existing barcodes, while InsertIfMissing adds one
 * row only when its barcode is absent. Update times are written as round-trip ("O") strings and
 * parsed back in Map with the matching style, so the writers and Map must keep that format in
 * step.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Barkod adi katalog deposu. LIKE'sizdir; tum sorgular $ parametreli.</summary>
public sealed class BarkodKatalogRepository
{
    private readonly Database db;

    /// <summary>
    /// Map reads these columns by position (0 barcode through 4 update time), so reordering this
    /// list breaks Map.
    /// </summary>
    private const string SelectColumns = "barkod, ad, kaynak, gecerli_kontrol_hane, guncelleme";

    public BarkodKatalogRepository(Database database)
    {
        db = database;
    }

    public BarkodKatalogKaydi? FindByBarcode(string barcode)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = $"SELECT {SelectColumns} FROM barkod_katalog WHERE barkod = $b LIMIT 1";
        cmd.Parameters.AddWithValue("$b", barcode);
        using var reader = cmd.ExecuteReader();
        // At most one row is read; a barcode with no match gives null.
        return reader.Read() ? Map(reader) : null;
    }

    public long Count()
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM barkod_katalog";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>Import: tum satirlar tek transaction'da aktarilip yalniz sonunda commit edilir.
    /// Satir yoksa ekle, varsa guncelle. Donus: YAZILAN satir adedi.</summary>
    public int BulkUpsert(
        IEnumerable<(string Barcode, string Name, string Source, bool HasValidCheck)> rows,
        DateTime at)
    {
        using var cx = db.OpenConnection();
        using var transaction = cx.BeginTransaction();
        using var cmd = cx.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            @"INSERT INTO barkod_katalog (barkod, ad, kaynak, gecerli_kontrol_hane, guncelleme)
VALUES ($b, $a, $k, $g, $u)
ON CONFLICT(barkod) DO UPDATE SET
    ad = excluded.ad,
    kaynak = excluded.kaynak,
    gecerli_kontrol_hane = excluded.gecerli_kontrol_hane,
    guncelleme = excluded.guncelleme";
        // Parameters are created once and only their values change per row, so one command serves
        // the whole import.
        var paramB = cmd.Parameters.Add("$b", SqliteType.Text);
        var paramA = cmd.Parameters.Add("$a", SqliteType.Text);
        var paramK = cmd.Parameters.Add("$k", SqliteType.Text);
        var paramG = cmd.Parameters.Add("$g", SqliteType.Integer);
        var paramU = cmd.Parameters.Add("$u", SqliteType.Text);
        // Every row in the batch gets this same update time.
        paramU.Value = at.ToString("O");

        var count = 0;
        foreach (var row in rows)
        {
            paramB.Value = row.Barcode;
            paramA.Value = row.Name;
            paramK.Value = row.Source;
            paramG.Value = row.HasValidCheck ? 1 : 0;
            // If any row throws, Commit is never reached and disposing the uncommitted transaction
            // rolls back every row written so far.
            cmd.ExecuteNonQuery();
            // Counts rows sent, whether inserted or updated: 3 rows where 1 barcode already
            // existed returns 3.
            count++;
        }

        transaction.Commit();
        return count;
    }

    /// <summary>Tek barkodu katalogda yoksa ekler (zaten varsa dokunmaz, idempotent).
    /// Donus: gercekten eklendi mi (true = yeni satir)</summary>
    public bool InsertIfMissing(string barkod, string ad, string kaynak, bool gecerliKontrolHane, DateTime at)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO barkod_katalog (barkod, ad, kaynak, gecerli_kontrol_hane, guncelleme)
VALUES ($b, $a, $k, $g, $u)
ON CONFLICT(barkod) DO NOTHING";
        cmd.Parameters.AddWithValue("$b", barkod);
        cmd.Parameters.AddWithValue("$a", ad);
        cmd.Parameters.AddWithValue("$k", kaynak);
        cmd.Parameters.AddWithValue("$g", gecerliKontrolHane ? 1 : 0);
        cmd.Parameters.AddWithValue("$u", at.ToString("O"));
        // On conflict DO NOTHING changes no row, so ExecuteNonQuery gives 0 for an existing
        // barcode and 1 for a new one.
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// The check-digit flag is stored as 1 or 0, and only 1 maps to true; RoundtripKind keeps the
    /// stored Kind, so a value written from UTC ending in "Z" comes back as Utc.
    /// </summary>
    private static BarkodKatalogKaydi Map(SqliteDataReader reader) => new(
        Barcode: reader.GetString(0),
        Ad: reader.GetString(1),
        Source: reader.GetString(2),
        GecerliKontrolHane: reader.GetInt32(3) == 1,
        UpdatedAt: DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind));
}
