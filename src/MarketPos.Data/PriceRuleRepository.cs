/*
 * Loads, filters and saves pricing rules, and records and summarizes the discounts those rules
 * produced on completed sales, all against SQLite through the shared Database. ActiveFor pulls
 * every active rule in priority order, then keeps in memory only those whose scope matches the
 * given store and group ids, using InScope and Eq. Date, time and weekday checks are not applied
 * here. Save inserts or updates one rule depending on whether its Id is 0. SaveApplied writes one
 * row per RuleDiscount in a single transaction, and AppliedSummary aggregates those rows by rule
 * name over a time range.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>Kural adaylari, kural CRUD ve uygulanan kampanya izi.</summary>
public sealed class PriceRuleRepository
{
    private readonly Database _db;

    /// <summary>
    /// Column order is the ordinal order Read maps, so both must change together.
    /// </summary>
    private const string Select =
        """
        SELECT id, name, kind, value_cents, buy_quantity, pay_quantity, target, target_id,
               scope, scope_value, starts_on, ends_on, start_minute, end_minute, weekdays,
               min_quantity_milli, min_amount_cents, priority, stackable, is_active
        FROM price_rule
        """;

    public PriceRuleRepository(Database database)
    {
        _db = database;
    }

    /// <summary>O anki magaza baglami icin AKTIF kural adaylari (oncelik sirali).
    /// Tarih/saat/gun filtresi karar motorunda — burada yalniz is_active + KAPSAM
    /// (sube/bolge/sehir/format/grup kurallari Store + grup baglamindan suzulur).</summary>
    public List<PriceRule> ActiveFor(Store? store, IEnumerable<long>? groupIds = null)
    {
        // A null group list becomes an empty set, so group-scoped rules then never match. The set
        // makes each Contains check constant time.
        var groups = groupIds is null ? [] : groupIds.ToHashSet();
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Ordering by priority then id fixes the order of equal-priority rules. The scope filter
        // runs after the query, and Where keeps that order.
        command.CommandText = Select + " WHERE is_active = 1 ORDER BY priority, id";
        return Read(command).Where(rule => InScope(rule, store, groups)).ToList();
    }

    /// <summary>Kapsam eslesmesi. Bolge/sehir/format karsilastirmalari OrdinalIgnoreCase.</summary>
    private static bool InScope(PriceRule rule, Store? store, HashSet<long> groups)
    {
        // All-scope rules match even with no store, so a null store yields only these.
        if (rule.Scope == RuleScope.All)
        {
            return true;
        }
        if (store is null)
        {
            return false; // baglamsiz sorgu: kapsamli kural uygulanmaz
        }
        // Store codes compare with ordinal case-sensitive ==, while region, city and format go
        // through case-insensitive Eq. For group scope, ScopeValue holds the id as text: 12
        // matches when groups contains 12, and non-numeric or null text never matches. Any other
        // scope value returns false.
        return rule.Scope switch
        {
            RuleScope.Store => rule.ScopeValue == store.Code,
            RuleScope.Region => Eq(rule.ScopeValue, store.Region),
            RuleScope.City => Eq(rule.ScopeValue, store.City),
            RuleScope.Format => Eq(rule.ScopeValue, store.Format),
            RuleScope.Group => long.TryParse(rule.ScopeValue, out var gid) && groups.Contains(gid),
            _ => false,
        };
    }

    /// <summary>
    /// Two nulls do not match, because either side being null returns false. A rule with no
    /// ScopeValue therefore never matches a store that also lacks that field.
    /// </summary>
    internal static bool Eq(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public List<PriceRule> List(bool onlyActive = false)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Active rules come first, then ascending priority, then name.
        command.CommandText = Select + (onlyActive ? " WHERE is_active = 1" : "")
                              + " ORDER BY is_active DESC, priority, name";
        return Read(command);
    }

    public PriceRule? Find(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = Select + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        return Read(command).FirstOrDefault();
    }

    /// <summary>Ekle/guncelle; yeni Id doner. Tum alanlar kabul — dogrulama cagiranin isi.</summary>
    public long Save(PriceRule rule, string? userName)
    {
        var now = DateTime.UtcNow.ToString("O");
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Id 0 selects the insert, which returns the new rowid. Any other Id selects the update,
        // whose SELECT $id returns the given Id back whether or not a row had it.
        command.CommandText = rule.Id == 0
            ? """
              INSERT INTO price_rule
                  (name, kind, value_cents, buy_quantity, pay_quantity, target, target_id,
                   scope, scope_value, starts_on, ends_on, start_minute, end_minute, weekdays,
                   min_quantity_milli, min_amount_cents, priority, stackable, is_active,
                   created_by, created_at, updated_at)
              VALUES ($n, $k, $v, $bq, $pq, $t, $ti, $s, $sv, $so, $eo, $sm, $em, $w,
                      $mq, $ma, $p, $st, $a, $by, $at, $at);
              SELECT last_insert_rowid();
              """
            : """
              UPDATE price_rule SET
                  name = $n, kind = $k, value_cents = $v, buy_quantity = $bq,
                  pay_quantity = $pq, target = $t, target_id = $ti, scope = $s,
                  scope_value = $sv, starts_on = $so, ends_on = $eo, start_minute = $sm,
                  end_minute = $em, weekdays = $w, min_quantity_milli = $mq,
                  min_amount_cents = $ma, priority = $p, stackable = $st,
                  is_active = $a, updated_at = $at
              WHERE id = $id;
              SELECT $id;
              """;
        // $id is bound only for the update because the insert text does not reference it.
        if (rule.Id != 0)
        {
            command.Parameters.AddWithValue("$id", rule.Id);
        }
        command.Parameters.AddWithValue("$n", rule.Name);
        command.Parameters.AddWithValue("$k", (int)rule.Kind);
        command.Parameters.AddWithValue("$v", rule.Value);
        command.Parameters.AddWithValue("$bq", rule.BuyQuantity);
        command.Parameters.AddWithValue("$pq", rule.PayQuantity);
        command.Parameters.AddWithValue("$t", (int)rule.Target);
        command.Parameters.AddWithValue("$ti", (object?)rule.TargetId ?? DBNull.Value);
        command.Parameters.AddWithValue("$s", (int)rule.Scope);
        command.Parameters.AddWithValue("$sv", (object?)rule.ScopeValue ?? DBNull.Value);
        // Dates are stored as yyyy-MM-dd text, so any time of day is dropped and Read brings them
        // back at midnight.
        command.Parameters.AddWithValue("$so", rule.StartsOn is { } so ? so.ToString("yyyy-MM-dd") : DBNull.Value);
        command.Parameters.AddWithValue("$eo", rule.EndsOn is { } eo ? eo.ToString("yyyy-MM-dd") : DBNull.Value);
        command.Parameters.AddWithValue("$sm", (object?)rule.StartMinute ?? DBNull.Value);
        command.Parameters.AddWithValue("$em", (object?)rule.EndMinute ?? DBNull.Value);
        command.Parameters.AddWithValue("$w", rule.Weekdays);
        command.Parameters.AddWithValue("$mq", rule.MinQuantityMilli);
        command.Parameters.AddWithValue("$ma", rule.MinAmountCents);
        command.Parameters.AddWithValue("$p", rule.Priority);
        command.Parameters.AddWithValue("$st", rule.Stackable ? 1 : 0);
        command.Parameters.AddWithValue("$a", rule.IsActive ? 1 : 0);
        // created_by and created_at are set only on insert, and the update text leaves them
        // unchanged.
        command.Parameters.AddWithValue("$by", (object?)userName ?? DBNull.Value);
        command.Parameters.AddWithValue("$at", now);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Tarihlemek icin: kural silinmez, pasiflesir (uygulanma jurnali kalir).</summary>
    public void Deactivate(long id)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The row stays in place, so discount records naming this rule keep pointing at it.
        // ActiveFor skips it because it reads only is_active = 1.
        command.CommandText = "UPDATE price_rule SET is_active = 0, updated_at = $at WHERE id = $id";
        command.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    // ---------------------------------------------------------- uygulanan izi

    /// <summary>Tamamlanan satise uygulanan kampanya izi (Z raporu + fis). Tum satirlar
    /// tek transaction icinde yazilir.</summary>
    public void SaveApplied(long saleId, IEnumerable<RuleDiscount> discounts)
    {
        // Materialized once so the empty case can return before any connection or transaction is
        // opened.
        var list = discounts.ToList();
        if (list.Count == 0)
        {
            return;
        }
        var now = DateTime.UtcNow.ToString("O");
        using var connection = _db.OpenConnection();
        // All inserts share this transaction. If any insert throws, the transaction is disposed
        // without Commit and none of the rows are kept.
        using var transaction = connection.BeginTransaction();
        foreach (var d in list)
        {
            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires each command on a connection with a pending
            // transaction to be assigned that transaction, otherwise execution throws.
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO sale_line_discount
                    (sale_id, line_index, rule_id, rule_name, discount_cents, created_at)
                VALUES ($s, $l, $r, $n, $d, $at)
                """;
            command.Parameters.AddWithValue("$s", saleId);
            command.Parameters.AddWithValue("$l", d.LineIndex);
            // A RuleId of 0 is stored as NULL, while rule_name is always stored, so the summary
            // can still group the row.
            command.Parameters.AddWithValue("$r", d.RuleId == 0 ? DBNull.Value : d.RuleId);
            command.Parameters.AddWithValue("$n", d.RuleName);
            command.Parameters.AddWithValue("$d", d.DiscountCents);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Z raporu kampanya dokumu: tarih araliginda (tamamlanan fisler)
    /// kural bazli toplam indirim ve kullanim sayisi, azalan tutar. Arsiv/iade haric.</summary>
    public List<(string RuleName, long TotalCents, int UsageCount)> AppliedSummary(
        DateTime fromUtc, DateTime toUtc)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Only sales with status 1 count, and the range is half-open: fromUtc inclusive, toUtc
        // exclusive, compared as round-trip strings. Grouping is by rule_name, so rows sharing a
        // name merge even across different rule ids.
        command.CommandText =
            """
            SELECT d.rule_name, COALESCE(SUM(d.discount_cents), 0), COUNT(*)
            FROM sale_line_discount d JOIN sale s ON s.id = d.sale_id
            WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
            GROUP BY d.rule_name ORDER BY 2 DESC
            """;
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        var result = new List<(string, long, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // COUNT(*) counts discount rows, that is lines, not sales. For example, rows of 150,
            // 150 and 100 under one name give TotalCents 400 and UsageCount 3, and ORDER BY 2
            // sorts groups by that total, descending.
            result.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2)));
        }
        return result;
    }

    /// <summary>
    /// Maps rows by column position from Select. Integer columns are cast straight to the enums,
    /// and stackable and is_active are true only when equal to 1.
    /// </summary>
    private static List<PriceRule> Read(SqliteCommand command)
    {
        var result = new List<PriceRule>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new PriceRule
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Kind = (RuleKind)reader.GetInt32(2),
                Value = reader.GetInt64(3),
                BuyQuantity = reader.GetInt32(4),
                PayQuantity = reader.GetInt32(5),
                Target = (RuleTarget)reader.GetInt32(6),
                TargetId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                Scope = (RuleScope)reader.GetInt32(8),
                ScopeValue = reader.IsDBNull(9) ? null : reader.GetString(9),
                StartsOn = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10)),
                EndsOn = reader.IsDBNull(11) ? null : DateTime.Parse(reader.GetString(11)),
                StartMinute = reader.IsDBNull(12) ? null : reader.GetInt32(12),
                EndMinute = reader.IsDBNull(13) ? null : reader.GetInt32(13),
                Weekdays = reader.GetInt32(14),
                MinQuantityMilli = reader.GetInt64(15),
                MinAmountCents = reader.GetInt64(16),
                Priority = reader.GetInt32(17),
                Stackable = reader.GetInt32(18) == 1,
                IsActive = reader.GetInt32(19) == 1,
            });
        }
        return result;
    }
}
