using MarketPos.Domain;

namespace MarketPos.Hardware.Printing;

/// <summary>
/// Etiket bicimi adindan, sabit boyutlu sablonla kendi yazicisina giden yolu bulur.
/// "barkod" barkod yazicisina, "miniafis_a4"/"miniafis_a5" mini afis yazicisina gider;
/// "raf" ve "afis" bu yolda degildir (fis yazicisindan ESC/POS ile basilir).
/// </summary>
public static class LabelOperationalMap
{
    /// <summary>
    /// Any other format, including "raf" and "afis", yields null and is left to the ESC/POS path.
    /// Both mini poster sizes share one printer setting and differ only in template.
    /// </summary>
    public static LabelRoute? Resolve(string format) => format switch
    {
        "barkod" => new LabelRoute("yazici.etiketbarkod", LabelTemplates.Barcode80x45, LabelFormat.Barcode),
        "miniafis_a4" => new LabelRoute("yazici.miniafis", LabelTemplates.MiniAfisA4, LabelFormat.Poster),
        "miniafis_a5" => new LabelRoute("yazici.miniafis", LabelTemplates.MiniAfisA5, LabelFormat.Poster),
        _ => null,
    };
}

/// <summary>Bir etiket biciminin yazici ayari, sablonu ve bicimi.</summary>
public sealed record LabelRoute(string PrinterSettingKey, LabelTemplate Template, LabelFormat Format);
