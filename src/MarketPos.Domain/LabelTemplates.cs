/*
 * Defines fixed page formats as LabelTemplate records with an id, a display name, an output
 * channel and a size in millimetres. The sizes match the JSON presets in LabelTemplatePresets,
 * though the ids differ.
 */
namespace MarketPos.Domain;

public static class LabelTemplates
{
    public static readonly LabelTemplate Roll40x100 = new(
        Id: "raf_40x100",
        Name: "Raf etiketi rulosu 40x100mm",
        Channel: LabelChannel.BarkodYazici,
        WidthMm: 40,
        HeightMm: 100);

    public static readonly LabelTemplate ThermalCut80x40 = new(
        Id: "termal_80x40",
        Name: "80mm termalden kesme 80x40mm",
        Channel: LabelChannel.Termal,
        WidthMm: 80,
        HeightMm: 40);

    /// <summary>
    /// HeightMm is null, so consumers must handle a missing page length.
    /// </summary>
    public static readonly LabelTemplate ThermalContinuous58 = new(
        Id: "termal_58_surekli",
        Name: "58mm sürekli termal rulo",
        Channel: LabelChannel.Termal,
        WidthMm: 58,
        HeightMm: null);

    public static readonly LabelTemplate Barcode80x45 = new(
        Id: "barkod_80x45",
        Name: "Ürün barkod etiketi 80x45mm (yatay)",
        Channel: LabelChannel.BarkodYazici,
        WidthMm: 80,
        HeightMm: 45);

    /// <summary>
    /// Must follow the four fields it references. MiniAfisA5 and MiniAfisA4 are not in this list,
    /// so code that iterates All never sees them.
    /// </summary>
    public static readonly IReadOnlyList<LabelTemplate> All = [Roll40x100, ThermalCut80x40, ThermalContinuous58, Barcode80x45];

    /// <summary>Mini afiş A5 şablonu.</summary>
    public static readonly LabelTemplate MiniAfisA5 = new(
        Id: "mini_afis_a5",
        Name: "Mini afiş A5",
        Channel: LabelChannel.MiniAfis,
        WidthMm: 148,
        HeightMm: 210);

    /// <summary>Mini afiş A4 varyantı.</summary>
    public static readonly LabelTemplate MiniAfisA4 = new(
        Id: "mini_afis_a4",
        Name: "Mini afiş A4",
        Channel: LabelChannel.MiniAfis,
        WidthMm: 210,
        HeightMm: 297);
}
