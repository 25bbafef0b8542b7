/*
 * Parses five built-in label templates from inline JSON once, on first use of the class, and
 * exposes them under the fixed keys "hazir-1" to "hazir-5". IsPresetId checks membership against
 * that same map. Each preset gives the paper size in millimetres, the margins and an ordered list
 * of items: fields, barcode, line, blank rows or literal text. Parsing runs in static field
 * initializers, so a JSON error in any one preset throws a TypeInitializationException on first
 * access to any member of the class.
 */
namespace MarketPos.Domain;

/// <summary>Hazır şablonlar: kullanıcı bunlarla başlar. Kod içinde tutuluyor (gömülü JSON dosyası değil).</summary>
public static class LabelTemplatePresets
{
    /// <summary>
    /// Every preset goes through this one parser call during type initialization, so it must not
    /// read fields of this class that are declared later.
    /// </summary>
    private static LabelTemplateDocument Doc(string json) => LabelTemplateSchema.Parse(json);

    /// <summary>Kimliğin hazır şablonlardan birine ait olup olmadığını döner.</summary>
    public static bool IsPresetId(string id) => All.ContainsKey(id);

    /// <summary>
    /// Tall 40x100 mm shelf label with 2 mm margins on every side, which leaves a 36x96 mm area.
    /// The name wraps, price and unit price use "kucult", and origin uses "kirp".
    /// </summary>
    public static readonly LabelTemplateDocument Hazir1RafStandart = Doc(
        """
        {
          "ad": "Raf etiketi — standart (40x100mm)",
          "bicim": "raf",
          "kagit": { "genislik_mm": 40, "yukseklik_mm": 100 },
          "kenar_mm": { "sol": 2, "ust": 2, "sag": 2, "alt": 2 },
          "ogeler": [
            { "tip": "alan", "alan": "urun", "hiza": "orta", "kalin": true, "buyuk": false, "tasma": "satir_kaydir" },
            { "tip": "alan", "alan": "satis", "hiza": "orta", "kalin": true, "buyuk": true, "tasma": "kucult" },
            { "tip": "alan", "alan": "birimfiyat", "hiza": "orta", "kalin": false, "buyuk": false, "tasma": "kucult" },
            { "tip": "alan", "alan": "mensei", "hiza": "orta", "kalin": false, "buyuk": false, "tasma": "kirp" },
            { "tip": "barkod", "alan": "barkod" }
          ]
        }
        """);

    /// <summary>
    /// Landscape 80x40 mm thermal label. Margins of 3 mm left and right and 2 mm top and bottom
    /// leave 74x36 mm. Name and price are aligned to opposite sides, and a "cizgi" item sits
    /// between them and the barcode.
    /// </summary>
    public static readonly LabelTemplateDocument Hazir2TermalFiyat = Doc(
        """
        {
          "ad": "Termal fiyat etiketi (80x40mm)",
          "bicim": "raf",
          "kagit": { "genislik_mm": 80, "yukseklik_mm": 40 },
          "kenar_mm": { "sol": 3, "ust": 2, "sag": 3, "alt": 2 },
          "ogeler": [
            { "tip": "alan", "alan": "urun", "hiza": "sol", "kalin": true, "buyuk": false, "tasma": "kirp" },
            { "tip": "alan", "alan": "satis", "hiza": "sag", "kalin": true, "buyuk": true, "tasma": "kucult" },
            { "tip": "cizgi" },
            { "tip": "barkod", "alan": "barkod" }
          ]
        }
        """);

    /// <summary>
    /// Continuous 58 mm roll: the paper object sets "surekli" to true and has no "yukseklik_mm", so
    /// this preset has no fixed height. Both name and price wrap instead of shrinking, within 58 −
    /// 2 − 2 = 54 mm.
    /// </summary>
    public static readonly LabelTemplateDocument Hazir3SurekliDar = Doc(
        """
        {
          "ad": "Sürekli rulo — dar raf (58mm)",
          "bicim": "raf",
          "kagit": { "genislik_mm": 58, "surekli": true },
          "kenar_mm": { "sol": 2, "ust": 2, "sag": 2, "alt": 2 },
          "ogeler": [
            { "tip": "alan", "alan": "urun", "hiza": "orta", "kalin": true, "buyuk": false, "tasma": "satir_kaydir" },
            { "tip": "alan", "alan": "satis", "hiza": "orta", "kalin": true, "buyuk": true, "tasma": "satir_kaydir" },
            { "tip": "alan", "alan": "mensei", "hiza": "orta", "kalin": false, "buyuk": false, "tasma": "kirp" },
            { "tip": "barkod", "alan": "barkod" }
          ]
        }
        """);

    /// <summary>
    /// The only preset with "bicim" set to "barkod". Margins of 3 mm all round on 80x45 mm leave
    /// 74x39 mm for the name, price and barcode.
    /// </summary>
    public static readonly LabelTemplateDocument Hazir4BarkodSade = Doc(
        """
        {
          "ad": "Barkod etiketi — sade (80x45mm)",
          "bicim": "barkod",
          "kagit": { "genislik_mm": 80, "yukseklik_mm": 45 },
          "kenar_mm": { "sol": 3, "ust": 3, "sag": 3, "alt": 3 },
          "ogeler": [
            { "tip": "alan", "alan": "urun", "hiza": "orta", "kalin": true, "buyuk": false, "tasma": "kirp" },
            { "tip": "alan", "alan": "satis", "hiza": "orta", "kalin": true, "buyuk": true, "tasma": "kucult" },
            { "tip": "barkod", "alan": "barkod" }
          ]
        }
        """);

    public static readonly LabelTemplateDocument Hazir5MiniAfisKampanya = Doc(
        """
        {
          "ad": "Mini afiş — kampanya (A5)",
          "bicim": "afis",
          "kagit": { "genislik_mm": 148, "yukseklik_mm": 210 },
          "kenar_mm": { "sol": 10, "ust": 10, "sag": 10, "alt": 10 },
          "ogeler": [
            { "tip": "alan", "alan": "urun", "hiza": "orta", "kalin": true, "buyuk": true, "tasma": "satir_kaydir" },
            { "tip": "bosluk", "satir": 2 },
            { "tip": "alan", "alan": "satis", "hiza": "orta", "kalin": true, "buyuk": true, "tasma": "satir_kaydir" },
            { "tip": "bosluk", "satir": 1 },
            { "tip": "alan", "alan": "mensei", "hiza": "orta", "kalin": false, "buyuk": false, "tasma": "kirp" },
            { "tip": "cizgi" },
            { "tip": "metin", "deger": "@magaza.ad", "hiza": "orta", "kalin": false, "buyuk": false, "tasma": "kirp" }
          ]
        }
        """);

    /// <summary>
    /// Static readonly fields initialize in textual order, so this map must stay below the five
    /// presets; placed above them, it would store null values. Lookups use the default
    /// case-sensitive string comparison, and IsPresetId inherits it. A null id makes ContainsKey
    /// throw ArgumentNullException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, LabelTemplateDocument> All =
        new Dictionary<string, LabelTemplateDocument> {
            ["hazir-1"] = Hazir1RafStandart,
            ["hazir-2"] = Hazir2TermalFiyat,
            ["hazir-3"] = Hazir3SurekliDar,
            ["hazir-4"] = Hazir4BarkodSade,
            ["hazir-5"] = Hazir5MiniAfisKampanya,
        };
}
