namespace MarketPos.Fiscal;

/// <summary>
/// Yazarkasa surucusunun hatasi (baglanti, iletisim). <see cref="InvalidOperationException"/>'dan
/// turemez: o, sepetin hic kurulamadigi durumu anlatir.
/// </summary>
public sealed class OkcSurucuException : Exception
{
    /// <summary>
    /// It stays apart from InvalidOperationException so OkcService can tell driver faults from
    /// baskets that could not be built.
    /// </summary>
    public OkcSurucuException(string message) : base(message) { }

    public OkcSurucuException(string message, Exception inner) : base(message, inner) { }
}
