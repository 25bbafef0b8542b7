/*
 * Stores and reads till shifts, their cash counts and cash movements in SQLite, and builds the
 * end-of-shift report. A shift is opened with Open, found again through Current or CurrentShiftId
 * by its terminal and a null closed_at, and closed with Close or CloseWithCounts, which both set
 * closed_at only while it is still null. Report sums the shift's sales, payments, VAT lines and
 * cash movements into an expected cash amount, which callers can pass back as expectedCents when
 * closing. Each method opens its own connection, and timestamps are written as UTC round-trip "O"
 * strings and parsed back by Map.
 */
using System;
using System.Collections.Generic;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>Vardiya ve kasa hareketi kayitlari.</summary>
public sealed class ShiftRepository(Database database)
{
    /// <summary>
    /// Returns the shift on this terminal whose closed_at is still null, or null if there is none;
    /// with LIMIT 1 and no ORDER BY it takes the first such row SQLite returns.
    /// </summary>
    public Shift? Current(string terminalId)
    {
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, terminal_id, user_id, user_name, opened_at, closed_at,
                   opening_cents, counted_cents, expected_cents, note
            FROM shift WHERE terminal_id = $t AND closed_at IS NULL LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$t", terminalId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>
    /// Inserts the new row and then reads it back through Current, so the returned Shift comes from
    /// the same mapping as every other read.
    /// </summary>
    public Shift Open(string terminalId, long openingCents, long? userId, string? userName)
    {
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO shift (terminal_id, user_id, user_name, opened_at, opening_cents)
            VALUES ($t, $uid, $uname, $at, $opening);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$t", terminalId);
        cmd.Parameters.AddWithValue("$uid", userId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$uname", userName ?? (object)DBNull.Value);
        // The "O" format in UTC gives fixed-width ISO strings ending in Z, so opened_at sorts in
        // time order as text; Recent relies on this.
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$opening", openingCents);
        // The new row id is only used in the error message; the returned Shift comes from Current.
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return Current(terminalId)
            ?? throw new InvalidOperationException($"Vardiya {id} acilamadi.");
    }

    /// <summary>
    /// Closes a shift with a counted total supplied by the caller and records no denomination
    /// lines; CloseWithCounts is the variant that derives the total from a count.
    /// </summary>
    internal void Close(long shiftId, long countedCents, long expectedCents, string? note)
    {
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE shift SET closed_at = $at, counted_cents = $counted,
                expected_cents = $expected, note = $note
            WHERE id = $id AND closed_at IS NULL
            """;
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$counted", countedCents);
        cmd.Parameters.AddWithValue("$expected", expectedCents);
        cmd.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", shiftId);
        // The closed_at IS NULL guard makes a second close, or an unknown id, affect zero rows,
        // and that is reported as an exception.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("Acik vardiya bulunamadi.");
    }

    // ---------- Kupur dokumu ----------

    /// <summary>Aktif kupurler, sort_order sirasiyla.</summary>
    public List<CashDenomination> ActiveDenominations()
    {
        // Returns only active denominations in sort_order, the set that CloseWithCounts accepts as
        // keys.
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value_cents, label, sort_order FROM cash_denomination "
                        + "WHERE is_active = 1 ORDER BY sort_order";
        var list = new List<CashDenomination>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CashDenomination(r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    /// <summary>
    /// Vardiyayi kupur dokumuyle kapatir. Sayilan toplam = sum(kupur * adet).
    /// Adetler ve toplam tek islemde yazilir.
    /// </summary>
    public void CloseWithCounts(long shiftId, IReadOnlyDictionary<long, int> counts,
                                long expectedCents, string? note)
    {
        // An empty count is rejected before any connection is opened. A denomination given with
        // quantity zero still passes validation and is written as a row.
        if (counts.Count == 0)
            throw new ArgumentException("Kupur dokumu bos olamaz.", nameof(counts));

        using var conn = database.OpenConnection();
        // All reads and writes below go through this transaction; if an exception leaves the
        // method before Commit, disposing it rolls everything back, so no partial count lines
        // remain.
        using var tx = conn.BeginTransaction();

        // Shift'in acik oldugu kontrolu
        using (var check = conn.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT closed_at FROM shift WHERE id = $id";
            check.Parameters.AddWithValue("$id", shiftId);
            // ExecuteScalar returns null when no shift row exists and DBNull when closed_at is
            // NULL, which lets the two errors be told apart.
            var closedAt = check.ExecuteScalar();
            if (closedAt is null)
                throw new InvalidOperationException("Acik vardiya bulunamadi.");
            if (closedAt is not DBNull)
                throw new InvalidOperationException("Vardiya zaten kapatilmis.");
        }

        // Aktif kupurler; bilinmeyen deger reddedilir
        var denoms = new Dictionary<long, string>();
        using (var q = conn.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT value_cents, label FROM cash_denomination WHERE is_active = 1";
            using var r = q.ExecuteReader();
            // Maps each active denomination value in cents to its label; only the keys are used,
            // for validation.
            while (r.Read())
                denoms[r.GetInt64(0)] = r.GetString(1);
        }

        // Once dogrula, sonra yaz: hata durumunda islem geri alinir
        long totalCents = 0;
        // Every entry is checked before anything is inserted. For example, {20000: 3, 500: 4}
        // gives 60000 + 2000 = 62000 cents. A negative quantity, or a value not in the active set,
        // throws here.
        foreach (var (value, qty) in counts)
        {
            if (qty < 0)
                throw new ArgumentException($"Kupur adedi negatif olamaz ({value} kurus).", nameof(counts));
            if (!denoms.ContainsKey(value))
                throw new ArgumentException($"Bilinmeyen veya pasif kupur: {value} kurus.", nameof(counts));
            totalCents += value * qty;
        }

        // One timestamp is shared by the count rows and closed_at, so they carry the same instant.
        var now = DateTime.UtcNow.ToString("O");
        foreach (var (value, qty) in counts)
        {
            using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            // One shift_cash_count row is written per dictionary entry; dictionary keys are
            // unique, so each denomination appears at most once per call.
            ins.CommandText = "INSERT INTO shift_cash_count (shift_id, denom_value_cents, quantity, created_at)\n"
                            + "VALUES ($shift, $value, $qty, $at)";
            ins.Parameters.AddWithValue("$shift", shiftId);
            ins.Parameters.AddWithValue("$value", value);
            ins.Parameters.AddWithValue("$qty", qty);
            ins.Parameters.AddWithValue("$at", now);
            ins.ExecuteNonQuery();
        }

        // Sayilan toplam = kupur dokumunden hesaplanan tutar
        using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = """
                UPDATE shift SET closed_at = $at, counted_cents = $counted,
                    expected_cents = $expected, note = $note
                WHERE id = $id AND closed_at IS NULL
                """;
            upd.Parameters.AddWithValue("$at", now);
            // counted_cents is the total computed from the denominations, never a figure supplied
            // by the caller.
            upd.Parameters.AddWithValue("$counted", totalCents);
            upd.Parameters.AddWithValue("$expected", expectedCents);
            upd.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("$id", shiftId);
            // This repeats the open-shift guard inside the transaction; zero affected rows throws
            // and the inserted count rows roll back.
            if (upd.ExecuteNonQuery() == 0)
                throw new InvalidOperationException("Acik vardiya bulunamadi.");
        }

        tx.Commit();
    }

    /// <summary>Bir vardiyanin kupur dokumu.</summary>
    public List<CashCountLine> Breakdown(long shiftId)
    {
        // Reads a shift's stored count for display, ordered like the denomination list.
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The inner join drops count rows that have no matching cash_denomination row. Inactive
        // denominations still appear because there is no is_active filter. The line amount is
        // computed in SQL as value times quantity.
        cmd.CommandText = """
            SELECT c.denom_value_cents, d.label, c.quantity, c.denom_value_cents * c.quantity
            FROM shift_cash_count c JOIN cash_denomination d ON d.value_cents = c.denom_value_cents
            WHERE c.shift_id = $s ORDER BY d.sort_order
            """;
        cmd.Parameters.AddWithValue("$s", shiftId);
        var list = new List<CashCountLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CashCountLine(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetInt64(3)));
        return list;
    }

    /// <summary>
    /// Kasa hareketi ekler: giris, cikis, masraf veya virman. Tutar her zaman
    /// pozitif yazilir; yon kind'den anlasilir.
    /// </summary>
    public void AddCashMovement(long? shiftId, string terminalId, string kind, long amountCents,
                                string reason, long? userId, string? category = null,
                                PaymentKind paymentKind = PaymentKind.Cash)
    {
        // Only these four kind strings are accepted; Report counts "giris" as cash in and the
        // other three as cash out.
        if (kind is not ("giris" or "cikis" or "masraf" or "virman"))
            throw new ArgumentException("Kasa hareketi 'giris', 'cikis', 'masraf' veya 'virman' olmali.", nameof(kind));
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO cash_movement (shift_id, terminal_id, kind, amount_cents, reason,
                user_id, created_at, category, payment_kind)
            VALUES ($shift, $t, $kind, $amount, $reason, $uid, $at, $category, $payment)
            """;
        cmd.Parameters.AddWithValue("$category", category ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$payment", (int)paymentKind);
        cmd.Parameters.AddWithValue("$shift", shiftId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$t", terminalId);
        cmd.Parameters.AddWithValue("$kind", kind);
        // The sign of the amount is discarded, so -500 and 500 are both stored as 500; direction
        // comes only from kind. Math.Abs throws OverflowException for long.MinValue.
        cmd.Parameters.AddWithValue("$amount", Math.Abs(amountCents));
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$uid", userId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Bu terminalde acik vardiyanin kimligi.</summary>
    public long? CurrentShiftId(string terminalId) => Current(terminalId)?.Id;

    /// <summary>
    /// Vardiyanin Z-raporu ozeti: acilis + nakit satis - nakit iade + nakit giris - nakit cikis
    /// = beklenen kasa.
    /// </summary>
    public ShiftReport Report(Shift shift)
    {
        // One connection serves all four queries below, each scoped to the shift's id and to sales
        // with status 1.
        using var conn = database.OpenConnection();
        int salesCount = 0, refundCount = 0;
        long salesTotal = 0, refundTotal = 0;

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT kind, COUNT(*), COALESCE(SUM(total_cents), 0)
                FROM sale WHERE shift_id = $s AND status = 1 GROUP BY kind
                """;
            cmd.Parameters.AddWithValue("$s", shift.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Refund-kind rows fill the refund totals; a row with any other kind overwrites
                // the sales totals.
                if ((SaleKind)r.GetInt32(0) == SaleKind.Refund) { refundCount = r.GetInt32(1); refundTotal = r.GetInt64(2); }
                else { salesCount = r.GetInt32(1); salesTotal = r.GetInt64(2); }
            }
        }

        // Odeme kirilimi: brut ve iade ayri toplanir, net = brut - iade
        var payments = new List<(PaymentKind Kind, long Cents, int Count)>();
        long cashGross = 0, cashRefund = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Per payment kind, positive amounts are summed as gross and negative amounts as
            // refund, negated so both are positive. For example, +5000, +3000 and -2000 give gross
            // 8000, refund 2000, net 6000 and count 3.
            cmd.CommandText = """
                SELECT p.kind,
                       COALESCE(SUM(CASE WHEN p.amount_cents > 0 THEN p.amount_cents ELSE 0 END), 0),
                       COALESCE(SUM(CASE WHEN p.amount_cents < 0 THEN -p.amount_cents ELSE 0 END), 0),
                       COUNT(*)
                FROM sale_payment p JOIN sale s ON s.id = p.sale_id
                WHERE s.shift_id = $s AND s.status = 1
                GROUP BY p.kind
                """;
            cmd.Parameters.AddWithValue("$s", shift.Id);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var kind = (PaymentKind)r.GetInt32(0);
                long gross = r.GetInt64(1), refund = r.GetInt64(2);
                payments.Add((kind, gross - refund, r.GetInt32(3)));
                // Only cash payments feed the expected cash in the drawer; other kinds appear only
                // in the payments list.
                if (kind == PaymentKind.Cash) { cashGross += gross; cashRefund += refund; }
            }
        }

        // KDV kirilimi: her satis icin ayri hesaplanir, orana gore toplanir
        var byVatRate = new List<(int Rate, long LineExcl, long LineVat)>();
        {
            using var cmd = conn.CreateCommand();
            // Lines are read per sale so that each sale's own discount can be spread over its
            // lines by VatSummary.Build before totals are merged across sales.
            cmd.CommandText = """
                SELECT l.sale_id, l.vat_rate, l.unit_price_cents, l.quantity_milli,
                       l.discount_cents, COALESCE(s.discount_cents, 0)
                FROM sale_line l JOIN sale s ON s.id = l.sale_id
                WHERE s.shift_id = $s AND s.status = 1
                ORDER BY l.sale_id, l.id
                """;
            cmd.Parameters.AddWithValue("$s", shift.Id);
            var byRate = new SortedDictionary<int, long>();
            var rateVat = new SortedDictionary<int, long>();
            var bySale = new Dictionary<long, List<(int, long)>>();
            var saleDisc = new Dictionary<long, long>();
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                long id = dr.GetInt64(0);
                if (!bySale.TryGetValue(id, out var lines))
                    bySale[id] = lines = [];
                lines.Add((dr.GetInt32(1),
                    Quantity.LineTotal(dr.GetInt64(2), dr.GetInt64(3)) - dr.GetInt64(4)));
                // The sale-level discount is the same on every line of a sale, so overwriting it
                // on each row keeps the correct value.
                saleDisc[id] = dr.GetInt64(5);
            }
            foreach (var (id, lines) in bySale)
            foreach (var group in VatSummary.Build(lines, saleDisc.GetValueOrDefault(id)))
            {
                // The per-sale groups are added up by VAT rate; the sorted dictionaries make
                // byVatRate come out in ascending rate order.
                byRate[group.Rate] = byRate.GetValueOrDefault(group.Rate) + group.BaseCents;
                rateVat[group.Rate] = rateVat.GetValueOrDefault(group.Rate) + group.VatCents;
            }
            foreach (var (rate, exclCents) in byRate)
                byVatRate.Add((rate, exclCents, rateVat.GetValueOrDefault(rate)));
        }

        // Nakit kasa hareketleri: giris disindaki her tur kasadan cikistir
        long moveIn = 0, moveOut = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Only movements recorded with the cash payment kind count toward the drawer; the
            // amounts are already positive from AddCashMovement.
            cmd.CommandText = """
                SELECT kind, COALESCE(SUM(amount_cents), 0) FROM cash_movement
                WHERE shift_id = $s AND payment_kind = $nakit GROUP BY kind
                """;
            cmd.Parameters.AddWithValue("$s", shift.Id);
            cmd.Parameters.AddWithValue("$nakit", (int)PaymentKind.Cash);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                { if (r.GetString(0) == "giris") moveIn += r.GetInt64(1); else moveOut += r.GetInt64(1); }
        }

        // Expected drawer cash, for example 10000 opening + 50000 cash sales - 2000 cash refunds +
        // 1000 in - 3000 out = 56000 cents.
        var expected = shift.OpeningCents + cashGross - cashRefund + moveIn - moveOut;
        return new ShiftReport(shift, salesCount, refundCount, salesTotal, refundTotal,
            cashGross, cashRefund, moveIn, moveOut, expected,
            payments, byVatRate);
    }

    /// <summary>
    /// Returns up to limit shifts for the terminal, open or closed, newest first by the text order
    /// of opened_at.
    /// </summary>
    public List<Shift> Recent(string terminalId, int limit = 30)
    {
        using var conn = database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, terminal_id, user_id, user_name, opened_at, closed_at,
                   opening_cents, counted_cents, expected_cents, note
            FROM shift WHERE terminal_id = $t ORDER BY opened_at DESC LIMIT $l
            """;
        cmd.Parameters.AddWithValue("$t", terminalId);
        cmd.Parameters.AddWithValue("$l", limit);
        var list = new List<Shift>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// The column order must match the SELECT lists in Current and Recent. RoundtripKind keeps the
    /// UTC kind that the stored "O" strings carry, and nullable columns map to null.
    /// </summary>
    private static Shift Map(Microsoft.Data.Sqlite.SqliteDataReader r) => new(
        r.GetInt64(0),
        r.GetString(1),
        r.IsDBNull(2) ? null : r.GetInt64(2),
        r.IsDBNull(3) ? null : r.GetString(3),
        DateTime.Parse(r.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
        r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
        r.GetInt64(6),
        r.IsDBNull(7) ? null : r.GetInt64(7),
        r.IsDBNull(8) ? null : r.GetInt64(8),
        r.IsDBNull(9) ? null : r.GetString(9));

    /// <summary>Kasa kupuru: deger (kurus), etiket ve siralama.</summary>
    public sealed record CashDenomination(long ValueCents, string Label, int SortOrder);

    /// <summary>Kupur dokum satiri: ValueCents x Quantity = LineCents.</summary>
    public sealed record CashCountLine(long ValueCents, string Label, int Quantity, long LineCents);
}
