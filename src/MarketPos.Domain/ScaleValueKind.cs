/*
 * Scale value kinds, weight or price; Weight is the zero default.
 */
namespace MarketPos.Domain;

public enum ScaleValueKind
{
    Weight,
    Price,
}
