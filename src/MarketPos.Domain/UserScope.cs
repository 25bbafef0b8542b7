namespace MarketPos.Domain;

/// <summary>
/// Kullanici kapsami: genel merkez veya magaza.
/// </summary>
public static class UserScope
{
    public const string Headquarters = "merkez";
    public const string Store = "magaza";

    public static bool IsValid(string? scope) =>
        scope == Headquarters || scope == Store;

    /// <summary>
    /// Any value other than Headquarters, including invalid ones, is labelled as a store.
    /// </summary>
    public static string Label(string scope) =>
        scope == Headquarters ? "Genel Merkez" : "Magaza";
}
