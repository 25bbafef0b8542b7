namespace MarketPos.Domain;

/// <summary>
/// Values are explicit, so reordering members keeps each number, but renumbering one changes what
/// any stored integer means.
/// </summary>
public enum RuleKind
{
    Percent = 0,     // % off
    Amount = 1,      // fixed discount money off
    FixedPrice = 2,  // product price override
    BuyXPayY = 3,    // buy X pay Y
}

public enum RuleScope
{
    All = 0,
    Group = 1,
    Region = 2,
    City = 3,
    Format = 4,   // store format
    Store = 5,
}

public enum RuleTarget
{
    Product = 0,
    Category = 1,
    All = 2,      // every line of the sale
}

public enum Unit
{
    Piece = 0,
    Kilogram = 1,
    Litre = 2,
    Metre = 3,
}

public enum SaleStatus
{
    Open = 0,
    Completed = 1,
    Cancelled = 2,
    Parked = 3,
}

public enum SaleKind
{
    Sale = 0,
    Refund = 1,
}

public enum UserRole
{
    Cashier = 0,
    Manager = 1,
}
