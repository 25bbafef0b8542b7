/*
 * Three outcomes numbered Allow 0, Warn 1 and Block 2, whereas CreditLimitAction numbers Block
 * before Warn.
 */
namespace MarketPos.Services;

public enum NegativeStockAction
{
    Allow = 0,
    Warn = 1,
    Block = 2,
}
