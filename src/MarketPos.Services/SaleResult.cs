using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Sepet isleminin sonucu. <see cref="NeedsPermission"/> doluysa islem yapilmadi; arayuz
/// mudur onayi isteyip ayni cagriyi tekrarlar.
/// </summary>
public sealed record SaleResult(bool Ok, string? Error = null, string? Warning = null, string? NeedsPermission = null)
{
    /// <summary>Tamamlanan satis (yalniz <see cref="SaleService.CompleteSale"/>).</summary>
    public Sale? Sale { get; init; }

    /// <summary>Satista kullanilan hediye cekinin son hali (kalan bakiye icin).</summary>
    public GiftVoucher? GiftVoucher { get; init; }

    /// <summary>Yas kisitli urun eklenmedi; arayuz onay alip sepet.yasOnayi ile bu degerleri geri gonderir.</summary>
    public AgeConfirmationRequest? AgeConfirmation { get; init; }

    /// <summary>
    /// Ok with an optional warning; the action was carried out.
    /// </summary>
    public static SaleResult Success(string? warning = null) => new(true, Warning: warning);

    public static SaleResult Fail(string error) => new(false, error);

    /// <summary>
    /// Ok is false and NeedsPermission names the right, so the caller can get approval and repeat
    /// the same call.
    /// </summary>
    public static SaleResult Permission(string permission) =>
        new(false, "Bu islem icin yetki gerekli: " + Permissions.Describe(permission), NeedsPermission: permission);
}

/// <summary>Yas onayi bekleyen urun: <see cref="SaleService.ConfirmAgeAndAdd"/> parametreleri.</summary>
public sealed record AgeConfirmationRequest(long ProductId, string ProductName, long QuantityMilli, bool FromScale);

/// <summary>Sepet ozetleri (kopru sepet durumunu bunlarla okur).</summary>
public static class SaleExtensions
{
    /// <summary>Sepet dolu ve odenen toplam tutari karsiliyor.</summary>
    public static bool PaymentBalanced(this Sale sale) => sale.Lines.Count > 0 && sale.PaidCents >= sale.TotalCents;

    /// <summary>Para ustu: nakit odemelerde alinan ile fise yazilan tutar farki.</summary>
    public static long ChangeCents(this Sale sale) => sale.Payments
        .Where(payment => payment.Kind == PaymentKind.Cash && payment.TenderedCents is not null)
        .Sum(payment => Math.Max(0L, payment.TenderedCents!.Value - payment.AmountCents));
}
