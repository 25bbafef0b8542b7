/*
 * Fills label-template placeholders from store settings. The "@magaza." suffixes ad, adres,
 * telefon and kod read the matching "magaza.*" keys, and the "@ayar." suffixes fisalti8, fisalti9
 * and fisalti10 read "etiket.dipnot8/9/10". Any other prefix or suffix returns null, and prefix
 * matching is case-sensitive.
 */
using MarketPos.Data;

namespace MarketPos.Services;

/// <summary>
/// Etiket şablonundaki metin yer tutucularını (@magaza.ad, @ayar.fisalti8 ...) gerçek
/// değerle doldurur. Desteklemediği bir yer tutucu için null döner.
/// </summary>
public sealed class LabelPlaceholderResolver
{
    private readonly SettingsRepository _settings;

    public LabelPlaceholderResolver(SettingsRepository settings)
        => _settings = settings;

    public string? Resolve(string placeholder)
    {
        if (placeholder.StartsWith("@magaza.", StringComparison.Ordinal))
        {
            // "@magaza." is 8 characters long, so "@magaza.telefon" yields "telefon".
            var alan = placeholder[8..]; // "@magaza." sonrası
            return alan switch
            {
                "ad"      => _settings.Get("magaza.ad"),
                "adres"   => _settings.Get("magaza.adres"),
                "telefon" => _settings.Get("magaza.telefon"),
                "kod"     => _settings.Get("magaza.kod"),
                _         => null,
            };
        }

        if (placeholder.StartsWith("@ayar.", StringComparison.Ordinal))
        {
            // "@ayar." is 6 characters long, so "@ayar.fisalti9" yields "fisalti9", which reads
            // the "etiket.dipnot9" setting.
            var alan = placeholder[6..]; // "@ayar." sonrası
            return alan switch
            {
                "fisalti8"  => _settings.Get("etiket.dipnot8"),
                "fisalti9"  => _settings.Get("etiket.dipnot9"),
                "fisalti10" => _settings.Get("etiket.dipnot10"),
                _           => null,
            };
        }

        return null; // taninmayan on ek
    }
}
