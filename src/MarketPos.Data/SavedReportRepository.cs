/*
 * Stores saved report definitions in the saved_report SQLite table and runs them against live
 * data. Save checks metric grain and dimension compatibility through ReportCatalog before it
 * inserts or updates a row. List and FindById share one column list and the Read mapper, which
 * turns the stored text back into enums, ids and timestamps. Run reloads a definition through
 * FindById, checks the actor's permission and rechecks the grain, then builds a day window ending
 * now. It passes that filter to ReportRepository's RunEngine, or to RunEnginePivot when a second
 * dimension is set. Each method opens and disposes its own connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Kayitli raporlar -- kursun sistemin GERCEK ilk DURABLE analitik nesnesi. Bilincli bir ayrim
/// (degismemesi ICIN): kayit, RAPORUN KENDISI (metrik + boyut + filtre DESENI + varsayilan donem),
/// o anki SONUCU DEGIL -- "Calistir" her seferinde ReportRepository.RunEngine/RunEnginePivot'u
/// GUNCEL canli veriyle tekrar cagirir (calistirma gecmisi tutulmaz; rapora
/// su an neye baktigimiz soruluyor, cevabi degisiyor diye rapor tanimi degisebilir). Grain degeri/
/// boyutun gecerliligi, RunEngine/RunEnginePivot'un kendi ValidatePivotDimensions/grain denetimiyle ayni
/// katalog kurallari -- Save()'de kontrol edilir, grain Run()'da da yeniden kontrol edilir (motor degisse bile
/// kaydedilmis bir rapor sessizce yanlis veriyle calismak yerine acikca hata firlatir).
/// </summary>
public sealed class SavedReportRepository
{
    private readonly Database database;
    /// <summary>
    /// Only Run uses this field, to execute a loaded definition.
    /// </summary>
    private readonly ReportRepository reports;

    public SavedReportRepository(Database database, ReportRepository reports)
    {
        this.database = database;
        this.reports = reports;
    }

    /// <summary>
    /// Read maps columns by ordinal 0..14, so any change to this order or list has to be mirrored
    /// there.
    /// </summary>
    private const string SelectColumns = """
        SELECT id, name, grain, metrics, dimension, dimension2,
               product_id, category_id, user_id, terminal_id, default_days,
               created_by_user_id, created_by_name, created_at, updated_at
        FROM saved_report
        """;

    public List<SavedReport> List()
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // No rows yields an empty list, not null.
        command.CommandText = SelectColumns + " ORDER BY name";
        return Read(command);
    }

    public SavedReport? FindById(long id)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = SelectColumns + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // An unknown id gives an empty list, so this returns null.
        return Read(command).FirstOrDefault();
    }

    /// <summary>Insert (report.Id == 0 => yeni id dondurur) ya da Update (report.Id != 0 => report.Id dondurur).</summary>
    public long Save(SavedReport report)
    {
        // Null and whitespace-only names are rejected; a valid name is stored trimmed, so "  Daily
        // " is saved as "Daily".
        if (string.IsNullOrWhiteSpace(report.Name))
        {
            throw new ArgumentException("Rapor adi bos olamaz.", nameof(report));
        }

        if (report.Metrics is null || report.Metrics.Count == 0)
        {
            throw new ArgumentException("En az bir metrik secilmeli.", nameof(report));
        }

        // Zero would make from equal to to in Run, an empty window, so only positive values pass.
        if (report.DefaultDays <= 0)
        {
            throw new ArgumentException("Varsayilan gun sayisi sifirdan buyuk olmali.", nameof(report));
        }

        // Secilen TUM metriklerin ayni grupta (ust kume) olmali -- RunEngine'in mevcut kurali ayni.
        var grain = ReportCatalog.GrainOf(report.Metrics[0]);
        // The first metric fixes the grain and every metric is compared to it, so a list whose
        // second metric has another grain throws here, before any database access.
        foreach (var metric in report.Metrics)
        {
            if (ReportCatalog.GrainOf(metric) != grain)
            {
                throw new ArgumentException("Secilen metrikler ayni veri kumesinden (grain) olmali.", nameof(report));
            }
        }

        // The primary dimension has to support the grain that the metrics settled on.
        if (!ReportCatalog.DimensionSupportsGrain(report.Dimension, grain))
        {
            throw new ArgumentException($"'{report.Dimension}' kirilimi bu metrik grubuyla uyumsuz (grain={grain}).", nameof(report));
        }

        // The second dimension is optional; when present, the pair is checked first and then the
        // second dimension is checked against the grain.
        if (report.Dimension2 is { } dimension2)
        {
            ReportCatalog.ValidatePivotDimensions(report.Dimension, dimension2); // ayni boyut+ikinci-boyut YASAK
            if (!ReportCatalog.DimensionSupportsGrain(dimension2, grain))
            {
                throw new ArgumentException($"'{dimension2}' kirilimi bu metrik grubuyla uyumsuz (grain={grain}).", nameof(report));
            }
        }

        // All validation runs before this point, so a rejected report never opens a connection.
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // The round-trip "O" format keeps the UTC kind, which Read restores with
        // DateTimeStyles.RoundtripKind; on insert, created_at and updated_at get the same value.
        var now = DateTime.UtcNow.ToString("O");
        if (report.Id == 0)
        {
            // The trailing SELECT in the same command supplies the new rowid that ExecuteScalar
            // returns below.
            command.CommandText = """
                INSERT INTO saved_report
                    (name, grain, metrics, dimension, dimension2, product_id, category_id,
                     user_id, terminal_id, default_days, created_by_user_id, created_by_name,
                     created_at, updated_at)
                VALUES
                    ($name, $grain, $metrics, $dimension, $dimension2, $productId, $categoryId,
                     $userId, $terminalId, $defaultDays, $createdByUserId, $createdByName, $now, $now);
                SELECT last_insert_rowid();
                """;
            // Creator fields are bound only on insert; the UPDATE text never sets them or
            // created_at, so they keep their first values.
            command.Parameters.AddWithValue("$createdByUserId", report.CreatedByUserId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$createdByName", (object?)report.CreatedByName ?? DBNull.Value);
        }
        else
        {
            command.CommandText = """
                UPDATE saved_report
                SET name = $name, grain = $grain, metrics = $metrics, dimension = $dimension,
                    dimension2 = $dimension2, product_id = $productId, category_id = $categoryId,
                    user_id = $userId, terminal_id = $terminalId, default_days = $defaultDays,
                    updated_at = $now
                WHERE id = $id
                """;
            // $id is bound only on update; the insert text has no such parameter.
            command.Parameters.AddWithValue("$id", report.Id);
        }

        command.Parameters.AddWithValue("$name", report.Name.Trim());
        // Grain, dimensions and metrics are stored as enum member names; Read uses Enum.Parse,
        // which throws on a name the enum no longer has.
        command.Parameters.AddWithValue("$grain", grain.ToString());
        // Two metrics M1 and M2 are stored as "M1,M2"; Read splits on commas with
        // RemoveEmptyEntries to rebuild the list.
        command.Parameters.AddWithValue("$metrics", string.Join(",", report.Metrics));
        command.Parameters.AddWithValue("$dimension", report.Dimension.ToString());
        // A missing second dimension is stored as NULL, and Read maps NULL back to null.
        command.Parameters.AddWithValue("$dimension2", report.Dimension2?.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$productId", (object?)report.ProductId ?? DBNull.Value);
        command.Parameters.AddWithValue("$categoryId", (object?)report.CategoryId ?? DBNull.Value);
        command.Parameters.AddWithValue("$userId", (object?)report.UserId ?? DBNull.Value);
        command.Parameters.AddWithValue("$terminalId", (object?)report.TerminalId ?? DBNull.Value);
        command.Parameters.AddWithValue("$defaultDays", report.DefaultDays);
        command.Parameters.AddWithValue("$now", now);

        if (report.Id == 0)
        {
            // The insert path returns the database-assigned id; report.Id itself is not changed.
            return Convert.ToInt64(command.ExecuteScalar());
        }

        // Zero affected rows means no row has this id; it throws rather than silently inserting.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Kayitli rapor bulunamadi: id={report.Id}.");
        }

        return report.Id;
    }

    public void Delete(long id)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM saved_report WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Deleting an unknown id throws, the same as updating one.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Kayitli rapor bulunamadi: id={id}.");
        }
    }

    /// <summary>
    /// Kaydedilmis bir raporu GUNCEL canli veriyle calistirir. Donem: kayitli DefaultDays'e gore
    /// [now - DefaultDays, now] -- overrideDays verilirse onu kullanir (kullanici calistirirken gecici
    /// baska bir aralik secebilsin diye, kayit kendisi degismeden).
    /// </summary>
    public SavedReportRunResult Run(long id, AppUser actor, int? overrideDays = null)
    {
        // The permission check runs before any database read, so an unauthorised actor learns
        // nothing about whether the id exists.
        ArgumentNullException.ThrowIfNull(actor);
        if (!actor.Can("rapor"))
        {
            throw new InvalidOperationException("Bu raporu calistirma yetkiniz yok.");
        }

        // A missing id throws here instead of returning an empty result.
        var report = FindById(id) ?? throw new InvalidOperationException($"Kayitli rapor bulunamadi: id={id}.");

        // Grain yeniden kontrolu -- metrik enum'u sonradan (ornegin yeni bir surumde) bir gruptan
        // digerine tasindiysa, kayitli grain artik gecersiz olabilir; bunu sessizce yanlis veriyle
        // calismak yerine acikca hata ile yakala.
        var currentGrain = ReportCatalog.GrainOf(report.Metrics[0]);
        if (currentGrain != report.Grain)
        {
            throw new InvalidOperationException(
                $"'{report.Name}' raporu artik gecersiz: kayittaki grain ({report.Grain}) motorun " +
                $"guncel katalogundakiyle ({currentGrain}) uyusmuyor -- rapor yeniden olusturulmali.");
        }

        // overrideDays is used only when it is greater than zero; null, 0 or a negative value
        // falls back to the stored value. With DefaultDays 30, an override of 7 gives 7 days and
        // an override of 0 gives 30.
        int days = overrideDays is > 0 ? overrideDays.Value : report.DefaultDays;
        // The window is a rolling span ending at this moment, not at calendar-day boundaries; 7
        // days means the previous 168 hours in UTC.
        var to = DateTime.UtcNow;
        var from = to.AddDays(-days);
        // Saved filter ids pass through as stored, and null means that field does not filter.
        var filter = new ReportFilter(from, to, report.ProductId, report.CategoryId, report.UserId, report.TerminalId);

        // Exactly one of Rows or Pivot is set in the result, chosen by whether a second dimension
        // was saved.
        if (report.Dimension2 is { } dimension2)
        {
            var pivot = reports.RunEnginePivot(report.Metrics, report.Dimension, dimension2, filter);
            return new SavedReportRunResult(report, from, to, Rows: null, Pivot: pivot);
        }

        var rows = reports.RunEngine(report.Metrics, report.Dimension, filter);
        return new SavedReportRunResult(report, from, to, rows, Pivot: null);
    }

    /// <summary>
    /// Each row is built by column ordinal in SelectColumns order, and nullable columns are checked
    /// with IsDBNull before they are read.
    /// </summary>
    private static List<SavedReport> Read(SqliteCommand command)
    {
        var results = new List<SavedReport>();
        // The reader is disposed here, while the connection stays owned by the calling method's
        // using scope.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SavedReport
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Grain = Enum.Parse<ReportGrain>(reader.GetString(2)),
                Metrics = reader.GetString(3).Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Enum.Parse<ReportMetric>).ToList(),
                Dimension = Enum.Parse<ReportDimension>(reader.GetString(4)),
                Dimension2 = reader.IsDBNull(5) ? null : Enum.Parse<ReportDimension>(reader.GetString(5)),
                ProductId = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                CategoryId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                UserId = reader.IsDBNull(8) ? null : reader.GetInt64(8),
                TerminalId = reader.IsDBNull(9) ? null : reader.GetString(9),
                DefaultDays = reader.GetInt32(10),
                CreatedByUserId = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                CreatedByName = reader.IsDBNull(12) ? null : reader.GetString(12),
                CreatedAt = DateTime.Parse(reader.GetString(13), null, DateTimeStyles.RoundtripKind),
                UpdatedAt = DateTime.Parse(reader.GetString(14), null, DateTimeStyles.RoundtripKind),
            });
        }

        return results;
    }
}
