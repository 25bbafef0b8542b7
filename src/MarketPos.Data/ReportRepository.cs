/*
 * Builds read-only reports over a SQLite database by running parameterized aggregate queries and
 * mapping each result row into domain records or tuples. The sale-based queries count only sales
 * with status 1 inside a half-open range [from, to). Their bounds are round-trip ("O") strings
 * compared with the stored timestamp text. Each fixed report opens its own connection through the
 * shared Database and returns its list directly. The generic engine first checks that all chosen
 * metrics share one grain, then builds SQL for that grain and dimension, labels rows through
 * LabelFor and orders them with SortRows. The pivot path instead returns cell rows that
 * BuildPivotResult folds into sorted axes with row, column and grand totals.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Raporlar ve ozetler. Hepsi salt-okunur turetilmis sorgulardir; kaynak hareket tablolari
/// ASLA degistirilmez. Yalniz tamamlanmis (status = 1) fisler sayilir.
/// </summary>
public sealed class ReportRepository
{
    /// <summary>
    /// Supplies a fresh connection to every query method; each method disposes its connection at
    /// the end through a using declaration, so the repository keeps no open connection between
    /// calls.
    /// </summary>
    private readonly Database _db;

    /// <summary>
    /// Stores the database used by every method; no other state is kept, so one instance can serve
    /// independent report calls one after another.
    /// </summary>
    public ReportRepository(Database database) => _db = database;

    /// <summary>Bir tarih araliginda satis ozeti.</summary>
    public SalesSummary Summary(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        // All five totals start at zero and are only overwritten when the grouped query returns a
        // row for that kind, so a range with no refunds reports zero refunds and an empty range
        // reports zeros throughout.
        int saleCount = 0;
        int refundCount = 0;
        long gross = 0;
        long discountTotal = 0;
        long refundsTotal = 0;

        // Satis ve iade toplamlari tek sorguda, kind'a gore gruplanir.
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Grouping by kind yields at most one row per sale kind; COALESCE keeps the sums at
            // zero rather than NULL so GetInt64 never has to read a null.
            command.CommandText = """
                SELECT kind, COUNT(*), COALESCE(SUM(total_cents), 0), COALESCE(SUM(discount_cents), 0)
                FROM sale
                WHERE status = 1 AND completed_at >= $from AND completed_at < $to
                GROUP BY kind
                """;
            // Binds $from and $to as round-trip strings; a sale completed exactly at fromUtc is
            // included, one completed exactly at toUtc is not.
            AddRange(command, fromUtc, toUtc);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Only the refund kind goes to the refund counters; every other kind lands in the
                // sale branch, which is also the only branch that records the discount total.
                if ((SaleKind)reader.GetInt32(0) == SaleKind.Refund)
                {
                    refundCount = reader.GetInt32(1);
                    // Math.Abs makes the refund sum positive whatever sign total_cents carries, so
                    // the summary always receives refunds as a positive amount.
                    refundsTotal = Math.Abs(reader.GetInt64(2));
                }
                else
                {
                    saleCount = reader.GetInt32(1);
                    gross = reader.GetInt64(2);
                    discountTotal = reader.GetInt64(3);
                }
            }
        }

        // Maliyetsiz (NULL) veya cost_source = 'yok' satirlar, maliyet ve kar hesabina
        // DAHIL EDILMEZ — aksi halde kar ve kar orani olduklarindan COK yuksek gorunurdu.
        // Maliyetsiz satirlar ve cirolari ayrica sayilir, sessizce yok sayilmaz.
        long cost, netRevenue, revenueWithoutCost;
        // Set from the second query's single row; lines whose cost is unknown are kept out of cost
        // and netRevenue and are counted here instead.
        int linesWithoutCost;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // The inner query tags each line with bilinmiyor (1 when cost_cents is NULL or
            // cost_source equals the $none value), and the outer sums split revenue into
            // cost-known and cost-unknown parts. Line revenue is unit price times quantity in
            // thousandths, divided by 1000, minus the line discount: 1250 × 1500 / 1000 − 100 =
            // 1775.
            command.CommandText = """
                SELECT
                    COALESCE(SUM(CASE WHEN bilinmiyor = 0 THEN l.cost_cents ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN bilinmiyor = 0
                        THEN (l.unit_price_cents * l.quantity_milli / 1000) - l.discount_cents
                        ELSE 0 END), 0),
                    COALESCE(SUM(CASE WHEN bilinmiyor = 1
                        THEN (l.unit_price_cents * l.quantity_milli / 1000) - l.discount_cents
                        ELSE 0 END), 0),
                    COALESCE(SUM(bilinmiyor), 0)
                FROM (
                    SELECT l.cost_cents, l.unit_price_cents, l.quantity_milli, l.discount_cents,
                           CASE WHEN l.cost_cents IS NULL OR l.cost_source = $none
                                THEN 1 ELSE 0 END AS bilinmiyor
                    FROM sale_line l
                    JOIN sale s ON s.id = l.sale_id
                    WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
                ) l
                """;
            AddRange(command, fromUtc, toUtc);
            // The marker compared against cost_source; lines carrying this source are treated
            // exactly like lines with no cost at all.
            command.Parameters.AddWithValue("$none", "yok");
            using var reader = command.ExecuteReader();
            // An aggregate query without GROUP BY always returns exactly one row, even for an
            // empty range, so the result of Read is not checked and the COALESCE defaults supply
            // zeros.
            reader.Read();
            cost = reader.GetInt64(0);
            netRevenue = reader.GetInt64(1);
            revenueWithoutCost = reader.GetInt64(2);
            linesWithoutCost = reader.GetInt32(3);
        }

        // Positional arguments: refundsTotal comes before discountTotal here, and since both are
        // long a swap would still compile, so the order must follow the SalesSummary constructor.
        return new SalesSummary(saleCount, refundCount, gross, refundsTotal, discountTotal, cost, netRevenue,
            linesWithoutCost, revenueWithoutCost);
    }

    /// <summary>En cok satan urunler (net miktar).</summary>
    public List<ProductSalesRow> TopProducts(DateTime fromUtc, DateTime toUtc, int limit = 20)
    {
        using SqliteConnection connection = _db.OpenConnection();

        // Maliyetsiz (NULL) veya cost_source = 'yok' satirlar MALIYET toplamina dahil
        // edilmez; urun basina ayrica sayilir.
        using SqliteCommand command = connection.CreateCommand();
        // Groups by product and unit, so a product sold under two units yields two rows. HAVING
        // SUM(quantity_milli) > 0 drops products whose negative quantities cancel or exceed the
        // positive ones, and ORDER BY 5 sorts on net revenue. When both operands are integers
        // SQLite truncates the division per line: 333 × 1500 / 1000 gives 499.
        command.CommandText = """
            SELECT l.product_id, COALESCE(p.name, '(silinmis urun)'), l.unit,
                   COALESCE(SUM(l.quantity_milli), 0),
                   COALESCE(SUM((l.unit_price_cents * l.quantity_milli / 1000) - l.discount_cents), 0),
                   COALESCE(SUM(CASE WHEN bilinmiyor = 0 THEN l.cost_cents ELSE 0 END), 0),
                   COALESCE(SUM(bilinmiyor), 0)
            FROM (
                SELECT l.product_id, l.unit, l.quantity_milli, l.unit_price_cents,
                       l.discount_cents, l.cost_cents,
                       CASE WHEN l.cost_cents IS NULL OR l.cost_source = $none
                            THEN 1 ELSE 0 END AS bilinmiyor
                FROM sale_line l
                JOIN sale s ON s.id = l.sale_id
                WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
            ) l
            LEFT JOIN product p ON p.id = l.product_id
            GROUP BY l.product_id, l.unit
            HAVING SUM(l.quantity_milli) > 0
            ORDER BY 5 DESC LIMIT $l
            """;
        AddRange(command, fromUtc, toUtc);
        command.Parameters.AddWithValue("$none", "yok");
        // Bound as a parameter and applied after sorting; a negative value makes SQLite return
        // every row.
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<ProductSalesRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read out of SELECT order, quantity (3) before unit (2), to match the
            // ProductSalesRow constructor. A product whose row no longer exists arrives here with
            // the '(silinmis urun)' name from COALESCE.
            rows.Add(new ProductSalesRow(
                reader.GetInt64(0), reader.GetString(1), reader.GetInt64(3), (Unit)reader.GetInt32(2),
                reader.GetInt64(4), reader.GetInt64(5), reader.GetInt32(6)));
        }

        return rows;
    }

    /// <summary>Satirlari urun grubu (kategori) bazinda toplar. Satis satirinda grup kolonu
    /// YOKTUR; grup urun tablosundan gelir.</summary>
    public List<(string Name, long RevenueCents, int LineCount)> ByGroup(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Each line reaches its group through the product with two LEFT JOINs, so lines of deleted
        // or ungrouped products fall into 'Kategorisiz'. Grouping is by group name, COUNT(*)
        // counts sale lines rather than receipts, and rows come highest revenue first with no
        // limit.
        command.CommandText = """
            SELECT COALESCE(g.name, 'Kategorisiz'),
                   COALESCE(SUM((l.unit_price_cents * l.quantity_milli / 1000) - l.discount_cents), 0),
                   COUNT(*)
            FROM sale_line l
            JOIN sale s ON s.id = l.sale_id
            LEFT JOIN product p ON p.id = l.product_id
            LEFT JOIN product_group g ON g.id = p.group_id
            WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
            GROUP BY g.name ORDER BY 2 DESC
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<(string, long, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2)));
        }

        return rows;
    }

    /// <summary>Tum odeme hareketleri tek sorguda <c>PaymentKind</c>'a gore toplanir:
    /// alinan tutar eksi iade edilen tutar ve hareket sayisi.</summary>
    public List<(PaymentKind Kind, long AmountCents, int Count)> ByPaymentKind(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Positive and negative payment amounts are summed separately per kind, and COUNT(*)
        // counts payment rows of both signs. Ordering is by the received (positive) sum, not by
        // the net.
        command.CommandText = """
            SELECT p.kind,
                   COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0),
                   COUNT(*)
            FROM sale_payment p JOIN sale s ON s.id = p.sale_id
            WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
            GROUP BY p.kind ORDER BY 2 DESC
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<(PaymentKind, long, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Net = received − refunded: payments of +5000 and −1200 of the same kind give a row
            // with 3800 and a count of 2.
            rows.Add(((PaymentKind)reader.GetInt32(0), reader.GetInt64(1) - reader.GetInt64(2), reader.GetInt32(3)));
        }

        return rows;
    }

    /// <summary>
    /// <see cref="ByPaymentKind"/>'in metot bazli varyanti — her <c>method_id</c> kendi adiyla
    /// (<c>payment_method.name</c>) ayri satir olarak doner; metotsuz (NULL method_id) odemeler
    /// kind'a gore adlandirilan kovalarda toplanir.
    /// <paramref name="terminalId"/> null degilse sadece o terminalin satislari sayilir.
    /// Metotsuz kova yalniz nakit kind'inda nakit sayilir (<see cref="MethodTotalRow.CountsAsCash"/>).
    /// </summary>
    public List<MethodTotalRow> ByPaymentMethod(DateTime fromUtc, DateTime toUtc, string? terminalId = null)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // The terminal condition is appended only when a terminal is given, and its value always
        // travels as the $t parameter. Adding the parameter before CommandText is set does no
        // harm, because binding happens at execution.
        string terminalClause = terminalId == null ? "" : " AND s.terminal_id = $t";
        if (terminalId != null) command.Parameters.AddWithValue("$t", terminalId);
        // Grouping by method_id and kind keeps payments without a method apart per kind and also
        // splits one method used under different kinds into separate rows.
        // COALESCE(m.counts_as_cash, 0) treats payments with no matching payment_method row as
        // non-cash until the reader applies its own rule. The two count sums need no COALESCE
        // because every group holds at least one row.
        command.CommandText = $"""
            SELECT p.method_id, m.name, p.kind, COALESCE(m.counts_as_cash, 0),
                   COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0),
                   SUM(CASE WHEN p.amount_cents > 0 THEN 1 ELSE 0 END),
                   SUM(CASE WHEN p.amount_cents < 0 THEN 1 ELSE 0 END)
            FROM sale_payment p
            JOIN sale s ON s.id = p.sale_id
            LEFT JOIN payment_method m ON m.id = p.method_id
            WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to{terminalClause}
            GROUP BY p.method_id, p.kind
            ORDER BY 5 DESC
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<MethodTotalRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Read first because both the fallback name and the cash flag of a method-less bucket
            // depend on the kind.
            PaymentKind kind = (PaymentKind)reader.GetInt32(2);
            // The name check is on the name column itself, so any row whose method name is NULL
            // takes its label from KindName, which maps each known kind to a Turkish name and
            // anything else to 'Diger'.
            rows.Add(new MethodTotalRow(
                MethodId: reader.IsDBNull(0) ? null : reader.GetInt64(0),
                Name: reader.IsDBNull(1) ? KindName(kind) : reader.GetString(1),
                Kind: kind,
                // Metotlu satir: metodun counts_as_cash bayragi. Metotsuz kova yalniz
                // nakit kind'inda nakit sayilir.
                CountsAsCash: reader.GetInt32(3) == 1 || (reader.IsDBNull(0) && kind == PaymentKind.Cash),
                SaleCents: reader.GetInt64(4),
                RefundCents: reader.GetInt64(5),
                SaleCount: reader.GetInt32(6),
                RefundCount: reader.GetInt32(7)));
        }

        return rows;
    }

    /// <summary>Metotsuz kova (NULL method_id) icin gosterilecek Turkce ad.</summary>
    private static string KindName(PaymentKind kind) => kind switch
    {
        PaymentKind.Cash => "Nakit",
        PaymentKind.CreditCard => "Kart",
        PaymentKind.MealCard => "Yemek Karti",
        PaymentKind.Cheque => "Cek",
        PaymentKind.OnAccount => "Veresiye",
        PaymentKind.Free => "Bedava",
        PaymentKind.Complimentary => "Ikram",
        _ => "Diger",
    };

    /// <summary>
    /// Iade fisleri: sayi, odemelere gore net iade tutari ve bunun nakit kismi.
    /// <paramref name="terminalId"/> null degilse sadece o terminalin iadeleri sayilir.
    /// </summary>
    public (int Count, long NetCents, long CashNetCents) Refunds(DateTime fromUtc, DateTime toUtc, string? terminalId = null)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        string terminalClause = terminalId == null ? "" : " AND s.terminal_id = $t";
        if (terminalId != null) command.Parameters.AddWithValue("$t", terminalId);
        // Joins each refund receipt (s.kind = 1, the value RunSaleGrain counts as refunds) to its
        // payments. COUNT(DISTINCT s.id) stops a receipt paid in two parts from counting twice,
        // while the sums add every payment. Negation turns negative refund payments into a
        // positive net: −3000 and −500 give 3500. The third sum keeps only payments of kind 1, and
        // receipts with no payment rows drop out through the inner join.
        command.CommandText = $"""
            SELECT COUNT(DISTINCT s.id),
                   COALESCE(SUM(-p.amount_cents), 0),
                   COALESCE(SUM(CASE WHEN p.kind = 1 THEN -p.amount_cents ELSE 0 END), 0)
            FROM sale s JOIN sale_payment p ON p.sale_id = s.id
            WHERE s.status = 1 AND s.kind = 1
              AND s.completed_at >= $from AND s.completed_at < $to{terminalClause}
            """;
        AddRange(command, fromUtc, toUtc);
        using var reader = command.ExecuteReader();
        // Without GROUP BY the aggregate yields one row, so the zero tuple only covers a reader
        // that returns nothing.
        return reader.Read() ? (reader.GetInt32(0), reader.GetInt64(1), reader.GetInt64(2)) : (0, 0L, 0L);
    }
    /// <summary>Saat bazinda dagilim (0-23) — tamamlanmis satislar uzerinden, iadeler haric.</summary>
    public List<HourlyRow> ByHour(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Buckets sales of kind 0 by hour of completion after SQLite shifts the stored time to the
        // host's local time zone. Hours with no sales are absent rather than zero-filled, and rows
        // come ordered from 0 to 23.
        command.CommandText = """
            SELECT CAST(strftime('%H', datetime(completed_at, 'localtime')) AS INTEGER),
                   COUNT(*), COALESCE(SUM(total_cents), 0)
            FROM sale
            WHERE status = 1 AND kind = 0 AND completed_at >= $from AND completed_at < $to
            GROUP BY 1 ORDER BY 1
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<HourlyRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new HourlyRow(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt64(2)));
        }

        return rows;
    }

    /// <summary>Stogu esige (urunun kendi min_stock'u, yoksa verilen esik) inmis veya altina dusmus urunler.</summary>
    public List<LowStockRow> LowStock(long thresholdMilli, int limit = 100)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // The product's own threshold wins when min_stock_milli is positive, otherwise $threshold
        // applies. With a minimum of 5000 and stock of 5000 the product is listed because the test
        // is <=, while with a minimum of 0, a threshold of 2000 and stock of 2500 it is not. Only
        // active products that track stock are considered, lowest stock first, up to $l rows, and
        // SQLite accepts the esik alias inside WHERE.
        command.CommandText = """
            SELECT id, name, stock_milli, unit,
                   CASE WHEN min_stock_milli > 0 THEN min_stock_milli ELSE $threshold END AS esik
            FROM product
            WHERE is_active = 1 AND tracks_stock = 1 AND stock_milli <= esik
            ORDER BY stock_milli LIMIT $l
            """;
        command.Parameters.AddWithValue("$threshold", thresholdMilli);
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<LowStockRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new LowStockRow(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2),
                (Unit)reader.GetInt32(3), reader.GetInt64(4)));
        }

        return rows;
    }

    /// <summary>Gun bazli satis toplami (yerel saat).</summary>
    public List<(DateTime Day, long Amount)> Daily(DateTime fromLocal, DateTime toLocal)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Groups completed receipts of every kind by local calendar day, so refund receipts enter
        // each day's total with whatever sign total_cents has. DATE returns yyyy-MM-dd text, which
        // is parsed back into a DateTime key below.
        command.CommandText = """
            SELECT DATE(completed_at, 'localtime') AS gun,
                   COALESCE(SUM(total_cents), 0)
            FROM sale
            WHERE status = 1 AND completed_at >= $from AND completed_at < $to
            GROUP BY gun
            """;
        // The bounds arrive as local times and are converted to UTC before formatting, giving the
        // same representation AddRange produces for the other reports; ToUniversalTime treats a
        // DateTime of unspecified kind as local.
        command.Parameters.AddWithValue("$from", fromLocal.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$to", toLocal.ToUniversalTime().ToString("O"));

        var byDay = new Dictionary<DateTime, long>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Each key is midnight of the parsed day, and DateTime equality ignores Kind, so
                // these keys match the fromLocal.Date-based days of the loop below.
                byDay[DateTime.Parse(reader.GetString(0))] = reader.GetInt64(1);
            }
        }

        // Bos gunler de cizgide gorunsun diye sifirla.
        var all = new List<(DateTime, long)>();
        // Emits one entry per local day from fromLocal.Date up to but excluding toLocal.Date and
        // fills days with no sales with 0. From midnight of day D to midnight of day D+3 this
        // gives D, D+1 and D+2, and if both bounds share a date the list is empty.
        for (DateTime day = fromLocal.Date; day < toLocal.Date; day = day.AddDays(1))
        {
            all.Add((day, byDay.GetValueOrDefault(day, 0L)));
        }

        return all;
    }

    /// <summary>Kategori bazinda net ciro, en yuksekten baslayarak.</summary>
    public List<(string Name, long RevenueCents)> ByCategory(DateTime fromUtc, DateTime toUtc, int limit = 12)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Unlike ByGroup, this groups on the COALESCEd name, so 'Kategorisiz' collects every line
        // without a group. It returns no line count and only the top $l groups by revenue.
        command.CommandText = """
            SELECT COALESCE(g.name, 'Kategorisiz'),
                   COALESCE(SUM((l.unit_price_cents * l.quantity_milli / 1000) - l.discount_cents), 0)
            FROM sale_line l
            JOIN sale s ON s.id = l.sale_id
            LEFT JOIN product p ON p.id = l.product_id
            LEFT JOIN product_group g ON g.id = p.group_id
            WHERE s.status = 1 AND s.completed_at >= $from AND s.completed_at < $to
            GROUP BY COALESCE(g.name, 'Kategorisiz')
            ORDER BY 2 DESC LIMIT $l
            """;
        AddRange(command, fromUtc, toUtc);
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<(string, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetInt64(1)));
        }

        return rows;
    }

    /// <summary>Yalniz tamamlanmis <b>satis</b> fisi sayisi — iade fisleri SAYILMAZ.</summary>
    public int ReceiptCount(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Refund receipts (kind 1) are left out, as in ByHour and ByUser; COUNT(*) always returns
        // one row.
        command.CommandText = """
            SELECT COUNT(*) FROM sale
            WHERE status = 1 AND kind = 0 AND completed_at >= $from AND completed_at < $to
            """;
        AddRange(command, fromUtc, toUtc);
        // SQLite returns the count as a 64-bit integer; Convert.ToInt32 narrows it and throws
        // OverflowException beyond int range.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Alis fiyati girilmemis aktif urun sayisi.</summary>
    public int ProductsWithoutCost()
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Counts active products with a zero or negative purchase price; a NULL price does not
        // satisfy <= 0 in SQL and is not counted.
        command.CommandText = "SELECT COUNT(*) FROM product WHERE is_active = 1 AND purchase_price_cents <= 0";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Shared by every fixed report that uses $from and $to. The "O" format keeps full precision
    /// and writes a trailing Z for UTC values, so the bounds compare as text against the stored
    /// timestamps; the engine methods build the same two parameters from ReportFilter instead.
    /// </summary>
    private static void AddRange(SqliteCommand command, DateTime fromUtc, DateTime toUtc)
    {
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
    }

    // ---------------------------------------------------------------------
    // Genel rapor motoru: grain (satis, satir, odeme, fire, sayim) basina gruplu sorgular
    // ---------------------------------------------------------------------

    /// <summary>
    /// Genel rapor: secilen metrikler (hepsi ayni grain'den) verilen boyuta gore gruplanir.
    /// Gecersiz secim (metrik yok, farkli grain'ler, grain'e uymayan boyut) ArgumentException.
    /// </summary>
    public List<ReportRow> RunEngine(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        // EngineGrain throws before any connection is opened when the selection is invalid, so
        // each grain runner can assume its metrics belong to it.
        var grain = EngineGrain(metrics, dimension);
        return grain switch
        {
            ReportGrain.Sale => RunSaleGrain(metrics, dimension, filter),
            ReportGrain.Line => RunLineGrain(metrics, dimension, filter),
            ReportGrain.Payment => RunPaymentGrain(metrics, dimension, filter),
            ReportGrain.Waste => RunWasteGrain(metrics, dimension, filter),
            ReportGrain.Count => RunCountGrain(metrics, dimension, filter),
            _ => throw new ArgumentException($"'{grain}' desteklenmiyor.", nameof(metrics)),
        };
    }

    /// <summary>Iki boyutlu (satir x sutun) rapor; ayni kurallar, ustune ValidatePivotDimensions.</summary>
    public ReportPivotResult RunEnginePivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        // The pivot checks from ReportCatalog run first, before either dimension is matched
        // against the grain of the metrics.
        ReportCatalog.ValidatePivotDimensions(rowDimension, columnDimension);
        var grain = EngineGrain(metrics, rowDimension);
        // Return value discarded: this call only confirms that the column dimension also supports
        // the grain found for the rows, throwing otherwise.
        EngineGrain(metrics, columnDimension);
        var cells = grain switch
        {
            ReportGrain.Sale => RunSaleGrainPivot(metrics, rowDimension, columnDimension, filter),
            ReportGrain.Line => RunLineGrainPivot(metrics, rowDimension, columnDimension, filter),
            ReportGrain.Payment => RunPaymentGrainPivot(metrics, rowDimension, columnDimension, filter),
            ReportGrain.Waste => RunWasteGrainPivot(metrics, rowDimension, columnDimension, filter),
            ReportGrain.Count => RunCountGrainPivot(metrics, rowDimension, columnDimension, filter),
            _ => throw new ArgumentException($"'{grain}' desteklenmiyor.", nameof(metrics)),
        };

        var grand = new Dictionary<ReportMetric, long>();
        foreach (var metric in metrics)
        {
            // Grand totals are summed in C# over all cells rather than queried again; every metric
            // here is an additive sum or count, so adding the cells gives the total for the
            // filtered set. A cell without the metric adds 0.
            grand[metric] = cells.Sum(cell => cell.Values.TryGetValue(metric, out var value) ? value : 0);
        }
        // metrics[0] is the primary metric that orders the non-time axes; indexing is safe because
        // EngineGrain rejected an empty list.
        return BuildPivotResult(cells, rowDimension, columnDimension, metrics[0], grand);
    }

    /// <summary>
    /// Checks a metric selection against one dimension and returns the grain shared by all metrics.
    /// The list must not be empty, every metric must have one grain, and the catalog must allow the
    /// dimension for that grain; each failure is an ArgumentException naming the offending
    /// parameter.
    /// </summary>
    private static ReportGrain EngineGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension)
    {
        if (metrics.Count == 0)
            throw new ArgumentException("En az bir metrik secilmeli.", nameof(metrics));
        // The first metric fixes the grain, and Any then rejects the list as soon as one metric
        // reports another, so a single-metric list always passes this step.
        var grain = ReportCatalog.GrainOf(metrics[0]);
        if (metrics.Any(metric => ReportCatalog.GrainOf(metric) != grain))
            throw new ArgumentException("Secilen metrikler ayni gruptan (grain) olmali.", nameof(metrics));
        if (!ReportCatalog.DimensionSupportsGrain(dimension, grain))
            throw new ArgumentException($"'{dimension}' boyutu {grain} metrikleriyle kullanilamaz.", nameof(dimension));
        return grain;
    }

    /// <summary>
    /// Indexed by SQLite's %w weekday number, where 0 is Sunday; LabelFor uses it for labels, while
    /// WeekdayOrder moves Monday to the front only for sorting.
    /// </summary>
    private static readonly string[] WeekdayNames = ["Pazar", "Pazartesi", "Sali", "Carsamba", "Persembe", "Cuma", "Cumartesi"];

    /// <summary>
    /// Sale grain: one row per receipt, so counts and totals come straight from the sale table. The
    /// dimension decides the GROUP BY expression and any join needed for a display name, and any
    /// dimension other than None, Day, Hour, Weekday, User and Customer throws here as well.
    /// </summary>
    private List<ReportRow> RunSaleGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Stays empty for None, in which case no GROUP BY is emitted and the whole filtered range
        // folds into one row.
        string groupExpr = "";
        string joins = "";
        switch (dimension)
        {
            case ReportDimension.None:
            {
                break;
            }
            case ReportDimension.Day:
                groupExpr = "DATE(s.completed_at, 'localtime')";
                break;
            case ReportDimension.Hour:
                groupExpr = "CAST(strftime('%H', datetime(s.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Weekday:
                groupExpr = "CAST(strftime('%w', datetime(s.completed_at, 'localtime')) AS INTEGER)"; // 0=Pazar..6=Cumartesi
                break;
            case ReportDimension.User:
                joins = "LEFT JOIN app_user u ON u.id = s.user_id";
                // Sales without a user group under −1 instead of NULL, but the selected raw key is
                // the plain user_id. That group therefore reaches LabelFor as null and becomes key
                // "-1" with the fallback label.
                groupExpr = "COALESCE(s.user_id, -1)";
                break;
            case ReportDimension.Customer:
                joins = "LEFT JOIN customer c ON c.id = s.customer_id";
                groupExpr = "COALESCE(s.customer_id, -1)";
                break;
            default:
                throw new ArgumentException($"'{dimension}' Sale grain'de desteklenmiyor.", nameof(dimension));
        }

        // The base predicates are completed receipts inside [from, to). Each optional filter adds
        // a predicate here and binds a matching parameter below; a predicate whose parameter is
        // never bound fails at execution, so the two lists must stay in step.
        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        // selectKey always adds exactly two columns, raw_key at index 5 and raw_name at index 6,
        // after the five metric columns, and the reader relies on those positions.
        string selectKey;
        switch (dimension)
        {
            case ReportDimension.User:
                // For User and Customer the name comes from the joined table; an id whose user or
                // customer row is missing keeps its id as key but takes the fallback label.
                selectKey = ", s.user_id AS raw_key, u.name AS raw_name";
                break;
            case ReportDimension.Customer:
                selectKey = ", s.customer_id AS raw_key, c.name AS raw_name";
                break;
            case ReportDimension.None:
                selectKey = ", NULL AS raw_key, NULL AS raw_name";
                break;
            default:
                selectKey = $", {groupExpr} AS raw_key, NULL AS raw_name";
                break;
        }

        // The five sums split receipts by kind: kind 0 feeds sale count, gross and discount, and
        // kind 1 feeds refund count and the absolute refund total. With GROUP BY an empty range
        // returns no rows, while without it (None) a single all-zero row comes back.
        command.CommandText = $"""
            SELECT COALESCE(SUM(CASE WHEN s.kind = 0 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 1 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 0 THEN s.total_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 1 THEN ABS(s.total_cents) ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 0 THEN s.discount_cents ELSE 0 END), 0)
                   {selectKey}
            FROM sale s
            {joins}
            WHERE {string.Join(" AND ", predicates)}
            {(dimension == ReportDimension.None ? "" : $"GROUP BY {groupExpr}")}
            """;

        // Parameter names must match the predicates above; the range comes from the filter rather
        // than from separate arguments.
        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var rows = new List<ReportRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Read once per row, then copied into the dictionary only for the metrics the caller
            // asked for.
            long saleCount = reader.GetInt64(0);
            long refundCount = reader.GetInt64(1);
            long grossSales = reader.GetInt64(2);
            long refunds = reader.GetInt64(3);
            long discounts = reader.GetInt64(4);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                // Each requested metric maps to one precomputed column; a metric from another
                // grain throws here, which EngineGrain normally prevents.
                values[metric] = metric switch
                {
                    ReportMetric.SaleCount => saleCount,
                    ReportMetric.RefundCount => refundCount,
                    ReportMetric.GrossCents => grossSales,
                    ReportMetric.RefundCents => refunds,
                    ReportMetric.DiscountCents => discounts,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            // Customer rows without a customer get the 'Perakende (cari yok)' label and every
            // other missing name gets 'Belirtilmemis'; only LabelFor's id-based branch uses this
            // fallback.
            var (key, label) = LabelFor(dimension, reader.IsDBNull(5) ? null : reader.GetValue(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                fallbackName: dimension == ReportDimension.Customer ? "Perakende (cari yok)" : "Belirtilmemis");
            rows.Add(new ReportRow(key, label, values));
        }

        // Time dimensions come back in calendar order, all others by the first metric, largest
        // first.
        return SortRows(rows, dimension, metrics[0]);
    }

    /// <summary>
    /// Line grain: one row per sale line. An inner query computes each line's revenue, cost-known
    /// flag, product and category names and completion time, so the outer GROUP BY and the
    /// dimension expressions refer only to the alias l.
    /// </summary>
    private List<ReportRow> RunLineGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        string groupExpr = "";
        switch (dimension)
        {
            case ReportDimension.None:
            {
                break;
            }
            case ReportDimension.Day:
                groupExpr = "DATE(l.completed_at, 'localtime')";
                break;
            case ReportDimension.Hour:
                groupExpr = "CAST(strftime('%H', datetime(l.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Weekday:
                groupExpr = "CAST(strftime('%w', datetime(l.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Product:
                groupExpr = "l.product_id";
                break;
            case ReportDimension.Category:
                // Uses the COALESCEd id from the inner query, so lines of products without a
                // group, or whose product row is gone, form one −1 group named 'Kategorisiz'.
                groupExpr = "l.category_id";
                break;
            default:
                throw new ArgumentException($"'{dimension}' Line grain'de desteklenmiyor.", nameof(dimension));
        }

        // These predicates end up inside the inner query, where the aliases s, sl and pg exist;
        // the outer query sees only l.
        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.ProductId is not null) predicates.Add("sl.product_id = $productId");
        // Filtering on the COALESCEd id means a CategoryId of −1 selects exactly the uncategorized
        // lines.
        if (filter.CategoryId is not null) predicates.Add("COALESCE(pg.id, -1) = $categoryId");
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        // Product and Category rows carry the names computed in the inner query. The name is a
        // bare column next to GROUP BY, which SQLite takes from a row of the group, and all rows
        // of one product or category share the same name.
        string selectKey;
        switch (dimension)
        {
            case ReportDimension.Category:
                selectKey = ", l.category_id AS raw_key, l.category_name AS raw_name";
                break;
            case ReportDimension.None:
                selectKey = ", NULL AS raw_key, NULL AS raw_name";
                break;
            default:
                selectKey = dimension == ReportDimension.Product
                    ? ", l.product_id AS raw_key, l.product_name AS raw_name"
                    : $", {groupExpr} AS raw_key, NULL AS raw_name";
                break;
        }

        // revenue = (birim fiyat * miktar / 1000) - indirim. Maliyet ve kar yalniz maliyeti
        // bilinen satirlardan hesaplanir.
        command.CommandText = $"""
            SELECT COALESCE(SUM(l.quantity_milli), 0),
                   COALESCE(SUM(l.revenue), 0),
                   COALESCE(SUM(CASE WHEN l.bilinmiyor = 0 THEN l.cost_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN l.bilinmiyor = 0 THEN l.revenue ELSE 0 END), 0),
                   COUNT(*)
                   {selectKey}
            FROM (
                SELECT sl.product_id, sl.quantity_milli, sl.cost_cents,
                       (sl.unit_price_cents * sl.quantity_milli / 1000) - sl.discount_cents AS revenue,
                       CASE WHEN sl.cost_cents IS NULL OR sl.cost_source = $none THEN 1 ELSE 0 END AS bilinmiyor,
                       s.completed_at,
                       COALESCE(p.name, '(silinmis urun)') AS product_name,
                       COALESCE(pg.id, -1) AS category_id, COALESCE(pg.name, 'Kategorisiz') AS category_name
                FROM sale_line sl
                JOIN sale s ON s.id = sl.sale_id
                LEFT JOIN product p ON p.id = sl.product_id
                LEFT JOIN product_group pg ON pg.id = p.group_id
                WHERE {string.Join(" AND ", predicates)}
            ) l
            {(dimension == ReportDimension.None ? "" : $"GROUP BY {groupExpr}")}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        // $none is bound for every line query because the cost-known flag is computed whichever
        // metrics are chosen.
        command.Parameters.AddWithValue("$none", "yok");
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.CategoryId is not null) command.Parameters.AddWithValue("$categoryId", filter.CategoryId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var rows = new List<ReportRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long quantityMilli = reader.GetInt64(0);
            long revenue = reader.GetInt64(1);
            long cost = reader.GetInt64(2);
            long revenueWithCost = reader.GetInt64(3);
            long lineCount = reader.GetInt64(4);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                // ProfitCents subtracts cost only from the revenue of cost-known lines. A line
                // with revenue 1000 and cost 600 plus a line with revenue 500 and unknown cost
                // give revenue 1500, cost 600 and profit 400, not 900.
                values[metric] = metric switch
                {
                    ReportMetric.QuantityMilli => quantityMilli,
                    ReportMetric.LineRevenueCents => revenue,
                    ReportMetric.CostCents => cost,
                    ReportMetric.ProfitCents => revenueWithCost - cost,
                    ReportMetric.LineCount => lineCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            // Any null name that reaches LabelFor's id-based branch is labelled 'Bilinmiyor'.
            var (key, label) = LabelFor(dimension, reader.IsDBNull(5) ? null : reader.GetValue(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                fallbackName: "Bilinmiyor");
            rows.Add(new ReportRow(key, label, values));
        }

        return SortRows(rows, dimension, metrics[0]);
    }

    /// <summary>
    /// Payment grain: one row per payment, joined to its receipt for the date, status and filter
    /// conditions and to payment_method for display names.
    /// </summary>
    private List<ReportRow> RunPaymentGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        string groupExpr = "";
        switch (dimension)
        {
            case ReportDimension.None:
            {
                break;
            }
            case ReportDimension.Day:
                groupExpr = "DATE(s.completed_at, 'localtime')";
                break;
            case ReportDimension.Hour:
                groupExpr = "CAST(strftime('%H', datetime(s.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Weekday:
                groupExpr = "CAST(strftime('%w', datetime(s.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.PaymentMethod:
                // Two grouping columns: a method used under different kinds stays split, and
                // method-less payments stay split per kind.
                groupExpr = "p.method_id, p.kind";
                break;
            default:
                throw new ArgumentException($"'{dimension}' Payment grain'de desteklenmiyor.", nameof(dimension));
        }

        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        string selectKey;
        switch (dimension)
        {
            case ReportDimension.PaymentMethod:
                // PaymentMethod selects three key columns, method_id, name and kind, at indexes 3,
                // 4 and 5. The other dimensions pad with NULLs so the metric and key positions
                // never move.
                selectKey = ", p.method_id AS raw_key, m.name AS raw_name, p.kind AS raw_kind";
                break;
            case ReportDimension.None:
                selectKey = ", NULL AS raw_key, NULL AS raw_name, NULL AS raw_kind";
                break;
            default:
                selectKey = $", {groupExpr} AS raw_key, NULL AS raw_name, NULL AS raw_kind";
                break;
        }

        // Received and refunded amounts are summed by sign as in ByPaymentKind but returned
        // separately; COUNT(*) counts payments of either sign.
        command.CommandText = $"""
            SELECT COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0),
                   COUNT(*)
                   {selectKey}
            FROM sale_payment p
            JOIN sale s ON s.id = p.sale_id
            LEFT JOIN payment_method m ON m.id = p.method_id
            WHERE {string.Join(" AND ", predicates)}
            {(dimension == ReportDimension.None ? "" : $"GROUP BY {groupExpr}")}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var rows = new List<ReportRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long receivedCents = reader.GetInt64(0);
            long givenCents = reader.GetInt64(1);
            long paymentCount = reader.GetInt64(2);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.PaymentAmountCents => receivedCents,
                    ReportMetric.PaymentRefundCents => givenCents,
                    ReportMetric.PaymentCount => paymentCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            // None has no key columns, so its single row is labelled directly instead of going
            // through LabelFor.
            if (dimension == ReportDimension.None)
            {
                rows.Add(new ReportRow("toplam", "Toplam", values));
            }
            else if (dimension == ReportDimension.PaymentMethod)
            {
                long? methodId = reader.IsDBNull(3) ? null : reader.GetInt64(3);
                string? methodName = reader.IsDBNull(4) ? null : reader.GetString(4);
                var paymentKind = (PaymentKind)reader.GetInt32(5);
                // Metotsuz kova kind'in adiyla etiketlenir, ByPaymentMethod ile ayni.
                string label = methodName ?? KindName(paymentKind);
                // A method row is keyed by its id alone. A method-less bucket is keyed "kind:"
                // plus the numeric kind, so it cannot collide with a numeric method id.
                string key = methodId?.ToString() ?? $"kind:{(int)paymentKind}";
                rows.Add(new ReportRow(key, label, values));
            }
            else
            {
                // Time dimensions pass no name, and their LabelFor branches never reach the empty
                // fallback.
                var (key, label) = LabelFor(dimension, reader.IsDBNull(3) ? null : reader.GetValue(3), null, fallbackName: "");
                rows.Add(new ReportRow(key, label, values));
            }
        }

        return SortRows(rows, dimension, metrics[0]);
    }

    /// <summary>
    /// Fire kayitlari; tarih olarak kaydin kendi created_at kolonu kullanilir.
    /// </summary>
    private List<ReportRow> RunWasteGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Waste grain: rows of the waste table are taken as stored, with no status condition,
        // dated by their own created_at; Reason and Terminal group on text keys.
        string groupExpr = "";
        switch (dimension)
        {
            case ReportDimension.None:
            {
                break;
            }
            case ReportDimension.Day:
                groupExpr = "DATE(w.created_at, 'localtime')";
                break;
            case ReportDimension.Hour:
                groupExpr = "CAST(strftime('%H', datetime(w.created_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Weekday:
                groupExpr = "CAST(strftime('%w', datetime(w.created_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Product:
                groupExpr = "w.product_id";
                break;
            case ReportDimension.User:
                // Waste rows without a user group under −1, while the selected raw key is the
                // plain user_id, so LabelFor turns that null into key "-1" with the fallback
                // label.
                groupExpr = "COALESCE(w.user_id, -1)";
                break;
            case ReportDimension.Reason:
                groupExpr = "w.reason";
                break;
            case ReportDimension.Terminal:
                groupExpr = "w.terminal_id";
                break;
            default:
                throw new ArgumentException($"'{dimension}' Waste grain'de desteklenmiyor.", nameof(dimension));
        }

        var predicates = new List<string>
        {
            "w.created_at >= $from",
            "w.created_at < $to",
        };
        if (filter.ProductId is not null) predicates.Add("w.product_id = $productId");
        if (filter.UserId is not null) predicates.Add("w.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("w.terminal_id = $terminalId");

        string selectKey;
        switch (dimension)
        {
            case ReportDimension.Product:
                selectKey = ", w.product_id AS raw_key, w.product_name AS raw_name";
                break;
            case ReportDimension.User:
                selectKey = ", w.user_id AS raw_key, w.user_name AS raw_name";
                break;
            case ReportDimension.Reason:
                // Reason and Terminal reuse the key text as the name, so the label is the stored
                // text itself.
                selectKey = ", w.reason AS raw_key, w.reason AS raw_name";
                break;
            case ReportDimension.Terminal:
                selectKey = ", w.terminal_id AS raw_key, w.terminal_id AS raw_name";
                break;
            case ReportDimension.None:
                selectKey = ", NULL AS raw_key, NULL AS raw_name";
                break;
            default:
                selectKey = $", {groupExpr} AS raw_key, NULL AS raw_name";
                break;
        }

        // Quantities and costs are summed as stored on each waste row; nothing is recomputed from
        // product prices.
        command.CommandText = $"""
            SELECT COALESCE(SUM(w.quantity_milli), 0),
                   COALESCE(SUM(w.cost_cents), 0),
                   COUNT(*)
                   {selectKey}
            FROM waste w
            WHERE {string.Join(" AND ", predicates)}
            {(dimension == ReportDimension.None ? "" : $"GROUP BY {groupExpr}")}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var rows = new List<ReportRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long quantityMilli = reader.GetInt64(0);
            long costCents = reader.GetInt64(1);
            long entryCount = reader.GetInt64(2);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.WasteQuantityMilli => quantityMilli,
                    ReportMetric.WasteCostCents => costCents,
                    ReportMetric.WasteCount => entryCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            var (key, label) = LabelFor(dimension, reader.IsDBNull(3) ? null : reader.GetValue(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                fallbackName: "Belirtilmemis");
            rows.Add(new ReportRow(key, label, values));
        }

        return SortRows(rows, dimension, metrics[0]);
    }

    /// <summary>
    /// Tamamlanmis sayimlarin sayilmis (counted IS NOT NULL) satirlari: fark = sayilan - beklenen,
    /// deger = fark * maliyet bazi.
    /// </summary>
    private List<ReportRow> RunCountGrain(IReadOnlyList<ReportMetric> metrics, ReportDimension dimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Count grain: only lines of completed stock counts (status 1) whose counted quantity was
        // entered are used, and each line's difference is counted minus expected.
        string groupExpr = "";
        switch (dimension)
        {
            case ReportDimension.None:
            {
                break;
            }
            case ReportDimension.Day:
                groupExpr = "DATE(sc.completed_at, 'localtime')";
                break;
            case ReportDimension.Hour:
                groupExpr = "CAST(strftime('%H', datetime(sc.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Weekday:
                groupExpr = "CAST(strftime('%w', datetime(sc.completed_at, 'localtime')) AS INTEGER)";
                break;
            case ReportDimension.Product:
                groupExpr = "scl.product_id";
                break;
            case ReportDimension.User:
                groupExpr = "COALESCE(sc.user_id, -1)";
                break;
            case ReportDimension.Terminal:
                groupExpr = "sc.terminal_id";
                break;
            default:
                throw new ArgumentException($"'{dimension}' Count grain'de desteklenmiyor.", nameof(dimension));
        }

        var predicates = new List<string>
        {
            "sc.status = 1",
            "sc.completed_at >= $from",
            "sc.completed_at < $to",
            "scl.counted_milli IS NOT NULL",
        };
        if (filter.ProductId is not null) predicates.Add("scl.product_id = $productId");
        if (filter.UserId is not null) predicates.Add("sc.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("sc.terminal_id = $terminalId");

        string selectKey;
        switch (dimension)
        {
            case ReportDimension.Product:
                // Product names come from the count line's own name column and user names from the
                // count header, so no product or user table is joined.
                selectKey = ", scl.product_id AS raw_key, scl.name AS raw_name";
                break;
            case ReportDimension.User:
                selectKey = ", sc.user_id AS raw_key, sc.user_name AS raw_name";
                break;
            case ReportDimension.Terminal:
                selectKey = ", sc.terminal_id AS raw_key, sc.terminal_id AS raw_name";
                break;
            case ReportDimension.None:
                selectKey = ", NULL AS raw_key, NULL AS raw_name";
                break;
            default:
                selectKey = $", {groupExpr} AS raw_key, NULL AS raw_name";
                break;
        }

        // The value column rounds each line's difference times its cost basis, scaled down by
        // 1,000,000, before summing. Counted 8500, expected 10000 and cost_basis_milli 1234567
        // give −1500 × 1234567 / 1000000 = −1851.85, which rounds to −1852. A sum of per-line
        // rounded values can differ by a few units from rounding the total once.
        command.CommandText = $"""
            SELECT COALESCE(SUM(scl.counted_milli - scl.expected_milli), 0),
                   COALESCE(SUM(CAST(ROUND((scl.counted_milli - scl.expected_milli) * scl.cost_basis_milli / 1000000.0) AS INTEGER)), 0),
                   COUNT(*)
                   {selectKey}
            FROM stock_count_line scl
            JOIN stock_count sc ON sc.id = scl.count_id
            WHERE {string.Join(" AND ", predicates)}
            {(dimension == ReportDimension.None ? "" : $"GROUP BY {groupExpr}")}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var rows = new List<ReportRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long netQuantityMilli = reader.GetInt64(0);
            long netValue = reader.GetInt64(1);
            long countLineCount = reader.GetInt64(2);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.CountDiffMilli => netQuantityMilli,
                    ReportMetric.CountDiffCostCents => netValue,
                    ReportMetric.CountedLineCount => countLineCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            var (key, label) = LabelFor(dimension, reader.IsDBNull(3) ? null : reader.GetValue(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                fallbackName: "Belirtilmemis");
            rows.Add(new ReportRow(key, label, values));
        }

        return SortRows(rows, dimension, metrics[0]);
    }

    /// <summary>
    /// Boyuta gore satir anahtari ve Turkce etiket.
    /// </summary>
    private static (string Key, string Label) LabelFor(ReportDimension dimension, object? rawKeyValue, string? rawName, string fallbackName)
    {
        // Turns a raw SQL key and an optional name into a string key for matching rows in memory
        // and a display label. The key must stay stable across rows, because pivot cells and
        // totals are matched on it.
        switch (dimension)
        {
            case ReportDimension.None:
                return ("toplam", "Toplam");
            case ReportDimension.Day:
                // Day keys are the yyyy-MM-dd text from SQLite's DATE, used unchanged as both key
                // and label.
                string day = Convert.ToString(rawKeyValue) ?? "";
                return (day, day);
            case ReportDimension.Hour:
                // Hour 9 becomes key "9" and label "09:00". Keys stay unpadded, which is why the
                // sorting methods parse them as integers.
                long hour = Convert.ToInt64(rawKeyValue ?? 0L);
                return (hour.ToString(), $"{hour:00}:00");
            case ReportDimension.Weekday:
                // A %w value of 3 gives key "3" and label 'Carsamba'; the value must lie between 0
                // and 6 to index WeekdayNames.
                int weekday = Convert.ToInt32(rawKeyValue ?? 0L);
                return (weekday.ToString(), WeekdayNames[weekday]);
            case ReportDimension.Reason:
            case ReportDimension.Terminal:
                // Reason and Terminal keys are text and are used as they are; a supplied name
                // takes over the label.
                string text = Convert.ToString(rawKeyValue) ?? fallbackName;
                return (text, rawName ?? text);
            default:
                // Every id-based dimension lands here: a null id becomes −1, and a missing name
                // takes the caller's fallback.
                return (Convert.ToInt64(rawKeyValue ?? -1L).ToString(), rawName ?? fallbackName);
        }
    }

    /// <summary>Pazar=0 gun numarasini Pazartesi ile baslayan siraya cevirir.</summary>
    private static int WeekdayOrder(int sundayZeroDow) => (sundayZeroDow + 6) % 7;

    /// <summary>
    /// WeekdayOrder maps Sunday 0 to 6 and Monday 1 to 0, so weekday rows run from Monday to
    /// Sunday. Day keys sort correctly as ordinal strings because yyyy-MM-dd has a fixed width, but
    /// hour keys must be parsed, since "10" sorts before "9" as text. Other dimensions order by the
    /// primary metric, which every row contains.
    /// </summary>
    private static List<ReportRow> SortRows(List<ReportRow> rows, ReportDimension dimension, ReportMetric primaryMetric) =>
        dimension switch
        {
            ReportDimension.Day => rows.OrderBy(r => r.Key, StringComparer.Ordinal).ToList(),
            ReportDimension.Hour => rows.OrderBy(r => int.Parse(r.Key)).ToList(),
            ReportDimension.Weekday => rows.OrderBy(r => WeekdayOrder(int.Parse(r.Key))).ToList(),
            _ => rows.OrderByDescending(r => r.Values[primaryMetric]).ToList(),
        };

    /// <summary>Hucre satirlarindan pivot tablosunu, satir/sutun siralamasini ve toplamlarini kurar.</summary>
    private static ReportPivotResult BuildPivotResult(
        List<PivotCellRow> cellRows,
        ReportDimension rowDimension,
        ReportDimension columnDimension,
        ReportMetric primaryMetric,
        IReadOnlyDictionary<ReportMetric, long> grandTotal)
    {
        // Labels are collected per key; when a key appears in several cells, the last label read
        // is kept.
        var rowLabels = new Dictionary<string, string>();
        var colLabels = new Dictionary<string, string>();
        var rowTotals = new Dictionary<string, Dictionary<ReportMetric, long>>();
        var colTotals = new Dictionary<string, Dictionary<ReportMetric, long>>();
        var cellsMap = new Dictionary<string, Dictionary<string, IReadOnlyDictionary<ReportMetric, long>>>();

        // A single pass files each cell under its row and column key and adds its values into both
        // the row total and the column total.
        foreach (PivotCellRow row in cellRows)
        {
            rowLabels[row.RowKey] = row.RowLabel;
            colLabels[row.ColKey] = row.ColLabel;

            // The inner dictionary for a row key is created the first time that key appears.
            if (!cellsMap.TryGetValue(row.RowKey, out var byColKey))
            {
                cellsMap[row.RowKey] = byColKey = new Dictionary<string, IReadOnlyDictionary<ReportMetric, long>>();
            }

            byColKey[row.ColKey] = row.Values;
            AddMetricsInto(rowTotals, row.RowKey, row.Values);
            AddMetricsInto(colTotals, row.ColKey, row.Values);
        }

        // Axes follow the SortRows rules, but non-time axes rank by the accumulated row or column
        // total of the primary metric rather than by any single cell.
        var rows = SortAxis(rowLabels.Keys, rowDimension, key => rowTotals[key], primaryMetric)
            .Select(key => (Key: key, Label: rowLabels[key]))
            .ToList();
        var columns = SortAxis(colLabels.Keys, columnDimension, key => colTotals[key], primaryMetric)
            .Select(key => (Key: key, Label: colLabels[key]))
            .ToList();

        // The outer maps are rebuilt with ToDictionary only to expose the inner dictionaries
        // through the read-only interface types the result expects.
        var cells = cellsMap.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyDictionary<string, IReadOnlyDictionary<ReportMetric, long>>)kv.Value);

        var rowTotalsFinal = rowTotals.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyDictionary<ReportMetric, long>)kv.Value);
        var colTotalsFinal = colTotals.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyDictionary<ReportMetric, long>)kv.Value);

        return new ReportPivotResult(rows, columns, cells, rowTotalsFinal, colTotalsFinal, grandTotal);
    }

    /// <summary>
    /// Adds each metric of one cell into the running total for a key and creates that total the
    /// first time the key appears; a metric not yet present starts at the cell's amount.
    /// </summary>
    private static void AddMetricsInto(
        Dictionary<string, Dictionary<ReportMetric, long>> totals,
        string key,
        IReadOnlyDictionary<ReportMetric, long> values)
    {
        if (!totals.TryGetValue(key, out var sink))
        {
            totals[key] = sink = new Dictionary<ReportMetric, long>();
        }

        foreach ((ReportMetric metric, long amount) in values)
        {
            sink[metric] = sink.TryGetValue(metric, out long existing) ? existing + amount : amount;
        }
    }

    /// <summary>
    /// Same ordering rules as SortRows, applied to bare keys; totalsOf supplies the summed metrics
    /// used to rank non-time axes.
    /// </summary>
    private static List<string> SortAxis(
        IEnumerable<string> keys,
        ReportDimension dimension,
        Func<string, Dictionary<ReportMetric, long>> totalsOf,
        ReportMetric primaryMetric) =>
        dimension switch
        {
            ReportDimension.Day => keys.OrderBy(k => k, StringComparer.Ordinal).ToList(),
            ReportDimension.Hour => keys.OrderBy(int.Parse).ToList(),
            ReportDimension.Weekday => keys.OrderBy(k => WeekdayOrder(int.Parse(k))).ToList(),
            _ => keys.OrderByDescending(k => totalsOf(k)[primaryMetric]).ToList(),
        };

    // ---- Pivot grain variantlari ---------------------------------
    // Her boyut icin SQL gruplama ifadesi + ham etiket ifadesi.

    private static (string Expr, string? RawNameExpr) SaleAxisExpr(ReportDimension dimension) =>
        dimension switch
        {
            ReportDimension.Day => ("DATE(s.completed_at, 'localtime')", null),
            ReportDimension.Hour => ("CAST(strftime('%H', datetime(s.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Weekday => ("CAST(strftime('%w', datetime(s.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.User => ("COALESCE(s.user_id, -1)", "u.name"),
            ReportDimension.Customer => ("COALESCE(s.customer_id, -1)", "c.name"),
            _ => throw new ArgumentException($"'{dimension}' Sale grain'de pivotta desteklenmiyor.", nameof(dimension)),
        };

    /// <summary>
    /// Sale pivot: SaleAxisExpr gives the SQL expression and optional name column for each axis.
    /// Both the user and customer tables are always joined, so either name expression resolves
    /// whichever dimensions are chosen. Unlike the flat report, the key here is already COALESCEd,
    /// so a missing user arrives as −1.
    /// </summary>
    private List<PivotCellRow> RunSaleGrainPivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        // Any dimension without a sale mapping, None included, throws here, so a pivot always has
        // two real axes.
        var (rowExpr, rowNameExpr) = SaleAxisExpr(rowDimension);
        var (colExpr, colNameExpr) = SaleAxisExpr(columnDimension);

        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        // Grouping by both axis expressions yields one row per non-empty cell; combinations with
        // no data never appear, and BuildPivotResult treats them as absent. Columns 0 to 3 hold
        // keys and names, and the metrics start at 4.
        command.CommandText = $"""
            SELECT {rowExpr} AS row_key, {rowNameExpr ?? "NULL"} AS row_name,
                   {colExpr} AS col_key, {colNameExpr ?? "NULL"} AS col_name,
                   COALESCE(SUM(CASE WHEN s.kind = 0 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 1 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 0 THEN s.total_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 1 THEN ABS(s.total_cents) ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN s.kind = 0 THEN s.discount_cents ELSE 0 END), 0)
            FROM sale s
            LEFT JOIN app_user u ON u.id = s.user_id
            LEFT JOIN customer c ON c.id = s.customer_id
            WHERE {string.Join(" AND ", predicates)}
            GROUP BY {rowExpr}, {colExpr}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var cellRows = new List<PivotCellRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long saleCount = reader.GetInt64(4);
            long refundCount = reader.GetInt64(5);
            long grossSales = reader.GetInt64(6);
            long refunds = reader.GetInt64(7);
            long discounts = reader.GetInt64(8);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.SaleCount => saleCount,
                    ReportMetric.RefundCount => refundCount,
                    ReportMetric.GrossCents => grossSales,
                    ReportMetric.RefundCents => refunds,
                    ReportMetric.DiscountCents => discounts,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            // Each axis gets its own fallback, so a Customer axis still shows the 'Perakende (cari
            // yok)' label when the other axis is a user.
            var (rowKey, rowLabel) = LabelFor(rowDimension, reader.IsDBNull(0) ? null : reader.GetValue(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                fallbackName: rowDimension == ReportDimension.Customer ? "Perakende (cari yok)" : "Belirtilmemis");
            var (colKey, colLabel) = LabelFor(columnDimension, reader.IsDBNull(2) ? null : reader.GetValue(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                fallbackName: columnDimension == ReportDimension.Customer ? "Perakende (cari yok)" : "Belirtilmemis");

            cellRows.Add(new PivotCellRow(rowKey, rowLabel, colKey, colLabel, values));
        }

        return cellRows;
    }

    private static (string Expr, string? RawNameExpr) LineAxisExpr(ReportDimension dimension) =>
        dimension switch
        {
            ReportDimension.Day => ("DATE(l.completed_at, 'localtime')", null),
            ReportDimension.Hour => ("CAST(strftime('%H', datetime(l.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Weekday => ("CAST(strftime('%w', datetime(l.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Product => ("l.product_id", "l.product_name"),
            ReportDimension.Category => ("l.category_id", "l.category_name"),
            _ => throw new ArgumentException($"'{dimension}' Line grain'de pivotta desteklenmiyor.", nameof(dimension)),
        };

    /// <summary>
    /// Line pivot: the same inner per-line query as RunLineGrain, grouped on two axis expressions
    /// from LineAxisExpr, with the metrics in columns 4 to 8.
    /// </summary>
    private List<PivotCellRow> RunLineGrainPivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        var (rowExpr, rowNameExpr) = LineAxisExpr(rowDimension);
        var (colExpr, colNameExpr) = LineAxisExpr(columnDimension);

        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.ProductId is not null) predicates.Add("sl.product_id = $productId");
        if (filter.CategoryId is not null) predicates.Add("COALESCE(pg.id, -1) = $categoryId");
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        // revenue = (birim fiyat * miktar / 1000) - indirim, satir basina.
        command.CommandText = $"""
            SELECT {rowExpr} AS row_key, {rowNameExpr ?? "NULL"} AS row_name,
                   {colExpr} AS col_key, {colNameExpr ?? "NULL"} AS col_name,
                   COALESCE(SUM(l.quantity_milli), 0),
                   COALESCE(SUM(l.revenue), 0),
                   COALESCE(SUM(CASE WHEN l.bilinmiyor = 0 THEN l.cost_cents ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN l.bilinmiyor = 0 THEN l.revenue ELSE 0 END), 0),
                   COUNT(*)
            FROM (
                SELECT sl.product_id, sl.quantity_milli, sl.cost_cents,
                       (sl.unit_price_cents * sl.quantity_milli / 1000) - sl.discount_cents AS revenue,
                       CASE WHEN sl.cost_cents IS NULL OR sl.cost_source = $none THEN 1 ELSE 0 END AS bilinmiyor,
                       s.completed_at,
                       COALESCE(p.name, '(silinmis urun)') AS product_name,
                       COALESCE(pg.id, -1) AS category_id, COALESCE(pg.name, 'Kategorisiz') AS category_name
                FROM sale_line sl
                JOIN sale s ON s.id = sl.sale_id
                LEFT JOIN product p ON p.id = sl.product_id
                LEFT JOIN product_group pg ON pg.id = p.group_id
                WHERE {string.Join(" AND ", predicates)}
            ) l
            GROUP BY {rowExpr}, {colExpr}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        command.Parameters.AddWithValue("$none", "yok");
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.CategoryId is not null) command.Parameters.AddWithValue("$categoryId", filter.CategoryId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var cellRows = new List<PivotCellRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long quantityMilli = reader.GetInt64(4);
            long revenue = reader.GetInt64(5);
            long cost = reader.GetInt64(6);
            long revenueWithCost = reader.GetInt64(7);
            long lineCount = reader.GetInt64(8);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.QuantityMilli => quantityMilli,
                    ReportMetric.LineRevenueCents => revenue,
                    ReportMetric.CostCents => cost,
                    ReportMetric.ProfitCents => revenueWithCost - cost,
                    ReportMetric.LineCount => lineCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            var (rowKey, rowLabel) = LabelFor(rowDimension, reader.IsDBNull(0) ? null : reader.GetValue(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                fallbackName: "Bilinmiyor");
            var (colKey, colLabel) = LabelFor(columnDimension, reader.IsDBNull(2) ? null : reader.GetValue(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                fallbackName: "Bilinmiyor");

            cellRows.Add(new PivotCellRow(rowKey, rowLabel, colKey, colLabel, values));
        }

        return cellRows;
    }

    /// <summary>
    /// For PaymentMethod an axis contributes two grouping columns plus a name column and is flagged
    /// IsMethod, so the reader consumes three columns; the other axes contribute one column and no
    /// name.
    /// </summary>
    private static (string[] Exprs, string? RawNameExpr, bool IsMethod) PaymentAxisExpr(ReportDimension dimension) =>
        dimension switch
        {
            ReportDimension.Day => (["DATE(s.completed_at, 'localtime')"], null, false),
            ReportDimension.Hour => (["CAST(strftime('%H', datetime(s.completed_at, 'localtime')) AS INTEGER)"], null, false),
            ReportDimension.Weekday => (["CAST(strftime('%w', datetime(s.completed_at, 'localtime')) AS INTEGER)"], null, false),
            ReportDimension.PaymentMethod => (["p.method_id", "p.kind"], "m.name", true),
            _ => throw new ArgumentException($"'{dimension}' Payment grain'de pivotta desteklenmiyor.", nameof(dimension)),
        };

    /// <summary>
    /// Reads one axis starting at index and advances index past the columns that axis occupies, so
    /// the row axis and then the column axis can be read in turn from the same result row.
    /// </summary>
    private static (string RowKey, string RowLabel) ReadPaymentAxisValue(
        SqliteDataReader reader,
        ReportDimension dimension,
        (string[] Exprs, string? RawNameExpr, bool IsMethod) axis,
        ref int index)
    {
        // Columns are read in the order the select list was built: method_id, then kind, then
        // name.
        if (axis.IsMethod)
        {
            long? methodId = reader.IsDBNull(index) ? null : reader.GetInt64(index);
            var kind = (PaymentKind)reader.GetInt32(index + 1);
            string? methodName = reader.IsDBNull(index + 2) ? null : reader.GetString(index + 2);
            index += 3;
            string rowLabel = methodName ?? KindName(kind);
            // Ayni metot farkli kind'larla gelebilir; anahtar ikisini birlikte tasir.
            var rowKey = methodId is not null ? $"method:{methodId}:kind:{(int)kind}" : $"kind:{(int)kind}";
            return (rowKey, rowLabel);
        }

        // Day/HourOfDay/Weekday: tek kolonluk ham anahtar
        object? rawKeyValue = reader.IsDBNull(index) ? null : reader.GetValue(index);
        // Time axes occupy a single column.
        index += 1;
        return LabelFor(dimension, rawKeyValue, null, fallbackName: "");
    }

    /// <summary>
    /// Payment pivot: the select list is assembled from parts, so its width varies with the axes,
    /// and metric columns are found through metricIndex rather than fixed positions.
    /// </summary>
    private List<PivotCellRow> RunPaymentGrainPivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        var rowAxis = PaymentAxisExpr(rowDimension);
        var columnAxis = PaymentAxisExpr(columnDimension);
        // Order matters here: row expressions, row name, column expressions, column name.
        // ReadPaymentAxisValue consumes the columns in exactly this order.
        var selectParts = new List<string>();
        selectParts.AddRange(rowAxis.Exprs);
        if (rowAxis.RawNameExpr is not null) selectParts.Add(rowAxis.RawNameExpr);
        selectParts.AddRange(columnAxis.Exprs);
        if (columnAxis.RawNameExpr is not null) selectParts.Add(columnAxis.RawNameExpr);

        // Counts the key columns before the metrics. A PaymentMethod row axis (3) with a Day
        // column axis (1) gives 4, so the two sums sit at 4 and 5 and the count at 6; two time
        // axes give 2.
        int metricIndex = selectParts.Count;
        selectParts.Add("COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0)");
        selectParts.Add("COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0)");
        selectParts.Add("COUNT(*)");

        // Only the key expressions are grouped; the name columns are bare and come from the group,
        // whose rows share one method.
        var groupParts = rowAxis.Exprs.Concat(columnAxis.Exprs);

        var predicates = new List<string>
        {
            "s.status = 1",
            "s.completed_at >= $from",
            "s.completed_at < $to",
        };
        if (filter.UserId is not null) predicates.Add("s.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("s.terminal_id = $terminalId");

        command.CommandText = $"""
            SELECT {string.Join(", ", selectParts)}
            FROM sale_payment p
            JOIN sale s ON s.id = p.sale_id
            LEFT JOIN payment_method m ON m.id = p.method_id
            WHERE {string.Join(" AND ", predicates)}
            GROUP BY {string.Join(", ", groupParts)}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var cellRows = new List<PivotCellRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Reset for every result row so that each read starts again at column 0.
            int index = 0;
            var (rowKey, rowLabel) = ReadPaymentAxisValue(reader, rowDimension, rowAxis, ref index);
            var (colKey, colLabel) = ReadPaymentAxisValue(reader, columnDimension, columnAxis, ref index);

            // Metric positions follow the variable number of axis columns, so they are read
            // through metricIndex rather than constants.
            long amountReceived = reader.GetInt64(metricIndex);
            long amountGiven = reader.GetInt64(metricIndex + 1);
            long paymentCount = reader.GetInt64(metricIndex + 2);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.PaymentAmountCents => amountReceived,
                    ReportMetric.PaymentRefundCents => amountGiven,
                    ReportMetric.PaymentCount => paymentCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            cellRows.Add(new PivotCellRow(rowKey, rowLabel, colKey, colLabel, values));
        }

        return cellRows;
    }

    /// <summary>
    /// Fire pivotu icin boyut ifadeleri; <see cref="RunWasteGrain"/> ile ayni kolonlar.
    /// </summary>
    private static (string Expr, string? RawNameExpr) WasteAxisExpr(ReportDimension dimension) =>
        dimension switch
        {
            ReportDimension.Day => ("DATE(w.created_at, 'localtime')", null),
            ReportDimension.Hour => ("CAST(strftime('%H', datetime(w.created_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Weekday => ("CAST(strftime('%w', datetime(w.created_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Product => ("w.product_id", "w.product_name"),
            ReportDimension.User => ("COALESCE(w.user_id, -1)", "w.user_name"),
            ReportDimension.Reason => ("w.reason", "w.reason"),
            ReportDimension.Terminal => ("w.terminal_id", "w.terminal_id"),
            _ => throw new ArgumentException($"'{dimension}' Waste grain'de pivotta desteklenmiyor.", nameof(dimension)),
        };

    /// <summary>
    /// Waste pivot: WasteAxisExpr mirrors RunWasteGrain's groupings, with User already COALESCEd to
    /// −1, and no status condition applies.
    /// </summary>
    private List<PivotCellRow> RunWasteGrainPivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        var (rowExpr, rowNameExpr) = WasteAxisExpr(rowDimension);
        var (colExpr, colNameExpr) = WasteAxisExpr(columnDimension);

        var predicates = new List<string>
        {
            "w.created_at >= $from",
            "w.created_at < $to",
        };
        if (filter.ProductId is not null) predicates.Add("w.product_id = $productId");
        if (filter.UserId is not null) predicates.Add("w.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("w.terminal_id = $terminalId");

        command.CommandText = $"""
            SELECT {rowExpr} AS row_key, {rowNameExpr ?? "NULL"} AS row_name,
                   {colExpr} AS col_key, {colNameExpr ?? "NULL"} AS col_name,
                   COALESCE(SUM(w.quantity_milli), 0),
                   COALESCE(SUM(w.cost_cents), 0),
                   COUNT(*)
            FROM waste w
            WHERE {string.Join(" AND ", predicates)}
            GROUP BY {rowExpr}, {colExpr}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var cellRows = new List<PivotCellRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long quantityMilli = reader.GetInt64(4);
            long costCents = reader.GetInt64(5);
            long entryCount = reader.GetInt64(6);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.WasteQuantityMilli => quantityMilli,
                    ReportMetric.WasteCostCents => costCents,
                    ReportMetric.WasteCount => entryCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            var (rowKey, rowLabel) = LabelFor(rowDimension, reader.IsDBNull(0) ? null : reader.GetValue(0),
                reader.IsDBNull(1) ? null : reader.GetString(1), fallbackName: "Belirtilmemis");
            var (colKey, colLabel) = LabelFor(columnDimension, reader.IsDBNull(2) ? null : reader.GetValue(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), fallbackName: "Belirtilmemis");

            cellRows.Add(new PivotCellRow(rowKey, rowLabel, colKey, colLabel, values));
        }

        return cellRows;
    }

    /// <summary>
    /// Sayim pivotu icin boyut ifadeleri; yalniz sayilmis (counted IS NOT NULL) satirlar.
    /// </summary>
    private static (string Expr, string? RawNameExpr) CountAxisExpr(ReportDimension dimension) =>
        dimension switch
        {
            ReportDimension.Day => ("DATE(sc.completed_at, 'localtime')", null),
            ReportDimension.Hour => ("CAST(strftime('%H', datetime(sc.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Weekday => ("CAST(strftime('%w', datetime(sc.completed_at, 'localtime')) AS INTEGER)", null),
            ReportDimension.Product => ("scl.product_id", "scl.name"),
            ReportDimension.User => ("COALESCE(sc.user_id, -1)", "sc.user_name"),
            ReportDimension.Terminal => ("sc.terminal_id", "sc.terminal_id"),
            _ => throw new ArgumentException($"'{dimension}' Count grain'de pivotta desteklenmiyor.", nameof(dimension)),
        };

    /// <summary>
    /// Count pivot: the same counted-line predicates and per-line rounded value as RunCountGrain,
    /// grouped on two axis expressions from CountAxisExpr.
    /// </summary>
    private List<PivotCellRow> RunCountGrainPivot(IReadOnlyList<ReportMetric> metrics, ReportDimension rowDimension, ReportDimension columnDimension, ReportFilter filter)
    {
        using SqliteConnection connection = _db.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();

        var (rowExpr, rowNameExpr) = CountAxisExpr(rowDimension);
        var (colExpr, colNameExpr) = CountAxisExpr(columnDimension);

        var predicates = new List<string>
        {
            "sc.status = 1",
            "sc.completed_at >= $from",
            "sc.completed_at < $to",
            "scl.counted_milli IS NOT NULL",
        };
        if (filter.ProductId is not null) predicates.Add("scl.product_id = $productId");
        if (filter.UserId is not null) predicates.Add("sc.user_id = $userId");
        if (filter.TerminalId is not null) predicates.Add("sc.terminal_id = $terminalId");

        command.CommandText = $"""
            SELECT {rowExpr} AS row_key, {rowNameExpr ?? "NULL"} AS row_name,
                   {colExpr} AS col_key, {colNameExpr ?? "NULL"} AS col_name,
                   COALESCE(SUM(scl.counted_milli - scl.expected_milli), 0),
                   COALESCE(SUM(CAST(ROUND((scl.counted_milli - scl.expected_milli) * scl.cost_basis_milli / 1000000.0) AS INTEGER)), 0),
                   COUNT(*)
            FROM stock_count_line scl
            JOIN stock_count sc ON sc.id = scl.count_id
            WHERE {string.Join(" AND ", predicates)}
            GROUP BY {rowExpr}, {colExpr}
            """;

        command.Parameters.AddWithValue("$from", filter.FromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", filter.ToUtc.ToString("O"));
        if (filter.ProductId is not null) command.Parameters.AddWithValue("$productId", filter.ProductId.Value);
        if (filter.UserId is not null) command.Parameters.AddWithValue("$userId", filter.UserId.Value);
        if (filter.TerminalId is not null) command.Parameters.AddWithValue("$terminalId", filter.TerminalId);

        var cellRows = new List<PivotCellRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long netQuantityMilli = reader.GetInt64(4);
            long netValue = reader.GetInt64(5);
            long countLineCount = reader.GetInt64(6);

            var values = new Dictionary<ReportMetric, long>();
            foreach (ReportMetric metric in metrics)
            {
                values[metric] = metric switch
                {
                    ReportMetric.CountDiffMilli => netQuantityMilli,
                    ReportMetric.CountDiffCostCents => netValue,
                    ReportMetric.CountedLineCount => countLineCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(metric)),
                };
            }

            var (rowKey, rowLabel) = LabelFor(rowDimension, reader.IsDBNull(0) ? null : reader.GetValue(0),
                reader.IsDBNull(1) ? null : reader.GetString(1), fallbackName: "Belirtilmemis");
            var (colKey, colLabel) = LabelFor(columnDimension, reader.IsDBNull(2) ? null : reader.GetValue(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), fallbackName: "Belirtilmemis");

            cellRows.Add(new PivotCellRow(rowKey, rowLabel, colKey, colLabel, values));
        }

        return cellRows;
    }

    /// <summary>Odeme metodu (veya metotsuz kind kovasi) basina satis ve iade toplamlari.</summary>
    public sealed record MethodTotalRow(
        long? MethodId, // metotsuz kovada null
        string Name,
        PaymentKind Kind,
        bool CountsAsCash,
        long SaleCents,
        long RefundCents,
        int SaleCount,
        int RefundCount)
    {
        /// <summary>Satis eksi iade.</summary>
        public long NetCents => SaleCents - RefundCents;
    }

    /// <summary>
    /// One aggregated pivot cell: string keys and labels for both axes, as produced by LabelFor or
    /// ReadPaymentAxisValue, plus the requested metric values.
    /// </summary>
    private sealed record PivotCellRow(
        string RowKey,
        string RowLabel,
        string ColKey,
        string ColLabel,
        IReadOnlyDictionary<ReportMetric, long> Values);

    /// <summary>Stok hareketleri, en yeniden baslayarak; daha fazlasi oldugunu gostermek icin limit + 1 satir okunur.</summary>
    public List<StockMovementRow> Movements(
        DateTime fromUtc,
        DateTime toUtc,
        long? productId = null,
        string? kind = null,
        int limit = 500)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Only the range conditions are fixed; the product and kind filters add their predicate
        // and bind their parameter side by side.
        var where = new List<string> { "m.created_at >= $from", "m.created_at < $to" };
        if (productId is not null)
        {
            where.Add("m.product_id = $p");
            command.Parameters.AddWithValue("$p", productId.Value);
        }

        // A null, empty or whitespace-only kind means no kind filter.
        if (!string.IsNullOrWhiteSpace(kind))
        {
            where.Add("m.kind = $kind");
            command.Parameters.AddWithValue("$kind", kind);
        }

        // Newest first, with m.id breaking ties between movements that share a timestamp so the
        // order is deterministic; the LEFT JOIN keeps movements whose product row no longer
        // exists.
        command.CommandText = $"""
            SELECT m.product_id, p.name, p.unit, m.kind, m.quantity_milli,
                   m.balance_milli, m.reference, m.note, m.created_at
            FROM stock_movement m
            LEFT JOIN product p ON p.id = m.product_id
            WHERE {string.Join(" AND ", where)}
            ORDER BY m.created_at DESC, m.id DESC LIMIT $l
            """;
        AddRange(command, fromUtc, toUtc);
        // Reading one row past the limit lets the caller tell that more movements exist: with a
        // limit of 500, receiving 501 rows means the list was cut. The extra row is returned along
        // with the rest.
        command.Parameters.AddWithValue("$l", limit + 1);

        var rows = new List<StockMovementRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A missing product gets the '(silinmis urun)' name and unit value 0. RoundtripKind
            // keeps the kind written in the timestamp text, so a value ending in Z parses as UTC.
            rows.Add(new StockMovementRow(
                reader.GetInt64(0),
                (reader.IsDBNull(1) ? "(silinmis urun)" : reader.GetString(1)),
                (Unit)(reader.IsDBNull(2) ? 0 : reader.GetInt32(2)),
                reader.GetString(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                DateTime.Parse(reader.GetString(8), null, DateTimeStyles.RoundtripKind)));
        }

        return rows;
    }

    /// <summary>Hareket turune gore giris/cikis miktar toplamlari ve hareket sayisi.</summary>
    public List<(string Kind, long PlusMilli, long MinusMilli, int Count)> MovementSummary(
        DateTime fromUtc,
        DateTime toUtc,
        long? productId = null)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Appended only when a product is given, and the id is always bound as $p.
        string productClause = productId is null ? "" : " AND product_id = $p";
        if (productId is not null) command.Parameters.AddWithValue("$p", productId.Value);

        // Each movement kind yields an incoming (positive) and an outgoing (negative, made
        // positive) quantity total plus a count, busiest kind first. A movement of exactly zero
        // quantity is counted but adds to neither total.
        command.CommandText = $"""
            SELECT kind,
                   COALESCE(SUM(CASE WHEN quantity_milli > 0 THEN quantity_milli ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN quantity_milli < 0 THEN -quantity_milli ELSE 0 END), 0),
                   COUNT(*)
            FROM stock_movement
            WHERE created_at >= $from AND created_at < $to{productClause}
            GROUP BY kind ORDER BY 4 DESC
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<(string, long, long, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt32(3)));
        }

        return rows;
    }

    /// <summary>Kasiyer bazinda satis fisi sayisi ve ciro.</summary>
    public List<(string User, int SaleCount, long TotalCents)> ByUser(DateTime fromUtc, DateTime toUtc)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // Sales of kind 0 only, grouped by user name, so receipts without a user or with a missing
        // user row fall under 'Belirtilmemis', and users who share a name end up in one row.
        command.CommandText = """
            SELECT COALESCE(u.name, 'Belirtilmemis'), COUNT(*), COALESCE(SUM(s.total_cents), 0)
            FROM sale s LEFT JOIN app_user u ON u.id = s.user_id
            WHERE s.status = 1 AND s.kind = 0 AND s.completed_at >= $from AND s.completed_at < $to
            GROUP BY u.name ORDER BY 3 DESC
            """;
        AddRange(command, fromUtc, toUtc);

        var rows = new List<(string, int, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2)));
        }

        return rows;
    }

    /// <summary>
    /// Finds product pairs bought on the same receipt. Together counts receipts holding both
    /// products, and InFirst and InSecond count receipts holding each product at all, so a caller
    /// can set co-occurrence against each product's own frequency.
    /// </summary>
    public List<(string First, string Second, int Together, int InFirst, int InSecond)> BasketPairs(
        DateTime fromUtc,
        DateTime toUtc,
        int minTogether = 3,
        int limit = 40)
    {
        using SqliteConnection connection = _db.OpenConnection();

        using SqliteCommand command = connection.CreateCommand();
        // fis reduces lines to distinct (receipt, product) pairs from completed sales with
        // positive quantity, so a product scanned twice on one receipt counts once, and adet
        // counts receipts per product. The self-join on b.product_id > a.product_id emits each
        // unordered pair once per receipt: a receipt holding products 3, 5 and 9 yields (3,5),
        // (3,9) and (5,9). HAVING drops pairs seen on fewer than $min receipts.
        command.CommandText = """
            WITH fis AS (
                SELECT DISTINCT l.sale_id, l.product_id
                FROM sale_line l
                JOIN sale s ON s.id = l.sale_id
                WHERE s.status = 1 AND s.kind = 0
                  AND s.completed_at >= $from AND s.completed_at < $to
                  AND l.quantity_milli > 0
            ),
            adet AS (
                SELECT product_id, COUNT(DISTINCT sale_id) AS n FROM fis GROUP BY product_id
            )
            SELECT COALESCE(pa.name, '(silinmis urun)'), COALESCE(pb.name, '(silinmis urun)'),
                   COUNT(*) AS birlikte, na.n, nb.n
            FROM fis a
            JOIN fis b ON b.sale_id = a.sale_id AND b.product_id > a.product_id
            JOIN adet na ON na.product_id = a.product_id
            JOIN adet nb ON nb.product_id = b.product_id
            LEFT JOIN product pa ON pa.id = a.product_id
            LEFT JOIN product pb ON pb.id = b.product_id
            GROUP BY a.product_id, b.product_id
            HAVING COUNT(*) >= $min
            ORDER BY birlikte DESC
            LIMIT $l
            """;
        AddRange(command, fromUtc, toUtc);
        command.Parameters.AddWithValue("$min", minTogether);
        command.Parameters.AddWithValue("$l", limit);

        var rows = new List<(string, string, int, int, int)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column order is first name, second name, together count, then the two per-product
            // receipt counts, matching the tuple's field order.
            rows.Add((
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.GetInt32(4)));
        }

        return rows;
    }
}
