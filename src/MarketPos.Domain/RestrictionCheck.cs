namespace MarketPos.Domain;

/// <summary>Satis kisiti sonucu: serbest, yas kontrolu gerekli ya da engelli (neden ile).</summary>
public sealed record RestrictionCheck(bool Allowed, bool RequiresAgeCheck, string? BlockedReason)
{
    /// <summary>
    /// One shared instance. Records compare by value, so any new(true, false, null) also equals
    /// Free.
    /// </summary>
    public static readonly RestrictionCheck Free = new(true, false, null);

    public static RestrictionCheck AgeOnly() => new(true, true, null);

    /// <summary>
    /// A blocked result never asks for an age check.
    /// </summary>
    public static RestrictionCheck Blocked(string reason) => new(false, false, reason);
}
