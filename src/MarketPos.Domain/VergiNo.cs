/*
 * Checks 10-digit VKN and 11-digit TCKN numbers by their check digits: non-digits are stripped
 * first, and any other resulting length, empty or null input included, fails.
 */
namespace MarketPos.Domain;

/// <summary>
/// VKN/TCKN — 10 hane vergi no, 11 hane T.C. kimlik no; kontrol hanesi dogrulamasi.
/// </summary>
public static class VergiNo
{
    /// <summary>Bosluk, tire gibi ayiricilari atar, sadece rakamlari birakir.</summary>
    public static string Sadelestir(string? ham) =>
        string.IsNullOrEmpty(ham)
            ? ""
            : string.Concat(ham.Where(ch => ch is >= '0' and <= '9'));

    /// <summary>VKN (10 hane) veya TCKN (11 hane) tutarlilik kontrolu.</summary>
    public static bool Gecerli(string? ham)
    {
        var s = Sadelestir(ham);
        return s.Length switch
        {
            10 => VknGecerli(s),
            11 => TcknGecerli(s),
            _ => false,
        };
    }

    private static bool VknGecerli(string v)
    {
        if (v == "0000000000")
        {
            return false;
        }
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var rakam = v[i] - '0';
            var gecici = (rakam + 9 - i) % 10;
            // Example: digit 5 at i=0 gives gecici 4, 4 × 512 = 2048, mod 9 = 5; a zero result
            // from a non-zero gecici becomes 9.
            var katsayili = (int)(gecici * Math.Pow(2, 9 - i) % 9);
            if (gecici != 0 && katsayili == 0)
            {
                katsayili = 9;
            }
            toplam += katsayili;
        }
        // The check digit tops the sum up to a multiple of 10: sum 37 needs 3.
        var dogru = toplam % 10 == 0 ? 0 : 10 - toplam % 10;
        return dogru == v[9] - '0';
    }

    private static bool TcknGecerli(string v)
    {
        if (v[0] == '0')
        {
            return false;
        }
        var tekler = 0;
        var ciftler = 0;
        for (var i = 0; i < 9; i += 2)
        {
            tekler += v[i] - '0';
        }
        for (var i = 1; i < 8; i += 2)
        {
            ciftler += v[i] - '0';
        }
        // C# % keeps the sign, so adding 10 folds negatives into 0-9: tekler 5, ciftler 40 gives
        // -5, then 5.
        var onuncu = ((tekler * 7 - ciftler) % 10 + 10) % 10;
        if (onuncu != v[9] - '0')
        {
            return false;
        }
        var toplam = 0;
        for (var i = 0; i < 10; i++)
        {
            toplam += v[i] - '0';
        }
        // The last digit must equal the units digit of the first ten digits' sum.
        return toplam % 10 == v[10] - '0';
    }
}
