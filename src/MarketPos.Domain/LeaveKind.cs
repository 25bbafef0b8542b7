/*
 * Leave kinds are four fixed strings gathered in All; IsValid rejects null and accepts only an
 * exact, case-sensitive match.
 */
namespace MarketPos.Domain;

/// <summary>
/// Izin kayitlarinin turu.
/// </summary>
public static class LeaveKind
{
    public const string Annual = "yillik";
    public const string Unpaid = "ucretsiz";
    public const string Sick = "raporlu";
    public const string Excuse = "mazeret";

    public static readonly string[] All = [Annual, Unpaid, Sick, Excuse];

    public static bool IsValid(string? kind) => kind is { } && All.Contains(kind);

    /// <summary>
    /// Any unlisted string, valid or not, falls through to the excuse label.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        Annual => "Yillik izin",
        Unpaid => "Ucretsiz izin",
        Sick => "Raporlu",
        _ => "Mazeret izni",
    };

    /// <summary>Yillik hakka yalniz yillik izin sayilir.</summary>
    public static bool CountsAgainstAnnual(string kind) => kind == Annual;
}
