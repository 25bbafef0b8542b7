namespace MarketPos.Services;

/// <summary>
/// Trendyol Carsi baglanti ayarlari. Adres ortamdan (canli/test) gelir; <paramref name="BaseUrlOverride"/>
/// (ayar <c>tgo.base_url</c>) doluysa o adres kullanilir.
/// </summary>
public sealed record TgoSettings(
    string SupplierId,
    string ApiKey,
    string ApiSecret,
    string? StoreId,
    string AgentName,
    string ExecutorUser,
    bool IsStage,
    string? BaseUrlOverride = null)
{
    public const string ProdUrl = "https://api.tgoapis.com/integrator/";
    public const string StageUrl = "https://stageapi.tgoapis.com/integrator/";

    /// <summary>Uc noktalarin gore yazildigi kok adres; "/" ile biter.</summary>
    public string BaseUrl => string.IsNullOrWhiteSpace(BaseUrlOverride)
        ? (IsStage ? StageUrl : ProdUrl)
        : BaseUrlOverride.Trim().TrimEnd('/') + "/";
}
