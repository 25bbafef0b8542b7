/*
 * Static helpers for PosBridge that turn domain records into the anonymous objects and receipt
 * models the bridge returns, and compute derived values such as weekly overtime, net line totals
 * and payment-kind checks. Each helper is a pure function of its argument, apart from the clock
 * reads in the shift helpers.
 */
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Hardware.Printing;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    // ============================================================ product import
    private static bool HasError(ProductImportService.ImportRow row) => row.Error != null;

    // ============================================================ cold chain
    private static object ColdPointDto(ColdPointStatus item) => new
    {
        id = item.Point.Id,
        name = item.Point.Name,
        range = ColdChain.Format(item.Point.MinX10) + " / " + ColdChain.Format(item.Point.MaxX10),
        minX10 = item.Point.MinX10,
        maxX10 = item.Point.MaxX10,
        last = item.Last == null ? null : ColdChain.Format(item.Last.CelsiusX10),
        lastAt = item.Last?.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
        inRange = item.Last?.InRange,
        todayCount = item.TodayCount,
        todayBreaches = item.TodayBreaches,
        noReadingToday = item.TodayCount == 0
    };

    // ============================================================ staff shifts
    private static object OpenShiftDto(StaffShift row) => new
    {
        userId = row.UserId,
        userName = row.UserName,
        startedAt = row.StartedAt.ToLocalTime().ToString("HH:mm"),
        duration = ShiftClockFormat((int)(DateTime.UtcNow - row.StartedAt).TotalMinutes)
    };

    /// <summary>
    /// Pairs a shift's user id with the name stored on that shift.
    /// </summary>
    private static (long UserId, string? UserName) ShiftUser(StaffShift shift) => (shift.UserId, shift.UserName);

    /// <summary>
    /// Key selector whose long result matches the IGrouping key type that OvertimeMinutes takes.
    /// </summary>
    private static long ShiftUserId(StaffShift shift) => shift.UserId;

    /// <summary>
    /// Assumes every shift in the group has ended, since EndedAt!.Value throws on a null end.
    /// Shifts are bucketed by the ISO week of their local start time, so a shift that starts late
    /// Sunday counts entirely toward that week.
    /// </summary>
    private static int OvertimeMinutes(IGrouping<long, StaffShift> person) => person
        .GroupBy(shift => WorkTime.StartOfIsoWeek(shift.StartedAt.ToLocalTime()))
        .Sum(week =>
        {
            // Each entry is one local calendar day's worked minutes after breaks, summed over that
            // day's shifts.
            var daily = week
                .GroupBy(shift => shift.StartedAt.ToLocalTime().Date)
                .Select(day => day.Sum(shift => WorkTime.Calculate(shift.StartedAt, shift.EndedAt!.Value, shift.BreakMinutes).WorkedMinutes))
                .ToList();
            // The week total goes in together with the daily breakdown, e.g. days [480, 540] give
            // total 1020 plus both entries. The per-week results are then summed across all weeks.
            return WorkTime.WeeklyOvertimeMinutesRounded(daily.Sum(), daily);
        });

    // ============================================================ json helpers
    private static IEnumerable<long> Numbers(IEnumerable<JsonElement> items) =>
        items.Where(item => item.ValueKind == JsonValueKind.Number).Select(item => item.GetInt64());

    // ============================================================ sms recipients
    private static bool IsPresent(Customer? customer) => customer != null;

    /// <summary>
    /// Both overloads return the same tuple shape, so plain customers and dated rows can feed one
    /// recipient list.
    /// </summary>
    private static (long? Id, string? Name, string? Phone, long BalanceCents, bool SmsConsent) Recipient(Customer customer) =>
        (customer.Id, customer.Name, customer.Phone, customer.BalanceCents, customer.SmsConsent);

    /// <summary>
    /// The date and count from the row are dropped.
    /// </summary>
    private static (long? Id, string? Name, string? Phone, long BalanceCents, bool SmsConsent) Recipient((Customer Customer, DateTime At, int Count) row) =>
        (row.Customer.Id, row.Customer.Name, row.Customer.Phone, row.Customer.BalanceCents, row.Customer.SmsConsent);

    // ============================================================ receipt
    private static long Change(SalePayment payment) => payment.TenderedCents!.Value - payment.AmountCents;

    /// <summary>
    /// Copies LineTotalCents as stored and does not subtract DiscountCents the way NetLineTotal
    /// does.
    /// </summary>
    private static ReceiptLine ToReceiptLine(SaleLine line) => new()
    {
        Ad = line.Name,
        MiktarMilli = line.QuantityMilli,
        Birim = line.Unit,
        BirimFiyatCents = line.UnitPriceCents,
        TutarCents = line.LineTotalCents,
        KdvOrani = line.VatRate
    };

    /// <summary>
    /// TenderedCents is copied as is and may be null.
    /// </summary>
    private static ReceiptPayment ToReceiptPayment(SalePayment payment) => new()
    {
        Tip = payment.Kind,
        TutarCents = payment.AmountCents,
        AlinanCents = payment.TenderedCents
    };

    private static bool IsCash(SalePayment payment) => payment.Kind == PaymentKind.Cash;

    /// <summary>
    /// Recomputes the total from unit price and milli-quantity instead of reading LineTotalCents,
    /// then subtracts the line discount.
    /// </summary>
    private static long NetLineTotal(SaleLine line) => Quantity.LineTotal(line.UnitPriceCents, line.QuantityMilli) - line.DiscountCents;

    /// <summary>
    /// Same kind test as IsCash, applied to refundable payments instead of sale payments.
    /// </summary>
    private static bool IsOnAccount(SaleRepository.RefundablePayment payment) => payment.Kind == PaymentKind.OnAccount;
}
