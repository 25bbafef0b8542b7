using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Musteri ekrani reklam gorseli; Baslangic/Bitis yyyy-MM-dd ya da null.</summary>
public sealed record CustomerScreenAd(
    long Id,
    string FileName,
    int Position,
    bool IsActive,
    DateTime CreatedAt,
    string? Baslangic,
    string? Bitis);

/// <summary>
/// Musteri ekraninda donen reklam gorselleri (customer_screen_ad). Dosyanin kendisi
/// CustomerScreenAdStore'da; burada yalnizca adi, sirasi, aktifligi ve yayin penceresi
/// (baslangic/bitis, yyyy-MM-dd yerel gun, ikisi de bos olabilir).
/// </summary>
public sealed class CustomerScreenAdRepository
{
    private readonly Database _db;

    /// <summary />
    public CustomerScreenAdRepository(Database database)
    {
        _db = database;
    }

    public List<CustomerScreenAd> All()
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, file_name, position, is_active, created_at, baslangic, bitis
            FROM customer_screen_ad ORDER BY position, id
            """;
        List<CustomerScreenAd> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new CustomerScreenAd(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt32(3) == 1,
                DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        }

        return result;
    }

    /// <summary>Yeni gorseli listenin sonuna ekler.</summary>
    public long Add(string fileName, DateTime createdAtUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO customer_screen_ad (file_name, position, is_active, created_at)
            VALUES ($file, (SELECT COALESCE(MAX(position), -1) + 1 FROM customer_screen_ad), 1, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$file", fileName);
        command.Parameters.AddWithValue("$at", createdAtUtc.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Kaydi siler; silinen dosya adini (ya da kayit yoksa null) dondurur.</summary>
    public string? Remove(long id)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM customer_screen_ad WHERE id = $id RETURNING file_name";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteScalar() as string;
    }

    public void SetActive(long id, bool active)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE customer_screen_ad SET is_active = $a WHERE id = $id";
        command.Parameters.AddWithValue("$a", active ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Verilen sira: her id'nin position'i listedeki indeksi olur (tek transaction).</summary>
    public void Reorder(IReadOnlyList<long> ids)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        for (int i = 0; i < ids.Count; i++)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE customer_screen_ad SET position = $p WHERE id = $id";
            command.Parameters.AddWithValue("$p", i);
            command.Parameters.AddWithValue("$id", ids[i]);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Yayin penceresi. Null = o ucta sinir yok. Bicim yyyy-MM-dd; bitis baslangictan once
    /// olamaz. Gecersiz degerde InvalidOperationException.
    /// </summary>
    public void SetWindow(long id, string? baslangic, string? bitis)
    {
        DateTime? from = ParseDay(baslangic);
        DateTime? to = ParseDay(bitis);
        if (from is { } f && to is { } t && t < f)
        {
            throw new InvalidOperationException("Bitis tarihi baslangictan once olamaz.");
        }

        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE customer_screen_ad SET baslangic = $b, bitis = $e WHERE id = $id";
        command.Parameters.AddWithValue("$b", (object?)from?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$e", (object?)to?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Gorsel bulunamadi.");
        }
    }

    private static DateTime? ParseDay(string? value)
    {
        if (value is null)
        {
            return null;
        }

        if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime day))
        {
            throw new InvalidOperationException($"Tarih gecersiz: {value} (yyyy-MM-dd olmali).");
        }

        return day;
    }
}
