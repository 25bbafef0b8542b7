/*
 * Runs the store chain's SQLite reads and writes: store access-code login, staff assignment and
 * listing, leave records, the shift roster, and announcements with per-store read receipts. Every
 * public method opens its own connection from the shared Database, runs one parameterized command
 * and disposes both before returning, so no state is kept between calls beyond that reference.
 * Calendar dates are written as yyyy-MM-dd text and timestamps as round-trip UTC strings, and
 * readers turn them back with DateTime.Parse. Range and year filters compare these strings
 * directly. Nullable arguments become DBNull, and several queries use a "$x IS NULL OR" clause so
 * a null filter switches that condition off.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Ag yapisi: magaza-kodu girisi, bolge, personel ve iletisim
/// veritabani sorgulari.
/// </summary>
public sealed class ChainRepository
{
    /// <summary>
    /// The only source of connections; each method opens its own connection and disposes it, so
    /// instances hold nothing else.
    /// </summary>
    private readonly Database _database;

    public ChainRepository(Database database) => _database = database;

    // ---- Magaza access code --------------------------------------------------

    /// <summary>Magaza belirtecini ayarlar. Hash'lenir; duz metin saklanmaz.</summary>
    public void SetStoreAccessCode(long storeId, string code)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE store SET access_code_hash = $h, updated_at = $at WHERE id = $id";
        // Only the PinHasher.Hash output reaches the table. An unknown storeId updates zero rows,
        // and since the affected count is ignored, that case passes without error.
        command.Parameters.AddWithValue("$h", PinHasher.Hash(code));
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", storeId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Magaza-kodu girisini dogrular: magaza + magaza-geneli belirtec. Basarida
    /// magazayi verir; yoksa null.
    /// </summary>
    public Store? VerifyStoreAccess(string code, string password)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The code is matched case-insensitively, and LIMIT 1 keeps only the first matching row.
        // Column 7 carries the stored hash for the check below.
        command.CommandText = """
            SELECT id, code, name, region, city, format, is_active, access_code_hash
            FROM store WHERE code = $c COLLATE NOCASE LIMIT 1
            """;
        command.Parameters.AddWithValue("$c", code);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // A NULL hash column is handed to Verify as null, so the outcome for a store with no code
        // set depends on PinHasher.
        var hash = reader.IsDBNull(7) ? null : reader.GetString(7);
        // The password is checked before the active flag, and every failure returns the same null.
        // Callers cannot tell an unknown code, a wrong password and an inactive store apart.
        if (!PinHasher.Verify(password, hash))
        {
            return null;
        }
        if (reader.GetInt32(6) != 1)
        {
            return null;                                  // pasif magaza girmez
        }
        // The active flag is passed as a literal true because the check above already returned for
        // any value other than 1. Region, city and format may be null.
        return new Store(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            true);
    }

    // ---- Personel ------------------------------------------------------------

    /// <summary>Magaza personeli (band sirasi: bolge yn -> mudur -> yardimci -> personel).</summary>
    public List<StoreStaff> Staff(long? storeId, bool onlyActive = true)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // A null storeId lists users from every store. onlyActive=false sends $a=0, which disables
        // the active filter. Rows are ranked by role from 0 to 3, and NULL or unrecognized roles
        // fall into rank 3 as 'personel'; within a rank, names sort case-insensitively. For
        // example, a 'mudur' named Zeki sorts before a 'personel' named Ahmet.
        command.CommandText = """
            SELECT id, name, COALESCE(store_role, 'personel'), job_title, staff_no,
                   hired_on, is_active, store_id, region
            FROM app_user
            WHERE ($s IS NULL OR store_id = $s)
              AND ($a = 0 OR is_active = 1)
            ORDER BY
              CASE COALESCE(store_role, 'personel')
                WHEN 'bolgeYoneticisi' THEN 0
                WHEN 'mudur' THEN 1
                WHEN 'mudurYardimcisi' THEN 2
                ELSE 3 END,
              name COLLATE NOCASE
            """;
        // The cast to object? lets ?? mix a long with DBNull.Value. A null id becomes SQL NULL,
        // which turns off the store filter.
        command.Parameters.AddWithValue("$s", (object?)storeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$a", onlyActive ? 1 : 0);
        return Read(command);
    }

    /// <summary>Bir bolgedeki tum magazalarin personeli (bolge yn ekrani).</summary>
    public List<StoreStaff> StaffInRegion(string region, bool onlyActive = true)
    {
        // A blank region returns an empty list without querying; it is not read as "all regions".
        if (string.IsNullOrWhiteSpace(region))
        {
            return new List<StoreStaff>();
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The region filter uses the store's region, not the user's own region column. The inner
        // join drops users whose store_id is NULL. Results are grouped by store code, then by name
        // ignoring case.
        command.CommandText = """
            SELECT u.id, u.name, COALESCE(u.store_role, 'personel'), u.job_title,
                   u.staff_no, u.hired_on, u.is_active, u.store_id, u.region
            FROM app_user u
            JOIN store s ON s.id = u.store_id
            WHERE s.region = $r COLLATE NOCASE
              AND ($a = 0 OR u.is_active = 1)
            ORDER BY s.code, u.name COLLATE NOCASE
            """;
        // Leading and trailing spaces are trimmed, and the query compares the region without
        // regard to case.
        command.Parameters.AddWithValue("$r", region.Trim());
        command.Parameters.AddWithValue("$a", onlyActive ? 1 : 0);
        return Read(command);
    }

    /// <summary>
    /// Both staff queries feed this mapper, so their SELECT lists must keep the same nine columns
    /// in the same order. is_active becomes true only for 1. The caller's using statements dispose
    /// the command and connection; only the reader is disposed here.
    /// </summary>
    private static List<StoreStaff> Read(SqliteCommand command)
    {
        var list = new List<StoreStaff>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new StoreStaff(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                reader.GetInt32(6) == 1,
                reader.IsDBNull(7) ? null : reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetString(8)));
        }
        return list;
    }

    /// <summary>Kullanicinin bolgesini ayarlar (sadece bolge yoneticisi icin).</summary>
    public void SetRegion(long userId, string? region)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE app_user SET region = $r WHERE id = $id";
        // A null or whitespace region is stored as NULL; any other value is trimmed first.
        command.Parameters.AddWithValue(
            "$r", string.IsNullOrWhiteSpace(region) ? DBNull.Value : region.Trim());
        command.Parameters.AddWithValue("$id", userId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Kullaniciyi magazaya atar: magaza + magaza rolu + meslek + sicil no.
    /// storeId null ise magaza ataması kalkar (bolge yoneticisi).
    /// </summary>
    public void AssignToStore(long userId, long? storeId, string storeRole,
        string? jobTitle, string? staffNo)
    {
        // The role is validated before any connection opens, so an invalid role throws and writes
        // nothing. All four columns are then overwritten, which means a null jobTitle or staffNo
        // clears the existing value.
        if (!StoreRole.IsValid(storeRole))
        {
            throw new ArgumentException("Gecersiz magaza rolu: " + storeRole, nameof(storeRole));
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE app_user
            SET store_id = $s, store_role = $r, job_title = $j, staff_no = $n
            WHERE id = $id
            """;
        command.Parameters.AddWithValue("$s", (object?)storeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$r", storeRole);
        command.Parameters.AddWithValue("$j", (object?)jobTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("$n", (object?)staffNo ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", userId);
        command.ExecuteNonQuery();
    }

    /// <summary>Sadece rol etiketini (kasiyer/depocu) degistirir.</summary>
    public void SetJobTitle(long userId, string? jobTitle)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Passing null clears the label. An unknown userId updates nothing and raises no error.
        command.CommandText = "UPDATE app_user SET job_title = $j WHERE id = $id";
        command.Parameters.AddWithValue("$j", (object?)jobTitle ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", userId);
        command.ExecuteNonQuery();
    }

    /// <summary>Bir sonraki SENTETIK sicil numarasi (rakamla baslayanlardan).</summary>
    public string NextStaffNo()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Only staff numbers beginning with a digit take part. CAST takes their integer value.
        // Example: "007", "012" and "A15" give a MAX of 12, so the result is 13. With no matching
        // rows MAX is NULL, COALESCE turns it into 0, and the result is 1.
        command.CommandText =
            "SELECT COALESCE(MAX(CAST(staff_no AS INTEGER)), 0) + 1 "
            + "FROM app_user WHERE staff_no GLOB '[0-9]*'";
        var next = Convert.ToInt64(command.ExecuteScalar());
        // The "000" format pads to at least three digits: 13 becomes "013" and 1 becomes "001".
        // Numbers with four or more digits print in full.
        return next.ToString("000");
    }

    // ---- Izin defteri --------------------------------------------------------

    /// <summary>Izin satiri ekler; gun sayisi tarihlerden hesaplanir.</summary>
    public long AddLeave(long userId, string kind, DateTime startsOn, DateTime endsOn,
        string? note, string? createdBy)
    {
        // Kind and day count are both validated before the database is touched. A zero or negative
        // count from LeaveBalance.DayCount is rejected with ArgumentException.
        if (!LeaveKind.IsValid(kind))
        {
            throw new ArgumentException("Gecersiz izin turu: " + kind, nameof(kind));
        }
        var days = LeaveBalance.DayCount(startsOn, endsOn);
        if (days <= 0)
        {
            throw new ArgumentException("Izin bitisi baslangictan once olamaz.");
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The INSERT and last_insert_rowid run as one command on the same connection, so
        // ExecuteScalar returns the new row's id.
        command.CommandText = """
            INSERT INTO staff_leave (user_id, kind, starts_on, ends_on, days, note,
                created_by, created_at)
            VALUES ($u, $k, $s, $e, $d, $n, $by, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$u", userId);
        command.Parameters.AddWithValue("$k", kind);
        // Only the date part is stored, and any time of day on startsOn or endsOn is dropped.
        command.Parameters.AddWithValue("$s", startsOn.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$e", endsOn.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$d", days);
        command.Parameters.AddWithValue("$n", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$by", (object?)createdBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Deletes a leave row by id. An id with no row deletes nothing and raises no error.
    /// </summary>
    public void DeleteLeave(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM staff_leave WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>Magaza izin kayitlari (filtreler opsiyonel).</summary>
    public List<StaffLeave> Leaves(long? storeId, int? year = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The store filter uses each user's current store_id through the join, not the store at
        // the time of the leave. The year filter compares the first four characters of starts_on,
        // so a leave that crosses into the next year counts only in its starting year. Rows come
        // newest start first.
        command.CommandText = """
            SELECT l.id, l.user_id, u.name, l.kind, l.starts_on, l.ends_on, l.days,
                   l.note, l.created_at
            FROM staff_leave l
            JOIN app_user u ON u.id = l.user_id
            WHERE ($s IS NULL OR u.store_id = $s)
              AND ($y IS NULL OR substr(l.starts_on, 1, 4) = $y)
            ORDER BY l.starts_on DESC
            """;
        command.Parameters.AddWithValue("$s", (object?)storeId ?? DBNull.Value);
        // year?.ToString() yields null for a missing year, which becomes SQL NULL and turns the
        // year filter off.
        command.Parameters.AddWithValue("$y", (object?)year?.ToString() ?? DBNull.Value);
        var list = new List<StaffLeave>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new StaffLeave(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4)),
                DateTime.Parse(reader.GetString(5)),
                reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                DateTime.Parse(reader.GetString(8))));
        }
        return list;
    }

    // ---- Vardiya/puantaj yoklamasi -------------------------------------------

    /// <summary>Gun + personel icin vardiya yazar; ayni gunse gunceller.</summary>
    public void SetRoster(long userId, DateTime workDate, int? startMinute, int? endMinute,
        string? note, string? createdBy)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Upsert keyed on (user_id, work_date). Writing the same user and day again replaces
        // start, end and note. It also replaces created_by and created_at, so those always reflect
        // the latest write. Null minutes are stored as NULL.
        command.CommandText = """
            INSERT INTO staff_roster (user_id, work_date, start_minute, end_minute,
                note, created_by, created_at)
            VALUES ($u, $d, $s, $e, $n, $by, $at)
            ON CONFLICT(user_id, work_date) DO UPDATE SET
                start_minute = excluded.start_minute,
                end_minute = excluded.end_minute,
                note = excluded.note,
                created_by = excluded.created_by,
                created_at = excluded.created_at
            """;
        command.Parameters.AddWithValue("$u", userId);
        // The day is stored as date-only text, which is the conflict key together with user_id.
        command.Parameters.AddWithValue("$d", workDate.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$s", (object?)startMinute ?? DBNull.Value);
        command.Parameters.AddWithValue("$e", (object?)endMinute ?? DBNull.Value);
        command.Parameters.AddWithValue("$n", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$by", (object?)createdBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>Bir tarih araligindaki vardiyalar.</summary>
    public List<RosterEntry> Roster(long? storeId, DateTime fromDate, DateTime toDate)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Both bounds are inclusive. Comparing text works because zero-padded yyyy-MM-dd strings
        // sort in calendar order. The query has no ORDER BY, so callers must not rely on row
        // order.
        command.CommandText = """
            SELECT r.user_id, r.work_date, r.start_minute, r.end_minute, r.note
            FROM staff_roster r
            JOIN app_user u ON u.id = r.user_id
            WHERE ($s IS NULL OR u.store_id = $s)
              AND r.work_date >= $from AND r.work_date <= $to
            """;
        command.Parameters.AddWithValue("$s", (object?)storeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$from", fromDate.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$to", toDate.ToString("yyyy-MM-dd"));
        var list = new List<RosterEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new RosterEntry(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1)),
                reader.IsDBNull(2) ? null : reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return list;
    }

    // ---- Duyurular -----------------------------------------------------------

    /// <summary>Duyuru yayinlar.</summary>
    public long PublishAnnouncement(string title, string body, int priority,
        string targetKind, string? targetValue,
        DateTime? startsOn, DateTime? endsOn, string? createdBy)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // targetKind is stored as given, with no check here. AnnouncementsFor only matches the
        // kinds 'hepsi', 'magaza', 'bolge', 'sehir' and 'format'. The id comes back through
        // last_insert_rowid in the same command.
        command.CommandText = """
            INSERT INTO announcement (title, body, priority, target_kind, target_value,
                starts_on, ends_on, created_by, created_at)
            VALUES ($t, $b, $p, $tk, $tv, $s, $e, $by, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$t", title);
        command.Parameters.AddWithValue("$b", body);
        command.Parameters.AddWithValue("$p", priority);
        command.Parameters.AddWithValue("$tk", targetKind);
        command.Parameters.AddWithValue("$tv", (object?)targetValue ?? DBNull.Value);
        command.Parameters.AddWithValue("$s",
            (object?)startsOn?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$e",
            (object?)endsOn?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$by", (object?)createdBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Bir magazaya DUSEN duyurular (hedef+tarih), okunma bilgisiyle.
    /// store null: personelsiz girisler icin tum duyurular.
    /// </summary>
    public List<Announcement> AnnouncementsFor(Store? store, int limit = 100)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // With a null $code the whole WHERE is true, so every announcement is returned whatever
        // its dates or target. The read join then looks for store_code ''. Otherwise the date
        // window is inclusive and the target value is compared ignoring case. For example, a store
        // in region "Ege" matches a 'bolge' announcement targeting "ege". The read join compares
        // store_code exactly, without NOCASE. Higher priority comes first, then newest.
        command.CommandText = """
            SELECT a.id, a.title, a.body, a.priority, a.target_kind, a.target_value,
                   a.starts_on, a.ends_on, a.created_by, a.created_at,
                   CASE WHEN r.announcement_id IS NULL THEN 0 ELSE 1 END
            FROM announcement a
            LEFT JOIN announcement_read r
                   ON r.announcement_id = a.id AND r.store_code = COALESCE($code, '')
            WHERE $code IS NULL
               OR (
                    (a.starts_on IS NULL OR a.starts_on <= $today)
                AND (a.ends_on   IS NULL OR a.ends_on   >= $today)
                AND (
                      a.target_kind = 'hepsi'
                   OR (a.target_kind = 'magaza' AND a.target_value = $code COLLATE NOCASE)
                   OR (a.target_kind = 'bolge'  AND a.target_value = $region COLLATE NOCASE)
                   OR (a.target_kind = 'sehir'  AND a.target_value = $city   COLLATE NOCASE)
                   OR (a.target_kind = 'format' AND a.target_value = $format COLLATE NOCASE)
                )
               )
            ORDER BY a.priority DESC, a.created_at DESC
            LIMIT $l
            """;
        command.Parameters.AddWithValue("$code", (object?)store?.Code ?? DBNull.Value);
        command.Parameters.AddWithValue("$region", (object?)store?.Region ?? DBNull.Value);
        command.Parameters.AddWithValue("$city", (object?)store?.City ?? DBNull.Value);
        command.Parameters.AddWithValue("$format", (object?)store?.Format ?? DBNull.Value);
        // The date window is checked against today's local calendar date, whereas created_at and
        // read_at are recorded in UTC.
        command.Parameters.AddWithValue("$today", DateTime.Now.ToString("yyyy-MM-dd"));
        // The limit caps the rows after ordering, so the lowest-priority and oldest announcements
        // are the ones cut off.
        command.Parameters.AddWithValue("$l", limit);

        var list = new List<Announcement>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Announcement(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : DateTime.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7)),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                DateTime.Parse(reader.GetString(9)),
                reader.GetInt32(10) == 1));
        }
        return list;
    }

    /// <summary>
    /// INSERT OR IGNORE skips a row that would break a table constraint instead of throwing, and
    /// keeps the row already there. storeCode must match Store.Code exactly for AnnouncementsFor to
    /// show the item as read, because that join is case-sensitive.
    /// </summary>
    public void MarkAnnouncementRead(long announcementId, string storeCode, string? userName)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT OR IGNORE INTO announcement_read
                (announcement_id, store_code, user_name, read_at)
            VALUES ($a, $s, $u, $at)
            """;
        command.Parameters.AddWithValue("$a", announcementId);
        command.Parameters.AddWithValue("$s", storeCode);
        command.Parameters.AddWithValue("$u", (object?)userName ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Readers come back in ascending read_at order. That text order is chronological because every
    /// read_at is written in the same round-trip UTC format.
    /// </summary>
    public List<(string StoreCode, string? UserName, DateTime ReadAt)> AnnouncementReaders(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT store_code, user_name, read_at FROM announcement_read
            WHERE announcement_id = $a ORDER BY read_at
            """;
        command.Parameters.AddWithValue("$a", id);
        // The list is built from unnamed tuples, which convert to the named tuple type in the
        // return.
        var list = new List<(string, string?, DateTime)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add((
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                DateTime.Parse(reader.GetString(2))));
        }
        return list;
    }
}
