/*
 * Three outcomes numbered Approve 0, Block 1 and Warn 2, whereas NegativeStockAction numbers Warn
 * before Block.
 */
namespace MarketPos.Services;

public enum CreditLimitAction
{
    Approve = 0,
    Block = 1,
    Warn = 2,
}
