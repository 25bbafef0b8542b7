/*
 * Handles the checkout-side bridge calls: taking payments, finalizing a sale, parking and resuming
 * carts, price checks, receipt lookup and refund allocation, label printing, cash drawer and
 * shifts. Most handlers read a JsonElement payload, work on the shared current sale in _sales, and
 * return an anonymous object for the caller; a rejected request is reported by throwing
 * BridgeException with a user-facing message. Finalizing is strictly ordered: validate the cart,
 * send it to the fiscal device, then persist it, and only after that run follow-up steps (discount
 * breakdown, delivery notification, printing), whose failures turn into warnings instead of
 * undoing the sale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using MarketPos.Domain;
using MarketPos.Data;
using MarketPos.Services;
using MarketPos.Fiscal;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{

    /// <summary>
    /// Adds one payment to the current sale and returns the refreshed cart state, passing through
    /// any warning the sales service produced.
    /// </summary>
    private object AddPayment(JsonElement p)
    {
        // The kind arrives as a raw integer and is checked with Enum.IsDefined before the cast, so
        // an out-of-range number such as 99 is rejected instead of becoming an undefined
        // PaymentKind.
        int kind = Int(p, "odemeTipi");
        if (!Enum.IsDefined(typeof(PaymentKind), kind))
            throw new BridgeException("Gecersiz odeme tipi.");

        // The tendered amount is optional: it is used only when alinanKurus is a JSON number; a
        // missing property, a string or null all give null.
        long? tendered = p.TryGetProperty("alinanKurus", out var el) && el.ValueKind == JsonValueKind.Number
            ? el.GetInt64() : null;

        // method can be null; the call below then passes null id and name and treats the payment
        // as not blocking restricted items.
        MarketPos.Data.PaymentMethod method = ResolveMethod(p, (PaymentKind)kind);

        var res = _sales.AddPayment((PaymentKind)kind, Long(p, "tutarKurus"), tendered,
            method?.Id, method?.Name, method?.BlocksRestricted ?? false,
            sebepId: OptionalLong(p, "sebepId"), hediyeKodu: OptionalString(p, "hediyeKodu"));
        // A rejected payment leaves the customer display unchanged, because ShowTotal is reached
        // only on success.
        if (!res.Ok) throw new BridgeException(res.Error);
        _peripherals.ShowTotal(_sales.Current.TotalCents);
        return CartState(res.Warning);
    }

    /// <summary>
    /// Closes the current sale. The order of the steps matters: nothing is saved unless the cart is
    /// non-empty, fully paid, passes fiscal basket validation and has been accepted by the fiscal
    /// device.
    /// </summary>
    private async Task<object> FinalizeSaleAsync(JsonElement p)
    {
        if (_sales.Current.Lines.Count == 0) throw new BridgeException("Sepet bos.");
        if (!_sales.Current.PaymentBalanced()) throw new BridgeException("Odeme tutari yetersiz.");

        // ValidateBasket reports a problem as a non-null message; null means the basket can be
        // sent.
        var basketError = _okc.ValidateBasket(_sales.Current);
        if (basketError != null)
            throw new BridgeException(basketError);

        // Yazarkasa fisi kesilemezse satis kaydedilmez (OkcService; kapaliysa fis no bos doner).
        var okcOutcome = await _okc.SendSaleAsync(_sales.Current, default);
        if (!okcOutcome.Ok) throw new BridgeException(okcOutcome.Error);

        // The applied rule discounts are copied before CompleteSale runs, so the list saved below
        // is the one that was in effect when the sale closed.
        var appliedRules = _sales.AppliedRuleDiscounts.ToList();
        SaleResult result = _sales.CompleteSale();
        if (!result.Ok) throw new BridgeException($"Satis tamamlanamadi: {result.Error}");

        // result.Ok was checked above, so Sale is expected to be set here.
        var sale = result.Sale!;
        _logger.LogInformation("Satis tamamlandi. Fis No {ReceiptNo}, tutar {TotalCents} kurus", sale.ReceiptNo, sale.TotalCents);
        _peripherals.ShowChange(sale.ChangeCents());

        // Saving the discount breakdown is best effort: the sale is already committed, so a
        // failure is only logged and the response stays successful.
        if (appliedRules.Count > 0)
        {
            try
            {
                _priceRules.SaveApplied(sale.Id, appliedRules);
            }
            catch (Exception error)
            {
                _logger.LogError(error, "Indirim dokumu yazilamadi. Fis {ReceiptNo}", sale.ReceiptNo);
            }
        }

        // Pazaryeri siparisi: "hazirlandi" bildirimi gonderilemezse satis tamamlanmis olarak uyariyla doner.
        string? deliveryFailure = await CompleteDeliveryOrderAsync(sale);
        // Combines the two warnings. For example, a sale warning "A" and a delivery failure "B"
        // give "A B"; with no sale warning the delivery message is used alone, and with no
        // delivery failure the sale warning is returned unchanged.
        string? saleWarning = deliveryFailure is null ? result.Warning
            : string.IsNullOrEmpty(result.Warning) ? deliveryFailure : result.Warning + " " + deliveryFailure;

        MarketPos.Services.PrintService.PrintResult? printResult = null;
        // Printing happens only when yazdir is the JSON literal true and a printer is configured;
        // otherwise printed is false and printError is null.
        if (p.TryGetProperty("yazdir", out var pr) && pr.ValueKind == JsonValueKind.True &&
            _printer.IsConfigured)
        {
            printResult = await PrintSaleReceiptAsync(sale);
        }

        return new
        {
            ok = true, mode = Mode(),
            receiptNo = sale.ReceiptNo,
            totalCents = sale.TotalCents,
            okcReceiptNo = okcOutcome.ReceiptNo,
            change = sale.ChangeCents(),
            printed = printResult is { Ok: true },
            warning = saleWarning,
            giftVoucher = result.GiftVoucher,
            printError = printResult is { Ok: false } ? printResult.Error : null
        };
    }

    /// <summary>
    /// If a marketplace delivery order is linked to this cart, marks it completed and sends the
    /// marketplace its invoice notification. Returns null on success or when there is nothing to
    /// do, and a warning text when a step fails.
    /// </summary>
    private async Task<string?> CompleteDeliveryOrderAsync(Sale completed)
    {
        // The linked order id is cleared before any lookup or remote call, so a later sale on this
        // terminal is never tied to the same order, even if this one fails.
        if (activeDeliveryOrderId is not { } orderId) return null;
        activeDeliveryOrderId = null;

        DeliveryOrder? order = _delivery.Find(orderId);
        if (order is null) return null;

        try
        {
            // The local status is updated first; if that throws, the marketplace is not contacted.
            _delivery.SetStatus(orderId, "tamamlandi", completed.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslimat siparisi {Order} tamamlanmis isaretlenemedi", orderId);
            return "Siparis durumu guncellenemedi: " + ex.Message;
        }

        // Only orders whose provider resolves to a configured TgoConnector are notified; other
        // providers end here with no warning.
        if (_connectors.Find(order.Provider) is not TgoConnector connector) return null;
        if (!connector.State.Configured) return null;

        try
        {
            long cargoCents = CargoCentsFromRaw(order);
            // The invoiced amount is the sale total plus the order's cargo charge, for example
            // 25000 + 1490 = 26490 kurus. The VAT figure is the sum of per-rate VAT built from the
            // sale lines and the sale discount.
            long invoiceCents = completed.TotalCents + cargoCents;
            await connector.InvoiceAsync(order.ExternalNo, invoiceCents,
                VatSummary.Build(completed.Lines.Select(l => (l.VatRate, l.LineTotalCents)), completed.DiscountCents)
                    .Sum(g => g.VatCents),
                null, null, default);
            _audit.Write("teslimat.hazirlandi", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                "delivery_order", orderId, null, order.ExternalNo + " — " + Money.Format(invoiceCents), null, null);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Teslimat hazirlandi bildirimi gonderilemedi: {Order}", order.ExternalNo);
            _audit.Write("teslimat.bildirimHatasi", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                "delivery_order", orderId, null, ex.Message, null, null);
            // A failed notification is logged and audited, and the message returned to the cashier
            // includes the exception text.
            return "Pazaryerine 'hazirlandi' bildirimi gonderilemedi — bu bildirim yapilmadan odeme alinmaz. Pazaryeri ekranindan tekrar deneyin. (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Reads the cargo charge from the order's stored raw JSON and converts it to kurus. An empty
    /// payload, a missing or non-numeric totalCargo, or unparseable JSON all yield 0.
    /// </summary>
    private long CargoCentsFromRaw(DeliveryOrder order)
    {
        if (string.IsNullOrWhiteSpace(order.RawJson)) return 0L;
        try
        {
            using var doc = JsonDocument.Parse(order.RawJson);
            // The amount is in currency units and is scaled by 100 with midpoint-away-from-zero
            // rounding: 12.345 becomes 1234.5 and rounds to 1235.
            if (doc.RootElement.TryGetProperty("totalCargo", out var cargo) && cargo.ValueKind == JsonValueKind.Number)
                return (long)Math.Round(cargo.GetDecimal() * 100m, MidpointRounding.AwayFromZero);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Teslimat siparisinin ham yaniti okunamadi: {Order}", order.ExternalNo);
        }
        return 0L;
    }

    /// <summary>
    /// Moves the current cart into parked storage under an optional label and returns the new id,
    /// the emptied cart state and the terminal's parked count.
    /// </summary>
    private object Park(JsonElement p)
    {
        if (_sales.Current.Lines.Count == 0) throw new BridgeException("Sepet bos.");
        string? label = OptionalString(p, "etiket");
        Sale snapshot = _sales.TakeForParking();
        long id = _parked.Park(snapshot, label);
        _logger.LogInformation("Satis bekletmeye alindi. Id {Id}, {LineCount} kalem, {Total} kurus", id, snapshot.Lines.Count, snapshot.TotalCents);
        return new { id, state = CartState(), parked = _parked.Count(_settings.TerminalId()) };
    }

    /// <summary>
    /// Lists this terminal's parked carts with the amount formatted as money and the park time
    /// shown as local HH:mm.
    /// </summary>
    private object ParkedList()
    {
        var list = _parked.List(_settings.TerminalId());
        return new
        {
            adet = list.Count,
            liste = list.Select(item => new
            {
                id = item.Id, etiket = item.Label, satirSayisi = item.LineCount,
                toplam = Money.Format(item.TotalCents), saat = item.ParkedAt.ToLocalTime().ToString("HH:mm")
            }).ToArray()
        };
    }

    /// <summary>
    /// Restores a parked cart. A non-empty current cart is parked first under the label "otomatik",
    /// so switching carts never discards lines.
    /// </summary>
    private object ResumeParked(long id)
    {
        if (_sales.Current.Lines.Count > 0) _parked.Park(_sales.TakeForParking(), "otomatik");
        // Resume is scoped by terminal id; an unknown id, or one belonging to another terminal,
        // gives null and is reported as not found.
        Sale sale = _parked.Resume(id, _settings.TerminalId())
            ?? throw new BridgeException("Bekletilen fis bulunamadi.");
        _sales.ResumeSale(sale);
        return new { state = CartState(), parked = _parked.Count(_settings.TerminalId()) };
    }

    /// <summary>
    /// Deletes a parked cart. A reason is required only when the "iptal" reason category is
    /// mandatory; any reason that is supplied must pass validation for that category.
    /// </summary>
    private object DiscardParked(long id, long? reasonId)
    {
        if (reasonId is null)
        {
            if (_sebeps.ZorunluMu("iptal")) throw new BridgeException("Iptal sebebi secilmeli.");
        }
        else
        {
            string? reasonError = _sebeps.Validate(reasonId.Value, "iptal");
            if (reasonError is not null) throw new BridgeException(reasonError);
        }

        // The audit entry and the deletion share one transaction, so either both are committed or
        // both are rolled back; the exception is rethrown after rollback.
        using var connection = _database.OpenConnection();
        using var tx = connection.BeginTransaction();
        try
        {
            _audit.Write("fis.iptal", _settings.TerminalId(), connection, null, null,
                "parked_sale", id, null, null, "Bekletilen fis silindi", reasonId);
            _parked.Discard(id, _settings.TerminalId(), connection);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        return ParkedList();
    }

    /// <summary>
    /// Looks up a product for a price display without touching the cart.
    /// </summary>
    private object PriceCheck(string barcode)
    {
        barcode = barcode.Trim();
        var format = _settings.ScaleBarcodeFormat();
        var scale  = ScaleBarcodeParser.TryParse(barcode, format);
        // A scale barcode is resolved only through its embedded product code. Any other input is
        // tried as a barcode first and then as a product code.
        Product? product = scale is not null
            ? _products.FindByCode(scale.ProductCode)
            : _products.FindByBarcode(barcode) ?? _products.FindByCode(barcode);

        if (product is null) throw new BridgeException("Urun bulunamadi: " + barcode);

        // teraziMi is true for every unit other than Piece. kod prefers the barcode and falls back
        // to the product code.
        return new
        {
            ad = product.Name,
            fiyat = Money.Format(product.PriceCents),
            birim = Quantity.UnitSuffix(product.Unit),
            teraziMi = product.Unit != Unit.Piece,
            vat = product.VatRate,
            stok = Quantity.Format(product.StockMilli, product.Unit),
            kod = product.Barcode ?? product.Code
        };
    }

    /// <summary>
    /// Loads a completed sale by receipt number on this terminal for refund entry, with the
    /// quantity that can still be refunded on each line.
    /// </summary>
    private object FindReceipt(long receiptNo)
    {
        Sale? sale = _saleStore.FindByReceiptNo(_settings.TerminalId(), receiptNo)
            ?? throw new BridgeException($"Fis bulunamadi: {receiptNo}");
        // Refund receipts cannot be refunded again.
        if (sale.Kind == SaleKind.Refund)
            throw new BridgeException("Bu bir iade fisi, iade edilemez.");

        // Both per-line and per-product refunded quantities are loaded and passed to
        // RefundedQuantityMilli, which decides how much has already been returned for each line.
        var refundedByLine = _saleStore.RefundedByLine(sale.Id);
        var legacyByProduct = _saleStore.RefundedQuantities(sale.Id);

        return new
        {
            fisNo = sale.ReceiptNo,
            tarih = sale.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            toplam = Money.Format(sale.TotalCents),
            kalemler = sale.Lines.Select((line, i) =>
            {
                long refundedMilli = RefundedQuantityMilli(line, refundedByLine, legacyByProduct);
                // For example, a line of 3000 milli with 1000 milli already refunded allows at
                // most 2000 milli.
                long max = line.QuantityMilli - refundedMilli;
                return new
                {
                    sira = i, urunId = line.ProductId, ad = line.Name,
                    miktarMilli = line.QuantityMilli, miktar = Quantity.Format(line.QuantityMilli, line.Unit),
                    fiyatKurus = line.UnitPriceCents, fiyat = Money.Format(line.UnitPriceCents),
                    toplamKurus = line.LineTotalCents, maliyetKurus = line.CostCents,
                    maxIadeMilli = max, maxIade = Quantity.Format(max, line.Unit)
                };
            }).ToArray()
        };
    }

    /// <summary>İade tutarını orijinal satışın ödemelerine sırayla dağıtır: puan → kredi kartı →
    /// veresiye → hediye çeki → nakit → acil nakit alımı → kredi notu → havale; ardından kalan
    /// ödemeler. Dağıtılamayan kalan varsa iade reddedilir.
    /// Dönüş: orijinal satış ödemelerine bağlı dağıtım.</summary>
    private static List<SaleRepository.RefundablePayment> DistributeRefund(
        IReadOnlyList<SaleRepository.RefundablePayment> refundable, long amount)
    {
        // These four kinds are visited first, in this order. Every remaining entry is offered
        // afterwards by the second loop.
        PaymentKind[] order =
        {
            PaymentKind.CreditCard, PaymentKind.OnAccount, PaymentKind.GiftVoucher,
            PaymentKind.Cash
        };
        var distribution = new List<SaleRepository.RefundablePayment>();
        // The used set stops an entry with the same kind, method and voucher from being taken
        // twice, both within a loop and between the two passes. A later entry with a duplicate key
        // is skipped even if some amount is still unallocated.
        var used = new HashSet<(PaymentKind Kind, long? MethodId, long? GiftVoucherId)>();
        long remaining = amount;
        foreach (var kind in order)
            foreach (var entry in refundable.Where(entry => entry.Kind == kind))
                Take(entry);
        // Worked example: for refundable cash 5000 and card 3000 with amount 6000, the card is
        // taken in full (3000) and then 3000 of the cash.
        foreach (var entry in refundable) Take(entry);
        // If the payments do not cover the amount, nothing is returned; the message states the
        // amount that could be covered, amount minus remaining.
        if (remaining > 0)
            throw new BridgeException(
                $"Bu fisten iade edilebilecek tutar {Money.Format(amount - remaining)}; kalan kisim daha once iade edilmis.");
        return distribution;

        void Take(SaleRepository.RefundablePayment entry)
        {
            var key = (entry.Kind, entry.MethodId, entry.GiftVoucherId);
            // Stops taking once remaining reaches zero, so no entry with a zero take is added.
            if (remaining <= 0 || !used.Add(key)) return;
            long take = Math.Min(entry.AmountCents, remaining);
            distribution.Add(entry with { AmountCents = take });
            remaining -= take;
        }
    }

    /// <summary>Bir iade kaleminin kümülatif maliyet dilimi: kalemde maliyet kaydı yoksa
    /// veya kalem miktarı sıfırsa null; aksi halde kalem maliyetinden kümülatif pay.</summary>
    private static long? AllocateRefundCost(SaleLine line, long refundQuantity,
        long alreadyRefundedQuantity, long alreadyRefundedCost)
    {
        // Both null cases mean no cost share can be computed. The zero-quantity check keeps a zero
        // divisor out of the share calculation.
        if (line.CostCents is not { } lineCost) return null;
        if (line.QuantityMilli == 0) return null;
        // The share is cumulative, based on what has already been refunded in quantity and cost,
        // so repeated partial refunds can be computed consistently against the line cost.
        return Allocation.CumulativeShare(lineCost, line.QuantityMilli,
            refundQuantity, alreadyRefundedQuantity, alreadyRefundedCost);
    }

    /// <summary>Indirimli orijinal satişta genel indirimi satış kalemlerine orantılı dağıtır;
    /// kalem kimliğine göre indirim payını döndürür.</summary>
    private static Dictionary<long, long> AllocateInvoiceDiscount(Sale original)
    {
        var allocations = new Dictionary<long, long>();
        // The discount is used as a magnitude, so a sale that stores it as a negative number is
        // handled the same as a positive one.
        long discount = Math.Abs(original.DiscountCents);
        if (discount <= 0) return allocations;

        // SortedDictionary keeps the VAT rates in ascending order, so rates and groupDiscounts
        // below stay aligned by index and the allocation is repeatable.
        var groups = new SortedDictionary<int, List<(long SaleLineId, long Amount)>>();
        long returnBase = 0;
        foreach (var line in original.Lines)
        {
            long amount = Math.Max(0L, Math.Abs(line.LineTotalCents));
            if (!groups.TryGetValue(line.VatRate, out var values))
            {
                groups[line.VatRate] = values = new();
            }
            values.Add((line.Id, amount));
            returnBase += amount;
        }
        if (returnBase <= 0) return allocations;

        // İndirim önce KDV gruplarına, sonra grup içindeki kalemlere orantılı dağıtılır.
        long eligibleDiscount = Math.Min(discount, returnBase);
        var rates = groups.Keys.ToList();
        var groupDiscounts = Allocation.Distribute(
            eligibleDiscount,
            rates.Select(rate => groups[rate].Select(x => x.Amount).ToList())
                .Select(x => x.Sum())
                .ToList());
        for (int i = 0; i < rates.Count; i++)
        {
            var lines = groups[rates[i]];
            var lineDiscounts = Allocation.Distribute(
                groupDiscounts[i],
                lines.Select(x => x.Amount).ToList());
            for (int j = 0; j < lines.Count; j++)
                allocations[lines[j].SaleLineId] = lineDiscounts[j];
        }
        return allocations;
    }

    /// <summary>
    /// Returns up to 500 queued label rows. The old price is shown only when the queue has one.
    /// </summary>
    private object PendingLabels()
    {
        var rows = _labelQueue.Pending(500);
        return new
        {
            adet = rows.Count,
            liste = rows.Select(row => new
            {
                urunId = row.Item1,
                ad = row.Item2,
                fiyat = Money.Format(row.Item3),
                eskiFiyat = row.Item4 is { } oldPrice ? Money.Format(oldPrice) : null
            }).ToArray()
        };
    }

    /// <summary>
    /// Maps a label format name to its template and printer format. Returns false for an unknown
    /// format, and for "barkod" when no printer is set under the route's printer setting key.
    /// </summary>
    private static bool TryResolveTemplate(string format, SettingsRepository settings,
        out LabelTemplate? template, out MarketPos.Hardware.Printing.LabelFormat labelFormat)
    {
        var route = MarketPos.Hardware.Printing.LabelOperationalMap.Resolve(format);
        if (route is null)
        {
            template = null;
            labelFormat = default;
            return false;
        }
        if (format == "barkod" && string.IsNullOrWhiteSpace(settings.Get(route.PrinterSettingKey)))
        {
            template = null;
            labelFormat = default;
            return false;
        }
        template = route.Template;
        labelFormat = route.Format;
        return true;
    }

    private async Task<object> PrintLabelViaTemplateAsync(long productId, string format,
        MarketPos.Hardware.Printing.LabelFormat labelFormat, LabelTemplate template)
    {
        Product product = _products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        // The route is resolved again from the format here, and the printer name is taken from its
        // setting key.
        var route = MarketPos.Hardware.Printing.LabelOperationalMap.Resolve(format);
        string? printerName = _settings.Get(route.PrinterSettingKey);
        if (string.IsNullOrWhiteSpace(printerName))
        {
            // The error message names the mini poster printer only for the two mini poster
            // formats; any other format gets the barcode printer message.
            bool miniPoster = format is "miniafis_a4" or "miniafis_a5";
            throw new BridgeException(miniPoster
                ? "Mini afis yazicisi tanimlanmamis (Ayarlar > Yazici > Mini afis)."
                : "Barkod yazicisi tanimlanmamis (Ayarlar > Yazici > Barkod).");
        }

        // Task.Run moves the printing call off the calling thread; the result is awaited before
        // auditing, so a failed print is not audited.
        var result = await Task.Run(() => _labelPrintOrchestrator.PrintQueued(product, labelFormat, template, printerName));
        if (!result.Ok) throw new BridgeException(result.Error);

        _audit.Write("etiket.bas", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "product", productId, null, null, "sablon:" + template.Id, null);
        return PendingLabels();
    }

    private async Task<object> PrintLabelViaCustomTemplateAsync(long productId, string sablonId)
    {
        Product product = _products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        var sablon = _labelTemplates.Get(sablonId) ?? throw new BridgeException("Sablon bulunamadi.");
        // Custom templates always use the mini poster printer setting, whatever the template is.
        string? printerName = _settings.Get("yazici.miniafis");
        if (string.IsNullOrWhiteSpace(printerName))
            throw new BridgeException("Mini afis yazicisi tanimlanmamis (Ayarlar > Yazici > Mini afis).");

        var result = await Task.Run(() => PrintQueuedLabel(product, sablon, printerName));
        if (!result.Ok) throw new BridgeException(result.Error);

        _audit.Write("etiket.bas", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "product", productId, null, null, "etiketSablon:" + sablonId, null);
        return PendingLabels();
    }

    /// <summary>
    /// Prints each pending label (at most 500) one at a time. A failure is recorded and the loop
    /// moves on, so one bad product does not stop the rest.
    /// </summary>
    private async Task<object> PrintAllPendingLabelsAsync()
    {
        var rows = _labelQueue.Pending(500);
        int printed = 0;
        var failed = new List<string>();
        foreach (var row in rows)
        {
            try
            {
                await PrintLabelAsync(row.Item1, null);
                printed++;
            }
            catch (Exception ex)
            {
                failed.Add(row.Item2 + ": " + ex.Message);
            }
        }
        return new
        {
            basilan = printed,
            hataliAdet = failed.Count,
            hatalar = failed.Take(5).ToArray(),
            bekleyen = PendingLabels()
        };
    }

    private async Task<object> OpenDrawerAsync()
    {
        // A missing permission produces a normal permission response instead of an exception.
        if (!CheckPermission("kasa")) return PermissionResponse("kasa");

        var result = await _printer.OpenDrawerAsync(default);
        if (!result.Ok) throw new BridgeException(result.Error);

        _audit.Write("kasa.ac", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, null, null, null);
        return new { ok = true };
    }

    private object MarkLabelPrinted(long productId)
    {
        // The print time is stored in UTC.
        _labelQueue.MarkPrinted(productId, DateTime.UtcNow);
        _audit.Write("etiket.bas", _settings.TerminalId(), null, null, "product", productId, null, null, null, null);
        return PendingLabels();
    }

    /// <summary>
    /// Reports the open shift for this terminal, or just acik = false when none is open.
    /// </summary>
    private object ShiftState()
    {
        Shift? shift = _shifts.Current(_settings.TerminalId());
        if (shift is null) return new { acik = false };
        return new
        {
            acik = true,
            id = shift.Id,
            kullanici = shift.UserName ?? "-",
            acilis = shift.OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            acilisKasasi = Money.Format(shift.OpeningCents)
        };
    }

    private object OpenShift(JsonElement p)
    {
        // Only one open shift per terminal is allowed. An opening amount of zero is accepted; a
        // negative one is rejected.
        if (_shifts.Current(_settings.TerminalId()) is not null)
            throw new BridgeException("Zaten acik bir vardiya var.");
        long opening = Long(p, "acilisKurus");
        if (opening < 0) throw new BridgeException("Acilis tutari negatif olamaz.");

        Shift shift = _shifts.Open(_settings.TerminalId(), opening, null, OptionalString(p, "kullanici"));
        _logger.LogInformation("Vardiya acildi. Id {Id}, acilis kasasi {Opening} kurus", shift.Id, opening);
        return ShiftState();
    }

    /// <summary>
    /// Lists the active cash denominations with value in kurus and display label.
    /// </summary>
    private object ShiftDenominations() =>
        _shifts.ActiveDenominations()
            .Select(d => new { degerKurus = d.ValueCents, etiket = d.Label })
            .ToArray();

}
