/*
 * Stores and reads gift vouchers in the SQLite gift_voucher table, with every amount kept as whole
 * cents. Create, List and FindByCode each open their own connection from the shared Database.
 * Redeem and Restore instead run on a connection and transaction that the caller passes in, so a
 * balance change commits or rolls back together with the caller's other writes. Redeem checks that
 * the voucher exists, is active, has not expired and has enough balance before it lowers the
 * balance; Restore adds an amount back by id. Every row read goes through Read, which depends on
 * the column order fixed in Select.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Bir hediye ceki (gift_voucher).</summary>
public sealed record GiftVoucher(
    long Id,
    string Code,
    long InitialAmountCents,
    long BalanceCents,
    string Status,
    DateTime? ExpiresAt,
    string? Note,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    DateTime? UsedAt);

/// <summary>
/// Hediye cekleri (gift_voucher). Cekin canli bakiyesi tek kaynaktan yurur: satis odemesi
/// <see cref="Redeem"/> ile, iadesi <see cref="Restore"/> ile SATISIN transaction'i icinde
/// dusulur/geri eklenir (SaleRepository). Durum: 'active' ya da bakiye bitince 'used'.
/// </summary>
public sealed class GiftVoucherRepository
{
    /// <summary>
    /// Shared column list. Its order must match the ordinal indexes used in Read, so adding or
    /// moving a column means changing both.
    /// </summary>
    private const string Select = """
        SELECT id, code, initial_amount_cents, balance_cents, status, expires_at, note,
               created_at, updated_at, used_at
        FROM gift_voucher
        """;

    private readonly Database _db;

    /// <summary />
    public GiftVoucherRepository(Database database)
    {
        _db = database;
    }

    /// <summary>Yeni cek. Ayni kod varsa SqliteException (19, UNIQUE) firlar.</summary>
    public long Create(string code, long amountCents, DateTime? expiresAt, string? note)
    {
        // Timestamps are stored as round-trip ISO 8601 text, which ParseTime reads back.
        // created_at and updated_at both get this same value.
        string now = DateTime.UtcNow.ToString("O");
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The balance starts equal to the initial amount because both are bound from the one
        // $amount parameter. The second statement returns the new row id through ExecuteScalar on
        // the same connection.
        command.CommandText = """
            INSERT INTO gift_voucher (code, initial_amount_cents, balance_cents, status, expires_at,
                note, created_at, updated_at)
            VALUES ($code, $amount, $amount, 'active', $expires, $note, $at, $at);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$amount", amountCents);
        // A null expiry or note is written as SQL NULL, which Read maps back to null.
        command.Parameters.AddWithValue("$expires", (object?)expiresAt?.ToString("O") ?? DBNull.Value);
        command.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public List<GiftVoucher> List()
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Newest first. The id tiebreak keeps the order stable when two vouchers share a
        // created_at value.
        command.CommandText = Select + " ORDER BY created_at DESC, id DESC";
        List<GiftVoucher> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(Read(reader));
        }

        return result;
    }

    public GiftVoucher? FindByCode(string code)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Select + " WHERE code = $code";
        command.Parameters.AddWithValue("$code", code);
        using SqliteDataReader reader = command.ExecuteReader();
        // Returns null when no row has the code.
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>
    /// Cekten <paramref name="amountCents"/> duser (satisin transaction'i icinde) ve cekin id'sini
    /// dondurur. Cek yoksa, aktif degilse, suresi dolmussa ya da bakiye yetmiyorsa
    /// InvalidOperationException — satis geri alinir. Bakiye sifirlaninca durum 'used'.
    /// </summary>
    public long Redeem(string code, long amountCents, SqliteConnection connection, SqliteTransaction transaction,
        string nowIso)
    {
        long id;
        long balance;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Binding each command to the caller's transaction makes this read and the later
            // UPDATE part of the same uncommitted work.
            command.Transaction = transaction;
            command.CommandText = "SELECT id, balance_cents, status, expires_at FROM gift_voucher WHERE code = $code";
            command.Parameters.AddWithValue("$code", code);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException($"Hediye ceki bulunamadi: '{code}'.");
            }

            id = reader.GetInt64(0);
            balance = reader.GetInt64(1);
            // Any status other than 'active', such as 'used', stops the redemption. The exception
            // lets the caller roll back the sale.
            if (reader.GetString(2) != "active")
            {
                throw new InvalidOperationException($"Hediye ceki kullanilamaz (durum: {reader.GetString(2)}).");
            }

            // Expiry is compared with the caller's nowIso rather than the clock, so the check and
            // the stored timestamps use one time. A voucher that expires exactly at nowIso still
            // passes because the test is strictly less-than.
            if (!reader.IsDBNull(3)
                && ParseTime(reader.GetString(3)) < ParseTime(nowIso))
            {
                throw new InvalidOperationException("Hediye cekinin suresi dolmus.");
            }
        }

        // Example: a balance of 5000 with amountCents 3000 leaves 2000 and stays 'active'. With
        // 5000 the balance becomes 0, and the UPDATE then sets 'used' and used_at. With 6000 this
        // check throws before any write.
        if (amountCents > balance)
        {
            throw new InvalidOperationException(
                $"Hediye ceki bakiyesi yetersiz: kalan {balance} kurus, istenen {amountCents} kurus.");
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The new balance is computed in C# from the value read above. The CASE expressions
            // change status and used_at only when that balance is zero and otherwise keep their
            // stored values.
            command.CommandText = """
                UPDATE gift_voucher SET balance_cents = $balance,
                    status = CASE WHEN $balance = 0 THEN 'used' ELSE status END,
                    used_at = CASE WHEN $balance = 0 THEN $at ELSE used_at END,
                    updated_at = $at
                WHERE id = $id
                """;
            command.Parameters.AddWithValue("$balance", balance - amountCents);
            command.Parameters.AddWithValue("$at", nowIso);
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        return id;
    }

    /// <summary>Iadede tutari cege geri ekler ve ceki yeniden aktif yapar (iadenin transaction'i icinde).</summary>
    public void Restore(long voucherId, long amountCents, SqliteConnection connection, SqliteTransaction transaction)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Adds to the stored balance inside SQL, with no prior read. It sets the status to
        // 'active' whatever it was and clears used_at.
        command.CommandText = """
            UPDATE gift_voucher SET balance_cents = balance_cents + $amount, status = 'active',
                used_at = NULL, updated_at = $at
            WHERE id = $id
            """;
        command.Parameters.AddWithValue("$amount", amountCents);
        // Unlike Redeem, this stamps updated_at with the current UTC clock, not a caller-supplied
        // time.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", voucherId);
        // Zero affected rows means no voucher has that id. The throw lets the caller's refund
        // transaction roll back.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Hediye ceki bulunamadi: {voucherId}.");
        }
    }

    /// <summary>
    /// Ordinals 0 to 9 follow the Select column order. expires_at, note and used_at may be NULL;
    /// created_at and updated_at are parsed without a null check.
    /// </summary>
    private static GiftVoucher Read(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        reader.GetString(1),
        reader.GetInt64(2),
        reader.GetInt64(3),
        reader.GetString(4),
        reader.IsDBNull(5) ? null : ParseTime(reader.GetString(5)),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        ParseTime(reader.GetString(7)),
        ParseTime(reader.GetString(8)),
        reader.IsDBNull(9) ? null : ParseTime(reader.GetString(9)));

    /// <summary>
    /// RoundtripKind keeps the DateTimeKind encoded in the round-trip text, so values written from
    /// DateTime.UtcNow come back as UTC.
    /// </summary>
    private static DateTime ParseTime(string value) =>
        DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);
}
