/*
 * Two party kinds, customer and supplier; Customer is the zero default.
 */
namespace MarketPos.Domain;

public enum PartyKind
{
    Customer,
    Supplier,
}
