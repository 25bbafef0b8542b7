// Stand-in for the Trendyol Go (TGO Carsi) grocery supplier API that TgoConnector calls, relative to its base URL:
//   GET  order/grocery/suppliers/{sid}/packages?status=Created[&storeId=]   -> {"content":[packages]}
//   PUT  order/grocery/suppliers/{sid}/packages/{id}/picked                  -> the package moves to Picking
//   PUT  order/grocery/suppliers/{sid}/packages/{id}/invoiced               -> Invoiced, with the invoice body kept
//   POST product/grocery/suppliers/{sid}/products/price-and-inventory        -> {"batchRequestId":...}, items kept
// It checks the Basic credentials, the supplier id, and the User-Agent / x-agentname / x-executor-user headers.
// Tests hand it the packages (as the JSON Trendyol sends); it keeps their state as the calls change it.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MarketPos.Stubs;

public sealed class TrendyolGoStub : IDisposable
{
    private readonly LoopbackHttpServer _server;
    private readonly string _supplierId;
    private readonly string _authorization;
    private readonly List<JsonObject> _packages = new();

    public TrendyolGoStub(string supplierId, string apiKey, string apiSecret)
    {
        _supplierId = supplierId;
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret));
        _server = new LoopbackHttpServer(Handle);
    }

    public string BaseUrl => _server.BaseUrl;

    /// <summary>Invoice bodies received, by package id.</summary>
    public Dictionary<string, JsonObject> Invoices { get; } = new();

    /// <summary>Every price-and-inventory item received, in order.</summary>
    public List<JsonObject> InventoryUpdates { get; } = new();

    /// <summary>Adds a package in status Created (an object as Trendyol sends it, with at least "id").</summary>
    public void AddPackage(string json)
    {
        var package = JsonNode.Parse(json)!.AsObject();
        package["status"] = "Created";
        lock (_packages) _packages.Add(package);
    }

    public string? StatusOf(string packageId)
    {
        lock (_packages) return Find(packageId)?["status"]?.GetValue<string>();
    }

    private JsonObject? Find(string id) => _packages.FirstOrDefault(p => p["id"]?.ToString() == id);

    private (int, string) Handle(StubRequest request)
    {
        if (request.Headers["Authorization"] != _authorization)
            return (401, "{\"error\":\"Unauthorized\"}");
        var agent = request.Headers["x-agentname"];
        if (string.IsNullOrWhiteSpace(agent) || string.IsNullOrWhiteSpace(request.Headers["x-executor-user"])
            || request.Headers["User-Agent"] != _supplierId + " - " + agent)
            return (403, "{\"error\":\"Forbidden\"}");

        var parts = request.Path.Trim('/').Split('/');
        if (parts.Length < 5 || parts[1] != "grocery" || parts[2] != "suppliers" || parts[3] != _supplierId)
            return (404, "{\"error\":\"Not found\"}");

        lock (_packages)
        {
            if (request.Method == "GET" && parts[0] == "order" && parts.Length == 5 && parts[4] == "packages")
            {
                var status = request.Query["status"];
                var storeId = request.Query["storeId"];
                var list = new JsonArray(_packages
                    .Where(p => status is null || p["status"]?.GetValue<string>() == status)
                    .Where(p => storeId is null || p["storeId"]?.ToString() == storeId)
                    .Select(p => p.DeepClone()).ToArray());
                return (200, new JsonObject { ["content"] = list }.ToJsonString());
            }

            if (request.Method == "PUT" && parts[0] == "order" && parts.Length == 7 && parts[4] == "packages")
            {
                var package = Find(parts[5]);
                if (package is null)
                    return (404, "{\"error\":\"Package not found\"}");
                var current = package["status"]!.GetValue<string>();
                switch (parts[6])
                {
                    case "picked" when current == "Created":
                        package["status"] = "Picking";
                        return (200, "{}");
                    case "invoiced" when current is "Created" or "Picking":
                        var body = JsonNode.Parse(request.Body)?.AsObject();
                        if (body is null || body["taxAmount"] is null)
                            return (400, "{\"error\":\"taxAmount is required\"}");
                        package["status"] = "Invoiced";
                        Invoices[parts[5]] = body;
                        return (200, "{}");
                    default:
                        return (400, $"{{\"error\":\"Package is {current}\"}}");
                }
            }

            if (request.Method == "POST" && parts[0] == "product" && parts.Length == 6
                && parts[4] == "products" && parts[5] == "price-and-inventory")
            {
                var items = JsonNode.Parse(request.Body)?["items"]?.AsArray();
                if (items is null || items.Count == 0 || items.Count > 1000)
                    return (400, "{\"error\":\"items must hold 1 to 1000 entries\"}");
                foreach (var item in items)
                {
                    if (item?["barcode"] is null || item["storeId"] is null)
                        return (400, "{\"error\":\"barcode and storeId are required\"}");
                }
                InventoryUpdates.AddRange(items.Select(i => i!.DeepClone().AsObject()));
                return (200, JsonSerializer.Serialize(new { batchRequestId = Guid.NewGuid().ToString() }));
            }
        }

        return (404, "{\"error\":\"Not found\"}");
    }

    public void Dispose() => _server.Dispose();
}
