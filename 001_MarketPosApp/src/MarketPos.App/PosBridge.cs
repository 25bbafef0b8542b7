using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using MarketPos.Services;
using Microsoft.Extensions.Logging;
using Product = MarketPos.Domain.Product;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private async Task<object> FinalizeSaleAsync(JsonElement data)
    {
        var appliedRules = cart.AppliedRuleDiscounts.ToList();
        var printReceipt = !data.TryGetProperty("yazdir", out var yazdir) || yazdir.ValueKind != JsonValueKind.False;

        var basketError = okc.ValidateBasket(cart.Current);
        if (basketError != null)
            throw new BridgeException(basketError);

        var (result, sale) = cart.Finalize();
        if (!result.Ok)
            throw new BridgeException(result.Error!);
        var warning = result.Warning;

        var cashCents = sale.Payments
            .Where(payment => payment.Method == PaymentMethod.Cash)
            .Sum(payment => payment.AmountCents);

        if (appliedRules.Count > 0)
        {
            try
            {
                ruleDiscounts.SaveApplied(sale.Id, appliedRules);
            }
            catch (Exception error)
            {
                bridgeLog.LogError(error, "Indirim dokumu yazilamadi. Fis {ReceiptNo}", sale.ReceiptNo);
            }
        }

        string? printError = null;
        var printed = false;
        if (printReceipt)
        {
            try
            {
                if (print.IsConfigured)
                {
                    var printResult = await PrintSaleReceiptAsync(sale);
                    printed = printResult.Ok;
                    printError = printResult.Error;
                }
            }
            catch (Exception error)
            {
                bridgeLog.LogWarning(error, "Fis basilamadi. Fis no {ReceiptNo}", sale.ReceiptNo);
                printError = error.Message;
            }
        }

        string? okcError = null;
        string? okcReceiptNo = null;
        if (okc.IsEnabled)
        {
            var outcome = await okc.SendSaleAsync(sale, default);
            okcError = outcome.Error;
            okcReceiptNo = outcome.ReceiptNo;
        }

        var delivery = await CompleteDeliveryOrderAsync(sale);

        return new
        {
            receiptNo = sale.ReceiptNo,
            totalCents = sale.TotalCents,
            total = Money.Format(sale.TotalCents),
            cashCents,
            cash = Money.Format(cashCents),
            printed,
            printError,
            okcReceiptNo,
            okcError,
            delivery,
            warning,
            cart = CartState(null),
        };
    }

    private async Task<object> PrintLabelAsync(long productId, string format)
    {
        if (TryResolveTemplate(format, settings, out var template, out var templateFormat))
            return await PrintLabelViaTemplateAsync(productId, format, templateFormat, template);

        var labelFormat = format switch
        {
            "afis" => LabelFormat.Poster,
            "barkod" => LabelFormat.Barcode,
            _ => LabelFormat.Shelf,
        };
        var shelfLabel = labelFormat == LabelFormat.Shelf;

        var product = products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        var lastChange = priceHistory.History(productId, 1).FirstOrDefault();
        var since = lastChange?.ValidFrom ?? DateTime.UtcNow;
        var shortShelfLife = product.ShelfLifeDays is > 0 and <= 30;
        var oldPrice = priceHistory.ReferencePrice(productId, since, shortShelfLife)
            ?? labelQueue.QueuedOldPrice(productId);

        var payload = print.BuildLabel(product, oldPrice, lastChange?.ValidFrom) with
        {
            GecerlilikTarihi = lastChange?.ValidFrom.ToLocalTime().ToString("dd.MM.yyyy"),
            Bicim = labelFormat,
            Barkod = labelFormat == LabelFormat.Barcode || settings.GetOrDefault("etiket.barkod", "1") == "1"
                ? product.Barcode
                : null,
        };
        var priceCents = product.PriceCents;

        var result = await print.PrintShelfLabelAsync(payload, default);
        if (!result.Ok)
            throw new BridgeException(result.Error!);

        auditLog.Write("etiket.bas", settings.TerminalId(), authentication.CurrentUserName,
            authentication.CurrentUserId, "product", productId, null, null, labelFormat.ToString(), null);

        if (shelfLabel && !labelQueue.MarkPrintedIf(productId, priceCents, DateTime.UtcNow))
        {
            bridgeLog.LogInformation(
                "Etiket basildi ama kuyruk satiri degismis (urun {Product}); fiyat yeniden degistigi icin yeni etiket kuyrukta kaldi.",
                productId);
        }
        return PendingLabels();
    }

    private LabelPrintOrchestrator.Result PrintQueuedLabel(Product product, LabelTemplateDocument sablon, string printerName)
        => labelPrinting.PrintQueued(product, sablon, printerName, printerNames.Resolve);

    private static int LoyaltyPointsOf(SaleLine line)
        => line.LoyaltyPoints * (int)(Math.Abs(line.QuantityMilli) / 1000L);

    private static long RefundedQuantityMilli(
        SaleLine line,
        Dictionary<long, (long, long, long)> refundedByLine,
        Dictionary<long, (long, long, long)> legacyByProduct)
        => (refundedByLine.TryGetValue(line.Id, out var byLine) ? byLine.Item1 : 0L)
           + (legacyByProduct.TryGetValue(line.ProductId, out var byProduct) ? byProduct.Item1 : 0L);

    private static object RefundLineRow(
        SaleLine line,
        int index,
        Dictionary<long, (long, long, long)> refundedByLine,
        Dictionary<long, (long, long, long)> legacyByProduct)
    {
        var refundedMilli = RefundedQuantityMilli(line, refundedByLine, legacyByProduct);
        return new
        {
            index,
            productId = line.ProductId,
            name = line.Name,
            unit = Quantity.UnitSuffix(line.Unit),
            weighed = line.Unit != default,
            quantityMilli = line.QuantityMilli,
            quantity = Quantity.Format(line.QuantityMilli, line.Unit),
            refundedMilli,
            remainingMilli = line.QuantityMilli - refundedMilli,
            unitPriceCents = line.UnitPriceCents,
            unitPrice = Money.Format(line.UnitPriceCents),
            lineTotal = Money.Format(line.LineTotalCents),
        };
    }

    private object StaffShiftSummaryRow(
        IGrouping<(long UserId, string Name), StaffShift> group,
        List<StaffShift> weekExtendedShifts,
        Dictionary<long, int> yearlyOvertime)
    {
        var userId = group.Key.UserId;
        var days = group
            .Select(shift => WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes))
            .ToList();
        var dailyMinutes = group.Select(shift => (
            shift.StartedAt.ToLocalTime().Date,
            WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes).WorkedMinutes));

        var weeks = weekExtendedShifts
            .Where(shift => shift.UserId == userId)
            .GroupBy(shift => WorkTime.StartOfIsoWeek(shift.StartedAt.ToLocalTime()))
            .Select(week =>
            {
                var perDay = week
                    .GroupBy(shift => shift.StartedAt.ToLocalTime().Date)
                    .Select(day => day.Sum(shift =>
                        WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes).WorkedMinutes))
                    .ToList();
                var overtime = WorkTime.WeeklyOvertimeMinutesRounded(perDay.Sum(), perDay);
                var hourlyRate = WorkTime.HourlyRateCents(staff.SalaryCentsAt(userId, week.Key));
                return (OvertimeMinutes: overtime, HourlyRateCents: hourlyRate);
            })
            .ToList();

        var overtimeMinutes = weeks.Sum(w => w.OvertimeMinutes);
        var overtimePay = WorkTime.OvertimePayCentsForPeriod(weeks.Select(w => (w.OvertimeMinutes, w.HourlyRateCents)));
        var currentHourlyRate = WorkTime.HourlyRateCents(staff.SalaryCents(userId));
        var workedMinutes = days.Sum(day => day.WorkedMinutes);
        var yearly = yearlyOvertime.GetValueOrDefault(userId);

        return new
        {
            userId,
            name = group.Key.Name,
            shiftCount = days.Count,
            worked = SureMetni(workedMinutes),
            workedMinutes,
            breakTime = SureMetni(days.Sum(day => day.BreakMinutes)),
            overtime = SureMetni(overtimeMinutes),
            overtimeMinutes,
            overtimePay = Money.Format(overtimePay),
            hourlyRate = Money.Format(currentHourlyRate),
            dailyLimitViolations = WorkTime.DailyLimitViolationDays(dailyMinutes),
            yearlyOvertime = SureMetni(yearly),
            yearlyOvertimePercent = WorkTime.YearlyOvertimeUsedPercent(yearly),
            yearlyOvertimeRemaining = SureMetni(WorkTime.RemainingYearlyOvertimeMinutes(yearly)),
            yearlyOvertimeExceeded = WorkTime.ExceedsYearlyOvertime(yearly),
        };
    }
}
