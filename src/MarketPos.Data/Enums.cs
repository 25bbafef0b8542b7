/*
 * Names two cost methods, stored as Last = 0 and Average = 1.
 */
using MarketPos.Domain;

namespace MarketPos.Data;

public enum CostMethod
{
    Last = 0,
    Average = 1,
}
