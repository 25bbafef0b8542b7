/*
 * Maps four Unit values to their UBL unit codes, looked up through Code.
 */
namespace MarketPos.Domain;

/// <summary>UBL olcu birimi kodlari.</summary>
public static class UblUnitCode
{
    public static readonly IReadOnlyDictionary<Unit, string> Codes =
        new Dictionary<Unit, string>
        {
            [Unit.Piece] = "C62", // ADET
            [Unit.Kilogram] = "KGM",
            [Unit.Litre] = "LTR",
            [Unit.Metre] = "MTR",
        };

    /// <summary>
    /// Any Unit value without an entry, including values outside the enum, throws
    /// ArgumentOutOfRangeException carrying that unit; there is no fallback code.
    /// </summary>
    public static string Code(Unit unit) =>
        Codes.TryGetValue(unit, out var code)
            ? code
            : throw new ArgumentOutOfRangeException(
                nameof(unit), unit, "Taninmayan birim icin UBL kodu yok.");
}
