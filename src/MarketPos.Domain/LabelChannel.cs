/*
 * Three label output channels; BarkodYazici is the enum's zero default value.
 */
namespace MarketPos.Domain;

public enum LabelChannel
{
    BarkodYazici,
    Termal,
    MiniAfis,
}
