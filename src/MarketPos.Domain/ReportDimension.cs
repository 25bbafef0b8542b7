/*
 * Grouping dimensions for reports; None comes first and is the zero default.
 */
namespace MarketPos.Domain;

public enum ReportDimension
{
    None,
    Day,
    Hour,
    Weekday,
    Category,
    Product,
    PaymentMethod,
    User,
    Customer,
    Reason,
    Terminal,
}
