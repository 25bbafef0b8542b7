using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Saving a settled sale. This is the single most sensitive write in the app: a half-saved
/// receipt means money collected with no record, or stock that never left the shelf. So the
/// whole sale — header, lines, stock deduction, stock movements and payments — is written in
/// one transaction and either all of it lands or none of it does.
/// </summary>
public sealed class SaleRepository
{
    private readonly Database database;

    /// <summary>
    /// Verilen tabani kullanir; settlement hesabi verilmezse (eski cagiranlar) bozmadan
    /// atlar.
    /// </summary>
    private readonly CustomerRepository? settlementCustomers;

    /// <summary>Hediye-cekinin canli odendi durumu tek KAYNAK buradan yurur
    /// (GiftVoucherRepository.Redeem/Restore). Null = hediye-ceki yuzeyi baglanmamis
    /// cagiran.</summary>
    private readonly GiftVoucherRepository? giftVouchers;

    /// <summary>
    /// Sale'e yazilacak TenantId: su an var olan tek yerel tenant'in sabit id'si.
    /// </summary>
    private const int LocalTenantId = 1;

    /// <summary>
    /// Both repositories are optional. Without settlementCustomers, no payment-method postings are
    /// made. Without giftVouchers, voucher codes are not redeemed and refunds do not restore
    /// balances.
    /// </summary>
    public SaleRepository(
        Database database,
        CustomerRepository? settlementCustomers = null,
        GiftVoucherRepository? giftVouchers = null)
    {
        this.database = database;
        this.settlementCustomers = settlementCustomers;
        this.giftVouchers = giftVouchers;
    }

    /// <summary>Discards whether an existing receipt was returned unchanged.</summary>
    public long Complete(Sale sale) => Complete(sale, out _);

    /// <summary>
    /// Persists a settled sale and returns its new database id. Assigns the sale one receipt
    /// number from the terminal's counter and writes everything in a single transaction.
    /// </summary>
    public long Complete(Sale sale, out bool wasNew)
    {
        using var connection = database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        var id = Complete(sale, connection, transaction, out wasNew);

        // If Complete throws, this commit is never reached and disposing the uncommitted
        // transaction rolls everything back. On a ClientUid hit nothing was written, and the empty
        // commit is harmless.
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Satis + (yenilikse) veresiyeyi TEK transaction'a koyar — kismen-yazilmis satis
    /// birakmaz. Borc yazimi Complete'in calistigi baglanti/transaction ICINDE yapilir.
    /// </summary>
    public long CompleteWithCredit(
        Sale sale,
        CustomerRepository customers,
        long customerId,
        long creditCents,
        long? userId,
        string? userName,
        string? terminalId)
        => CompleteWithCredit(sale, customers, customerId, creditCents, userId, userName, terminalId, out _);

    /// <summary>
    /// CompleteWithCredit'in wasNew farkindali kardesi. Satis idempotency yolu tarafindan
    /// geri getirilmisse (wasNew=false) musteri tekrar borclandirilmaz.
    /// </summary>
    public long CompleteWithCredit(
        Sale sale,
        CustomerRepository customers,
        long customerId,
        long creditCents,
        long? userId,
        string? userName,
        string? terminalId,
        out bool wasNew)
        => CompleteWithSideEffects(
            sale, customers,
            customerId, creditCents, userId, userName, terminalId,
            loyaltyCustomerId: null, loyaltyPoints: 0, loyaltyUserName: null, out wasNew);

    /// <summary>
    /// Satis + (yenilikse) veresiyeyi + sadakati TEK transaction'a koyan genel biçim —
    /// kismen-yazilmis satis birakmaz. Borc ve puan ekleri yalnizca YENI bir satis icin
    /// uygulanir; idempotency yolu geri getirdiyse hepsi atlanir.
    /// </summary>
    public long CompleteWithSideEffects(
        Sale sale,
        CustomerRepository customers,
        long? creditCustomerId,
        long creditCents,
        long? userId,
        string? userName,
        string? terminalId,
        long? loyaltyCustomerId,
        int loyaltyPoints,
        string? loyaltyUserName,
        out bool wasNew)
    {
        using var connection = database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        var saleId = Complete(sale, connection, transaction, out wasNew);

        if (wasNew)
        {
            // Credit is posted only for a positive amount; zero or a negative amount is skipped
            // without error.
            if (creditCustomerId is { } creditId && creditCents > 0)
            {
                customers.AddTransaction(
                    creditId,
                    type: "borc",
                    amountCents: creditCents,
                    connection: connection,
                    transaction: transaction,
                    saleId: saleId,
                    description: $"Fis {sale.ReceiptNo}",
                    userId: userId,
                    userName: userName,
                    terminalId: terminalId);
            }
            // Points are added only when positive, on the same transaction as the sale.
            if (loyaltyCustomerId is { } loyaltyId && loyaltyPoints > 0)
            {
                customers.AddPoints(
                    loyaltyId,
                    loyaltyPoints,
                    connection: connection,
                    transaction: transaction,
                    saleId: saleId,
                    description: $"Fis {sale.ReceiptNo}",
                    userName: loyaltyUserName);
            }
        }

        // A throw from AddTransaction or AddPoints skips this commit, and disposing the
        // transaction rolls back the sale with them.
        transaction.Commit();
        return saleId;
    }

    /// <summary>
    /// The body of <see cref="Complete(Sale, out bool)"/>, run on a connection and
    /// transaction that are already open. Kept separate so a refund can fold several
    /// writes — a refund sale and its stock — into one transaction instead of committing
    /// mid-way.
    /// </summary>
    public long Complete(Sale sale, SqliteConnection connection, SqliteTransaction transaction)
        => Complete(sale, connection, transaction, out _);

    /// <summary>
    /// Satisin + odeme satirlarinin kayit govdesi. wasNew=false when the sale was already
    /// recorded under the same ClientUid (a recovery retry): the original sale id and
    /// receipt number are returned and nothing is written again — de-dup, never a second
    /// receipt. Callers apply their own side effects only when wasNew is true.
    /// </summary>
    public long Complete(Sale sale, SqliteConnection connection, SqliteTransaction transaction, out bool wasNew)
    {
        // ClientUid verilmisse ayni tablet/istemci ayni satisi tekrar gonderebilir
        // — o id zaten varsa yeni fis ACMAK cift fis + cift stok dusumu demek; onceki
        // sonuc geri donulur.
        if (!string.IsNullOrEmpty(sale.ClientUid))
        {
            // The lookup runs on the caller's transaction, so it also sees rows that transaction
            // has written. On a hit, only Id, ReceiptNo, Status and CompletedAt are copied back.
            // The caller's lines, payments and totals are never compared with the stored sale, so
            // different content sent under the same ClientUid is dropped.
            var existing = FindByClientUid(sale.ClientUid, connection, transaction);
            if (existing is { } found)
            {
                sale.Id = found.Id;
                sale.ReceiptNo = found.ReceiptNo;
                sale.Status = SaleStatus.Completed;
                sale.CompletedAt = found.CompletedAt;
                wasNew = false;
                return found.Id;
            }
        }

        // The counter bump is part of the same transaction. If any later write throws and the
        // transaction rolls back, the number is released and the next sale gets it again.
        var receiptNo = NextReceiptNo(connection, transaction, sale.TerminalId);
        sale.ReceiptNo = receiptNo;
        sale.Status = SaleStatus.Completed;
        sale.CompletedAt = DateTime.UtcNow;

        long saleId;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                @"INSERT INTO sale (receipt_no, terminal_id, user_id, customer_id, status,
    discount_cents, total_cents, created_at, completed_at,
    kind, original_sale_id, reason, shift_id, tenant_id, client_uid)
VALUES ($receipt, $terminal, $user, $customer, $status, $discount, $total,
    $created, $completed, $kind, $original, $reason, $shift, $tenant, $clientUid);
SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("$kind", (int)sale.Kind);
            command.Parameters.AddWithValue("$shift", (object?)sale.ShiftId ?? DBNull.Value);
            command.Parameters.AddWithValue("$original", (object?)sale.OriginalSaleId ?? DBNull.Value);
            command.Parameters.AddWithValue("$reason", (object?)sale.Reason ?? DBNull.Value);
            command.Parameters.AddWithValue("$receipt", receiptNo);
            command.Parameters.AddWithValue("$terminal", sale.TerminalId);
            command.Parameters.AddWithValue("$user", (object?)sale.UserId ?? DBNull.Value);
            command.Parameters.AddWithValue("$customer", (object?)sale.CustomerId ?? DBNull.Value);
            command.Parameters.AddWithValue("$status", (int)sale.Status);
            command.Parameters.AddWithValue("$discount", sale.DiscountCents);
            command.Parameters.AddWithValue("$total", sale.TotalCents);
            // Both times are stored as round-trip text. DailySummary compares them as text, which
            // orders correctly only while every value is UTC in this same format.
            command.Parameters.AddWithValue("$created", sale.CreatedAt.ToString("O"));
            command.Parameters.AddWithValue("$completed", sale.CompletedAt.Value.ToString("O"));
            command.Parameters.AddWithValue("$tenant", LocalTenantId);
            command.Parameters.AddWithValue("$clientUid", (object?)sale.ClientUid ?? DBNull.Value);
            try
            {
                // Error code 19 is SQLite's constraint-failure code and covers every kind of
                // constraint. Whether a row with this ClientUid exists decides between returning
                // the earlier sale and rethrowing.
                saleId = Convert.ToInt64(command.ExecuteScalar());
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19 && !string.IsNullOrEmpty(sale.ClientUid))
            {
                // Yaris korunmasi: ayni ClientUid iki baglantidan ayni anda gelirse ikisi de
                // "mevcut degil" gorup buraya dusebilir; client_uid kisiti ikinciyi durdurur
                // ve once yazilan kaydin sonucu dondurulur.
                var raced = FindByClientUid(sale.ClientUid, connection, transaction);
                if (raced is null) throw; // baska bir kisit ihlali — yeniden firlat
                sale.Id = raced.Value.Id;
                sale.ReceiptNo = raced.Value.ReceiptNo;
                sale.Status = SaleStatus.Completed;
                sale.CompletedAt = raced.Value.CompletedAt;
                wasNew = false;
                return raced.Value.Id;
            }
            sale.Id = saleId;
        }

        // line_no runs from 1 in the order of sale.Lines. Load sorts by line_no, so a reloaded
        // sale keeps that order.
        var lineNo = 0;
        foreach (var line in sale.Lines)
        {
            lineNo++;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"INSERT INTO sale_line (sale_id, product_id, name, barcode, unit, quantity_milli,
    unit_price_cents, discount_cents, vat_rate, from_scale, line_no, tare_milli,
    cost_cents, refund_of_line_id, added_by_user_id, added_by_name,
    cost_basis_milli, cost_source, price_overridden, price_before_override_cents)
VALUES ($sale, $product, $name, $barcode, $unit, $quantity, $price, $discount,
    $vat, $scale, $lineNo, $tare, $cost, $refundOf, $addedBy, $addedByName,
    $costBasis, $costSource, $priceOverridden, $priceBeforeOverride)";
                command.Parameters.AddWithValue("$tare", line.TareMilli);
                command.Parameters.AddWithValue("$cost", (object?)line.CostCents ?? DBNull.Value);
                command.Parameters.AddWithValue("$refundOf", (object?)line.RefundOfLineId ?? DBNull.Value);
                command.Parameters.AddWithValue("$addedBy", (object?)line.AddedByUserId ?? DBNull.Value);
                command.Parameters.AddWithValue("$addedByName", (object?)line.AddedByName ?? DBNull.Value);
                command.Parameters.AddWithValue("$costBasis", (object?)line.CostBasisMilli ?? DBNull.Value);
                command.Parameters.AddWithValue("$costSource", (object?)line.CostSource ?? DBNull.Value);
                command.Parameters.AddWithValue("$priceOverridden", line.PriceOverridden ? 1 : 0);
                command.Parameters.AddWithValue(
                    "$priceBeforeOverride",
                    (object?)line.PriceBeforeOverrideCents ?? DBNull.Value);
                command.Parameters.AddWithValue("$sale", saleId);
                command.Parameters.AddWithValue("$product", line.ProductId);
                command.Parameters.AddWithValue("$name", line.Name);
                command.Parameters.AddWithValue("$barcode", (object?)line.Barcode ?? DBNull.Value);
                command.Parameters.AddWithValue("$unit", (int)line.Unit);
                command.Parameters.AddWithValue("$quantity", line.QuantityMilli);
                command.Parameters.AddWithValue("$price", line.UnitPriceCents);
                command.Parameters.AddWithValue("$discount", line.DiscountCents);
                command.Parameters.AddWithValue("$vat", line.VatRate);
                command.Parameters.AddWithValue("$scale", line.FromScale ? 1 : 0);
                command.Parameters.AddWithValue("$lineNo", lineNo);
                command.ExecuteNonQuery();

                // Stock is applied line by line inside the transaction. A product that appears
                // twice is deducted twice, and the second probe reads the balance the first one
                // wrote.
                ApplyStock(connection, transaction, line, saleId, receiptNo);
            }
        }

        foreach (var payment in sale.Payments)
        {
            // Hediye-ceki odemesi: sale_payment satiri YAZILMADAN ODENDI artisi — ayni
            // transaction icinde (canli durum tek kaynagi); geri alma negatif tutarin
            // birebir geri cevrilmesi.
            long? giftVoucherId = payment.GiftVoucherId;
            // Redeem runs before the payment row is inserted so the voucher id it returns is
            // stored on that row. Only a positive amount with a code redeems, and only a negative
            // amount with a voucher id restores. Example: a payment of -2500 restores 2500.
            // Without a gift voucher repository, no balance changes, but GiftVoucherId is still
            // written.
            if (giftVouchers is not null)
            {
                if (!string.IsNullOrEmpty(payment.GiftVoucherCode) && payment.AmountCents > 0)
                {
                    giftVoucherId = giftVouchers.Redeem(
                        payment.GiftVoucherCode!, payment.AmountCents,
                        connection, transaction, DateTime.UtcNow.ToString("O"));
                }
                else if (payment.GiftVoucherId is { } backId
                         && payment.AmountCents < 0)
                {
                    giftVouchers.Restore(backId, -payment.AmountCents, connection, transaction);
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    @"INSERT INTO sale_payment
    (sale_id, kind, method_id, amount_cents, tendered_cents, gift_voucher_id, created_at)
VALUES ($sale, $kind, $method, $amount, $tendered, $voucher, $created)";
                command.Parameters.AddWithValue("$sale", saleId);
                command.Parameters.AddWithValue("$kind", (int)payment.Kind);
                command.Parameters.AddWithValue("$method", (object?)payment.MethodId ?? DBNull.Value);
                command.Parameters.AddWithValue("$amount", payment.AmountCents);
                command.Parameters.AddWithValue("$tendered", (object?)payment.TenderedCents ?? DBNull.Value);
                command.Parameters.AddWithValue("$voucher", (object?)giftVoucherId ?? DBNull.Value);
                command.Parameters.AddWithValue(
                    "$created",
                    (payment.CreatedAt == default ? DateTime.UtcNow : payment.CreatedAt).ToString("O"));
                command.ExecuteNonQuery();
            }

            // Odeme araci cariye bagliysa anlik hareketi cariye de duser; iadede tutarin
            // isareti AmountCents'ten geldigi icin ek kod yok.
            if (settlementCustomers is not null && payment.MethodId is { } methodId && payment.AmountCents != 0)
            {
                long? customerId;
                using (var settlement = connection.CreateCommand())
                {
                    settlement.Transaction = transaction;
                    settlement.CommandText =
                        "SELECT settlement_customer_id FROM payment_method WHERE id = $m";
                    settlement.Parameters.AddWithValue("$m", methodId);
                    var linked = settlement.ExecuteScalar();
                    customerId = linked is null or DBNull ? null : Convert.ToInt64(linked);
                }

                if (customerId is { } cariId)
                {
                    var type = payment.AmountCents > 0 ? "borc" : "tahsilat";
                    settlementCustomers.AddTransaction(
                        cariId, type, Math.Abs(payment.AmountCents),
                        connection, transaction,
                        saleId: saleId,
                        description: $"Fis {receiptNo} - {payment.MethodName ?? "odeme araci"}");
                }
            }
        }

        wasNew = true;
        return saleId;
    }

    /// <summary>ClientUid ile kayitli satisi (varsa) dondurur — bulunursa o fis kullanilir,
    /// yeni fis ACILMAZ.</summary>
    private static (long Id, long ReceiptNo, DateTime? CompletedAt)? FindByClientUid(
        string clientUid, SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT id, receipt_no, completed_at FROM sale WHERE client_uid = $c LIMIT 1";
        command.Parameters.AddWithValue("$c", clientUid);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return (
            reader.GetInt64(0),
            reader.GetInt64(1),
            reader.IsDBNull(2)
                ? null
                : DateTime.Parse(reader.GetString(2), null, DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// Records a refund against an existing completed receipt. A refund is its own sale:
    /// it gets a new receipt number, references the original, and writes its lines with
    /// negated quantity, cost and discount, plus the refunded payments, also negated.
    /// This overload refunds the whole line total through one payment of the given kind.
    ///
    /// The whole refund runs in one transaction and re-checks nothing: whether a quantity
    /// may be returned again is the caller's business.
    /// </summary>
    public Sale Refund(
        Sale original,
        IEnumerable<SaleLine> lines,
        string? reason,
        PaymentKind refundKind,
        string terminalId,
        long? userId = null,
        long? shiftId = null,
        string? clientUid = null)
    {
        // Materialized once because the lines are enumerated twice, for the sum and again when the
        // refund lines are built.
        var materialized = lines as IReadOnlyList<SaleLine> ?? lines.ToList();
        // Each line contributes the absolute value of its total minus its absolute discount.
        // Example: a line total of 1000 with a discount of 150 or -150 contributes 850. The single
        // payment has no method or voucher, so it makes no settlement posting and restores no
        // voucher.
        var fullRefundAmount = materialized.Sum(line =>
            Math.Abs(Quantity.LineTotal(line.UnitPriceCents, line.QuantityMilli) - Math.Abs(line.DiscountCents)));
        return Refund(
            original,
            materialized,
            reason,
            [new RefundablePayment(refundKind, null, null, fullRefundAmount)],
            terminalId,
            userId,
            shiftId,
            clientUid);
    }

    public Sale Refund(
        Sale original,
        IEnumerable<SaleLine> lines,
        string? reason,
        IReadOnlyList<RefundablePayment> refundPayments,
        string terminalId,
        long? userId = null,
        long? shiftId = null,
        string? clientUid = null)
    {
        using var connection = database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        var refund = Refund(
            original, lines, reason, refundPayments, terminalId, connection, transaction,
            userId, shiftId, clientUid);

        transaction.Commit();
        return refund;
    }

    /// <summary>
    /// Builds the refund sale from the given lines and payments and writes it on a connection
    /// and transaction that are already open.
    /// </summary>
    public Sale Refund(
        Sale original,
        IEnumerable<SaleLine> lines,
        string? reason,
        IReadOnlyList<RefundablePayment> refundPayments,
        string terminalId,
        SqliteConnection connection,
        SqliteTransaction transaction,
        long? userId = null,
        long? shiftId = null,
        string? clientUid = null)
    {
        // The customer comes from the original sale. Shift, user and terminal come from the
        // caller, and the receipt number comes from the refunding terminal's counter.
        var refund = new Sale
        {
            ShiftId = shiftId,
            Kind = SaleKind.Refund,
            OriginalSaleId = original.Id,
            Reason = reason,
            TerminalId = terminalId,
            UserId = userId,
            CustomerId = original.CustomerId,
            CreatedAt = DateTime.UtcNow,
            ClientUid = clientUid,
        };

        foreach (var line in lines)
        {
            // Quantity, cost and discount are forced negative whatever sign they arrive with,
            // while the unit price stays positive. RefundOfLineId is copied from the input line,
            // not taken from its Id, so the caller must set it to the original line id. Lines left
            // null are tallied per product by RefundedQuantities, not per line by RefundedByLine.
            // PriceOverridden and loyalty points are not carried over.
            refund.Lines.Add(new SaleLine
            {
                ProductId = line.ProductId,
                Name = line.Name,
                Barcode = line.Barcode,
                Unit = line.Unit,
                QuantityMilli = -Math.Abs(line.QuantityMilli),
                UnitPriceCents = line.UnitPriceCents,
                CostCents = line.CostCents is { } cost ? -Math.Abs(cost) : null,
                DiscountCents = -Math.Abs(line.DiscountCents),
                RefundOfLineId = line.RefundOfLineId,
                VatRate = line.VatRate,
                FromScale = line.FromScale,
                TareMilli = line.TareMilli,
                AddedByUserId = line.AddedByUserId,
                AddedByName = line.AddedByName,
                CostBasisMilli = line.CostBasisMilli,
                CostSource = line.CostSource,
            });
        }

        foreach (var payment in refundPayments)
        {
            // Payments are forced negative, which makes Complete restore a linked voucher and post
            // a collection to a linked customer.
            refund.Payments.Add(new SalePayment
            {
                Kind = payment.Kind,
                MethodId = payment.MethodId,
                MethodName = payment.MethodName,
                AmountCents = -Math.Abs(payment.AmountCents),
                CreatedAt = DateTime.UtcNow,
                GiftVoucherId = payment.GiftVoucherId,
            });
        }

        // On a ClientUid retry, the returned refund has the stored Id and ReceiptNo but the lines
        // and payments built here, not the stored ones.
        Complete(refund, connection, transaction);
        return refund;
    }

    /// <summary>Loads a sale with its lines by database id, or null when there is none.</summary>
    public Sale? FindById(long saleId) => Load(
        "SELECT id, receipt_no, terminal_id, user_id, customer_id, status, discount_cents, created_at, completed_at, kind, original_sale_id, reason, shift_id, client_uid FROM sale WHERE id = $id LIMIT 1",
        command => command.Parameters.AddWithValue("$id", saleId));

    /// <summary>Loads a sale with its lines by terminal and receipt number, or null when there is none.</summary>
    public Sale? FindByReceiptNo(string terminalId, long receiptNo) => Load(
        "SELECT id, receipt_no, terminal_id, user_id, customer_id, status, discount_cents, created_at, completed_at, kind, original_sale_id, reason, shift_id, client_uid FROM sale WHERE terminal_id = $t AND receipt_no = $r LIMIT 1",
        command =>
        {
            command.Parameters.AddWithValue("$t", terminalId);
            command.Parameters.AddWithValue("$r", receiptNo);
        });

    private Sale? Load(string headerSql, Action<SqliteCommand> bind)
    {
        using var connection = database.OpenConnection();

        Sale sale;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = headerSql;
            bind(command);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            sale = new Sale
            {
                Id = reader.GetInt64(0),
                ReceiptNo = reader.GetInt64(1),
                TerminalId = reader.GetString(2),
                UserId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                CustomerId = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                Status = (SaleStatus)reader.GetInt32(5),
                DiscountCents = reader.GetInt64(6),
                CreatedAt = DateTime.Parse(reader.GetString(7), null, DateTimeStyles.RoundtripKind),
                CompletedAt = reader.IsDBNull(8)
                    ? null
                    : DateTime.Parse(reader.GetString(8), null, DateTimeStyles.RoundtripKind),
                Kind = (SaleKind)reader.GetInt32(9),
                OriginalSaleId = reader.IsDBNull(10) ? null : reader.GetInt64(10),
                Reason = reader.IsDBNull(11) ? null : reader.GetString(11),
                ShiftId = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                ClientUid = reader.IsDBNull(13) ? null : reader.GetString(13),
            };
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                @"SELECT id, product_id, name, barcode, unit, quantity_milli, unit_price_cents,
       discount_cents, vat_rate, from_scale, tare_milli, cost_cents,
       refund_of_line_id, added_by_user_id, added_by_name,
       cost_basis_milli, cost_source, price_overridden, price_before_override_cents,
       (SELECT loyalty_points FROM product WHERE product.id = sale_line.product_id)
FROM sale_line WHERE sale_id = $s ORDER BY line_no";
            command.Parameters.AddWithValue("$s", sale.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                sale.Lines.Add(new SaleLine
                {
                    Id = reader.GetInt64(0),
                    SaleId = sale.Id,
                    ProductId = reader.GetInt64(1),
                    Name = reader.GetString(2),
                    Barcode = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Unit = (Unit)reader.GetInt32(4),
                    QuantityMilli = reader.GetInt64(5),
                    UnitPriceCents = reader.GetInt64(6),
                    DiscountCents = reader.GetInt64(7),
                    VatRate = reader.GetInt32(8),
                    FromScale = reader.GetInt32(9) == 1,
                    TareMilli = reader.GetInt64(10),
                    CostCents = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                    RefundOfLineId = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                    AddedByUserId = reader.IsDBNull(13) ? null : reader.GetInt64(13),
                    AddedByName = reader.IsDBNull(14) ? null : reader.GetString(14),
                    CostBasisMilli = reader.IsDBNull(15) ? null : reader.GetInt64(15),
                    CostSource = reader.IsDBNull(16) ? null : reader.GetString(16),
                    PriceOverridden = reader.GetInt32(17) == 1,
                    PriceBeforeOverrideCents = reader.IsDBNull(18) ? null : reader.GetInt64(18),
                    LoyaltyPoints = reader.IsDBNull(19) ? 0 : reader.GetInt32(19),
                });
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                @"SELECT p.id, p.kind, p.method_id, m.name, p.amount_cents, p.tendered_cents,
       p.created_at, p.gift_voucher_id
FROM sale_payment p LEFT JOIN payment_method m ON m.id = p.method_id
WHERE p.sale_id = $s ORDER BY p.id";
            command.Parameters.AddWithValue("$s", sale.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                sale.Payments.Add(new SalePayment
                {
                    Id = reader.GetInt64(0),
                    SaleId = sale.Id,
                    Kind = (PaymentKind)reader.GetInt32(1),
                    MethodId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    MethodName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    AmountCents = reader.GetInt64(4),
                    TenderedCents = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                    CreatedAt = DateTime.Parse(reader.GetString(6), null, DateTimeStyles.RoundtripKind),
                    GiftVoucherId = reader.IsDBNull(7) ? null : reader.GetInt64(7),
                });
            }
        }

        return sale;
    }

    /// <summary>
    /// Positive payment amounts left on the original sale per kind, method and gift voucher,
    /// after subtracting what earlier refund sales already paid back through the same slice.
    /// </summary>
    public List<RefundablePayment> RefundablePayments(long originalSaleId)
    {
        using var connection = database.OpenConnection();

        // The voucher id is part of the key, so two vouchers used on one sale stay separate
        // refundable slices.
        var money = new Dictionary<(PaymentKind Kind, long? MethodId, long? VoucherId), RefundablePayment>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                @"-- Arac ADI ayri tabloda: sale_payment yalniz method_id tutuyor.
SELECT p.kind, p.method_id, m.name, COALESCE(SUM(p.amount_cents), 0), p.gift_voucher_id
FROM sale_payment p
LEFT JOIN payment_method m ON m.id = p.method_id
WHERE p.sale_id = $o
GROUP BY p.kind, p.method_id, m.name, p.gift_voucher_id";
            command.Parameters.AddWithValue("$o", originalSaleId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var kind = (PaymentKind)reader.GetInt32(0);
                long? methodId = reader.IsDBNull(1) ? null : reader.GetInt64(1);
                var methodName = reader.IsDBNull(2) ? null : reader.GetString(2);
                long? voucherId = reader.IsDBNull(4) ? null : reader.GetInt64(4);
                money[(kind, methodId, voucherId)] =
                    new RefundablePayment(kind, methodId, methodName, reader.GetInt64(3), voucherId);
            }
        }

        // Earlier refund payments are stored negative and are subtracted by absolute value.
        // Example: card 5000 less refunds of -1200 and -800 leaves 3000. A refund slice whose
        // kind, method and voucher match no original slice is subtracted from nothing.
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                @"SELECT p.kind, p.method_id, COALESCE(SUM(p.amount_cents), 0), p.gift_voucher_id
FROM sale_payment p JOIN sale s ON s.id = p.sale_id
WHERE s.original_sale_id = $o AND s.kind = 1
GROUP BY p.kind, p.method_id, p.gift_voucher_id";
            command.Parameters.AddWithValue("$o", originalSaleId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var kind = (PaymentKind)reader.GetInt32(0);
                long? methodId = reader.IsDBNull(1) ? null : reader.GetInt64(1);
                long? voucherId = reader.IsDBNull(3) ? null : reader.GetInt64(3);
                var key = (kind, methodId, voucherId);
                if (money.TryGetValue(key, out var entry))
                {
                    money[key] = entry with
                    {
                        AmountCents = entry.AmountCents - Math.Abs(reader.GetInt64(2))
                    };
                }
            }
        }

        // Slices used up or overdrawn by earlier refunds are dropped, so an empty list means
        // nothing is left to pay back.
        return money.Values.Where(entry => entry.AmountCents > 0).ToList();
    }

    /// <summary>
    /// How much of each original sale line has already been returned by earlier refund
    /// sales, with the cost and discount that went with it. Aggregated straight off the
    /// sale_line table (refund lines carry refund_of_line_id, negated) so the per-line
    /// cap does not drift across repeated partial refunds.
    /// </summary>
    public Dictionary<long, (long QuantityMilli, long CostCents, long DiscountCents)> RefundedByLine(
        long originalSaleId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        // Refund rows are negated so the totals come back positive. A null cost is summed as 0 and
        // cannot be told apart from a real zero cost.
        command.CommandText =
            @"SELECT l.refund_of_line_id,
       COALESCE(SUM(-l.quantity_milli), 0),
       COALESCE(SUM(-COALESCE(l.cost_cents, 0)), 0),
       COALESCE(SUM(-l.discount_cents), 0)
FROM sale s JOIN sale_line l ON l.sale_id = s.id
WHERE s.original_sale_id = $o AND s.kind = 1 AND l.refund_of_line_id IS NOT NULL
GROUP BY l.refund_of_line_id";
        command.Parameters.AddWithValue("$o", originalSaleId);

        var result = new Dictionary<long, (long, long, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = (reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3));
        }

        return result;
    }

    /// <summary>
    /// How much has already been returned per PRODUCT by earlier refund lines that are not
    /// tied to a specific original line, with the cost and discount that went with it.
    /// </summary>
    public Dictionary<long, (long QuantityMilli, long CostCents, long DiscountCents)> RefundedQuantities(
        long originalSaleId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT l.product_id,
       COALESCE(SUM(-l.quantity_milli), 0),
       COALESCE(SUM(-COALESCE(l.cost_cents, 0)), 0),
       COALESCE(SUM(-l.discount_cents), 0)
FROM sale s JOIN sale_line l ON l.sale_id = s.id
WHERE s.original_sale_id = $o AND s.kind = 1 AND l.refund_of_line_id IS NULL
GROUP BY l.product_id";
        command.Parameters.AddWithValue("$o", originalSaleId);

        var result = new Dictionary<long, (long, long, long)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = (reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3));
        }

        return result;
    }

    /// <summary>
    /// Positive quantity is a sale and removes stock; negative is a refund and adds it back —
    /// the stock_movement rows carry a sign and the same reference format, so no special case
    /// is needed in any report that already sums them.
    /// </summary>
    private static void ApplyStock(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SaleLine line,
        long saleId,
        long receiptNo)
    {
        // The new balance is written both to the product row and to the stock_movement row.
        long balance;
        using (var probe = connection.CreateCommand())
        {
            probe.Transaction = transaction;
            probe.CommandText = "SELECT tracks_stock, stock_milli FROM product WHERE id = $id";
            probe.Parameters.AddWithValue("$id", line.ProductId);
            using var reader = probe.ExecuteReader();
            // An unknown product or a product that does not track stock gets no balance update and
            // no movement row, but its sale line is still written.
            if (!reader.Read())
            {
                return;
            }

            var tracks = reader.GetInt32(0) == 1;
            var current = reader.GetInt64(1);
            if (!tracks)
            {
                return;
            }

            // No floor is applied, so the balance can go negative. Example: stock 500 minus a line
            // of 750 leaves -250, and a refund line of -750 adds 750.
            balance = current - line.QuantityMilli;
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE product SET stock_milli = $s WHERE id = $id";
            command.Parameters.AddWithValue("$s", balance);
            command.Parameters.AddWithValue("$id", line.ProductId);
            command.ExecuteNonQuery();
        }

        using var movement = connection.CreateCommand();
        movement.Transaction = transaction;
        movement.CommandText =
            @"INSERT INTO stock_movement (product_id, kind, quantity_milli, balance_milli, reference, created_at)
VALUES ($product, $kind, $quantity, $balance, $reference, $created)";
        movement.Parameters.AddWithValue("$kind", line.QuantityMilli < 0 ? "iade" : "satis");
        movement.Parameters.AddWithValue("$product", line.ProductId);
        // The movement is the stock change, the opposite sign of the sale quantity. A sale of 750
        // is recorded as -750, and a refund of -750 as +750.
        movement.Parameters.AddWithValue("$quantity", -line.QuantityMilli);
        movement.Parameters.AddWithValue("$balance", balance);
        // Example: receipt 42 of sale 1017 is recorded as fis:42#1017.
        movement.Parameters.AddWithValue("$reference", $"fis:{receiptNo}#{saleId}");
        movement.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));
        movement.ExecuteNonQuery();

        // Satista lotlardan SKT'si en yakin olan once duser (FEFO).
        if (line.QuantityMilli > 0)
        {
            // Only a positive quantity consumes lots. A returned quantity goes back as one lot
            // with no batch number or expiry, and only when the product already keeps lots. A zero
            // quantity touches no lots.
            ProductBatchLedger.ConsumeFefo(connection, transaction, line.ProductId, line.QuantityMilli);
        }
        else if (line.QuantityMilli < 0 && ProductBatchLedger.HasAny(connection, transaction, line.ProductId))
        {
            // İade stoğu geri getirir — lot defteri tutulan urunde lotsuz bir kayit olarak eklenir
            ProductBatchLedger.Add(
                connection, transaction, line.ProductId,
                batchNo: null, expiryDate: null,
                quantityMilli: -line.QuantityMilli,
                purchaseId: null, DateTime.UtcNow.Date);
        }
    }

    /// <summary>
    /// Numbers are per terminal and start at 1. The upsert needs a unique key on terminal_id, and
    /// the trailing SELECT reads the value this statement just wrote.
    /// </summary>
    private static long NextReceiptNo(SqliteConnection connection, SqliteTransaction transaction, string terminalId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO receipt_counter (terminal_id, last_no) VALUES ($t, 1)
ON CONFLICT(terminal_id) DO UPDATE SET last_no = last_no + 1;
SELECT last_no FROM receipt_counter WHERE terminal_id = $t;";
        command.Parameters.AddWithValue("$t", terminalId);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Count and total (in cents) of completed sales with completed_at in the given
    /// half-open UTC range.
    /// </summary>
    public (int count, long totalCents) DailySummary(DateTime fromUtc, DateTime toUtc)
    {
        // Only status 1 rows are counted, and kind is not filtered, so refund receipts are
        // included with whatever total they carry. The range includes from and excludes to.
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            @"SELECT COUNT(*), COALESCE(SUM(total_cents), 0) FROM sale
WHERE status = 1 AND completed_at >= $from AND completed_at < $to";
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetInt32(0), reader.GetInt64(1))
            : (0, 0);
    }

    /// <summary>
    /// The last receipt number issued by the terminal's counter, or null when it has issued none.
    /// </summary>
    public long? LastReceiptNo(string terminalId)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_no FROM receipt_counter WHERE terminal_id = $t";
        command.Parameters.AddWithValue("$t", terminalId);
        var value = command.ExecuteScalar();
        // This is the counter's value, so it reflects every number committed through it.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>One payment slice that can be refunded: kind, method, amount and gift voucher.</summary>
    public readonly record struct RefundablePayment(
        PaymentKind Kind,
        long? MethodId,
        string? MethodName,
        long AmountCents,
        long? GiftVoucherId = null);
}
