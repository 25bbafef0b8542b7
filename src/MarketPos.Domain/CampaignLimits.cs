namespace MarketPos.Domain;

/// <summary>Kampanya tarih kurallari; hata varsa kullaniciya gosterilecek metin, yoksa null.</summary>
public static class CampaignLimits
{
    /// <summary>
    /// Only the dates are compared, so the same day with any times is valid.
    /// </summary>
    public static string? Validate(CampaignReason reason, DateTime starts, DateTime ends) =>
        ends.Date < starts.Date ? "Kampanya bitis tarihi baslangictan once olamaz." : null;
}
