/*
 * Builds label-print and report rows for the bridge. PrintLabelAsync hands off to a template when
 * one resolves for the format. Otherwise it builds a payload from the product and its price
 * history, prints it, writes an audit entry and, for shelf labels, clears the queue row. The
 * static helpers shape refund lines, and StaffShiftSummaryRow folds one user's finished shifts
 * into totals, ISO-week overtime and yearly overtime figures.
 */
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
    /// <summary>
    /// A missing product or a failed print throws BridgeException, so the audit entry and queue
    /// update are skipped.
    /// </summary>
    private async Task<object> PrintLabelAsync(long productId, string format)
    {
        if (TryResolveTemplate(format, _settings, out var template, out var templateFormat))
            return await PrintLabelViaTemplateAsync(productId, format, templateFormat, template);

        // Any format other than "afis" or "barkod", including null, prints as a shelf label.
        var labelFormat = format switch
        {
            "afis" => LabelFormat.Poster,
            "barkod" => LabelFormat.Barcode,
            _ => LabelFormat.Shelf,
        };
        // Only shelf labels clear their queue row after printing.
        var shelfLabel = labelFormat == LabelFormat.Shelf;

        var product = _products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
        // The latest price change's ValidFrom sets the reference date; with no history the
        // reference date is the current time.
        var lastChange = _priceHistory.History(productId, 1).FirstOrDefault();
        var since = lastChange?.ValidFrom ?? DateTime.UtcNow;
        // Shelf life of 1 to 30 days counts as short; zero, negative or null does not.
        var shortShelfLife = product.ShelfLifeDays is > 0 and <= 30;
        // When history yields no reference price, the old price stored on the queued label is used
        // instead.
        var oldPrice = _priceHistory.ReferencePrice(productId, since, shortShelfLife)
            ?? _labelQueue.QueuedOldPrice(productId);

        // The with-expression overrides the builder's date, format and barcode. The barcode is
        // printed for barcode labels, or whenever "etiket.barkod" is "1", which is also the
        // default.
        var payload = _printer.BuildLabel(product, oldPrice, lastChange?.ValidFrom) with
        {
            GecerlilikTarihi = lastChange?.ValidFrom.ToLocalTime().ToString("dd.MM.yyyy"),
            Bicim = labelFormat,
            Barkod = labelFormat == LabelFormat.Barcode || _settings.GetOrDefault("etiket.barkod", "1") == "1"
                ? product.Barcode
                : null,
        };
        // Read from the same product snapshot the payload came from, so the queue row is matched
        // against the price actually printed.
        var priceCents = product.PriceCents;

        var result = await _printer.PrintShelfLabelAsync(payload, default);
        if (!result.Ok)
            throw new BridgeException(result.Error!);

        _audit.Write("etiket.bas", _settings.TerminalId(), _session.CurrentUserName,
            _session.CurrentUserId, "product", productId, null, null, labelFormat.ToString(), null);

        // A false result is only logged: the print succeeded, and the queue row is kept for the
        // newer price.
        if (shelfLabel && !_labelQueue.MarkPrintedIf(productId, priceCents, DateTime.UtcNow))
        {
            _logger.LogInformation(
                "Etiket basildi ama kuyruk satiri degismis (urun {Product}); fiyat yeniden degistigi icin yeni etiket kuyrukta kaldi.",
                productId);
        }
        // The caller receives the refreshed pending-label list rather than the print result.
        return PendingLabels();
    }

    /// <summary>
    /// Placeholders in the template are filled by _labelPlaceholders.Resolve.
    /// </summary>
    private LabelPrintOrchestrator.Result PrintQueuedLabel(Product product, LabelTemplateDocument sablon, string printerName)
        => _labelPrintOrchestrator.PrintQueued(product, sablon, printerName, _labelPlaceholders.Resolve);

    /// <summary>
    /// Negative return quantities earn the same points as sales. The integer division drops
    /// fractional units.
    /// </summary>
    private static int LoyaltyPointsOf(SaleLine line)
        => line.LoyaltyPoints * (int)(Math.Abs(line.QuantityMilli) / Quantity.Scale);

    /// <summary>
    /// Sums the first tuple item from the per-line and legacy per-product maps; a key absent from
    /// either map counts as 0.
    /// </summary>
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
        // The remaining quantity is the sold quantity minus everything already refunded.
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

    /// <summary>
    /// Every shift in the group must have EndedAt set, because .Value throws on an open shift.
    /// </summary>
    private object StaffShiftSummaryRow(
        IGrouping<(long UserId, string Name), StaffShift> group,
        List<StaffShift> weekExtendedShifts,
        Dictionary<long, int> yearlyOvertime)
    {
        var userId = group.Key.UserId;
        var days = group
            .Select(shift => WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes))
            .ToList();
        // Each shift becomes a (local date, worked minutes) pair, used to count days over the
        // daily limit.
        var dailyMinutes = group.Select(shift => (
            shift.StartedAt.ToLocalTime().Date,
            WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes).WorkedMinutes));

        // Weeks come from weekExtendedShifts rather than the group, so overtime is computed over
        // whole ISO weeks.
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
                // Each week's pay uses the salary at that week's start, while the displayed hourly
                // rate uses the current salary.
                var hourlyRate = WorkTime.HourlyRateCents(_payroll.SalaryCentsAt(userId, week.Key));
                return (OvertimeMinutes: overtime, HourlyRateCents: hourlyRate);
            })
            .ToList();

        var overtimeMinutes = weeks.Sum(w => w.OvertimeMinutes);
        var overtimePay = WorkTime.OvertimePayCentsForPeriod(weeks.Select(w => (w.OvertimeMinutes, w.HourlyRateCents)));
        var currentHourlyRate = WorkTime.HourlyRateCents(_payroll.SalaryCents(userId));
        var workedMinutes = days.Sum(day => day.WorkedMinutes);
        // A user without a yearly entry counts as 0 minutes.
        var yearly = yearlyOvertime.GetValueOrDefault(userId);

        return new
        {
            userId,
            name = group.Key.Name,
            shiftCount = days.Count,
            worked = ShiftClockFormat(workedMinutes),
            workedMinutes,
            breakTime = ShiftClockFormat(days.Sum(day => day.BreakMinutes)),
            overtime = ShiftClockFormat(overtimeMinutes),
            overtimeMinutes,
            overtimePay = Money.Format(overtimePay),
            hourlyRate = Money.Format(currentHourlyRate),
            dailyLimitViolations = WorkTime.DailyLimitViolationDays(dailyMinutes),
            yearlyOvertime = ShiftClockFormat(yearly),
            yearlyOvertimePercent = WorkTime.YearlyOvertimeUsedPercent(yearly),
            yearlyOvertimeRemaining = ShiftClockFormat(WorkTime.RemainingYearlyOvertimeMinutes(yearly)),
            yearlyOvertimeExceeded = WorkTime.ExceedsYearlyOvertime(yearly),
        };
    }
}
