using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// SQLite veritabani dosyasi. Her cagri kendi baglantisini acar
/// (OpenConnection); baglantilar MaintenanceGate kirasi tutar, boylece
/// geri yukleme acik baglantilarin kapanmasini bekleyebilir.
/// </summary>
public sealed class Database
{
    // "MKPS" - BackupService yalnizca 0 ya da bu degeri kabul eder.
    internal const int ApplicationId = 1296781395;
    private static readonly TimeSpan LeaseTimeout = TimeSpan.FromSeconds(30);

    private readonly string connectionString;

    public string Path { get; }

    public Database(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            Pooling = true,
        }.ToString();
    }

    public SqliteConnection OpenConnection()
    {
        MaintenanceGate.AcquireLease(LeaseTimeout);
        LeasedSqliteConnection connection;
        try
        {
            connection = new LeasedSqliteConnection(connectionString);
        }
        catch
        {
            MaintenanceGate.ReleaseLease();
            throw;
        }

        try
        {
            connection.Open(); // ForeignKeys = true: PRAGMA foreign_keys = 1 her acilista gonderilir
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Migrations.All icinde henuz uygulanmamis surumleri sirayla, her biri
    /// kendi transaction'inda uygular ve schema_version'a yazar.
    /// </summary>
    public void Migrate()
    {
        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        using var connection = OpenConnection();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS schema_version (
                    version    INTEGER PRIMARY KEY,
                    applied_at TEXT    NOT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        var applied = new HashSet<int>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT version FROM schema_version";
            using var reader = command.ExecuteReader();
            while (reader.Read()) applied.Add(reader.GetInt32(0));
        }

        foreach (var (version, sql) in Migrations.All.OrderBy(m => m.Version))
        {
            if (applied.Contains(version)) continue;
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO schema_version (version, applied_at) VALUES ($v, $at)";
                command.Parameters.AddWithValue("$v", version);
                command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA application_id = {ApplicationId};";
            command.ExecuteNonQuery();
        }
    }
}
