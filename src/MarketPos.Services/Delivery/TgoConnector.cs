/*
 * Connects the point of sale to a grocery marketplace's REST API. Every operation re-reads the
 * settings store through Read(), checks State where it does so, creates an authenticated request
 * with Build(), and sends it through SendAsync(), which turns network, HTTP and JSON failures into
 * InvalidOperationException with a readable message; the request is disposed in a finally block.
 * Fetched packages are parsed by static helpers into IncomingOrder records whose lines carry
 * barcode, name, quantity in Quantity.Scale units and price in cents. Outbound calls accept a
 * package, report invoice amounts and send price and stock in batches.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Trendyol Carsi (Grocery) entegrasyonu.
///
/// Akis: "Created" durumlu paketler cekilir; "Picking" (kabul) bildirilir
/// — bu, satis noktasinda siparisi KABUL etmektir; "Invoiced" (hazirlandi) bildirimi
/// fis tutarini ister.
///
/// Anahtarlar TEST ve CANLI icin FARKLIDIR. Istek limiti bir uca 10 sn'de 50.
/// </summary>
public sealed class TgoConnector : IDeliveryConnector
{
    /// <summary>
    /// Read() and Blank() query this store anew on each call instead of keeping values from
    /// construction.
    /// </summary>
    private SettingsRepository settings;
    private HttpClient http;
    private ILogger<TgoConnector> log;

    public TgoConnector(SettingsRepository settings, HttpClient http, ILogger<TgoConnector> logger)
    {
        this.settings = settings;
        this.http = http;
        log = logger;
    }

    public string Provider => "trendyol";

    public ConnectorCapabilities Capabilities => new(true, true, true, true, true);

    /// <summary>
    /// Ready only when all four keys checked by MissingSettings are non-blank; the store ID, agent
    /// name, environment and base URL are optional here. The message names every missing key at
    /// once.
    /// </summary>
    public ConnectorState State
    {
        get
        {
            var missing = MissingSettings().ToList();
            if (missing.Count > 0)
            {
                return new ConnectorState(false,
                    "Trendyol Carsi icin eksik ayar: " + string.Join(", ", missing)
                        + ". Satici panelinde 'Hesap Bilgilerim > Entegrasyon Bilgileri' altindan alinir.");
            }

            // Only the exact value "stage" selects test mode; any other value, including a missing
            // key, reports the live environment.
            return new ConnectorState(true, "Hazir (" + (Read().IsStage ? "TEST" : "CANLI") + " ortami).");
        }
    }

    /// <summary>
    /// Lazy iterator that yields one label per blank key; State forces it with ToList.
    /// </summary>
    private IEnumerable<string> MissingSettings()
    {
        if (Blank("tgo.supplier_id")) yield return "Satici (supplier) ID";
        if (Blank("tgo.api_key")) yield return "API Key";
        if (Blank("tgo.api_secret")) yield return "API Secret";
        if (Blank("tgo.executor_user")) yield return "Islem yapan e-posta";
    }

    /// <summary>
    /// Takes one snapshot of the settings per operation, so a call builds its URL and headers from
    /// the same values. Required keys default to empty strings, while StoreId and BaseUrlOverride
    /// may stay null.
    /// </summary>
    private TgoSettings Read() => new(
        SupplierId: settings.GetOrDefault("tgo.supplier_id", ""),
        ApiKey: settings.GetOrDefault("tgo.api_key", ""),
        ApiSecret: settings.GetOrDefault("tgo.api_secret", ""),
        // Sube kimligi bos birakilirsa TGO stok bilgisini BUTUN subelere uygular. Firma
        // magazasinin kimligini kategori sorumlusu verir ve Ayarlar'dan girilir.
        StoreId: settings.Get("tgo.store_id"),
        AgentName: settings.GetOrDefault("tgo.agent_name", "SelfIntegration"),
        ExecutorUser: settings.GetOrDefault("tgo.executor_user", ""),
        IsStage: settings.GetOrDefault("tgo.environment", "prod") == "stage",
        BaseUrlOverride: settings.Get("tgo.base_url"));

    /// <summary>
    /// Basic auth is the UTF-8 "key:secret" pair in Base64, e.g. key "k" and secret "s" give
    /// "azpz". The caller owns the returned request and disposes it.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod method, string path, TgoSettings config)
    {
        var request = new HttpRequestMessage(method, config.BaseUrl + path);
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(config.ApiKey + ":" + config.ApiSecret));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);

        // ParseAdd throws FormatException if "supplierId - agentName" is not a valid User-Agent
        // value.
        request.Headers.UserAgent.ParseAdd(config.SupplierId + " - " + config.AgentName);
        request.Headers.Add("x-agentname", config.AgentName);
        request.Headers.Add("x-executor-user", config.ExecutorUser);
        return request;
    }

    /// <summary>
    /// Leaves the request with the caller and returns a JsonDocument that the caller must dispose.
    /// A timeout and a cancelled ct both raise TaskCanceledException, so both produce the same
    /// network message.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, TgoSettings config, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException(
                "Trendyol Carsi'ya ulasilamadi (ag hatasi). Internet baglantisini kontrol edin; "
                + "siparisler sonraki denemede cekilecek.", exception);
        }

        // The body is read before the status check so that the default error message can quote it.
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // 401, 403 and 429 always get their own messages, but 503 does so only in stage mode;
            // in live mode it falls to the default branch, which quotes at most 300 characters of
            // the body.
            var explanation = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized =>
                    "Trendyol Carsi kimlik dogrulamasi basarisiz (401). API Key/Secret ve Satici ID'yi "
                    + "kontrol edin — test ve canli anahtarlari FARKLIDIR.",
                System.Net.HttpStatusCode.Forbidden =>
                    "Trendyol Carsi istegi reddetti (403). Entegratör adi eksik ya da gecersiz olabilir "
                    + "(en fazla 30 alfanumerik karakter).",
                System.Net.HttpStatusCode.TooManyRequests =>
                    "Trendyol Carsi hiz siniri asildi (429). Ayni uca 10 saniyede en fazla 50 istek "
                    + "atilabilir; bir sonraki turda tekrar denenecek.",
                System.Net.HttpStatusCode.ServiceUnavailable when config.IsStage =>
                    "Test ortamina erisim yok (503). Stage IP yetkilendirmesi gerekiyor: sunucunun ag "
                    + "cikis IP'sini 0850 210 7555'ten bildirin.",
                _ => $"Trendyol Carsi hatasi ({(int)response.StatusCode}): {Truncate(body, 300)}",
            };
            throw new InvalidOperationException(explanation);
        }

        // Any successful reply must be valid JSON, so an empty body also ends up in the catch
        // below.
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                "Trendyol Carsi beklenmeyen bir yanit dondu (JSON degil). Yanit basi: " + Truncate(body, 200),
                exception);
        }
    }

    /// <summary>
    /// Longer text is cut to max characters plus "...", so a 350-character body with max 300
    /// becomes 303 characters; shorter text comes back unchanged.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length > max ? text.Substring(0, max) + "..." : text;

    /// <summary>
    /// Requests a single page of at most 200 packages in Created status, newest first; no further
    /// pages are requested.
    /// </summary>
    public async Task<IReadOnlyList<IncomingOrder>> FetchAsync(CancellationToken ct = default)
    {
        var config = Read();
        // Throws NotConfiguredException before any network traffic when a required key is blank.
        if (!State.Configured)
        {
            throw new NotConfiguredException(Provider, State.Message!);
        }

        var url = "order/grocery/suppliers/" + config.SupplierId + "/packages?status=Created&sortDirection=DESC&size=200";

        // Magaza kimligi VERILMISSE daraltilir; verilMEMISSE filtre hic eklenmez.
        if (!string.IsNullOrWhiteSpace(config.StoreId))
        {
            // Escaped because the value comes straight from settings and goes into the query
            // string.
            url += "&storeId=" + Uri.EscapeDataString(config.StoreId);
        }

        var request = Build(HttpMethod.Get, url, config);
        try
        {
            using var document = await SendAsync(request, config, ct);
            // ParseOrders copies everything into strings and numbers, including each package's raw
            // JSON, so the document can be disposed when the using block ends.
            return ParseOrders(document.RootElement, log);
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Accepts either a bare array or an object with a "content" array. Any other shape throws and
    /// lists up to 15 top-level property names, or the value kind when the root is not an object.
    /// Packages without an id are skipped.
    /// </summary>
    internal static List<IncomingOrder> ParseOrders(JsonElement root, ILogger? log = null)
    {
        JsonElement list;
        if (root.ValueKind == JsonValueKind.Array)
        {
            list = root;
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            list = content;
        }
        else
        {
            var fields = root.ValueKind == JsonValueKind.Object
                ? string.Join(", ", root.EnumerateObject().Select(p => p.Name).Take(15))
                : root.ValueKind.ToString();
            throw new InvalidOperationException(
                "Trendyol Carsi yanitinda siparis listesi ('content') bulunamadi. Gelen alanlar: " + fields);
        }

        var orders = new List<IncomingOrder>();
        foreach (var order in list.EnumerateArray())
        {
            // Text also accepts a numeric id, so 123 becomes "123".
            var id = Text(order, "id");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            // Tuple order is barcode, display name, quantity in Quantity.Scale units, and price in
            // cents.
            var lines = new List<(string, string, long, long)>();
            if (order.TryGetProperty("lines", out var lineArray) && lineArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in lineArray.EnumerateArray())
                {
                    // ParseLine returns null for lines with no active items, so those lines are
                    // dropped.
                    var parsed = ParseLine(line, log);
                    if (parsed.HasValue)
                    {
                        lines.Add(parsed.Value);
                    }
                }
            }

            // A package whose lines are all cancelled still becomes an order, with an empty line
            // list. The customer note, order date and name are null when they are missing.
            orders.Add(new IncomingOrder(
                id,
                CustomerName(order),
                order.TryGetProperty("customer", out var customer) ? Text(customer, "note") : null,
                Timestamp(order, "orderDate"),
                order.GetRawText(),
                lines));
        }

        return orders;
    }

    /// <summary>
    /// When "product" is absent, product is default(JsonElement), whose kind is Undefined, so every
    /// object check below falls through. The name falls back from productSaleName to name to
    /// barcode to a fixed text.
    /// </summary>
    private static (string, string, long, long)? ParseLine(JsonElement line, ILogger? log)
    {
        var barcode = Text(line, "barcode");
        var product = line.TryGetProperty("product", out var productElement) ? productElement : default;

        var name = (product.ValueKind == JsonValueKind.Object
            ? Text(product, "productSaleName") ?? Text(product, "name")
            : null) ?? barcode ?? "Bilinmeyen urun";

        // An item counts as active unless isCancelled is literally JSON true, so a string "true"
        // or a missing flag still counts it.
        var count = 0;
        if (line.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            count = items.EnumerateArray().Count(entry =>
                !entry.TryGetProperty("isCancelled", out var cancelled) || cancelled.ValueKind != JsonValueKind.True);
        }

        // Covers lines with no items array as well as lines whose items are all cancelled.
        if (count == 0)
        {
            return null;
        }

        var quantityMilli = QuantityMilli(product, count, log);
        // Uses "price", then "amount", else 0, and converts to cents rounding half away from zero,
        // e.g. 12.345 gives 1234.5 and then 1235.
        var price = Decimal(line, "price") ?? Decimal(line, "amount") ?? 0m;
        return (barcode!, name, quantityMilli, (long)Math.Round(price * 100m, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Turns a line's active item count into a total quantity. Without a usable product, value or
    /// unit, each item counts as one piece worth Quantity.Scale. The unit is matched after trimming
    /// and lower-casing, so " KG " counts as kg. A gram or millilitre is one unit, and a kilogram
    /// or litre is Quantity.Scale units.
    /// </summary>
    internal static long QuantityMilli(JsonElement product, int count, ILogger? log = null)
    {
        if (product.ValueKind != JsonValueKind.Object)
        {
            return count * Quantity.Scale;
        }

        // Decimal also parses numeric strings, so "500" works like 500.
        var value = Decimal(product, "saleUnitValue");
        var unit = Text(product, "saleUnitType");
        if (value is null || string.IsNullOrWhiteSpace(unit))
        {
            return count * Quantity.Scale;
        }

        decimal? perItem = unit.Trim().ToLowerInvariant() switch
        {
            "gr" or "gram" or "g" => value.Value,
            "kg" => value.Value * Quantity.Scale,
            "ml" => value.Value,
            "lt" or "l" => value.Value * Quantity.Scale,
            _ => null,
        };

        // An unknown unit is logged and then counted in pieces, not dropped.
        if (perItem is null)
        {
            log?.LogWarning("Trendyol Carsi: bilinmeyen satis birimi '{Type}' — urun adet olarak sayildi.", unit);
            return count * Quantity.Scale;
        }

        // Example: 12.5 gr with a count of 3 gives 37.5, which rounds to 38.
        return (long)Math.Round(perItem.Value * count, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A missing part becomes an empty string in the concatenation, so a first name alone gives
    /// just that name with no trailing space, and neither part gives null.
    /// </summary>
    private static string? CustomerName(JsonElement order)
    {
        if (!order.TryGetProperty("customer", out var customer) || customer.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var name = (Text(customer, "firstName") + " " + Text(customer, "lastName")).Trim();
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Only one local status is sent upstream, as an acceptance. The completion status is sent to
    /// InvoiceAsync because it needs amounts, and any other status throws before a request is
    /// built.
    /// </summary>
    public async Task UpdateStatusAsync(string externalNo, string status, CancellationToken ct = default)
    {
        var config = Read();
        if (!State.Configured)
        {
            throw new NotConfiguredException(Provider, State.Message!);
        }

        string path;
        switch (status)
        {
            // Siparişi kabul et — Trendyol "Picking" olarak görür.
            case "hazirlaniyor":
                path = $"order/grocery/suppliers/{config.SupplierId}/packages/{externalNo}/picked";
                break;

            case "tamamlandi":
                throw new InvalidOperationException(
                    "Hazirlandi bildirimi fis tutari ister; InvoiceAsync kullanilmali.");

            default:
                throw new InvalidOperationException(
                    $"Trendyol Carsi'ya '{status}' durumu bildirilemez. Yalnizca kabul (Picking) ve "
                    + "hazirlandi (Invoiced) bildirilebilir; digerlerini TGO kendisi yonetir.");
        }

        var request = Build(HttpMethod.Put, path, config);
        try
        {
            // The reply is not used, but it must still parse as JSON or the call throws.
            using var document = await SendAsync(request, config, ct);
            log.LogInformation("Trendyol Carsi paketi kabul edildi: {Package}", externalNo);
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Returns the allowed invoice range for an order ID, not a package ID. A missing or
    /// non-numeric field becomes 0, so (0, 0) can also mean the fields were absent.
    /// </summary>
    public async Task<(decimal Min, decimal Max)> InvoiceRangeAsync(string orderId, CancellationToken ct = default)
    {
        var config = Read();
        var request = Build(HttpMethod.Get,
            $"order/grocery/suppliers/{config.SupplierId}/orders/{orderId}/invoice-amount", config);
        try
        {
            using var document = await SendAsync(request, config, ct);
            var root = document.RootElement;
            return (Decimal(root, "min") ?? 0m, Decimal(root, "max") ?? 0m);
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Paketi hazırla (fatura/fiş bildirimi).
    /// </summary>
    public async Task InvoiceAsync(string packageId, long? invoiceAmountCents, long taxAmountCents,
        int? bagCount = null, string? receiptLink = null, CancellationToken ct = default)
    {
        var config = Read();
        if (!State.Configured)
        {
            throw new NotConfiguredException(Provider, State.Message!);
        }

        // A null bag count skips this check; only values above 10 are rejected.
        if (bagCount is > 10)
        {
            throw new InvalidOperationException("Poset adedi en fazla 10 olabilir.");
        }

        var request = Build(HttpMethod.Put,
            $"order/grocery/suppliers/{config.SupplierId}/packages/{packageId}/invoiced", config);
        try
        {
            // JsonContent's web defaults keep null members, so an absent invoice amount, bag count
            // or receipt link is sent as JSON null. Cents become decimals exactly, e.g. 12345
            // gives 123.45.
            request.Content = JsonContent.Create(new
            {
                invoiceAmount = invoiceAmountCents is long cents ? cents / 100m : (decimal?)null,
                bagCount,
                receiptLink,
                taxAmount = taxAmountCents / 100m,
            });

            using var document = await SendAsync(request, config, ct);
            log.LogInformation("Trendyol Carsi paketi hazirlandi bildirildi: {Package}", packageId);
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Fiyat ve stok gonderimi; yanittaki parti kimligini doner.
    /// </summary>
    public async Task<string> UpdatePriceAndStockAsync(
        IReadOnlyList<(string Barcode, long UnitPriceCents, long StockMilli)> items,
        CancellationToken ct = default)
    {
        var config = Read();
        if (!State.Configured)
        {
            throw new NotConfiguredException(Provider, State.Message!);
        }

        // Checked before the empty-list shortcut, so even an empty list fails when no store ID is
        // set, unlike FetchAsync, where the store ID is optional.
        if (string.IsNullOrWhiteSpace(config.StoreId))
        {
            throw new InvalidOperationException(
                "Sube (store) kimligi tanimli degil. Bos birakilirsa Trendyol Carsi stok bilgisini BUTUN subelere " +
                "uygular — istek gonderilmedi. Sube kimligini kategori sorumlunuzdan alip Ayarlar'a girin.");
        }

        // Returns without any request; the result is the same "" a reply without a batch ID
        // produces.
        if (items.Count == 0)
        {
            return "";
        }

        // The caller must split larger updates into chunks of at most 1000 items.
        if (items.Count > 1000)
        {
            throw new InvalidOperationException(
                $"Tek istekte en fazla 1000 urun gonderilebilir ({items.Count} denendi). " +
                $"Guncellemeyi parcalara bolun.");
        }

        var request = Build(HttpMethod.Post,
            $"product/grocery/suppliers/{config.SupplierId}/products/price-and-inventory", config);
        try
        {
            // Stock uses integer division by Quantity.Scale, so the remainder below one whole
            // piece is truncated toward zero. A store ID that is not a whole number is sent as 0.
            // Prices go out as decimals, e.g. 1999 cents gives 19.99.
            request.Content = JsonContent.Create(new
            {
                items = items.Select(item => new
                {
                    barcode = item.Barcode,
                    unitPrice = item.UnitPriceCents / 100m,
                    stock = item.StockMilli / Quantity.Scale,
                    storeId = long.TryParse(config.StoreId, out var sid) ? sid : 0L,
                }).ToArray(),
            });

            using var document = await SendAsync(request, config, ct);

            // A numeric batch ID is turned into text; a missing one gives "".
            var batch = Text(document.RootElement, "batchRequestId") ?? "";

            log.LogInformation("Trendyol Carsi stok/fiyat gonderildi: {Count} urun, parti {Batch}",
                items.Count, batch);
            return batch;
        }
        finally
        {
            request?.Dispose();
        }
    }

    /// <summary>
    /// Returns strings and numbers as text, with numbers in their raw JSON form, e.g. 12.50 stays
    /// "12.50". Booleans, nulls, nested values, and elements that are not objects give null.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property)
            && property.ValueKind is JsonValueKind.String or JsonValueKind.Number
                ? property.ToString()
                : null;

    /// <summary>
    /// Accepts JSON numbers, or strings in invariant culture with NumberStyles.Float, so "12.5"
    /// parses while "12,5" gives null. A number outside decimal's range makes GetDecimal throw
    /// FormatException.
    /// </summary>
    private static decimal? Decimal(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number => property.GetDecimal(),
            JsonValueKind.String => decimal.TryParse(property.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
            _ => null,
        };
    }

    /// <summary>
    /// Reads Unix epoch milliseconds as a UTC DateTime. Zero, negative and non-numeric values give
    /// null, and a fractional number makes GetInt64 throw.
    /// </summary>
    private static DateTime? Timestamp(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        var millis = property.GetInt64();
        return millis > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime : null;
    }

    /// <summary>
    /// A value of only whitespace counts as missing, the same as an absent key.
    /// </summary>
    private bool Blank(string key) =>
        string.IsNullOrWhiteSpace(settings.Get(key));
}
