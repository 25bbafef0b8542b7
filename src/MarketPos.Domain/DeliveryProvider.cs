namespace MarketPos.Domain;

/// <summary>
/// Paket servis platform kodlari. Kayit tarafinda serbest metin kabul edilmez; gecerlilik
/// <see cref="IsValid"/> ile kontrol edilir.
/// </summary>
public static class DeliveryProvider
{
    /// <summary>
    /// Label falls back to the manual-entry text, so any unknown code displays as manual entry.
    /// </summary>
    public const string Getir = "getir";
    public const string Trendyol = "trendyol";
    public const string Yemeksepeti = "yemeksepeti";
    public const string Manual = "elle";

    public static readonly string[] All = [Getir, Trendyol, Yemeksepeti, Manual];

    /// <summary>
    /// This is an exact, case-sensitive match against All, and any code outside it is rejected.
    /// </summary>
    public static bool IsValid(string? code) => code is not null && All.Contains(code);

    /// <summary>Koddan ekran etiketi; bilinmeyen kodlar "Elle giris" gorunur.</summary>
    public static string Label(string code) => code switch
    {
        Getir => "Getir Carsi",
        Trendyol => "Trendyol Carsi / Uber Eats",
        Yemeksepeti => "Yemeksepeti Local Shops",
        _ => "Elle giris",
    };

    /// <summary>Platform icin baglanti var mi; simdilik yalnizca <see cref="Manual"/>.</summary>
    public static bool HasConnector(string code) => code == Manual;
}

/// <summary>Paket siparis yasam dongusu: Yeni -> Hazirlaniyor -> Tamamlandi / Iptal.</summary>
public static class DeliveryOrderStatus
{
    public const string New = "yeni";
    public const string Preparing = "hazirlaniyor";
    public const string Completed = "tamamlandi";
    public const string Cancelled = "iptal";

    public static readonly string[] All = [New, Preparing, Completed, Cancelled];

    /// <summary>Durum kodu bilinen durumlardan biri mi.</summary>
    public static bool IsValid(string? status) => status is not null && All.Contains(status);

    /// <summary>
    /// Any unrecognised status is labelled "Iptal", so an invalid code looks cancelled on screen.
    /// </summary>
    public static string Label(string status) => status switch
    {
        New => "Yeni",
        Preparing => "Hazirlaniyor",
        Completed => "Tamamlandi",
        _ => "Iptal",
    };

    /// <summary>Siparis tamamlanabilir mi (yeni veya hazirlaniyor).</summary>
    public static bool CanComplete(string status) => status is New or Preparing;

    /// <summary>
    /// Same set as CanComplete. Completed and cancelled are the only closed states.
    /// </summary>
    public static bool IsOpen(string status) => status is New or Preparing;
}
