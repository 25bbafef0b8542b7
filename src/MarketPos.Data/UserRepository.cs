/*
 * Reads and writes staff accounts in the app_user table, each public method opening its own
 * connection from the injected Database and turning rows into AppUser through Map. Sign-in matches
 * a PIN or a username/password pair against salted hashes via PinHasher and rewrites a stored hash
 * with the current scheme when NeedsRehash reports it. Insert and Update refuse a PIN that another
 * active user already has, doing that check and the write inside one BEGIN IMMEDIATE transaction.
 * Role, comma-joined permissions, a 0/1 active flag and a round-trip timestamp are written in the
 * formats that Map parses back.
 */
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

public sealed class UserRepository
{
    private readonly Database _db;

    public UserRepository(Database database) => _db = database;

    /// <summary>
    /// By default only rows with is_active = 1 are returned; passing false also lists deactivated
    /// staff. Both queries sort by name.
    /// </summary>
    public List<AppUser> All(bool onlyActive = true)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = onlyActive
            ? "SELECT id, name, role, permissions, is_active, created_at FROM app_user WHERE is_active = 1 ORDER BY name"
            : "SELECT id, name, role, permissions, is_active, created_at FROM app_user ORDER BY name";
        var list = new List<AppUser>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has this id. Inactive users are still found.
    /// </summary>
    public AppUser? FindById(long id)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, role, permissions, is_active, created_at FROM app_user WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>
    /// PINs are salted, so no WHERE clause can look one up: every active row is read and the first
    /// whose hash verifies wins. A blank or whitespace PIN returns null without opening a
    /// connection.
    /// </summary>
    public AppUser? Authenticate(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return null;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT id, name, role, permissions, is_active, created_at, pin_hash FROM app_user WHERE is_active = 1";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // pin_hash is the 7th column (ordinal 6) and may be NULL.
            var stored = r.IsDBNull(6) ? null : r.GetString(6);
            if (!PinHasher.Verify(pin, stored))
                continue;
            var user = Map(r);
            // The reader is closed before MaybeUpgradeHash issues its UPDATE on the same
            // connection, so the write does not run while this SELECT on app_user is still open.
            r.Close();
            MaybeUpgradeHash(conn, user.Id, pin, stored);

            return user;
        }
        return null;
    }

    /// <summary>
    /// The username is trimmed and compared without case, so " Cashier1 " matches "cashier1". The
    /// password is passed to Verify as given, untrimmed.
    /// </summary>
    public AppUser? AuthenticateByUsername(string? username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return null;

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            SELECT id, name, role, permissions, is_active, created_at, pin_hash
            FROM app_user
            WHERE is_active = 1 AND username = $u COLLATE NOCASE
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$u", username.Trim());
        using var r = cmd.ExecuteReader();
        if (!r.Read())
        {
            // No such user - still run a hash verification so the response
            // time doesn't reveal whether the username exists.
            PinHasher.Verify(password, PinHasher.Hash("bulunamadi"));
            return null;
        }
        var stored = r.IsDBNull(6) ? null : r.GetString(6);
        // A user found by name whose hash does not verify gets the same null as an unknown name.
        if (!PinHasher.Verify(password, stored))
            return null;
        var user = Map(r);
        r.Close();
        MaybeUpgradeHash(conn, user.Id, password, stored);
        return user;
    }

    // A PIN verified against a hash that needs rehashing is stored again
    // with the current scheme, without an explicit reset.
    private static void MaybeUpgradeHash(SqliteConnection connection, long userId, string pin, string? hash)
    {
        // The new hash is computed from the plain PIN that has just verified, so the user's
        // credentials stay the same and only the stored format changes.
        if (!PinHasher.NeedsRehash(hash))
            return;

        using var upgrade = connection.CreateCommand();
        upgrade.CommandText = "UPDATE app_user SET pin_hash = $pin WHERE id = $id";
        upgrade.Parameters.AddWithValue("$pin", PinHasher.Hash(pin));
        upgrade.Parameters.AddWithValue("$id", userId);
        upgrade.ExecuteNonQuery();
    }

    /// <summary>User id -> username for every user that has a username.</summary>
    public Dictionary<long, string> Usernames()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, username FROM app_user WHERE username IS NOT NULL";
        var map = new Dictionary<long, string>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }

    /// <summary>Which user (if any) currently owns the given username,
    /// compared case-insensitively.</summary>
    public long? UsernameOwner(string? username)
    {
        if (string.IsNullOrWhiteSpace(username)) return null;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM app_user WHERE username = $u COLLATE NOCASE LIMIT 1";
        cmd.Parameters.AddWithValue("$u", username.Trim());
        return cmd.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>
    /// Null, empty or whitespace stores NULL and so clears the username. Other values are trimmed
    /// first. The exception message quotes the untrimmed argument.
    /// </summary>
    public void SetUsername(long userId, string? username)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE app_user SET username = $u WHERE id = $id";
        // The cast to object lets both branches of the conditional share one type for
        // AddWithValue.
        cmd.Parameters.AddWithValue("$u", string.IsNullOrWhiteSpace(username) ? (object)DBNull.Value : username.Trim());
        cmd.Parameters.AddWithValue("$id", userId);
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // SQLITE_CONSTRAINT: the username is already taken by another user.
            throw new InvalidOperationException($"'{username}' kullanici adi baska bir personelde.", ex);
        }
    }

    /// <summary>
    /// True when some OTHER active user already owns this PIN. Stored hashes
    /// are salted, so the PIN is verified against each active row in turn
    /// until one matches.
    /// </summary>
    private static bool PinTakenByAnotherActiveUser(SqliteConnection connection, string pin, long excludeUserId)
    {
        // Rows with a NULL pin_hash are handed to Verify as null. The loop stops at the first
        // match, so the cost grows with the number of active users checked.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT pin_hash FROM app_user WHERE is_active = 1 AND id <> $exclude";
        cmd.Parameters.AddWithValue("$exclude", excludeUserId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var stored = reader.IsDBNull(0) ? null : reader.GetString(0);
            if (PinHasher.Verify(pin, stored))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the new row id. An inactive user is inserted without the duplicate-PIN check, since
    /// only active users' PINs must be unique.
    /// </summary>
    public long Insert(AppUser user, string pin)
    {
        using (var conn = _db.OpenConnection())
        {
            // The duplicate-PIN check and the INSERT run inside one
            // BEGIN IMMEDIATE transaction, so no two connections can both
            // pass the check and both insert the same PIN.
            using (var begin = conn.CreateCommand())
            {
                begin.CommandText = "BEGIN IMMEDIATE";
                begin.ExecuteNonQuery();
            }

            try
            {
                // Passing -1 as excludeUserId leaves every existing active user in the comparison,
                // because the new row has no id yet.
                if (user.IsActive && PinTakenByAnotherActiveUser(conn, pin, excludeUserId: -1))
                {
                    using var rollback = conn.CreateCommand();
                    rollback.CommandText = "ROLLBACK";
                    rollback.ExecuteNonQuery();
                    throw new InvalidOperationException("Bu PIN baska bir personelde kullaniliyor.");
                }

                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    """
                    INSERT INTO app_user (name, pin_hash, role, permissions, is_active, created_at)
                    VALUES ($name, $pin, $role, $perms, $active, $created);
                    SELECT last_insert_rowid();
                    """;
                cmd.Parameters.AddWithValue("$name", user.Name);
                cmd.Parameters.AddWithValue("$pin", PinHasher.Hash(pin));
                // Role is written in lower case, so UserRole.Manager becomes "manager", the
                // spelling Map compares against.
                cmd.Parameters.AddWithValue("$role", user.Role.ToString().ToLowerInvariant());
                // Permissions are joined with commas, for example ["sell","refund"] becomes
                // "sell,refund". Map splits the same way on read.
                cmd.Parameters.AddWithValue("$perms", string.Join(',', user.Granted));
                cmd.Parameters.AddWithValue("$active", user.IsActive ? 1 : 0);
                // The "O" round-trip format keeps the UTC kind, which Map restores with
                // DateTimeStyles.RoundtripKind.
                cmd.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));
                // last_insert_rowid() runs in the same command on the same connection as the
                // INSERT, so it returns this row's id.
                var newId = Convert.ToInt64(cmd.ExecuteScalar());

                using var commit = conn.CreateCommand();
                commit.CommandText = "COMMIT";
                commit.ExecuteNonQuery();
                return newId;
            }
            catch
            {
                // Roll back while the connection is open. If a ROLLBACK already
                // ran above there is no active transaction and the error from
                // this second ROLLBACK is ignored, so the original exception
                // reaches the caller.
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    try
                    {
                        using var rollback = conn.CreateCommand();
                        rollback.CommandText = "ROLLBACK";
                        rollback.ExecuteNonQuery();
                    }
                    catch (SqliteException)
                    {
                        // No active transaction to roll back - fine.
                    }
                }

                throw;
            }
        }
    }

    /// <summary>
    /// With newPin null the stored hash is kept, and the UPDATE runs on its own with no explicit
    /// transaction. With a new PIN it is hashed and written together with the other fields.
    /// </summary>
    public void Update(AppUser user, string? newPin = null)
    {
        using (var conn = _db.OpenConnection())
        {
            // Reactivating an inactive user requires a new PIN.
            using (var existing = conn.CreateCommand())
            {
                existing.CommandText = "SELECT is_active FROM app_user WHERE id = $id";
                existing.Parameters.AddWithValue("$id", user.Id);
                // When no row has this id, ExecuteScalar returns null, the pattern fails and the
                // reactivation rule is skipped. The UPDATE that follows then changes nothing.
                var prevActive = existing.ExecuteScalar();
                // Only an inactive-to-active switch without a PIN is rejected. Deactivating, or
                // editing a user who is already active, needs no PIN.
                if (prevActive is long wasActive && wasActive == 0 && user.IsActive && newPin is null)
                    throw new InvalidOperationException("Pasif kullanici yeniden aktif edilirken yeni PIN belirlenmeli.");
            }

            // With a new PIN, the duplicate-PIN check and the UPDATE run inside
            // one BEGIN IMMEDIATE transaction, so a concurrent edit can't slip
            // the same PIN in between.
            if (newPin is not null)
            {
                using (var begin = conn.CreateCommand())
                {
                    begin.CommandText = "BEGIN IMMEDIATE";
                    begin.ExecuteNonQuery();
                }

                // The user's own id is excluded, so setting a user's PIN to the value they already
                // have does not count as a clash.
                if (user.IsActive && PinTakenByAnotherActiveUser(conn, newPin, excludeUserId: user.Id))
                {
                    using var rollback = conn.CreateCommand();
                    rollback.CommandText = "ROLLBACK";
                    rollback.ExecuteNonQuery();
                    throw new InvalidOperationException("Bu PIN baska bir personelde kullaniliyor.");
                }
            }

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = newPin is null
                    ? "UPDATE app_user SET name = $name, role = $role, permissions = $perms, is_active = $active WHERE id = $id"
                    : "UPDATE app_user SET name = $name, role = $role, permissions = $perms, is_active = $active, pin_hash = $pin WHERE id = $id";
                cmd.Parameters.AddWithValue("$name", user.Name);
                cmd.Parameters.AddWithValue("$role", user.Role.ToString().ToLowerInvariant());
                cmd.Parameters.AddWithValue("$perms", string.Join(',', user.Granted));
                cmd.Parameters.AddWithValue("$active", user.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue("$id", user.Id);
                if (newPin is not null)
                    cmd.Parameters.AddWithValue("$pin", PinHasher.Hash(newPin));
                cmd.ExecuteNonQuery();

                // COMMIT runs only on the path where BEGIN IMMEDIATE was issued above.
                if (newPin is not null)
                {
                    using var commit = conn.CreateCommand();
                    commit.CommandText = "COMMIT";
                    commit.ExecuteNonQuery();
                }
            }
            catch when (newPin is not null)
            {
                // The UPDATE failed after the transaction was opened above;
                // roll it back so the connection isn't left inside it.
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    try
                    {
                        using var rollback = conn.CreateCommand();
                        rollback.CommandText = "ROLLBACK";
                        rollback.ExecuteNonQuery();
                    }
                    catch (SqliteException)
                    {
                        // No active transaction to roll back - fine.
                    }
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Counts every row, active or not.
    /// </summary>
    public int Count()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM app_user";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Column ordinals 0 to 5 follow the SELECT order shared by every query that calls this method.
    /// Authenticate's extra pin_hash at ordinal 6 is ignored here.
    /// </summary>
    private static AppUser Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Name = r.GetString(1),
        Role = r.GetString(2).Equals("manager", StringComparison.OrdinalIgnoreCase) ? UserRole.Manager : UserRole.Cashier,
        Granted = (r.IsDBNull(3) ? "" : r.GetString(3))
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList(),
        IsActive = r.GetInt32(4) == 1,
        CreatedAt = DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind)
    };
}
