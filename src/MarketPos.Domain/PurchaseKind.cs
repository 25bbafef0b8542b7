/*
 * Two purchase document kinds, purchase or return; Purchase is the zero default.
 */
namespace MarketPos.Domain;

public enum PurchaseKind
{
    Purchase,
    Return,
}
