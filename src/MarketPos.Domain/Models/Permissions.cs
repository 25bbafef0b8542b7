/*
 * Defines the string keys for sensitive actions that AppUser.Can looks up in a user's Granted
 * list, along with the full key set, a default cashier set and a readable label for each key.
 * Managers pass every check, so these keys only limit cashiers.
 */
namespace MarketPos.Domain;

/// <summary>Hassas işlemler: yönetici her zaman, kasiyer ancak bu listede yetkilendirildiyse.</summary>
public static class Permissions
{
    public const string PriceOverride = "fiyat";
    public const string Discount = "indirim";
    public const string LineRemove = "satir_sil";
    public const string SaleCancel = "fis_iptal";
    public const string Refund = "iade";
    public const string CashDrawer = "kasa";
    public const string Shift = "vardiya";
    public const string Reports = "rapor";
    public const string ProductEdit = "urun";
    public const string UserAdmin = "kullanici";
    public const string CreditLimitOverride = "limit_asimi";

    /// <summary>
    /// All eleven keys above, in declaration order.
    /// </summary>
    public static readonly string[] All =
        [PriceOverride, Discount, LineRemove, SaleCancel, Refund, CashDrawer, Shift, Reports, ProductEdit, UserAdmin, CreditLimitOverride];

    /// <summary>
    /// A cashier's starter set: line removal, receipt cancel and cash drawer only.
    /// </summary>
    public static readonly string[] CashierDefaults = [LineRemove, SaleCancel, CashDrawer];

    /// <summary>
    /// An unknown key falls through and is returned unchanged, e.g. "xyz" gives "xyz".
    /// </summary>
    public static string Describe(string permission) => permission switch
    {
        PriceOverride => "fiyat degistirme",
        Discount => "indirim uygulama",
        LineRemove => "satir silme",
        SaleCancel => "fis iptali",
        Refund => "iade",
        CashDrawer => "kasa islemi",
        Shift => "vardiya islemi",
        Reports => "rapor goruntuleme",
        ProductEdit => "urun duzenleme",
        UserAdmin => "kullanici yonetimi",
        CreditLimitOverride => "veresiye limit asimi",
        _ => permission,
    };
}
