/*
 * Six campaign reasons; Normal comes first and is the zero default.
 */
namespace MarketPos.Domain;

public enum CampaignReason
{
    Normal,
    Opening,
    Transfer,
    Relocation,
    LineOfBusinessChange,
    Liquidation,
}
