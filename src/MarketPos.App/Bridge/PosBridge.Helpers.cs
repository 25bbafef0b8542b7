using System.Globalization;
using System.Text.Json;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

/// <summary>
/// Köprünün ortak parçaları: yanıt çerçevesi, parametre okuyucular, sepet durumu,
/// rapor anahtar sözlükleri.
/// </summary>
public sealed partial class PosBridge
{
    /// <summary>Kullanıcıya gösterilecek iş hatası; yanıt çerçevesine hata metni olarak yazılır.</summary>
    public sealed class BridgeException(string? message) : Exception(message);

    /// <summary>JS tarafına dönen çerçeve: <c>{ id, isSuccessful, result, errorMessage }</c>.</summary>
    private sealed record BridgeResponse(int? Id, bool IsSuccessful, object? Result, string? ErrorMessage);

    /// <summary>
    /// camelCase makes the record serialize as id, isSuccessful, result and errorMessage, which is
    /// what the JS side reads.
    /// </summary>
    private static readonly JsonSerializerOptions FrameOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Turkish culture uses a comma decimal separator, so percentages render as "12,50%".
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    private static string Serialize(BridgeResponse response) => JsonSerializer.Serialize(response, FrameOptions);

    /// <summary>
    /// Text longer than max is cut and "..." is added, so the result can be max+3 characters long.
    /// </summary>
    private static string Truncate(string text, int max = 500) =>
        text.Length <= max ? text : text[..max] + "...";

    // --- Parametre okuyucular --------------------------------------------

    private static JsonElement Required(JsonElement p, string name)
    {
        // A property that is present but JSON null counts as missing. A payload that is not an
        // object fails for every name.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
            throw new BridgeException($"Eksik parametre: {name}");
        return value;
    }

    private static long Long(JsonElement p, string name)
    {
        var value = Required(p, name);
        // Only JSON numbers are accepted. A string such as "5", a fraction, or a value outside the
        // long range is rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
            throw new BridgeException($"Gecersiz sayi: {name}");
        return result;
    }

    private static int Int(JsonElement p, string name)
    {
        var value = Required(p, name);
        // Same rules as Long, but the value must also fit in an int.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw new BridgeException($"Gecersiz sayi: {name}");
        return result;
    }

    private static string String(JsonElement p, string name)
    {
        var value = Required(p, name);
        if (value.ValueKind != JsonValueKind.String)
            throw new BridgeException($"Gecersiz metin: {name}");
        // The value kind is String here, so GetString returns non-null.
        return value.GetString()!;
    }

    /// <summary>Yoksa false.</summary>
    private static bool Bool(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Unlike String, a value of the wrong kind yields null here instead of an error.
    /// </summary>
    private static string? OptionalString(JsonElement p, string name)
    {
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    // --- Sepet ------------------------------------------------------------

    /// <summary>Satış servisinin sonucunu yanıta çevirir: yetki gerekiyorsa yetki isteği,
    /// hata varsa hata, aksi halde sepetin son hali.</summary>
    private object Ensure(SaleResult result)
    {
        // The order of checks matters: a permission request wins over age confirmation, and age
        // confirmation wins over a plain error. The latter returns its prompt, using Error as the
        // message, instead of throwing.
        if (result.NeedsPermission != null)
            return PermissionResponse(result.NeedsPermission);
        if (result.AgeConfirmation is { } age)
            return new
            {
                yasOnayiGerekli = true,
                mesaj = result.Error,
                urunId = age.ProductId,
                ad = age.ProductName,
                miktarMilli = age.QuantityMilli,
                teraziden = age.FromScale
            };
        if (!result.Ok)
            throw new BridgeException(result.Error);
        return CartState(result.Warning);
    }

    /// <summary>Eklenen satırı (sepetin sonuncusu) müşteri ekranına yazar, sonra <see cref="Ensure"/>.</summary>
    private object EnsureAdded(SaleResult result)
    {
        // Only on success is the last cart line assumed to be the one just added and shown on the
        // customer display.
        if (result.Ok)
        {
            SaleLine added = _sales.Current.Lines[^1];
            _peripherals.ShowLine(added.Name, added.LineTotalCents);
        }
        return Ensure(result);
    }

    /// <summary>Kasa ekranının gösterdiği sepet.</summary>
    private object CartState(string? warning = null)
    {
        // Remaining amount is clamped at 0 when the payment exceeds the total. Overpayment is
        // reported separately as change.
        var sale = _sales.Current;
        var customer = sale.CustomerId is { } customerId ? _customers.FindById(customerId) : null;
        var priceList = _sales.ChosenPriceListId is { } listId ? _priceLists.Find(listId) : null;
        return new
        {
            satirlar = sale.Lines.Select((line, index) => new
            {
                sira = index,
                urunId = line.ProductId,
                ad = line.Name,
                barkod = line.Barcode,
                birim = Quantity.UnitSuffix(line.Unit),
                teraziMi = line.Unit != Unit.Piece,
                miktarMilli = line.QuantityMilli,
                miktar = Quantity.Format(line.QuantityMilli, line.Unit),
                birimFiyatKurus = line.UnitPriceCents,
                birimFiyat = Money.Format(line.UnitPriceCents),
                indirimKurus = line.DiscountCents,
                indirim = Money.Format(line.DiscountCents),
                tutarKurus = line.LineTotalCents,
                tutar = Money.Format(line.LineTotalCents),
                fiyatDegisti = line.PriceOverridden,
                teraziden = line.FromScale,
                daraMilli = line.TareMilli,
                kdv = line.VatRate
            }).ToArray(),
            odemeler = sale.Payments.Select((payment, index) => new
            {
                sira = index,
                tip = (int)payment.Kind,
                ad = payment.MethodName ?? OdemeAdi(payment.Kind),
                tutarKurus = payment.AmountCents,
                tutar = Money.Format(payment.AmountCents),
                alinan = payment.TenderedCents is { } tendered ? Money.Format(tendered) : null,
                hediyeKodu = payment.GiftVoucherCode
            }).ToArray(),
            araToplamKurus = sale.SubtotalCents,
            araToplam = Money.Format(sale.SubtotalCents),
            indirimKurus = sale.DiscountCents,
            indirim = Money.Format(sale.DiscountCents),
            toplamKurus = sale.TotalCents,
            toplam = Money.Format(sale.TotalCents),
            odenenKurus = sale.PaidCents,
            odenen = Money.Format(sale.PaidCents),
            kalanKurus = Math.Max(0L, sale.RemainingCents),
            kalan = Money.Format(Math.Max(0L, sale.RemainingCents)),
            paraUstuKurus = sale.ChangeCents(),
            paraUstu = Money.Format(sale.ChangeCents()),
            musteri = customer is null ? null : new
            {
                id = customer.Id,
                ad = customer.Name,
                bakiye = Money.Format(customer.BalanceCents),
                puan = customer.Points
            },
            fiyatListeId = priceList?.Id,
            fiyatListe = priceList?.Name,
            daraMilli = _sales.TareMilli,
            dara = Quantity.Format(_sales.TareMilli, Unit.Kilogram),
            uyari = warning
        };
    }

    /// <summary>Fişin kesildiği yol: yazarkasa etkinse "okc", değilse bilgi fişi "fis".</summary>
    private string Mode() => _okc.IsEnabled ? "okc" : "fis";

    /// <summary>
    /// Unlisted kinds are labelled "Diger".
    /// </summary>
    private static string OdemeAdi(PaymentKind kind) => kind switch
    {
        PaymentKind.Cash => "Nakit",
        PaymentKind.CreditCard => "Kart",
        PaymentKind.MealCard => "Yemek Karti",
        PaymentKind.Cheque => "Cek",
        PaymentKind.OnAccount => "Veresiye",
        PaymentKind.Free => "Bedava",
        PaymentKind.Complimentary => "Ikram",
        PaymentKind.GiftVoucher => "Hediye Ceki",
        _ => "Diger",
    };

    private static object ToDto(ProductImportService.ImportRow r) => new
    {
        line = r.LineNo,
        barcode = r.Barcode,
        code = r.Code,
        name = r.Name,
        price = Money.Format(r.PriceCents),
        purchasePrice = Money.Format(r.PurchasePriceCents),
        vat = r.VatRate,
        unit = Quantity.UnitSuffix(r.Unit),
        stock = Quantity.Format(r.StockMilli, r.Unit),
        category = r.CategoryName,
        existing = r.ExistingProductId is not null,
        error = r.Error
    };

    // --- Rapor motoru anahtarları ------------------------------------------

    private static readonly IReadOnlyDictionary<ReportMetric, string> ReportMetricNames = new Dictionary<ReportMetric, string>
    {
        [ReportMetric.GrossCents] = "brutSatis",
        [ReportMetric.RefundCents] = "iade",
        [ReportMetric.DiscountCents] = "indirim",
        [ReportMetric.SaleCount] = "satisAdedi",
        [ReportMetric.RefundCount] = "iadeAdedi",
        [ReportMetric.QuantityMilli] = "miktar",
        [ReportMetric.LineRevenueCents] = "ciro",
        [ReportMetric.CostCents] = "maliyet",
        [ReportMetric.ProfitCents] = "kar",
        [ReportMetric.LineCount] = "satirAdedi",
        [ReportMetric.PaymentAmountCents] = "tahsilat",
        [ReportMetric.PaymentRefundCents] = "odemeIadesi",
        [ReportMetric.PaymentCount] = "odemeAdedi",
        [ReportMetric.WasteQuantityMilli] = "fireMiktar",
        [ReportMetric.WasteCostCents] = "fireMaliyet",
        [ReportMetric.WasteCount] = "fireAdedi",
        [ReportMetric.CountDiffMilli] = "sayimFarkMiktar",
        [ReportMetric.CountDiffCostCents] = "sayimFarkMaliyet",
        [ReportMetric.CountedLineCount] = "sayilanSatir",
    };

    /// <summary>
    /// Reverse lookup from JS key to metric. The names must stay unique, or ToDictionary throws
    /// while the type initialises.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ReportMetric> ReportMetricKeys =
        ReportMetricNames.ToDictionary(pair => pair.Value, pair => pair.Key);

    private static readonly IReadOnlyDictionary<ReportDimension, string> ReportDimensionNames = new Dictionary<ReportDimension, string>
    {
        [ReportDimension.None] = "yok",
        [ReportDimension.Day] = "gun",
        [ReportDimension.Hour] = "saat",
        [ReportDimension.Weekday] = "haftaGunu",
        [ReportDimension.Category] = "kategori",
        [ReportDimension.Product] = "urun",
        [ReportDimension.PaymentMethod] = "odeme",
        [ReportDimension.User] = "kasiyer",
        [ReportDimension.Customer] = "cari",
        [ReportDimension.Reason] = "sebep",
        [ReportDimension.Terminal] = "terminal",
    };

    /// <summary>
    /// Reverse lookup from JS key to dimension. As with metrics, duplicate names would fail type
    /// initialisation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ReportDimension> ReportDimensionKeys =
        ReportDimensionNames.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>Kuruş cinsinden metrikler: yanıtta ayrıca "…Tutar" biçimli değerleri de verilir.</summary>
    private static readonly IReadOnlySet<ReportMetric> MoneyMetrics = new HashSet<ReportMetric>
    {
        ReportMetric.GrossCents, ReportMetric.RefundCents, ReportMetric.DiscountCents,
        ReportMetric.LineRevenueCents, ReportMetric.CostCents, ReportMetric.ProfitCents,
        ReportMetric.PaymentAmountCents, ReportMetric.PaymentRefundCents,
        ReportMetric.WasteCostCents, ReportMetric.CountDiffCostCents,
    };
}
