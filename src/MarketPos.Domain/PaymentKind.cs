/*
 * Payment kinds carry explicit, non-consecutive numbers, so zero matches no named member.
 */
namespace MarketPos.Domain;

public enum PaymentKind
{
    Cash = 1,
    Cheque = 2,
    CreditCard = 3,
    MealCard = 7,
    Free = 8,
    Complimentary = 9,
    OnAccount = 10,
    GiftVoucher = 11,
}
