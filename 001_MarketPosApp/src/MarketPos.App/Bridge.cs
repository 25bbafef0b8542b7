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

    private object AddPayment(JsonElement p)
    {
        int kind = Int(p, "odemeTipi");
        if (!Enum.IsDefined(typeof(PaymentKind), kind))
            throw new BridgeException("Gecersiz odeme tipi.");

        long? tendered = p.TryGetProperty("alinanKurus", out var el) && el.ValueKind == JsonValueKind.Number
            ? el.GetInt64() : null;

        MarketPos.Data.PaymentMethod method = ResolveMethod(p, (PaymentKind)kind);

        var res = bzz.AddPayment((PaymentKind)kind, Long(p, "tutarKurus"), tendered,
            method?.Id, method?.Name, method?.BlocksRestricted ?? false,
            sebepId: OptionalLong(p, "sebepId"), hediyeKodu: OptionalString(p, "hediyeKodu"));
        if (!res.Ok) throw new BridgeException(res.Error);
        return CartState(res.Warning);
    }

    private async Task<object> FinalizeSaleAsync(JsonElement p)
    {
        if (bzz.Current.Lines.Count == 0) throw new BridgeException("Sepet bos.");
        if (!bzz.Current.PaymentBalanced()) throw new BridgeException("Odeme tutari yetersiz.");

        SaleResult result = bzz.CompleteSale();
        if (!result.Ok) throw new BridgeException($"Satis tamamlanamadi: {result.Error}");

        var sale = result.Sale!;
        cci.LogInformation("Satis tamamlandi. Fis No {ReceiptNo}, tutar {TotalCents} kurus", sale.ReceiptNo, sale.TotalCents);

        // Pazaryeri siparisi: "hazirlandi" bildirimi gonderilemezse odeme alinmaz.
        string? deliveryFailure = await CompleteDeliveryOrderAsync(sale);
        if (deliveryFailure is not null) throw new BridgeException(deliveryFailure);

        MarketPos.Services.PrintService.PrintResult? printResult = null;
        if (p.TryGetProperty("yazdir", out var pr) && pr.ValueKind == JsonValueKind.True &&
            cao.IsEnabled)
        {
            printResult = await PrintSaleReceiptAsync(sale);
        }

        return new
        {
            ok = true, mode = Mode(),
            receiptNo = sale.ReceiptNo,
            totalCents = sale.TotalCents,
            change = bzz.Current.ChangeCents(),
            printed = printResult is { Ok: true },
            warning = result.Warning,
            giftVoucher = result.GiftVoucher,
            printError = printResult is { Ok: false } ? printResult.Error : null
        };
    }

    private async Task<string?> CompleteDeliveryOrderAsync(Sale completed)
    {
        if (activeDeliveryOrderId is not { } orderId) return null;
        activeDeliveryOrderId = null;

        DeliveryOrder? order = cbw.Find(orderId);
        if (order is null) return null;

        try
        {
            cbw.SetStatus(orderId, "tamamlandi", completed.Id);
        }
        catch (Exception ex)
        {
            cci.LogError(ex, "Teslimat siparisi {Order} tamamlanmis isaretlenemedi", orderId);
            return "Siparis durumu guncellenemedi: " + ex.Message;
        }

        if (cbx.Find(order.Provider) is not TgoConnector connector) return null;
        if (!connector.State.Configured) return null;

        try
        {
            long cargoCents = CargoCentsFromRaw(order);
            long invoiceCents = completed.TotalCents + cargoCents;
            await connector.InvoiceAsync(order.ExternalNo, invoiceCents,
                VatSummary.Build(completed.Lines.Select(l => (l.VatRate, l.LineTotalCents)), completed.DiscountCents)
                    .Sum(g => g.VatCents),
                null, null, default);
            ccf.Write("teslimat.hazirlandi", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId,
                "delivery_order", orderId, null, order.ExternalNo + " — " + Money.Format(invoiceCents), null, null);
            return null;
        }
        catch (Exception ex)
        {
            cci.LogError(ex, "Teslimat hazirlandi bildirimi gonderilemedi: {Order}", order.ExternalNo);
            ccf.Write("teslimat.bildirimHatasi", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId,
                "delivery_order", orderId, null, ex.Message, null, null);
            return "Pazaryerine 'hazirlandi' bildirimi gonderilemedi — bu bildirim yapilmadan odeme alinmaz. Pazaryeri ekranindan tekrar deneyin. (" + ex.Message + ")";
        }
    }

    private long CargoCentsFromRaw(DeliveryOrder order)
    {
        if (string.IsNullOrWhiteSpace(order.RawJson)) return 0L;
        try
        {
            using var doc = JsonDocument.Parse(order.RawJson);
            if (doc.RootElement.TryGetProperty("totalCargo", out var cargo) && cargo.ValueKind == JsonValueKind.Number)
                return (long)Math.Round(cargo.GetDecimal() * 100m, MidpointRounding.AwayFromZero);
        }
        catch (JsonException ex)
        {
            cci.LogWarning(ex, "Teslimat siparisinin ham yaniti okunamadi: {Order}", order.ExternalNo);
        }
        return 0L;
    }

    private object Park(JsonElement p)
    {
        if (bzz.Current.Lines.Count == 0) throw new BridgeException("Sepet bos.");
        string? label = OptionalString(p, "etiket");
        Sale snapshot = bzz.TakeForParking();
        long id = cae.Park(snapshot, label);
        cci.LogInformation("Satis bekletmeye alindi. Id {Id}, {LineCount} kalem, {Total} kurus", id, snapshot.Lines.Count, snapshot.TotalCents);
        return new { id, state = CartState(), parked = cae.Count(cad.TerminalId()) };
    }

    private object ParkedList()
    {
        var list = cae.List(cad.TerminalId());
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

    private object ResumeParked(long id)
    {
        if (bzz.Current.Lines.Count > 0) cae.Park(bzz.TakeForParking(), "otomatik");
        Sale sale = cae.Resume(id, cad.TerminalId())
            ?? throw new BridgeException("Bekletilen fis bulunamadi.");
        bzz.ResumeSale(sale);
        return new { state = CartState(), parked = cae.Count(cad.TerminalId()) };
    }

    private object DiscardParked(long id, long? reasonId)
    {
        if (reasonId is null)
        {
            if (ccg.ZorunluMu("iptal")) throw new BridgeException("Iptal sebebi secilmeli.");
        }
        else
        {
            string? reasonError = ccg.Validate(reasonId.Value, "iptal");
            if (reasonError is not null) throw new BridgeException(reasonError);
        }

        using var connection = ccb.OpenConnection();
        using var tx = connection.BeginTransaction();
        try
        {
            ccf.Write("fis.iptal", cad.TerminalId(), connection, null, null,
                "parked_sale", id, null, null, "Bekletilen fis silindi", reasonId);
            cae.Discard(id, cad.TerminalId(), connection);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        return ParkedList();
    }

    private object PriceCheck(string barcode)
    {
        barcode = barcode.Trim();
        var format = cad.ScaleBarcodeFormat();
        var scale  = ScaleBarcodeParser.TryParse(barcode, format);
        Product? product = scale is not null
            ? cab.FindByCode(scale.ProductCode)
            : cab.FindByBarcode(barcode) ?? cab.FindByCode(barcode);

        if (product is null) throw new BridgeException("Urun bulunamadi: " + barcode);

        return new
        {
            ad = product.Name,
            fiyat = Money.Format(product.PriceCents),
            birim = Quantity.UnitSuffix(product.Unit),
            teraziMi = product.Unit != ProductUnit.PIECE,
            vat = product.VatRate,
            stok = Quantity.Format(product.StockMilli, product.Unit),
            kod = product.Barcode ?? product.Code
        };
    }

    private object FindReceipt(long receiptNo)
    {
        Sale? sale = caa.FindByReceiptNo(cad.TerminalId(), receiptNo)
            ?? throw new BridgeException($"Fis bulunamadi: {receiptNo}");
        if (sale.Kind == SaleKind.RETURN)
            throw new BridgeException("Bu bir iade fisi, iade edilemez.");

        var refundedByLine = caa.RefundedByLine(sale.Id);
        var legacyByProduct = caa.RefundedQuantities(sale.Id);

        return new
        {
            fisNo = sale.ReceiptNo,
            tarih = sale.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            toplam = Money.Format(sale.TotalCents),
            kalemler = sale.Lines.Select((line, i) =>
            {
                long now = refundedByLine.GetValueOrDefault(line.Id,
                    legacyByProduct.GetValueOrDefault(line.ProductId, 0L));
                long max = line.QuantityMilli - now;
                return new
                {
                    sira = i, urunId = line.ProductId, ad = line.NameSnapshot,
                    miktarMilli = line.QuantityMilli, miktar = Quantity.Format(line.QuantityMilli, line.Unit),
                    fiyatKurus = line.PriceCents, fiyat = Money.Format(line.PriceCents),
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
        PaymentKind[] order =
        {
            PaymentKind.POINTS, PaymentKind.CRED_CARD, PaymentKind.DEBT, PaymentKind.GIFT_CARD,
            PaymentKind.CASH, PaymentKind.EMERGENCY_CASH, PaymentKind.CREDIT_NOTE,
            PaymentKind.BANK_TRANSFER
        };
        var distribution = new List<SaleRepository.RefundablePayment>();
        var used = new HashSet<(PaymentKind Kind, long? MethodId, long? MethodPayment)>();
        long remaining = amount;
        foreach (var kind in order)
            foreach (var entry in refundable.Where(entry => entry.Kind == kind))
                Take(entry);
        foreach (var entry in refundable) Take(entry);
        if (remaining > 0)
            throw new BridgeException(
                $"Bu fisten iade edilebilecek tutar {Money.Format(amount - remaining)}; kalan kisim daha once iade edilmis.");
        return distribution;

        void Take(SaleRepository.RefundablePayment entry)
        {
            var key = (entry.Kind, entry.MethodId, entry.MethodPayment);
            if (remaining <= 0 || !used.Add(key)) return;
            long take = Math.Min(entry.Amount, remaining);
            distribution.Add(entry with { Amount = take });
            remaining -= take;
        }
    }

    /// <summary>Bir iade kaleminin kümülatif maliyet dilimi: kalemde maliyet kaydı yoksa
    /// veya kalem miktarı sıfırsa null; aksi halde kalem maliyetinden kümülatif pay.</summary>
    private static long? AllocateRefundCost(SaleLine line, long refundQuantity,
        long alreadyRefundedQuantity, long alreadyRefundedCost)
    {
        if (line.CostCents is not { } lineCost) return null;
        if (line.QuantityMilli == 0) return null;
        return Allocation.CumulativeShare(lineCost, line.QuantityMilli,
            refundQuantity, alreadyRefundedQuantity, alreadyRefundedCost);
    }

    /// <summary>Indirimli orijinal satişta genel indirimi satış kalemlerine orantılı dağıtır;
    /// kalem kimliğine göre indirim payını döndürür.</summary>
    private static Dictionary<long, long> AllocateInvoiceDiscount(Sale original)
    {
        var allocations = new Dictionary<long, long>();
        long discount = Math.Abs(original.DiscountCents);
        if (discount <= 0) return allocations;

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
            rates.Select(rate => (IReadOnlyList<long>)groups[rate].Select(x => x.Amount).ToList())
                .Select(x => x.Sum())
                .ToList());
        for (int i = 0; i < rates.Count; i++)
        {
            var lines = groups[rates[i]];
            var lineDiscounts = Allocation.Distribute(
                groupDiscounts[i],
                (IReadOnlyList<long>)lines.Select(x => x.Amount).ToList());
            for (int j = 0; j < lines.Count; j++)
                allocations[lines[j].SaleLineId] = lineDiscounts[j];
        }
        return allocations;
    }

    private object PendingLabels()
    {
        var rows = cam.Pending(500);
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
        Product product = cab.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        var route = MarketPos.Hardware.Printing.LabelOperationalMap.Resolve(format);
        string? printerName = cad.Get(route.PrinterSettingKey);
        if (string.IsNullOrWhiteSpace(printerName))
        {
            bool miniPoster = format is "miniafis_a4" or "miniafis_a5";
            throw new BridgeException(miniPoster
                ? "Mini afis yazicisi tanimlanmamis (Ayarlar > Yazici > Mini afis)."
                : "Barkod yazicisi tanimlanmamis (Ayarlar > Yazici > Barkod).");
        }

        var result = await Task.Run(() => cap.PrintQueued(product, labelFormat, template, printerName));
        if (!result.Ok) throw new BridgeException(result.Error);

        ccf.Write("etiket.bas", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId,
            "product", productId, null, null, "sablon:" + template.Id, null);
        return PendingLabels();
    }

    private async Task<object> PrintLabelViaCustomTemplateAsync(long productId, string sablonId)
    {
        Product product = cab.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        var sablon = cbg.Get(sablonId) ?? throw new BridgeException("Sablon bulunamadi.");
        string? printerName = cad.Get("yazici.miniafis");
        if (string.IsNullOrWhiteSpace(printerName))
            throw new BridgeException("Mini afis yazicisi tanimlanmamis (Ayarlar > Yazici > Mini afis).");

        var result = await Task.Run(() => cap.PrintQueued(product, sablon, printerName));
        if (!result.Ok) throw new BridgeException(result.Error);

        ccf.Write("etiket.bas", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId,
            "product", productId, null, null, "etiketSablon:" + sablonId, null);
        return PendingLabels();
    }

    private async Task<object> PrintAllPendingLabelsAsync()
    {
        var rows = cam.Pending(500);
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
        if (!CheckPermission("kasa")) return PermissionResponse("kasa");

        var result = await cao.OpenDrawerAsync(default);
        if (!result.Ok) throw new BridgeException(result.Error);

        ccf.Write("kasa.ac", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId,
            null, null, null, null, null, null);
        return new { ok = true };
    }

    private object MarkLabelPrinted(long productId)
    {
        cam.MarkPrinted(productId, DateTime.UtcNow);
        ccf.Write("etiket.bas", cad.TerminalId(), null, null, "product", productId, null, null, null, null);
        return PendingLabels();
    }

    private object ShiftState()
    {
        Shift? shift = caf.Current(cad.TerminalId());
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
        if (caf.Current(cad.TerminalId()) is not null)
            throw new BridgeException("Zaten acik bir vardiya var.");
        long opening = Long(p, "acilisKurus");
        if (opening < 0) throw new BridgeException("Acilis tutari negatif olamaz.");

        Shift shift = caf.Open(cad.TerminalId(), opening, null, OptionalString(p, "kullanici"));
        cci.LogInformation("Vardiya acildi. Id {Id}, acilis kasasi {Opening} kurus", shift.Id, opening);
        return ShiftState();
    }

    private object ShiftDenominations() =>
        caf.ActiveDenominations()
            .Select(d => new { degerKurus = d.ValueCents, etiket = d.Label })
            .ToArray();

}
