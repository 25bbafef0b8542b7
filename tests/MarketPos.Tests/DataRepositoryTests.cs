/*
 * Tests the gift voucher, customer, campaign and PosSebep repositories against a real SQLite file
 * that the constructor migrates, with a new file per test instance in the temp folder. Results are
 * checked through the repositories. Where the stored form matters, they are also checked with raw
 * SQL on a connection from Database.OpenConnection. Dispose clears the connection pools before
 * deleting the database and its -wal and -shm side files.
 */
using System.Security.Cryptography;
using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Tests;

/// <summary>Customer, GiftVoucher, Campaign and PosSebep repositories over a real migrated SQLite file.</summary>
public sealed class DataRepositoryTests : IDisposable
{
    /// <summary>
    /// The Guid keeps the file of each test instance apart, so tests running side by side never
    /// share a database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"marketpos-repo-{Guid.NewGuid():N}.db");
    private readonly Database _db;

    public DataRepositoryTests()
    {
        _db = new Database(_path);
        _db.Migrate();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // File.Delete does nothing for a file that does not exist, so a missing -wal or -shm file
        // raises no error here.
        foreach (var file in new[] { _path, _path + "-wal", _path + "-shm" })
            File.Delete(file);
    }

    [Fact]
    public void Voucher_cannot_be_redeemed_past_its_balance()
    {
        var vouchers = new GiftVoucherRepository(_db);
        vouchers.Create("HC-1", 1_000, null, null);

        // Redeem works on the caller's connection and transaction; this transaction is never
        // committed and is rolled back when disposed.
        using (var connection = _db.OpenConnection())
        using (var transaction = connection.BeginTransaction())
        {
            // Redeeming 1,500 against a balance of 1,000 must throw rather than take the balance
            // below zero.
            Assert.Throws<InvalidOperationException>(() =>
                vouchers.Redeem("HC-1", 1_500, connection, transaction, DateTime.UtcNow.ToString("O")));
        }

        // Read afterwards on its own access, the balance must still be the full 1,000.
        Assert.Equal(1_000, vouchers.FindByCode("HC-1")!.BalanceCents);
    }

    [Fact]
    public void Phone_search_finds_customer_whose_phone_is_stored_encrypted()
    {
        // The field-encryption key and the phone HMAC key are both derived from this one random
        // data key.
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var customers = new CustomerRepository(_db,
            AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(dataKey),
            TelefonHmacAnahtari: () => AlanSifreleme.TelefonHmacAnahtari(dataKey));
        long id = customers.Insert(new Customer { Name = "Ayse Yilmaz", Phone = "0532 123 45 67" });

        using (var connection = _db.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT phone FROM customer WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            // The raw column must not hold the digits in plain form, so a substring of the number
            // must not appear in it.
            Assert.DoesNotContain("532", (string)command.ExecuteScalar()!);
        }

        // The search term is written without spaces, unlike the inserted "0532 123 45 67". Even
        // so, exactly one match must come back, with its phone decrypted to the inserted form.
        var found = Assert.Single(customers.Search("05321234567"));
        Assert.Equal(id, found.Id);
        Assert.Equal("0532 123 45 67", found.Phone);
    }

    [Fact]
    public void Due_campaign_changes_the_price_and_its_end_restores_it()
    {
        long productId;
        using (var connection = _db.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // Inserts the product with raw SQL; 'x' only fills the two timestamp columns, and the
            // price is 20,000 kurus.
            command.CommandText = """
                INSERT INTO product (name, price_cents, created_at, updated_at) VALUES ('Cay 1 kg', 20000, 'x', 'x');
                SELECT last_insert_rowid();
                """;
            productId = Convert.ToInt64(command.ExecuteScalar());
        }

        var campaigns = new CampaignRepository(_db);
        // A fixed date keeps the test independent of the current clock.
        var today = new DateTime(2030, 3, 10);
        // The campaign runs from the 10th to the 12th.
        long id = campaigns.Create("Mart indirimi", today, today.AddDays(2), "KASA-1", null, CampaignReason.Normal);
        campaigns.SetLine(id, new Product { Id = productId, Name = "Cay 1 kg", PriceCents = 20_000 }, 15_000);

        // At 09:00 on the start day ApplyDue returns (1, 0, 1) and the price drops to the
        // campaign's 15,000.
        Assert.Equal((1, 0, 1), campaigns.ApplyDue(today.AddHours(9), null));
        Assert.Equal(15_000, Price(productId));

        // On the 13th, past the end date, ApplyDue returns (0, 1, 1), puts back the 20,000 price
        // and marks the campaign Finished.
        Assert.Equal((0, 1, 1), campaigns.ApplyDue(today.AddDays(3), null));
        Assert.Equal(20_000, Price(productId));
        Assert.Equal(CampaignStatus.Finished, campaigns.Find(id)!.Status);
    }

    [Fact]
    public void Reason_is_required_only_when_setting_is_on_and_an_active_reason_of_that_type_exists()
    {
        var reasons = new PosSebepRepository(_db);
        reasons.Create(SaleReasonType.Cancellation, "Musteri vazgecti");
        // An active cancellation reason alone does not make a reason required while the setting is
        // off.
        Assert.False(reasons.ZorunluMu("iptal"));

        // A null return is expected when turning the setting on succeeds.
        Assert.Null(reasons.SetZorunlulukAktif(true));

        Assert.True(reasons.ZorunluMu("iptal"));
        // "ikram" stays not required because no reason of that type was created.
        Assert.False(reasons.ZorunluMu("ikram"));
    }

    /// <summary>
    /// Reads the price straight from the product table, so the check does not depend on the
    /// campaign repository.
    /// </summary>
    private long Price(long productId)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT price_cents FROM product WHERE id = $id";
        command.Parameters.AddWithValue("$id", productId);
        return Convert.ToInt64(command.ExecuteScalar());
    }
}
