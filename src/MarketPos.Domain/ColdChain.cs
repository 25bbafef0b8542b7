using System.Globalization;

namespace MarketPos.Domain;

/// <summary>
/// Soguk zincir sicaklik kontrolu - SAF mantik. Sicakliklar santigrad*10 tam sayi olarak
/// tutulur (or: 4.3 -> 43). Desteklenen okuma araligi -400..+400 (-40.0C ile +40.0C).
/// </summary>
public static class ColdChain
{
    /// <summary>
    /// Bounds are inclusive. The deep-freezer preset uses this as its minimum, so in practice only
    /// its -18.0C ceiling is checked.
    /// </summary>
    public const int MinCelsiusX10 = -400; // -40.0C
    public const int MaxCelsiusX10 = 400;  //  +40.0C

    /// <summary>Olculen sicaklik [min..max] araligina duserse true (sinirlar dahil).</summary>
    public static bool InRange(int celsiusX10, int minX10, int maxX10) =>
        celsiusX10 >= minX10 && celsiusX10 <= maxX10;

    /// <summary>Araligin disina tasma miktari (asagi tasmada negatif, yukari tasmada pozitif,
    /// aralik icindeyse 0).</summary>
    public static int Deviation(int celsiusX10, int minX10, int maxX10)
    {
        // Returns the distance past the nearest bound. With range 0..40, a reading of -15 gives
        // -15 and 52 gives 12.
        if (celsiusX10 < minX10) return celsiusX10 - minX10; // negatif sonuc = asagi tasma
        if (celsiusX10 > maxX10) return celsiusX10 - maxX10; // pozitif sonuc = yukari tasma
        return 0;
    }

    /// <summary>Tek bir sicaklik (x10) desteklenen aralikta mi.</summary>
    public static bool IsValidReading(int celsiusX10) =>
        celsiusX10 >= MinCelsiusX10 && celsiusX10 <= MaxCelsiusX10;

    /// <summary>Min..Max araligi gecerli mi (min maxten buyuk olamaz, ikisi de desteklenen
    /// aralikta olmali).</summary>
    public static bool IsValidRange(int minX10, int maxX10) =>
        minX10 <= maxX10 && IsValidReading(minX10) && IsValidReading(maxX10);

    /// <summary>Santigrad metnini (orn. "2,5" veya "-18") ayristirir -> x10 (25 / -180) VEYA
    /// null (bos, sayi degil, ya da gecerli araligin disinda).</summary>
    public static int? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The comma becomes a dot before invariant parsing, so "2,5" and "2.5" both read as 2.5.
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var derece)) return null;
        // Extra decimals are rounded, not rejected: "2,55" gives 26 and "-2,55" gives -26.
        var x10 = (int)Math.Round(derece * 10m, MidpointRounding.AwayFromZero);
        // Out-of-range values also return null, just like unparsable text.
        return IsValidReading(x10) ? x10 : null;
    }

    /// <summary>x10 -> ekranda gosterilen "2,5 C" bicimi (tr-TR ondalik ayraci).</summary>
    public static string Format(int celsiusX10) =>
        (celsiusX10 / 10m).ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")) + " C";

    /// <summary>Admin ekranindaki hizli-doldur onerileri (ad, min x10, max x10).</summary>
    public static readonly (string Ad, int MinX10, int MaxX10)[] Presets =
    [
        ("Sogutucu (0 / +4 C)", 0, 40),
        ("Sut ve et reyonu (0 / +2 C)", 0, 20),
        ("Derin dondurucu (-18 C ve alti)", -400, -180),
        ("Kuru depo (+15 / +25 C)", 150, 250),
    ];
}
