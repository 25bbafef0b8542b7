using MarketPos.Domain;

namespace MarketPos.Hardware.Printing;

/// <summary>Etiket sablonu ogelerinin metnini etiket verisinden cikarir (ESC/POS ve PDF yolu ortak).</summary>
internal static class LabelFields
{
    /// <summary>
    /// "alan" ve "metin" ogelerinin yazisi; gosterilecek bir sey yoksa <c>null</c>.
    /// Metin degeri "@" ile basliyorsa yer tutucudur ve <paramref name="placeholder"/> ile cozulur.
    /// </summary>
    public static string? Text(LabelTemplateElement element, ShelfLabelPayload label, Func<string, string?>? placeholder) =>
        element.Tip switch
        {
            "alan" => element.Alan switch
            {
                "urun" => label.UrunAdi,
                "satis" => Money.FormatWithUnit(label.FiyatCents),
                "birimfiyat" => $"{Money.FormatWithUnit(label.BirimFiyatCents)}/{label.BirimEk}",
                "mensei" => label.Mensei is null ? null : "Mensei: " + label.Mensei,
                "barkod" => label.Barkod,
                _ => null,
            },
            "metin" => element.Deger is { } deger && deger.StartsWith('@') ? placeholder?.Invoke(deger) : element.Deger,
            _ => null,
        };

    /// <summary>Ogenin hizasi: "sol", "sag"; digerleri orta.</summary>
    public static BlockAlign Align(string? hiza) => hiza switch
    {
        "sol" => BlockAlign.Left,
        "sag" => BlockAlign.Right,
        _ => BlockAlign.Center,
    };
}
