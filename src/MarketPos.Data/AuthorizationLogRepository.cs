/*
 * Writes and reads a log of actions approved with another staff member's password, kept in the
 * pos_yetkili_islemleri SQLite table. Write checks the action type, then inserts requester,
 * approver, action, optional context and a UTC timestamp. Recent returns the newest rows, with
 * requester and approver names taken from app_user. Each call opens and disposes its own
 * connection.
 */
namespace MarketPos.Data;

using System.Globalization;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

/// <summary>
/// Daimi hesap sifresiyle yetkilendirilen islemlerin kaniti: kim
/// onayladi, kim istedi, ne icin. Silme/guncelleme yolu yok.
/// </summary>
public sealed class AuthorizationLogRepository
{
    private readonly Database _database;

    public AuthorizationLogRepository(Database database) => _database = database;

    public void Write(long? talepEdenPersonelId, long onaylayanPersonelId,
        string islemTipi, string? baglam = null)
    {
        // Unknown action types throw here, before any connection opens, so no row is ever stored
        // for them.
        if (!Permissions.All.Contains(islemTipi))
            throw new ArgumentException(
                $"'{islemTipi}' taninan bir yetki degil.", nameof(islemTipi));

        using var c = _database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO pos_yetkili_islemleri
                (talep_eden_personel_id, onaylayan_personel_id, islem_tipi, baglam, tarih)
            VALUES ($talep, $onay, $islem, $baglam, $tarih)
            """;
        // A null requester or context is stored as SQL NULL through DBNull.Value.
        cmd.Parameters.AddWithValue("$talep", (object?)talepEdenPersonelId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$onay", onaylayanPersonelId);
        cmd.Parameters.AddWithValue("$islem", islemTipi);
        cmd.Parameters.AddWithValue("$baglam", (object?)baglam ?? DBNull.Value);
        // Round-trip "O" text of UTC times sorts in time order as plain text, which the ORDER BY
        // in Recent depends on.
        cmd.Parameters.AddWithValue("$tarih", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public sealed record Entry(DateTime At, long? TalepEdenId, string? TalepEdenAd,
        long OnaylayanId, string OnaylayanAd, string IslemTipi, string? Baglam);

    public List<Entry> Recent(int limit = 200)
    {
        using var c = _database.OpenConnection();
        using var cmd = c.CreateCommand();
        // LEFT JOIN keeps rows with no requester, while the inner JOIN drops any row whose
        // approver id has no app_user row.
        cmd.CommandText = """
            SELECT y.tarih, y.talep_eden_personel_id, t.name,
                   y.onaylayan_personel_id, o.name, y.islem_tipi, y.baglam
            FROM pos_yetkili_islemleri y
            LEFT JOIN app_user t ON t.id = y.talep_eden_personel_id
            JOIN app_user o ON o.id = y.onaylayan_personel_id
            ORDER BY y.tarih DESC LIMIT $l
            """;
        cmd.Parameters.AddWithValue("$l", limit);

        var list = new List<Entry>();
        using var r = cmd.ExecuteReader();
        // Reader indexes follow the SELECT column order, and RoundtripKind brings back the UTC
        // kind written by Write.
        while (r.Read())
            list.Add(new Entry(
                DateTime.Parse(r.GetString(0), null, DateTimeStyles.RoundtripKind),
                r.IsDBNull(1) ? null : r.GetInt64(1),
                r.IsDBNull(2) ? null : r.GetString(2),
                r.GetInt64(3), r.GetString(4), r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6)));
        return list;
    }
}
