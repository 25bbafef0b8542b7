/*
 * Builds a receipt from a completed sale and hands it to the printer, and refunds chosen lines of
 * an earlier receipt. The refund path checks permission and reason, then limits each requested
 * line to what earlier refunds left over. It splits the total across the original's refundable
 * payments and writes the audit entry and refund in one database transaction. Only after the
 * commit does it post on-account and loyalty adjustments to the customer and, when enabled, send
 * the refund to _okc. Print and points failures are logged rather than thrown, so a completed sale
 * or refund is never undone by them.
 */
using MarketPos.Domain;
using MarketPos.Data;
using System.Text.Json;
using MarketPos.Hardware.Printing;
using MarketPos.Services;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private async Task<PrintService.PrintResult> PrintSaleReceiptAsync(Sale sale)
    {
        // A missing "fis" template is allowed; header and footer then fall back to empty block
        // lists.
        var template = _templates.Default("fis");
        // The date uses CompletedAt, or the current UTC time if it is unset, shown in local time.
        // The drawer flag is set only when at least one payment is cash.
        var payload = new ReceiptPayload
        {
            Tip = "satis",
            Kagit = _printer.PaperWidth,
            UstBloklar = template?.Header ?? new List<PrintBlock>(),
            AltBloklar = template?.Footer ?? new List<PrintBlock>(),
            MagazaAdi = _settings.GetOrDefault("magaza.ad", "MAGAZA ADI"),
            Adres = _settings.Get("magaza.adres"),
            Telefon = _settings.Get("magaza.telefon"),
            Tarih = (sale.CompletedAt ?? DateTime.UtcNow).ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            FisNo = sale.ReceiptNo,
            Kasiyer = _session.CurrentUserName,
            Logo = _printer.LoadReceiptLogo(),
            Kalemler = sale.Lines.Select(line => new ReceiptLine
            {
                Ad = line.Name,
                MiktarMilli = line.QuantityMilli,
                Birim = line.Unit,
                BirimFiyatCents = line.UnitPriceCents,
                TutarCents = line.LineTotalCents,
                KdvOrani = line.VatRate
            }).ToList(),
            AraToplamCents = sale.SubtotalCents,
            IndirimCents = sale.DiscountCents,
            ToplamCents = sale.TotalCents,
            Odemeler = sale.Payments.Select(payment => new ReceiptPayment
            {
                Tip = payment.Kind,
                TutarCents = payment.AmountCents,
                AlinanCents = payment.TenderedCents
            }).ToList(),
            CekmeceAc = sale.Payments.Any(payment => payment.Kind == PaymentKind.Cash),
            MaliBelge = false
        };
        try
        {
            // A failed print can come back either as a result from the printer or as an exception.
            return await _printer.PrintReceiptAsync(payload);
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a failed PrintResult carrying the message, so callers
            // only need to check the result.
            _logger.LogWarning(ex, "Fis basilamadi. Fis no {ReceiptNo}", sale.ReceiptNo);
            return new PrintService.PrintResult(false, ex.Message);
        }
    }

    // --- Iade -----------------------------------------------------------

    private async Task<object?> RefundSaleAsync(JsonElement p)
    {
        // Lacking permission yields a response object rather than an exception.
        if (!CheckPermission("iade")) return PermissionResponse("iade");

        var receiptNo = Long(p, "fisNo");
        var reason = String(p, "gerekce");
        // The reason is trimmed before the length check, so "  ok " counts as two characters and
        // is rejected.
        if (reason.Trim().Length < 3) throw new BridgeException("Iade gerekcesi yazilmali.");
        var reasonId = OptionalLong(p, "sebepId");
        // With no reason id, the request fails only when _sebeps reports one as required for
        // "iptal". A supplied id is validated against the same category, and any returned message
        // becomes the error.
        if (reasonId is null)
        {
            if (_sebeps.ZorunluMu("iptal"))
                throw new BridgeException("Iade sebebi secilmeli.");
        }
        else
        {
            var err = _sebeps.Validate(reasonId.Value, "iptal");
            if (err != null) throw new BridgeException(err);
        }
        // The lookup is scoped to this terminal's id, so the same receipt number on another
        // terminal is not found.
        var original = _saleStore.FindByReceiptNo(_settings.TerminalId(), receiptNo)
            ?? throw new BridgeException($"Fis bulunamadi: {receiptNo}");
        var clientUid = OptionalString(p, "clientUid");

        if (!p.TryGetProperty("satirlar", out var items)
            || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            throw new BridgeException("Iade edilecek kalem secilmedi.");

        // Earlier refunds come from two sources: per original line, and per product. The
        // per-product figures cannot name a line, which is why the check below exists.
        var refunded = _saleStore.RefundedByLine(original.Id);
        var byProduct = _saleStore.RefundedQuantities(original.Id);

        // Keys are line indexes in the original. Repeated indexes are summed, and zero or negative
        // quantities are dropped, so [{0, 500}, {0, 250}] becomes {0: 750}.
        var requested = new Dictionary<int, long>();
        foreach (var item in items.EnumerateArray())
        {
            var slot = item.GetProperty("satir").GetInt32();
            var qty = item.GetProperty("miktarMilli").GetInt64();
            if (qty > 0) requested[slot] = requested.GetValueOrDefault(slot) + qty;
        }

        foreach (var (productId, _) in byProduct)
        {
            // If per-product refunds exist and the product occurs on more than one line, its
            // earlier refunds cannot be split between those lines, so the whole refund is refused.
            if (original.Lines.Count(l => l.ProductId == productId) > 1)
                throw new BridgeException(
                    "Bu fiste eski surumle yapilmis iade var ve ayni urunden birden fazla kalem bulunuyor; "
                    + "hangi kalemin iade edildigi belirlenemiyor. Iade icin destek alin.");
        }

        var refundLines = new List<SaleLine>();
        // Each line's share of the receipt-level discount, keyed by line id, is later added to
        // that line's own discount.
        var invoiceDiscounts = AllocateInvoiceDiscount(original);

        foreach (var (slot, quantity) in requested)
        {
            if (slot < 0 || slot >= original.Lines.Count) throw new BridgeException("Gecersiz satir.");
            var line = original.Lines[slot];

            var (lineQty, lineAmount, lineDiscount) = refunded.TryGetValue(line.Id, out var lineRefund)
                ? lineRefund : (0L, 0L, 0L);
            var (productQty, productAmount, productDiscount) = byProduct.TryGetValue(line.ProductId, out var productRefund)
                ? productRefund : (0L, 0L, 0L);
            // Both sources are added together. For a 2000-milli line with 500 refunded before,
            // remaining is 1500, so a request of 1600 fails.
            var usedQuantity = lineQty + productQty;
            var usedAmount = lineAmount + productAmount;
            var usedDiscount = lineDiscount + productDiscount;
            var remaining = line.QuantityMilli - usedQuantity;
            if (quantity > remaining)
                throw new BridgeException(
                    $"'{line.Name}' icin iade edilebilir miktar {Quantity.Format(remaining, line.Unit)}.");

            // The refund line copies price, VAT and scale data from the original and points back
            // to it through RefundOfLineId. Cost and discount use the quantity and amounts already
            // refunded, so repeated partial refunds add up to the line's full share.
            refundLines.Add(new SaleLine
            {
                ProductId = line.ProductId,
                Name = line.Name,
                Barcode = line.Barcode,
                Unit = line.Unit,
                QuantityMilli = quantity,
                UnitPriceCents = line.UnitPriceCents,
                // Iade gerceklestiginde ciro negatife duser; maliyet da orantili
                // geri alinmazsa raporlanan brut kar satilmayan malin maliyetine
                // gore yuksek cikar.
                CostCents = AllocateRefundCost(line, quantity, usedQuantity, usedAmount),
                CostBasisMilli = line.CostBasisMilli,
                CostSource = line.CostSource,
                DiscountCents = Allocation.CumulativeShare(
                    Math.Abs(line.DiscountCents) + invoiceDiscounts.GetValueOrDefault(line.Id, 0L),
                    line.QuantityMilli, quantity, usedQuantity, usedDiscount),
                RefundOfLineId = line.Id,
                VatRate = line.VatRate,
                FromScale = line.FromScale,
                TareMilli = line.TareMilli,
                LoyaltyPoints = line.LoyaltyPoints,
                AddedByUserId = _session.CurrentUserId,
                AddedByName = _session.CurrentUserName
            });
        }

        // This happens when every requested quantity was zero or negative.
        if (refundLines.Count == 0) throw new BridgeException("Iade edilecek kalem secilmedi.");

        // The amount is recomputed from the refund lines as price times quantity minus discount,
        // and its absolute value is taken.
        var total = Math.Abs(refundLines.Sum(line =>
            Quantity.LineTotal(line.UnitPriceCents, line.QuantityMilli) - line.DiscountCents));
        var refundable = _saleStore.RefundablePayments(original.Id);
        // The total is spread over the payments that can still be refunded on the original.
        var refundPayments = DistributeRefund(refundable, total);

        // The audit record and the refund share one connection and transaction. Any exception
        // rolls both back and is rethrown, so neither is written alone.
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();

        Sale refund;
        try
        {
            _audit.Write("iade", _settings.TerminalId(), connection,
                _session.CurrentUserName, _session.CurrentUserId, "sale", original.Id,
                $"Fis {original.ReceiptNo}", Money.Format(total), reason, reasonId);
            refund = _saleStore.Refund(original, refundLines, reason, refundPayments,
                _settings.TerminalId(), connection, transaction, _session.CurrentUserId,
                _shifts.CurrentShiftId(_settings.TerminalId()), clientUid);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        // Runs after the commit. The on-account part of the refund is posted to the receipt's
        // customer, and a receipt without a customer raises an error here.
        var creditRefund = refundPayments.Where(payment => payment.Kind == PaymentKind.OnAccount).Sum(payment => payment.AmountCents);
        if (creditRefund > 0)
        {
            var refundCustomerId = original.CustomerId
                ?? throw new BridgeException("Veresiye iadesi icin fise bagli musteri yok.");
            _customers.AddTransaction(refundCustomerId, "tahsilat", creditRefund, refund.Id,
                $"Iade fisi {refund.ReceiptNo}", _session.CurrentUserId, _session.CurrentUserName, _settings.TerminalId());
        }
        // Iade edilen urunlerin puani da geri alinmali
        if (original.CustomerId is { } refundCustId)
        {
            // A failure to take back points is only logged, so the refund still returns normally.
            int refundPoints = refundLines.Sum(LoyaltyPointsOf);
            if (refundPoints > 0)
            {
                try { _customers.AddPoints(refundCustId, -refundPoints, refund.Id, $"Iade fisi {refund.ReceiptNo}", _session.CurrentUserName ?? ""); }
                catch (Exception ex) { _logger.LogWarning(ex, "Iade puani geri alinamadi. Iade fisi {ReceiptNo}", refund.ReceiptNo); }
            }
        }

        // The subtotal is logged as an absolute value.
        _logger.LogInformation(
            "Iade kesildi. Orijinal fis {Original}, iade fisi {Refund}, tutar {Amount} kurus",
            original.ReceiptNo, refund.ReceiptNo, Math.Abs(refund.SubtotalCents));

        // Iade de fiscal bir olay. Reddedildiginde iade basarisiz sayilmaz.
        string? refundError = null;
        string? okcReceiptNo = null;
        // The _okc outcome's receipt number and error are passed back to the caller instead of
        // being thrown.
        if (_okc.IsEnabled)
        {
            var outcome = await _okc.SendSaleAsync(refund);
            refundError = outcome.Error;
            okcReceiptNo = outcome.ReceiptNo;
            if (refundError is not null)
                _logger.LogError("Iade OKC'ye gonderilemedi. Iade fisi {Refund}: {Error}",
                    refund.ReceiptNo, refundError);
        }

        // Amounts go through Math.Abs, so the caller receives a positive figure whatever sign the
        // stored subtotal has.
        return new
        {
            fisNo = refund.ReceiptNo,
            tutarCents = Math.Abs(refund.SubtotalCents),
            tutarGoster = Money.Format(Math.Abs(refund.SubtotalCents)),
            okcFisNo = okcReceiptNo,
            okcHata = refundError
        };
    }
}
