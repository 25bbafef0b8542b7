/*
 * Holds the fixed action names written to audit rows, and maps the actions that need a reason to a
 * reason category.
 */
namespace MarketPos.Data;

/// <summary>
/// Denetim satırlarında sabit fiil adları.
/// </summary>
public static class AuditActions
{
    public const string PriceChange = "fiyat.degistir";
    public const string LineDiscount = "satir.indirim";
    public const string SaleDiscount = "fis.indirim";
    public const string LineRemove = "satir.sil";
    public const string SaleCancel = "fis.iptal";
    public const string SaleComplete = "fis.tamamla";
    public const string Refund = "iade";
    public const string DrawerOpen = "cekmece.ac";
    public const string AgeConfirm = "yas.onay";
    public const string RestrictionOverride = "kisit.gecersiz_kil";
    public const string ProductUpdate = "urun.guncelle";
    public const string LabelPrint = "etiket.bas";
    public const string Complimentary = "fis.ikram";

    /// <summary>Neden zorunlu fiiller için neden ipucu: indirim, iptal,
    /// ikram; diğer fiillerde null.</summary>
    public static string? RequiredReasonTip(string action) => action switch
    {
        SaleDiscount => "indirim",
        SaleCancel => "iptal",
        Refund => "iptal",
        Complimentary => "ikram",
        LineRemove => "iptal",
        _ => null,
    };
}
