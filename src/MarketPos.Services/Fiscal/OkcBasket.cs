using MarketPos.Domain;

namespace MarketPos.Fiscal;

/// <summary>Yazarkasaya gonderilen sepet satiri; tutar satir iskontosu dusulmus haliyle.</summary>
public sealed record OkcBasketLine(string Name, Unit Unit, long QuantityMilli, long UnitPriceCents, long TotalCents,
    int SectionNo);

/// <summary>Sepetteki odeme.</summary>
public sealed record OkcBasketPayment(PaymentKind Kind, string? MethodName, long AmountCents);

/// <summary>Yazarkasaya gonderilen sepet: satirlar, fis alti iskonto ve odemeler.</summary>
public sealed record OkcBasket(IReadOnlyList<OkcBasketLine> Lines, long DiscountCents,
    IReadOnlyList<OkcBasketPayment> Payments)
{
    /// <summary>Fis toplami (satirlar eksi fis iskontosu).</summary>
    public long TotalCents => Lines.Sum(l => l.TotalCents) - DiscountCents;
}
