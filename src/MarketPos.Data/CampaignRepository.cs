/*
 * Stores campaigns and their lines in SQLite and moves product prices into and out of campaign
 * prices. Create, SetLine and RemoveLine build a campaign while it is planned. ApplyDue, given the
 * local date, first finishes campaigns past their end day and then starts planned ones whose day
 * has come, all in one transaction; Cancel ends a single campaign early. Every price move goes
 * through ChangePrice, and a line's applied flag and its normal_price_cents, both set at start,
 * are what RestorePrices later uses to put prices back.
 */
using System.Globalization;
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Bir fiyat kampanyasi (campaign) ve urun sayisi.</summary>
public sealed record Campaign(
    long Id,
    string Name,
    DateTime StartsOn,
    DateTime EndsOn,
    CampaignStatus Status,
    CampaignReason Reason,
    string? UserName,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? EndedAt,
    int LineCount);

/// <summary>Kampanyadaki bir urun: kampanya oncesi (normal) ve kampanya fiyati.</summary>
public sealed record CampaignLine(
    long Id,
    long CampaignId,
    long ProductId,
    string Name,
    long NormalPriceCents,
    long CampaignPriceCents,
    bool Applied)
{
    /// <summary>Normal fiyata gore indirim yuzdesi (yuvarlanmis).</summary>
    public int DiscountPercent => NormalPriceCents > 0
        ? (int)Math.Round((NormalPriceCents - CampaignPriceCents) * 100d / NormalPriceCents)
        : 0;
}

/// <summary>
/// Sureli fiyat kampanyalari. Kampanya planlanir (satirlar yalniz bu durumda degisir),
/// baslangic gunu gelince <see cref="ApplyDue"/> urun fiyatlarini kampanya fiyatina ceker,
/// bitis gunu gecince kampanya oncesi fiyata geri dondurur. Her fiyat degisimi
/// ProductRepository.Update gibi price_history ve label_queue'ya da yazilir (onceki fiyat
/// ve raf etiketi kurali).
/// </summary>
public sealed class CampaignRepository
{
    /// <summary>
    /// The correlated COUNT fills LineCount as column 10. ReadCampaign reads by position, so this
    /// column order and that method must change together.
    /// </summary>
    private const string Select = """
        SELECT c.id, c.name, c.starts_on, c.ends_on, c.status, c.reason, c.user_name, c.created_at,
               c.started_at, c.ended_at,
               (SELECT COUNT(*) FROM campaign_line l WHERE l.campaign_id = c.id)
        FROM campaign c
        """;

    private readonly Database _db;

    /// <summary />
    public CampaignRepository(Database database)
    {
        _db = database;
    }

    public List<Campaign> List(CampaignStatus? status = null)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The status filter is added only when one is given. Results are ordered newest start day
        // first, with ties broken by newest id.
        command.CommandText = Select + (status is null ? "" : " WHERE c.status = $s")
            + " ORDER BY c.starts_on DESC, c.id DESC";
        if (status is { } s)
        {
            command.Parameters.AddWithValue("$s", (int)s);
        }

        List<Campaign> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(ReadCampaign(reader));
        }

        return result;
    }

    public Campaign? Find(long id)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Select + " WHERE c.id = $id";
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = command.ExecuteReader();
        // An unknown id yields null rather than an exception.
        return reader.Read() ? ReadCampaign(reader) : null;
    }

    public List<CampaignLine> Lines(long campaignId)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, campaign_id, product_id, name, normal_price_cents, campaign_price_cents, applied
            FROM campaign_line WHERE campaign_id = $c ORDER BY name
            """;
        command.Parameters.AddWithValue("$c", campaignId);
        List<CampaignLine> result = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // applied is stored as 0 or 1; only 1 counts as applied.
            result.Add(new CampaignLine(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt32(6) == 1));
        }

        return result;
    }

    /// <summary>Planlanmis yeni kampanya. Bos ad ya da <see cref="CampaignLimits"/> hatasi ArgumentException.</summary>
    public long Create(string name, DateTime startsOn, DateTime endsOn, string terminalId, string? userName,
        CampaignReason reason)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Kampanya adi bos olamaz.", nameof(name));
        }

        // Validate returns an error text or null. Any error text is reported against endsOn.
        if (CampaignLimits.Validate(reason, startsOn, endsOn) is { } error)
        {
            throw new ArgumentException(error, nameof(endsOn));
        }

        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO campaign (name, starts_on, ends_on, status, terminal_id, user_name, created_at, reason)
            VALUES ($name, $starts, $ends, $status, $terminal, $user, $at, $reason);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", name.Trim());
        // Days are stored as yyyy-MM-dd text, so plain string comparison in ApplyDue's SQL orders
        // them by date. The time of day is dropped.
        command.Parameters.AddWithValue("$starts", startsOn.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$ends", endsOn.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$status", (int)CampaignStatus.Planned);
        command.Parameters.AddWithValue("$terminal", terminalId);
        command.Parameters.AddWithValue("$user", (object?)userName ?? DBNull.Value);
        // created_at is UTC in round-trip format, which ReadCampaign parses back with
        // RoundtripKind.
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$reason", (int)reason);
        // last_insert_rowid runs in the same command on the same connection, so it returns this
        // insert's id.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Urunu kampanyaya ekler ya da kampanya fiyatini degistirir; adi ve normal fiyati
    /// o anki urun kaydindan alinir. Yalniz planlanmis kampanyada.
    /// </summary>
    public void SetLine(long campaignId, Product product, long campaignPriceCents)
    {
        // Zero and negative prices are refused before the database is opened.
        if (campaignPriceCents <= 0)
        {
            throw new ArgumentException("Kampanya fiyati sifirdan buyuk olmali.", nameof(campaignPriceCents));
        }

        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // A campaign that is not planned is refused, and a missing one makes ReadStatus throw. In
        // both cases nothing is written, and the check and the upsert commit together.
        if (ReadStatus(connection, transaction, campaignId) != CampaignStatus.Planned)
        {
            throw new InvalidOperationException("Yalniz planlanmis kampanyanin urunleri degistirilebilir.");
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // This is an upsert on the (campaign_id, product_id) pair. A second call for the same
            // product replaces the name and both prices but leaves applied as it was. The normal
            // price written here is provisional; ApplyDue overwrites it with the price found on
            // the start day.
            command.CommandText = """
                INSERT INTO campaign_line (campaign_id, product_id, name, normal_price_cents, campaign_price_cents, applied)
                VALUES ($c, $p, $name, $normal, $price, 0)
                ON CONFLICT(campaign_id, product_id) DO UPDATE SET
                    name = excluded.name,
                    normal_price_cents = excluded.normal_price_cents,
                    campaign_price_cents = excluded.campaign_price_cents
                """;
            command.Parameters.AddWithValue("$c", campaignId);
            command.Parameters.AddWithValue("$p", product.Id);
            command.Parameters.AddWithValue("$name", product.Name);
            command.Parameters.AddWithValue("$normal", product.PriceCents);
            command.Parameters.AddWithValue("$price", campaignPriceCents);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>Urunu kampanyadan cikarir; yalniz planlanmis kampanyada etkili (yurumedeki fiyat geri donmeden satir kaybolmasin).</summary>
    public void RemoveLine(long campaignId, long productId)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The EXISTS guard makes the delete a silent no-op for a campaign that is not planned or
        // does not exist. Unlike SetLine, nothing is thrown.
        command.CommandText = """
            DELETE FROM campaign_line
            WHERE campaign_id = $c AND product_id = $p
              AND EXISTS(SELECT 1 FROM campaign WHERE id = $c AND status = $planned)
            """;
        command.Parameters.AddWithValue("$c", campaignId);
        command.Parameters.AddWithValue("$p", productId);
        command.Parameters.AddWithValue("$planned", (int)CampaignStatus.Planned);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Planlanmis ya da yurumedeki kampanyayi iptal eder; yurumedeyse once normal fiyatlar
    /// geri yuklenir. Bitmis/iptal edilmis kampanya iptal edilemez.
    /// </summary>
    public void Cancel(long campaignId, long? userId)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        CampaignStatus status = ReadStatus(connection, transaction, campaignId);
        if (status is not (CampaignStatus.Planned or CampaignStatus.Running))
        {
            throw new InvalidOperationException("Bitmis ya da iptal edilmis kampanya iptal edilemez.");
        }

        // A running campaign's prices are restored before its status changes, inside the same
        // transaction, so a failure leaves both untouched.
        if (status == CampaignStatus.Running)
        {
            RestorePrices(connection, transaction, campaignId, userId);
        }

        // A cancelled campaign records its end in ended_at, just as a finished one does.
        SetStatus(connection, transaction, campaignId, CampaignStatus.Cancelled, "ended_at", DateTime.UtcNow.ToString("O"));
        transaction.Commit();
    }

    /// <summary>
    /// Gunu gelen kampanyalari uygular: bitis gunu <paramref name="localNow"/>'dan once olan
    /// yurumedeki kampanyalarin fiyatlari geri yuklenir (Bitti); baslangic gunu gelmis
    /// planlanmis kampanyalarin fiyatlari uygulanir (Yurutuluyor). Bitis gunu de gecmis
    /// planlanmis kampanya fiyata dokunmadan Bitti olur. Changed = degisen urun fiyati sayisi.
    /// </summary>
    public (int Started, int Finished, int Changed) ApplyDue(DateTime localNow, long? userId)
    {
        // today comes from the caller's local time, while every timestamp written is UTC.
        string today = localNow.ToString("yyyy-MM-dd");
        string now = DateTime.UtcNow.ToString("O");
        int started = 0;
        int finished = 0;
        int changed = 0;

        using SqliteConnection connection = _db.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // Finishing runs before starting. A planned campaign already past its end is caught here
        // too: it has no applied lines, so RestorePrices changes nothing, and once it is Finished
        // the start query no longer sees it. Restoring first also returns a product leaving one
        // campaign to its normal price before a campaign starting on the same run records that
        // price. The literals 0 and 1 are compared with stored (int)CampaignStatus values and must
        // stay in step with that enum.
        foreach (long id in CampaignIds(connection, transaction,
                     "status IN (0, 1) AND ends_on < $today", today))
        {
            changed += RestorePrices(connection, transaction, id, userId);
            // A campaign whose end day is today is not selected, since the test is ends_on <
            // today. It keeps its prices for the whole end day and finishes on the first run after
            // that day.
            SetStatus(connection, transaction, id, CampaignStatus.Finished, "ended_at", now);
            finished++;
        }

        // starts_on <= today also picks up campaigns whose start day was missed, as long as they
        // had not already ended, since those were finished above.
        foreach (long id in CampaignIds(connection, transaction, "status = 0 AND starts_on <= $today", today))
        {
            // Lines are collected first so the reader is closed before the same rows are updated.
            List<(long LineId, long ProductId, long CampaignPrice)> lines = [];
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT id, product_id, campaign_price_cents FROM campaign_line WHERE campaign_id = $c";
                command.Parameters.AddWithValue("$c", id);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    lines.Add((reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)));
                }
            }

            foreach ((long lineId, long productId, long campaignPrice) in lines)
            {
                long? current = CurrentPrice(connection, transaction, productId);
                // A line whose product no longer exists is skipped and stays unapplied, so
                // RestorePrices will ignore it.
                if (current is not { } normal)
                {
                    continue;
                }

                // Geri donus, baslangic anindaki fiyata yapilir.
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // normal_price_cents is overwritten with the price current at start, so a
                    // change made while the campaign was planned is the one restored at the end.
                    // For example, a line planned with normal 1000 and campaign price 800, where
                    // the product is raised to 1100 before start, records 1100; the product goes
                    // to 800, and the end restores 1100.
                    command.CommandText = "UPDATE campaign_line SET applied = 1, normal_price_cents = $normal WHERE id = $id";
                    command.Parameters.AddWithValue("$normal", normal);
                    command.Parameters.AddWithValue("$id", lineId);
                    command.ExecuteNonQuery();
                }

                // The line is marked applied even when the product already had the campaign price.
                // In that case ChangePrice returns false and only the counter stays the same.
                if (ChangePrice(connection, transaction, productId, normal, campaignPrice, userId, $"Kampanya #{id} basladi"))
                {
                    changed++;
                }
            }

            SetStatus(connection, transaction, id, CampaignStatus.Running, "started_at", now);
            started++;
        }

        transaction.Commit();
        // Started and Finished count campaigns; Changed counts product price updates across both
        // loops.
        return (started, finished, changed);
    }

    private static List<long> CampaignIds(SqliteConnection connection, SqliteTransaction transaction, string where,
        string today)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // where is one of the two fixed fragments in ApplyDue, and both use $today, which is
        // always bound. Campaigns come oldest start first.
        command.CommandText = "SELECT id FROM campaign WHERE " + where + " ORDER BY starts_on, id";
        command.Parameters.AddWithValue("$today", today);
        List<long> ids = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    /// <summary>Uygulanmis satirlarin urunlerini kampanya oncesi fiyata dondurur; degisen fiyat sayisi.</summary>
    private static int RestorePrices(SqliteConnection connection, SqliteTransaction transaction, long campaignId,
        long? userId)
    {
        List<(long ProductId, long NormalPrice)> lines = [];
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only applied lines are restored, so lines skipped at start stay out.
            command.CommandText = """
                SELECT product_id, normal_price_cents FROM campaign_line
                WHERE campaign_id = $c AND applied = 1
                """;
            command.Parameters.AddWithValue("$c", campaignId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                lines.Add((reader.GetInt64(0), reader.GetInt64(1)));
            }
        }

        int changed = 0;
        foreach ((long productId, long normalPrice) in lines)
        {
            // Each product returns to the normal price recorded at start, whatever its current
            // price is. A price set by hand during the campaign is replaced unless it already
            // equals that value. Deleted products are skipped and not counted.
            if (CurrentPrice(connection, transaction, productId) is { } current
                && ChangePrice(connection, transaction, productId, current, normalPrice, userId,
                    $"Kampanya #{campaignId} bitti"))
            {
                changed++;
            }
        }

        return changed;
    }

    private static long? CurrentPrice(SqliteConnection connection, SqliteTransaction transaction, long productId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT price_cents FROM product WHERE id = $id";
        command.Parameters.AddWithValue("$id", productId);
        object? value = command.ExecuteScalar();
        // null means there is no product row with this id.
        return value is null ? null : Convert.ToInt64(value);
    }

    /// <summary>Urun fiyatini degistirir, price_history ve label_queue'ya yazar; fiyat zaten ayniysa false.</summary>
    private static bool ChangePrice(SqliteConnection connection, SqliteTransaction transaction, long productId,
        long oldPrice, long newPrice, long? userId, string note)
    {
        // Equal prices write nothing at all: no product update, no history row and no label.
        if (oldPrice == newPrice)
        {
            return false;
        }

        // One timestamp is shared by product.updated_at, the history row and the queue row.
        string at = DateTime.UtcNow.ToString("O");
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE product SET price_cents = $price, updated_at = $at WHERE id = $id";
            command.Parameters.AddWithValue("$price", newPrice);
            command.Parameters.AddWithValue("$at", at);
            command.Parameters.AddWithValue("$id", productId);
            command.ExecuteNonQuery();
        }

        using (SqliteCommand history = connection.CreateCommand())
        {
            history.Transaction = transaction;
            history.CommandText = @"INSERT INTO price_history (product_id, price_cents, valid_from, user_id, note)
VALUES ($p, $price, $at, $user, $note)";
            history.Parameters.AddWithValue("$p", productId);
            history.Parameters.AddWithValue("$price", newPrice);
            history.Parameters.AddWithValue("$at", at);
            history.Parameters.AddWithValue("$user", userId as object ?? DBNull.Value);
            history.Parameters.AddWithValue("$note", note);
            history.ExecuteNonQuery();
        }

        using (SqliteCommand queue = connection.CreateCommand())
        {
            queue.Transaction = transaction;
            // old_price kurali ProductRepository.Update ile ayni (raftaki fiyat korunur).
            queue.CommandText = @"INSERT INTO label_queue (product_id, old_price, new_price, queued_at, printed_at)
VALUES ($p, $old, $new, $at, NULL)
ON CONFLICT(product_id) DO UPDATE SET
    old_price = CASE WHEN label_queue.printed_at IS NOT NULL
                     THEN label_queue.new_price
                     ELSE label_queue.old_price END,
    new_price = $new, queued_at = $at, printed_at = NULL";
            queue.Parameters.AddWithValue("$p", productId);
            // $old is used only when the product has no queue row yet. With an existing row, a
            // printed label means the shelf shows that row's new_price, which becomes the old
            // price; an unprinted row keeps its earlier old price. For example, 1000 to 800 queued
            // and not printed, followed by 800 to 900, leaves the row as 1000 to 900.
            queue.Parameters.AddWithValue("$old", oldPrice);
            queue.Parameters.AddWithValue("$new", newPrice);
            queue.Parameters.AddWithValue("$at", at);
            queue.ExecuteNonQuery();
        }

        return true;
    }

    private static CampaignStatus ReadStatus(SqliteConnection connection, SqliteTransaction transaction, long campaignId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT status FROM campaign WHERE id = $id";
        command.Parameters.AddWithValue("$id", campaignId);
        object? value = command.ExecuteScalar();
        // A missing campaign throws here, so SetLine and Cancel fail before writing anything.
        if (value is null)
        {
            throw new InvalidOperationException("Kampanya bulunamadi.");
        }

        return (CampaignStatus)Convert.ToInt32(value);
    }

    private static void SetStatus(SqliteConnection connection, SqliteTransaction transaction, long campaignId,
        CampaignStatus status, string timeColumn, string at)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // A column name cannot be a parameter, so timeColumn is spliced into the text. The callers
        // in this class pass only started_at or ended_at.
        command.CommandText = $"UPDATE campaign SET status = $s, {timeColumn} = $at WHERE id = $id";
        command.Parameters.AddWithValue("$s", (int)status);
        command.Parameters.AddWithValue("$at", at);
        command.Parameters.AddWithValue("$id", campaignId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column positions follow Select. Start and end days are parsed as date-only with the
    /// invariant culture, and timestamps keep their UTC kind through RoundtripKind.
    /// </summary>
    private static Campaign ReadCampaign(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        reader.GetString(1),
        DateTime.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTime.ParseExact(reader.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        (CampaignStatus)reader.GetInt32(4),
        (CampaignReason)reader.GetInt32(5),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind),
        reader.IsDBNull(8) ? null : DateTime.Parse(reader.GetString(8), null, DateTimeStyles.RoundtripKind),
        reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9), null, DateTimeStyles.RoundtripKind),
        reader.GetInt32(10));
}
