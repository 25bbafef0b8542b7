/*
 * Builds the figures for one terminal's cash status screen over a half-open time window, using
 * only SELECT queries over sales, payments, cash movements, shifts, customers and products.
 * ForRange opens one connection and passes it to private helpers in turn: the carried-over drawer
 * amount, then payment sums split by payment kind, then movement sums split by kind and cash flag,
 * then balances, stock value and gross profit. It packs all of these into a CashStatus. Each
 * window filter binds its bounds through AddRange as round-trip "O" strings, so stored timestamps
 * are compared as text. Expenses and ExpenseCategories open their own connections.
 */
using MarketPos.Domain;
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Nakit Akisi ekraninin tablarini besleyen okuma modeli. Hic yazmaz: her sey
/// var olan satis / para hareketi / vardiya / cari kayitlarindan turetilir.
/// </summary>
public sealed class CashStatusRepository
{
    private readonly Database _db;
    public CashStatusRepository(Database database) => _db = database;

    /// <summary>
    /// A sale or movement counts when its time is at or after fromUtc and strictly before toUtc, so
    /// an event exactly at toUtc falls into the next window.
    /// </summary>
    public CashStatus ForRange(string terminalId, DateTime fromUtc, DateTime toUtc)
    {
        using var connection = _db.OpenConnection();

        var carriedOver = CarriedOver(connection, terminalId, fromUtc);

        var sales = 0L;
        var sales_card = 0L;
        var sales_on_account = 0L;
        var refunds = 0L;

        using (var command = connection.CreateCommand())
        {
            // Only sales with status 1 are included. Each payment kind's amounts are summed in two
            // columns: positives, and negatives with their sign flipped. For example, cash rows of
            // +5000 and -1200 yield 5000 and 1200.
            command.CommandText = """
                SELECT p.kind,
                       COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0),
                       COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0)
                FROM sale_payment p JOIN sale s ON s.id = p.sale_id
                WHERE s.status = 1 AND s.terminal_id = $t
                  AND s.completed_at >= $from AND s.completed_at < $to
                GROUP BY p.kind
                """;
            command.Parameters.AddWithValue("$t", terminalId);
            AddRange(command, fromUtc, toUtc);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var kind = (PaymentKind)reader.GetInt32(0);
                var positive = reader.GetInt64(1);
                var negative = reader.GetInt64(2);
                // Cash keeps sales and refunds apart because refunds are subtracted separately in
                // the drawer formula. Both card kinds and OnAccount are netted instead, so card
                // +3000 and -500 adds 2500. Any other kind is ignored.
                switch (kind)
                {
                    case PaymentKind.Cash:
                        sales += positive;
                        refunds += negative;
                        break;
                    case PaymentKind.CreditCard:
                    case PaymentKind.MealCard:
                        sales_card += positive - negative;
                        break;
                    case PaymentKind.OnAccount:
                        sales_on_account += positive - negative;
                        break;
                }
            }
        }

        var cash_in = 0L;
        var cash_out = 0L;
        var expense = 0L;
        var expense_other = 0L;
        var virement = 0L;

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT kind, payment_kind, COALESCE(SUM(amount_cents), 0)
                FROM cash_movement
                WHERE terminal_id = $t AND created_at >= $from AND created_at < $to
                GROUP BY kind, payment_kind
                """;
            command.Parameters.AddWithValue("$t", terminalId);
            AddRange(command, fromUtc, toUtc);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var type = reader.GetString(0);
                // Only payment_kind 1 is treated as cash. Every other value takes the non-cash
                // branches below.
                var cash = reader.GetInt32(1) == 1;
                var amount = reader.GetInt64(2);

                // With the cash flag set, each of the four kinds has its own total. Without it,
                // only "masraf" is kept, as expense_other. Unlisted kinds and other non-cash rows
                // are dropped.
                switch (type)
                {
                    case "giris" when cash:
                        cash_in += amount;
                        break;
                    case "cikis" when cash:
                        cash_out += amount;
                        break;
                    case "masraf" when cash:
                        expense += amount;
                        break;
                    case "masraf":
                        expense_other += amount;
                        break;
                    case "virman" when cash:
                        virement += amount;
                        break;
                }
            }
        }

        // Worked example: carried 10000 + sales 50000 - refunds 2000 + in 3000 - out 1000 = 60000.
        // Subtracting expense 4000 + virement 6000 leaves 50000. Card, on-account and non-cash
        // expenses never touch this figure.
        var outflow = expense + virement;
        var inflow = carriedOver + sales - refunds + cash_in - cash_out;
        var cashOnHand = inflow - outflow;

        // These three helpers ignore the terminal. Balances and stock value also ignore the window
        // and reflect the current state of the tables.
        var (credit, owed, creditCount) = Balances(connection);
        var stock = StockValue(connection);
        var (gross, missing) = GrossProfit(connection, terminalId, fromUtc, toUtc);

        return new CashStatus(
            carriedOver, sales, sales_card, sales_on_account, refunds,
            cash_in, cash_out, expense, expense_other, virement,
            cashOnHand, credit, owed, stock, creditCount, gross, missing);
    }

    /// <summary>
    /// Dunku fiziksel kasa: tarihte son kapanan vardiyanin SAYILAN tutari.
    /// Pencere buyudugunde hesap ACILIS anina atlamasin diye.
    /// </summary>
    private static long CarriedOver(SqliteConnection connection, string terminalId,
        DateTime fromUtc)
    {
        // Takes the counted amount of the latest shift closed before the window opens. If there is
        // no such shift or the value is NULL, it returns 0.
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT counted_cents FROM shift
            WHERE terminal_id = $t AND closed_at IS NOT NULL AND closed_at < $from
            ORDER BY closed_at DESC LIMIT 1
            """;
        command.Parameters.AddWithValue("$t", terminalId);
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));

        var value = command.ExecuteScalar();
        return value is null or DBNull ? 0L : Convert.ToInt64(value);
    }

    /// <summary>
    /// Alacak = musterilerin bugun sistemdeki payi; BORC = bizim toplam
    /// taahhudumuz. Durum karsilastirmasi tam da bu, o yuzden ikisi de geri
    /// verilir.
    /// </summary>
    private static (long Credit, long Owed, int Count) Balances(SqliteConnection connection)
    {
        // Sums only positive balances per customer kind. The Customer row sets both credit and the
        // count of customers with a positive balance. Every other kind's row assigns owed.
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT kind,
                   COALESCE(SUM(CASE WHEN balance_cents > 0 THEN balance_cents ELSE 0 END), 0),
                   COUNT(CASE WHEN balance_cents > 0 THEN 1 END)
            FROM customer GROUP BY kind
            """;
        var credit = 0L;
        var owed = 0L;
        var count = 0;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.GetInt32(0) == (int)PartyKind.Customer)
            {
                credit = reader.GetInt64(1);
                count = reader.GetInt32(2);
            }
            else
            {
                owed = reader.GetInt64(1);
            }
        }

        return (credit, owed, count);
    }

    /// <summary>
    /// Elde var stok degerlemesi: kalan miktar x birim maliyet (KURUS). Bu bir
    /// NAKIT HAREKETI degil, sadece tutar. Maliyeti bilinmeyen urun 0 katar:
    /// tahmin uydurulmaz.
    /// </summary>
    private static long StockValue(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Both factors are in thousandths, so dividing by 1,000,000 scales their product back. For
        // example, cost_basis_milli 2500 with stock_milli 3000000 gives 7500. The 1.0 makes the
        // arithmetic floating point before the division. Each product is rounded before the sum,
        // and untracked or non-positive stock is skipped.
        command.CommandText = """
            SELECT COALESCE(SUM(
                CAST(ROUND(1.0 * cost_basis_milli * stock_milli / 1000000) AS INTEGER)), 0)
            FROM product WHERE tracks_stock = 1 AND stock_milli > 0
            """;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Brüt kâr = ciro - satisin maliyeti. Maliyeti bilinmeyen satir varsa brut
    /// kar hesaplanmaz (null) ve bilinmeyen satir sayisi doner; tahmin uydurulmaz.
    /// </summary>
    private static (long? Gross, int Missing) GrossProfit(SqliteConnection connection,
        string terminalId, DateTime fromUtc, DateTime toUtc)
    {
        using var command = connection.CreateCommand();
        // The CTE collapses the window's lines into one row: the summed cost of lines with a known
        // cost, and a count of lines whose cost is NULL or whose source is $none. The outer query
        // cross-joins that row with the same sales to total their revenue. Without GROUP BY, the
        // query still yields one row of zeros when there are no sales.
        command.CommandText = """
            WITH maliyet AS (
                SELECT
                    SUM(CASE WHEN bilinmiyor = 0 THEN cost_cents ELSE 0 END) AS bilinen,
                    SUM(bilinmiyor) AS bilinmeyen_sayisi
                FROM (
                    SELECT l.cost_cents,
                           CASE WHEN l.cost_cents IS NULL OR l.cost_source = $none
                                THEN 1 ELSE 0 END AS bilinmiyor
                    FROM sale_line l
                    JOIN sale s2 ON s2.id = l.sale_id
                    WHERE s2.status = 1 AND s2.terminal_id = $t
                      AND s2.completed_at >= $from AND s2.completed_at < $to
                ) l
            )
            SELECT COALESCE(SUM(s.total_cents), 0),
                   COALESCE(maliyet.bilinen, 0),
                   COALESCE(maliyet.bilinmeyen_sayisi, 0)
            FROM sale s, maliyet
            WHERE s.status = 1 AND s.terminal_id = $t
              AND s.completed_at >= $from AND s.completed_at < $to
            """;
        command.Parameters.AddWithValue("$t", terminalId);
        command.Parameters.AddWithValue("$none", "yok");
        AddRange(command, fromUtc, toUtc);

        using var reader = command.ExecuteReader();
        // Defensive only. The aggregate query above returns a row even for an empty window.
        if (!reader.Read()) return (0L, 0);

        var totalCents = reader.GetInt64(0);
        var knownCost = reader.GetInt64(1);
        var missing = reader.GetInt32(2);
        // Total 10000 with known cost 6000 and nothing missing gives 4000. If even one line has an
        // unknown cost, the result is null rather than a partial figure.
        return (missing <= 0 ? totalCents - knownCost : null, missing);
    }

    public List<ExpenseRow> Expenses(string terminalId, DateTime fromUtc, DateTime toUtc)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Covers "masraf" rows of every payment kind, cash or not. NULL categories are grouped
        // under 'Diger', and groups are ordered by their total, largest first.
        command.CommandText = """
            SELECT COALESCE(category, 'Diger'), COALESCE(SUM(amount_cents), 0), COUNT(*)
            FROM cash_movement
            WHERE kind = 'masraf' AND terminal_id = $t
              AND created_at >= $from AND created_at < $to
            GROUP BY COALESCE(category, 'Diger')
            ORDER BY 2 DESC
            """;
        command.Parameters.AddWithValue("$t", terminalId);
        AddRange(command, fromUtc, toUtc);

        var rows = new List<ExpenseRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new ExpenseRow(reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2)));
        }
        return rows;
    }

    /// <summary>Masraf diyalogunda serbest metin girilir; yazdiklarimizi
    /// hatirla ki bir dahaki sefere secim olsun.</summary>
    public List<string> ExpenseCategories(int limit = 20)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Looks across all terminals and all time, skipping NULL and blank categories. Grouping
        // uses the raw text, so values differing only by case or surrounding spaces count
        // separately. The most frequently used come first, up to limit.
        command.CommandText = """
            SELECT category FROM cash_movement
            WHERE category IS NOT NULL AND TRIM(category) <> ''
            GROUP BY category ORDER BY COUNT(*) DESC LIMIT $l
            """;
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }

    private static void AddRange(SqliteCommand command, DateTime fromUtc, DateTime toUtc)
    {
        // The DateTime values are formatted exactly as given, with no conversion, so callers must
        // pass UTC times. This keeps the strings comparable to the stored timestamps.
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
    }
}
