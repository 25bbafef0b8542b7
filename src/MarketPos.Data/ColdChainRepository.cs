/*
 * Stores cold-chain measurement points and their temperature readings in SQLite, with every
 * temperature held as an integer in tenths of a degree. Points are created and edited with range
 * checks from the domain's ColdChain rules. Each reading records a copy of its point's limits and
 * the in-range result, so later limit changes do not alter past readings. Reading queries filter
 * on ISO-8601 UTC text timestamps. TodayStatus builds on Points, Readings and LastReading to give
 * a per-point summary for one local day.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>Sıcaklık ölçüm noktaları ve okumaları — mevzuat izlenebilirlik kaydı.</summary>
public sealed class ColdChainRepository
{
    /// <summary>
    /// Supplies a fresh connection for every operation; the repository holds no open connection or
    /// transaction between calls.
    /// </summary>
    private readonly Database database;

    public ColdChainRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>Yeni ölçüm noktası ekler; Id döndürür.</summary>
    public long AddPoint(string name, int minX10, int maxX10)
    {
        // The range is checked before any database work, so an invalid min/max pair throws and
        // writes nothing.
        if (!MarketPos.Domain.ColdChain.IsValidRange(minX10, maxX10))
        {
            throw new ArgumentException("Gecersiz sicaklik araligi.");
        }
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // A new point goes to the end of the list: its sort_order is the current maximum plus one,
        // so on an empty table COALESCE yields 0 and the first point gets 1.
        command.CommandText = """
            INSERT INTO cold_point (name, min_x10, max_x10, is_active, sort_order, created_at)
            VALUES ($n, $min, $max, 1,
                    (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM cold_point), $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$n", name.Trim());
        command.Parameters.AddWithValue("$min", minX10);
        command.Parameters.AddWithValue("$max", maxX10);
        // The round-trip "O" format gives fixed-width UTC text, so the created_at string
        // comparisons in Readings follow time order.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void UpdatePoint(long id, string name, int minX10, int maxX10, bool isActive)
    {
        if (!MarketPos.Domain.ColdChain.IsValidRange(minX10, maxX10))
        {
            throw new ArgumentException("Gecersiz sicaklik araligi.");
        }
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // No check is made on the affected row count, so an unknown id updates nothing and raises
        // no error.
        command.CommandText = """
            UPDATE cold_point SET name = $n, min_x10 = $min, max_x10 = $max, is_active = $a
            WHERE id = $id
            """;
        command.Parameters.AddWithValue("$n", name.Trim());
        command.Parameters.AddWithValue("$min", minX10);
        command.Parameters.AddWithValue("$max", maxX10);
        command.Parameters.AddWithValue("$a", isActive ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public List<ColdPoint> Points(bool onlyActive = true)
    {
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // When $a is 0 the filter is off and inactive points are listed as well; the id tiebreak
        // keeps the order stable when sort_order values are equal.
        command.CommandText = """
            SELECT id, name, min_x10, max_x10, is_active, sort_order
            FROM cold_point
            WHERE ($a = 0 OR is_active = 1)
            ORDER BY sort_order, id
            """;
        command.Parameters.AddWithValue("$a", onlyActive ? 1 : 0);
        var result = new List<ColdPoint>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ColdPoint(
                Id: reader.GetInt64(0),
                Name: reader.GetString(1),
                MinX10: reader.GetInt32(2),
                MaxX10: reader.GetInt32(3),
                IsActive: reader.GetInt32(4) == 1,
                SortOrder: reader.GetInt32(5)));
        }
        return result;
    }

    /// <summary>
    /// Loads every point, including inactive ones, and searches the list in memory, so a reading
    /// can still be added to a deactivated point.
    /// </summary>
    public ColdPoint? FindPoint(long id) =>
        Points(onlyActive: false).FirstOrDefault(point => point.Id == id);

    /// <summary>Okuma kaydı ekler. Okuma, ölçüm anındaki limit aralığıyla birlikte saklanır —
    /// aralık noktadan sonradan değişse bile geçmiş okuma doğru yorumlanır.</summary>
    public long AddReading(long pointId, int celsiusX10, string? note, string terminalId, string? userName)
    {
        if (!MarketPos.Domain.ColdChain.IsValidReading(celsiusX10))
        {
            throw new ArgumentOutOfRangeException(nameof(celsiusX10), "Sicaklik -40 ile +40 derece arasinda olmali.");
        }
        // The point is read before the insert so that its current limits can be stored with the
        // reading.
        ColdPoint point = FindPoint(pointId) ?? throw new ArgumentException("Olcum noktasi bulunamadi.", nameof(pointId));
        // Example: a reading of 65 (6.5 degrees) against limits 20 and 80 is stored with in_range
        // 1 and with min_at_reading 20 and max_at_reading 80.
        bool inRange = MarketPos.Domain.ColdChain.InRange(celsiusX10, point.MinX10, point.MaxX10);

        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO cold_reading (point_id, celsius_x10, min_at_reading, max_at_reading,
                in_range, note, user_name, terminal_id, created_at)
            VALUES ($p, $c, $min, $max, $ok, $n, $u, $t, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$p", pointId);
        command.Parameters.AddWithValue("$c", celsiusX10);
        command.Parameters.AddWithValue("$min", point.MinX10);
        command.Parameters.AddWithValue("$max", point.MaxX10);
        command.Parameters.AddWithValue("$ok", inRange ? 1 : 0);
        command.Parameters.AddWithValue("$n", note ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$u", userName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$t", terminalId);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public List<ColdReading> Readings(DateTime fromUtc, DateTime toUtc, long? pointId = null, bool onlyBreaches = false, int limit = 500)
    {
        using SqliteConnection connection = database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The window is half-open, from $from up to but not including $to. When $p is NULL,
        // readings from all points are returned, and $b = 1 keeps only breaches. The inner JOIN
        // leaves out any reading whose point row no longer exists. Results are newest first, so
        // callers can take the first row as the latest reading.
        command.CommandText = """
            SELECT r.id, r.point_id, p.name, r.celsius_x10, r.min_at_reading,
                   r.max_at_reading, r.in_range, r.note, r.user_name, r.created_at
            FROM cold_reading r
            JOIN cold_point p ON p.id = r.point_id
            WHERE r.created_at >= $from AND r.created_at < $to
              AND ($p IS NULL OR r.point_id = $p)
              AND ($b = 0 OR r.in_range = 0)
            ORDER BY r.created_at DESC, r.id DESC
            LIMIT $l
            """;
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        // The cast to object? lets a missing pointId become DBNull, which switches off the point
        // filter.
        command.Parameters.AddWithValue("$p", (object?)pointId ?? DBNull.Value);
        command.Parameters.AddWithValue("$b", onlyBreaches ? 1 : 0);
        command.Parameters.AddWithValue("$l", limit);

        var result = new List<ColdReading>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ColdReading(
                Id: reader.GetInt64(0),
                PointId: reader.GetInt64(1),
                PointName: reader.GetString(2),
                CelsiusX10: reader.GetInt32(3),
                MinAtReading: reader.GetInt32(4),
                MaxAtReading: reader.GetInt32(5),
                InRange: reader.GetInt32(6) == 1,
                Note: reader.IsDBNull(7) ? null : reader.GetString(7),
                UserName: reader.IsDBNull(8) ? null : reader.GetString(8),
                CreatedAt: DateTime.Parse(reader.GetString(9), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        }
        return result;
    }

    /// <summary>Her noktanın bugünkü son okuması — vitrin gezisinde "hangi dolap ölçüldü, hangisi
    /// dolmadı" bakışı. Bugün için henüz okuma yoksa o noktanın en son okuması döner
    /// (hiç okuma yoksa <c>TodayReading: null</c>).</summary>
    public List<ColdPointStatus> TodayStatus(DateTime localDay)
    {
        // "Bugün" kasiyerin yerel takvim gününden — UTC gece yarısına bölmek, Türkiye saatiyle
        // 00→03 arası olan okumaları bir önceki gününe atıyordu.
        DateTime fromUtc = localDay.Date.ToUniversalTime();
        // Example: for a local day of 10 March at UTC+3, the window runs from 9 March 21:00 UTC up
        // to 10 March 21:00 UTC.
        DateTime toUtc = localDay.Date.AddDays(1).ToUniversalTime();
        // One query fetches the day's readings for all points, capped at 500 rows, so TodayCount
        // and TodayBreaches only count readings inside that cap.
        List<ColdReading> today = Readings(fromUtc, toUtc, limit: 500);

        return Points(onlyActive: true)
            .Select(point =>
            {
                // Readings keep their newest-first order, so FirstOrDefault is the most recent
                // reading of the day.
                List<ColdReading> pointToday = today.Where(reading => reading.PointId == point.Id).ToList();
                return new ColdPointStatus(
                    Point: point,
                    Last: pointToday.FirstOrDefault() ?? LastReading(point.Id),
                    TodayCount: pointToday.Count,
                    TodayBreaches: pointToday.Count(reading => !reading.InRange));
            })
            .ToList();
    }

    /// <summary>
    /// The window runs from the Unix epoch to one day after now, with a limit of 1, so the single
    /// newest reading for the point is returned.
    /// </summary>
    public ColdReading? LastReading(long pointId) =>
        Readings(DateTime.UnixEpoch, DateTime.UtcNow.AddDays(1), pointId, limit: 1).FirstOrDefault();
}
