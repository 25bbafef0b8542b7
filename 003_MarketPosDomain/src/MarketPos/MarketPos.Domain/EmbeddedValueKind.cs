namespace MarketPos.Domain;

public enum EmbeddedValueKind
{
    Weight,
    Price,
}
