using System.Security.Cryptography;
using MarketPos.Data;

namespace MarketPos.Tests;

/// <summary>Veri katmaninin altyapisi: migration, ayarlar, kurtarma kodu, yedek.</summary>
public sealed class DataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("marketpos-data-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException from a file still held open is ignored, so cleanup never fails a test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string DbPath => Path.Combine(_dir, "marketpos.db");

    /// <summary>
    /// Opens a new connection for every query, so each check sees only what is committed on the
    /// file.
    /// </summary>
    private static object? Scalar(Database database, string sql)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    [Fact]
    public void MigrateTwiceAppliesEveryVersionOnce()
    {
        var database = new Database(DbPath);
        database.Migrate();
        // Counts the applied versions after the first run; the second Migrate must add no rows.
        var applied = Convert.ToInt64(Scalar(database, "SELECT COUNT(*) FROM schema_version"));

        database.Migrate();

        Assert.True(applied > 0);
        Assert.Equal(applied, Convert.ToInt64(Scalar(database, "SELECT COUNT(*) FROM schema_version")));
        // Migrate must also leave a fixed application_id and WAL journal mode on the file.
        Assert.Equal(1296781395L, Convert.ToInt64(Scalar(database, "PRAGMA application_id")));
        Assert.Equal("wal", Scalar(database, "PRAGMA journal_mode"));
        Assert.Equal(1L, Convert.ToInt64(Scalar(database, "PRAGMA foreign_keys")));
    }

    [Fact]
    public void SettingsRoundTripStoresSecretEncrypted()
    {
        var database = new Database(DbPath);
        database.Migrate();
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var settings = new SettingsRepository(database,
            AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(dataKey),
            KesinMod: () => false);

        settings.Set("magaza.ad", "Merkez");
        settings.Set("yazici.kagit", "58");
        settings.Set("sms.sifre", "gizli-sifre");

        Assert.Equal("Merkez", settings.Get("magaza.ad"));
        // The stored "58" is read back as the number 58, not the fallback 80.
        Assert.Equal(58, settings.GetInt("yazici.kagit", 80));
        // A key that was never set gives the supplied default.
        Assert.Equal("yok", settings.GetOrDefault("olmayan.anahtar", "yok"));
        Assert.Equal("gizli-sifre", settings.Get("sms.sifre"));
        var stored = (string)Scalar(database, "SELECT value FROM setting WHERE key = 'sms.sifre'")!;
        // The raw row must not contain the plain text, so "sms.sifre" is stored encrypted while
        // "magaza.ad" is read back as written.
        Assert.DoesNotContain("gizli-sifre", stored);
        // For the audit trail, the secret's value is masked as "***".
        Assert.Equal("***", SettingsRepository.AuditValue("sms.sifre", "gizli-sifre"));

        // Baska bir veri anahtariyla sifreli deger cozulmez.
        var otherKey = RandomNumberGenerator.GetBytes(32);
        var foreign = new SettingsRepository(database,
            AlanSifrelemeAnahtari: () => AlanSifreleme.AlanSifrelemeAnahtari(otherKey));
        // A repository built on a different key must throw rather than return a wrong value.
        Assert.Throws<InvalidOperationException>(() => foreign.Get("sms.sifre"));
    }

    [Fact]
    public void RecoveryCodeRestoresTheDataKey()
    {
        var dataKey = RandomNumberGenerator.GetBytes(32);

        var (kod, zarf) = KurtarmaAnahtari.Uret(dataKey);

        // Uret returns the recovery code and an envelope, which must be 82 bytes long.
        Assert.Equal(82, zarf.Length);
        // The code is accepted in lower case and gives back the same 32-byte key.
        Assert.Equal(dataKey, KurtarmaAnahtari.GeriYukle(kod.ToLowerInvariant(), zarf));
        // Changes only the first character of the code, for example "A..." to "B..."; GeriYukle
        // must then reject it with InvalidDataException.
        var wrong = (kod[0] == 'A' ? 'B' : 'A') + kod[1..];
        Assert.Throws<InvalidDataException>(() => KurtarmaAnahtari.GeriYukle(wrong, zarf));
    }

    [Fact]
    public void BackupIsRestoredByBackupService()
    {
        var database = new Database(DbPath);
        database.Migrate();
        // This repository gets no encryption key; it only handles the plain "magaza.ad" setting.
        var settings = new SettingsRepository(database);
        settings.Set("magaza.ad", "Yedekten once");
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var (_, zarf) = KurtarmaAnahtari.Uret(dataKey);
        // BackupService gets the data key and the recovery envelope through delegates, plus its
        // own backups folder and the database path.
        var backups = new BackupService(database, Path.Combine(_dir, "backups"), DbPath, () => dataKey, () => zarf);

        var backup = backups.Create();
        settings.Set("magaza.ad", "Yedekten sonra");
        // Restore returns the path of a file that must exist afterwards.
        var safety = backups.Restore(backup.Path);

        // The same repository reads the value from before the backup, because each read opens a
        // new connection on the restored file.
        Assert.Equal("Yedekten once", settings.Get("magaza.ad"));
        Assert.True(File.Exists(safety));
        // List must then hold two entries: the backup from Create and one more left by Restore.
        Assert.Equal(2, backups.List().Count);
    }
}
