/*
 * Stores special days in calendar_holiday, one row per day keyed by the date as yyyy-MM-dd text,
 * with a half-day flag and a name. Each method opens its own connection and formats its DateTime
 * argument the same way, so the time of day is dropped and any time on a date reaches that date's
 * rows. Because the key is zero-padded fixed-width text, the year and range queries compare
 * strings, which order the same as the dates.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Ozel gun takvimi deposu: day ('yyyy-MM-dd') anahtarli kayitlar; tum sorgular $ parametreli.</summary>
public sealed class CalendarRepository
{
    private readonly Database db;

    public CalendarRepository(Database database)
    {
        db = database;
    }

    public void Add(DateTime day, string name, bool isHalfDay = false)
    {
        // Trimming first means a whitespace-only name is rejected and stored names carry no outer
        // spaces.
        name = name.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("Tatil adi bos olamaz.", nameof(name));
        }

        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = """
            INSERT INTO calendar_holiday (day, is_half_day, name, created_at)
            VALUES ($d, $h, $n, $at)
            """;
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$h", isHalfDay ? 1 : 0);
        cmd.Parameters.AddWithValue("$n", name);
        // created_at records when the row was written, in UTC round-trip form, separate from the
        // holiday day itself.
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public void Remove(DateTime day)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        // Deletes every row for that day; a day with no row is not an error.
        cmd.CommandText = "DELETE FROM calendar_holiday WHERE day = $d";
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Verilen gune ait kayit; yoksa null.</summary>
    public Holiday? FindRecordedHoliday(DateTime day)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT day, is_half_day, name FROM calendar_holiday WHERE day = $d";
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        // Only the first matching row is read.
        return reader.Read() ? ReadRow(reader) : null;
    }

    public bool IsRecordedHoliday(DateTime day) => FindRecordedHoliday(day) != null;

    /// <summary>Verilen yilda en az bir kayit var mi.</summary>
    public bool YildaKayitVarMi(int yil)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM calendar_holiday WHERE day LIKE $y)";
        // For 2024 the pattern is "2024-%"; D4 pads 987 to "0987-%" so the prefix lines up with
        // the four-digit year in the key.
        cmd.Parameters.AddWithValue("$y", $"{yil:D4}-%");
        return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>Verilen araliga (uclar dahil) dusen kayitli gunler, gune gore sirali.</summary>
    public List<Holiday> List(DateTime fromDay, DateTime toDay)
    {
        using var cx = db.OpenConnection();
        using var cmd = cx.CreateCommand();
        cmd.CommandText = """
            SELECT day, is_half_day, name FROM calendar_holiday
            WHERE day >= $f AND day <= $t
            ORDER BY day
            """;
        cmd.Parameters.AddWithValue("$f", fromDay.ToString("yyyy-MM-dd"));
        // Formatting drops the time, so a toDay of 23:59 still includes that whole date.
        cmd.Parameters.AddWithValue("$t", toDay.ToString("yyyy-MM-dd"));
        var holidays = new List<Holiday>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            holidays.Add(ReadRow(r));
        }

        return holidays;
    }

    /// <summary>
    /// The parsed Day is midnight with unspecified Kind, parsed with the invariant culture so the
    /// stored format reads the same on any machine.
    /// </summary>
    private static Holiday ReadRow(SqliteDataReader reader) => new(
        Day: DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        IsHalfDay: reader.GetInt32(1) == 1,
        Name: reader.GetString(2));
}
