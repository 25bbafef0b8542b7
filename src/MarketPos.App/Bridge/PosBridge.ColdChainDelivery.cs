/*
 * Serves the bridge commands for cold-chain temperature logs and delivery orders. Each command
 * turns a JSON request into calls on the cold-chain, delivery, product, sale and audit services
 * and returns an anonymous object for the UI. Cold-chain writes end by re-reading the day's status
 * through ColdChainStatus. AddManualDeliveryOrder, SetDeliveryStatus and MapDeliveryProduct answer
 * with the order list or order detail, built from the same request element, so their payloads must
 * also carry the fields that reader expects. An order goes from manual entry or polling, through
 * product matching, into an empty till cart and on to the marketplace invoice. Rule failures
 * surface as BridgeException messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    // ---------------- Soguk zincir ----------------

    private object ColdChainStatus()
    {
        // Temperatures and limits are integers in tenths of a degree (the X10 fields), and Format
        // renders them with one decimal, so -195 becomes "-19,5 C". The raw minX10/maxX10 are sent
        // next to the formatted esik range.
        var status = _coldChain.TodayStatus(DateTime.Now);
        // missingPoints counts points with no reading yet today. Two freshly added points give 2,
        // and each point drops out of the count once it gets a reading. todayBreaches is the sum
        // of the per-point breach counts.
        return new
        {
            empty = status.Count == 0,
            presets = ColdChain.Presets
                .Select(preset => new { ad = preset.Ad, min = preset.MinX10, max = preset.MaxX10 })
                .ToArray(),
            points = status.Select(item => new
            {
                noktaId = item.Point.Id,
                ad = item.Point.Name,
                esik = MarketPos.Domain.ColdChain.Format(item.Point.MinX10) + " / " + MarketPos.Domain.ColdChain.Format(item.Point.MaxX10),
                minX10 = item.Point.MinX10,
                maxX10 = item.Point.MaxX10,
                lastTemp = item.Last == null ? null : MarketPos.Domain.ColdChain.Format(item.Last.CelsiusX10),
                lastAt = item.Last?.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                lastInRange = item.Last?.InRange,
                todayCount = item.TodayCount,
                todayBreaches = item.TodayBreaches,
                aktif = item.Point.IsActive,
            }).ToArray(),
            todayBreaches = status.Sum(item => item.TodayBreaches),
            missingPoints = status.Count(item => item.TodayCount == 0),
        };
    }

    /// <summary>
    /// Validates in a fixed order: point id, temperature text, point lookup, then the threshold
    /// rule. Nothing is stored until every check has passed.
    /// </summary>
    private object AddColdReading(JsonElement p)
    {
        var pointId = Long(p, "noktaId");
        // A null from TryParse, for text it does not accept, ends the call before the point is
        // looked up. Comma decimals such as "-19,5" are accepted.
        var celsiusX10 = MarketPos.Domain.ColdChain.TryParse(String(p, "sicaklik"))
            ?? throw new BridgeException("Sicaklik gecersiz. -40 ile +40 derece arasinda bir deger girin (ornek: 4 veya -18,5).");
        var note = Trimmed(p, "not");

        var point = _coldChain.FindPoint(pointId)
                  ?? throw new BridgeException("Olcum noktasi bulunamadi.");

        // The check uses the point's current limits. Example: a freezer at -25/-18 makes -10 out
        // of range, while -20 is in range.
        var inRange = MarketPos.Domain.ColdChain.InRange(celsiusX10, point.MinX10, point.MaxX10);
        // An out-of-range reading is refused unless a non-blank note (the action taken) comes with
        // it, so every stored breach carries an explanation.
        if (!inRange && string.IsNullOrWhiteSpace(note))
            throw new BridgeException("Sicaklik esik disinda (" + MarketPos.Domain.ColdChain.Format(celsiusX10) + "). Alinan aksiyonu yazmadan kaydedilemez.");

        long readingId;
        try
        {
            // The reading is stored with the terminal id and the current user's name. An
            // ArgumentException from the store becomes a BridgeException so its message reaches
            // the UI instead of failing the call.
            readingId = _coldChain.AddReading(pointId, celsiusX10, note, _settings.TerminalId(), _session.CurrentUserName);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }

        // Only breaches get an audit line. It records the point, the reading, the limits and the
        // note, keyed by the new reading id. In-range readings leave no audit trace.
        if (!inRange)
        {
            _audit.Write("soguk.asim", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                "cold_reading", readingId, null,
                $"{point.Name} — {MarketPos.Domain.ColdChain.Format(celsiusX10)} " +
                $"(esik {MarketPos.Domain.ColdChain.Format(point.MinX10)}/{MarketPos.Domain.ColdChain.Format(point.MaxX10)})",
                note);
        }

        // Returns the full refreshed status, so the caller sees updated lastTemp, todayCount and
        // breach totals without a second request.
        return ColdChainStatus();
    }

    /// <summary>
    /// Lists readings over a window of local calendar days. The caller needs the "rapor"
    /// permission; without it the permission response is returned in place of data.
    /// </summary>
    private object ColdReadings(JsonElement p)
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }

        // gun defaults to 7 and is clamped to 1..366, so 0 or a negative value gives one day and
        // 1000 gives 366.
        var days = Math.Clamp((int)(OptionalLong(p, "gun") ?? 7), 1, 366);
        // Both bounds are local midnights converted to UTC. With gun = 1 the window runs from
        // today 00:00 to tomorrow 00:00. With gun = 7 it starts six days before today, giving
        // seven whole days.
        var to = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        var from = DateTime.Now.Date.AddDays(-days + 1).ToUniversalTime();
        // Optional noktaId narrows the list to one point, and sadeceAsim keeps only breaches. At
        // most 500 rows come back, so ihlal counts breaches among the returned rows only.
        var rows = _coldChain.Readings(from, to, OptionalLong(p, "noktaId"), Bool(p, "sadeceAsim"), 500);
        // esik and sapma use the limits stored with each reading (MinAtReading/MaxAtReading), so
        // later threshold edits do not change old rows. Example: -10 against -25/-18 gives a sapma
        // of "8,0 C". In-range rows get null.
        return new
        {
            gun = days,
            ihlal = rows.Count(row => !row.InRange),
            readings = rows.Select(row => new
            {
                ad = row.PointName,
                sicaklik = MarketPos.Domain.ColdChain.Format(row.CelsiusX10),
                esik = MarketPos.Domain.ColdChain.Format(row.MinAtReading) + " / " + MarketPos.Domain.ColdChain.Format(row.MaxAtReading),
                inRange = row.InRange,
                sapma = row.InRange ? null : MarketPos.Domain.ColdChain.Format(MarketPos.Domain.ColdChain.Deviation(row.CelsiusX10, row.MinAtReading, row.MaxAtReading)),
                not = row.Note,
                kullanici = row.UserName,
                createdAt = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Creates a point when no id is sent and updates the point with that id otherwise. Both paths
    /// need the "urun" permission.
    /// </summary>
    private object SaveColdPoint(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        var name = String(p, "ad").Trim();
        // The name is trimmed first, so "  A " fails the two-character minimum.
        if (name.Length < 2) throw new BridgeException("Olcum noktasi adi en az 2 karakter olmali.");
        var min = MarketPos.Domain.ColdChain.TryParse(String(p, "min"))
            ?? throw new BridgeException("Alt sinir gecersiz.");
        var max = MarketPos.Domain.ColdChain.TryParse(String(p, "max"))
            ?? throw new BridgeException("Ust sinir gecersiz.");
        // Equal limits are allowed, so a point at exactly 4/4 is a valid single-value range.
        if (min > max) throw new BridgeException("Alt sinir ust sinirdan buyuk olamaz.");
        var id = OptionalLong(p, "id");
        try
        {
            // An update also sets the active flag, taken as the inverse of pasif; a missing pasif
            // keeps the point active. A new point gets its id from AddPoint, which the audit line
            // below then uses.
            if (id is { } existingId) _coldChain.UpdatePoint(existingId, name, min, max, !Bool(p, "pasif"));
            else id = _coldChain.AddPoint(name, min, max);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
        // Every save is audited with the name and the formatted limits, whether it created or
        // changed the point.
        _audit.Write("soguk.nokta", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "cold_point", id, null, $"{name} ({MarketPos.Domain.ColdChain.Format(min)} / {MarketPos.Domain.ColdChain.Format(max)})");
        return ColdChainStatus();
    }

    // ---------------- Teslimat sync ----------------

    private async Task<object> RunDeliverySyncAsync()
    {
        // Runs one sync pass and reports the fetched count, the new-order count and the number of
        // products whose stock or price was sent.
        var outcome = await _deliverySync.RunAsync();
        // message prefers the sync error. Otherwise it is the "nothing to do" text when both the
        // new-order and stock counts are zero, and a count summary when either is non-zero.
        return new
        {
            fetched = outcome.OrdersFetched,
            ok = outcome.OrdersNew,
            stockSent = outcome.StockSent,
            error = outcome.Error,
            message = outcome.Error
                   ?? (outcome.OrdersNew == 0 && outcome.StockSent == 0
                        ? "Yeni siparis ve bekleyen stok degisikligi yok."
                        : $"{outcome.OrdersNew} yeni siparis, {outcome.StockSent} urun stok/fiyati gonderildi."),
        };
    }

    private object DeliveryStatus()
    {
        // Describes each registered connector: whether it is configured, its status message, and
        // whether it can poll, take webhooks or push status changes.
        var connectors = _connectors.All.Select(connector => new
        {
            code = connector.Provider,
            label = DeliveryProvider.Label(connector.Provider),
            configured = connector.State.Configured,
            message = connector.State.Message,
            canPoll = connector.Capabilities.CanPoll,
            hasWebhook = connector.Capabilities.HasWebhook,
            canUpdateStatus = connector.Capabilities.CanUpdateStatus,
        }).ToArray();
        // lastAt and lastError are null until a sync has run; openCount and stockQueue come
        // straight from the delivery store.
        return new
        {
            openCount = _delivery.OpenCount(),
            stockQueue = _delivery.StockQueueCount(),
            lastAt = _deliverySync.LastRunUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            lastError = _deliverySync.Last?.Error,
            connectors,
        };
    }

    private object DeliveryOrders(JsonElement p)
    {
        var onlyOpen = Bool(p, "sadeceAcik");
        // Takes up to 100 orders, optionally only open ones, and loads each order's lines
        // separately to count them and the lines without a product.
        var orders = _delivery.Orders(onlyOpen, 100).Select(order =>
        {
            var lines = _delivery.Lines(order.Id);
            return new
            {
                id = order.Id,
                provider = DeliveryProvider.Label(order.Provider),
                providerCode = order.Provider,
                externalNo = order.ExternalNo,
                status = DeliveryOrderStatus.Label(order.Status),
                statusCode = order.Status,
                customer = order.CustomerName,
                note = order.CustomerNote,
                total = MarketPos.Domain.Money.Format(order.TotalCents),
                lineCount = lines.Count,
                unmatched = lines.Count(line => line.ProductId == null),
                date = (order.OrderedAt ?? order.CreatedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            };
        }).ToArray();
        // date uses OrderedAt and falls back to CreatedAt when the provider gave no order time.
        return new { orders };
    }

    private object DeliveryOrderDetail(JsonElement p)
    {
        var id = Long(p, "id");
        // An unknown id fails before anything is built. canComplete tells the UI whether the order
        // may still go to the till.
        var order = _delivery.Find(id) ?? throw new BridgeException("Siparis bulunamadi.");
        // Line quantities are sent raw in thousandths (QuantityMilli), and matched is true exactly
        // when the line has a ProductId.
        return new
        {
            id = order.Id,
            provider = DeliveryProvider.Label(order.Provider),
            providerCode = order.Provider,
            externalNo = order.ExternalNo,
            status = DeliveryOrderStatus.Label(order.Status),
            statusCode = order.Status,
            customer = order.CustomerName,
            note = order.CustomerNote,
            total = MarketPos.Domain.Money.Format(order.TotalCents),
            canComplete = DeliveryOrderStatus.CanComplete(order.Status),
            lines = _delivery.Lines(id).Select(line => new
            {
                id = line.Id,
                sku = line.ExternalSku,
                barcode = line.Barcode,
                name = line.Name,
                quantity = line.QuantityMilli,
                unitPrice = MarketPos.Domain.Money.Format(line.UnitPriceCents),
                productId = line.ProductId,
                matchNote = line.MatchNote,
                matched = line.ProductId != null,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Records an order typed in at the till. The provider must be valid, the number non-blank, and
    /// there must be at least one line.
    /// </summary>
    private object AddManualDeliveryOrder(JsonElement p)
    {
        var provider = String(p, "saglayici");
        if (!DeliveryProvider.IsValid(provider)) throw new BridgeException("Gecersiz saglayici.");
        var externalNo = String(p, "no").Trim();
        if (externalNo.Length == 0) throw new BridgeException("Siparis numarasi bos olamaz.");

        // Kalemler urun id'siyle gelir; barkod/ad/fiyat denormalize snapshot olarak kaydedilir,
        // boylece sonradan urun silinse/degistirilse bile teslimat fisi halen dogru.
        var resolved = new List<(string? Barcode, string Name, long QuantityMilli, long UnitPriceCents)>();
        // A missing or non-array kalemler leaves the list empty, which the check below rejects
        // with the "at least one line" message.
        if (p.TryGetProperty("kalemler", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var raw in items.EnumerateArray())
            {
                var productId = OptionalLong(raw, "urunId")
                    ?? throw new BridgeException("Her kalemde urun secilmeli.");
                var product = _products.FindById(productId) ?? throw new BridgeException("Urun bulunamadi.");
                var quantity = OptionalLong(raw, "miktarMilli") ?? 0;
                if (quantity <= 0) throw new BridgeException("Miktar sifirdan buyuk olmali.");
                // Each line takes the product's barcode, name and current sale price. Example:
                // 1000 milli of a 25,00 product plus 2000 milli of a 10,00 product totals 45,00.
                resolved.Add((product.Barcode, product.Name, quantity, product.PriceCents));
            }
        }
        if (resolved.Count == 0) throw new BridgeException("Siparise en az bir kalem ekleyin.");

        // The order time is now in UTC and no raw payload is stored. Upsert reports whether a new
        // row was created.
        var (id, created) = _delivery.Upsert(
            provider, externalNo,
            Trimmed(p, "musteri"),
            Trimmed(p, "not"),
            DateTime.UtcNow,
            null,
            resolved);
        // created is false when this provider and number are already stored, and that is reported
        // as a duplicate.
        if (!created) throw new BridgeException($"'{externalNo}' numarali siparis zaten kayitli.");

        _audit.Write("teslimat.siparis", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "delivery_order", id,
            null, $"{DeliveryProvider.Label(provider)} {externalNo} — {resolved.Count} kalem");

        // Answers with the order list filtered by the same request's sadeceAcik flag.
        return DeliveryOrders(p);
    }

    /// <summary>
    /// Maps a provider's product code to a local product, so later orders with that code can be
    /// matched. Needs the "urun" permission.
    /// </summary>
    private object MapDeliveryProduct(JsonElement p)
    {
        if (!CheckPermission("urun")) return PermissionResponse("urun");
        var provider = String(p, "saglayici");
        if (!DeliveryProvider.IsValid(provider)) throw new BridgeException("Gecersiz saglayici.");
        var externalSku = String(p, "kod").Trim();
        if (externalSku.Length == 0) throw new BridgeException("Dis urun kodu bos olamaz.");
        var productId = Long(p, "urunId");
        // The target product must exist before the mapping is written.
        if (_products.FindById(productId) == null) throw new BridgeException("Urun bulunamadi.");

        _delivery.MapProduct(provider, externalSku, productId);
        // The detail is read with the request's "id", so this payload must carry the order id as
        // well as the mapping fields.
        return DeliveryOrderDetail(p);
    }

    private object SetDeliveryStatus(JsonElement p)
    {
        var id = Long(p, "id");
        var status = String(p, "durum");
        // Only ArgumentException and InvalidOperationException from the store become user
        // messages; other exceptions propagate unchanged.
        try { _delivery.SetStatus(id, status); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { throw new BridgeException(ex.Message); }
        // The audit detail is the readable label of the new status.
        _audit.Write("teslimat.durum", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "delivery_order", id, null, DeliveryOrderStatus.Label(status));
        return DeliveryOrders(p);
    }

    // Hazirlaniyor + pazaryeri "kabul edildi" — tek adim. Burada hata vermek yerine
    // notice donuyoruz: pazaryeri bildirimi basarisiz olsa bile sepet hazir, perakendeci
    // islemi durdurmamali; gorunur kayitta sorun kalir.
    private async Task<object> DeliveryToCartAsync(JsonElement p)
    {
        // The checks run before the cart is touched: the order exists, its status allows
        // completion, the cart is empty, and every line is matched.
        var id = Long(p, "id");
        var order = _delivery.Find(id) ?? throw new BridgeException("Siparis bulunamadi.");
        if (!DeliveryOrderStatus.CanComplete(order.Status))
            throw new BridgeException("Bu siparis " + DeliveryOrderStatus.Label(order.Status).ToLower(TrCulture) + " durumunda; sepete aktarilamaz.");
        // Requiring an empty cart means the rollback below, which clears all cart lines, only
        // removes lines this method added.
        if (_sales.Current.Lines.Count > 0)
            throw new BridgeException("Sepet dolu. Once mevcut fisi bitirin ya da bekletin (F7).");

        // unmatched feeds the error text with at most three line names, followed by the total
        // count.
        var lines = _delivery.Lines(id);
        // Urunle eslesmemis kalem sessizce dusurulurse sepet toplami siparisle tutmaz.
        // Eslenmemis varsa durdururuz; kullanici once eslestirir.
        var unmatched = lines.Where(line => line.ProductId == null).ToList();
        if (unmatched.Count > 0)
            throw new BridgeException($"{unmatched.Count} kalem urunle eslesmemis " +
                $"({string.Join(", ", unmatched.Take(3).Select(line => line.Name))}). Once eslestirin.");
        foreach (var line in lines)
        {
            // Each line goes in by product id and thousandths quantity. The sale service can
            // refuse a line; an age-restricted product, for example, fails its age check.
            var result = _sales.AddByProductId(line.ProductId!.Value, line.QuantityMilli);
            if (!result.Ok)
            {
                // Sepet bos basladi: aktarilan kalemler geri alinir; ayni fiyat listesiyle sepet yeniden hesaplanir, musteri kalir.
                _sales.Current.Lines.Clear();
                _sales.SetPriceList(_sales.ChosenPriceListId);
                throw new BridgeException($"{line.Name}: {result.Error}");
            }
        }
        // The order is marked as being prepared locally before the marketplace is told. The local
        // status stays even if that notification fails.
        _delivery.SetStatus(id, "hazirlaniyor");
        // Records which delivery order the current cart came from.
        activeDeliveryOrderId = id;

        string? notice = null;
        var connector = _connectors.Find(order.Provider);
        // The marketplace is only notified when the connector can push statuses and is configured.
        // Otherwise notice stays null.
        if (connector != null && connector.Capabilities.CanUpdateStatus && connector.State.Configured)
        {
            try { await connector.UpdateStatusAsync(order.ExternalNo, "hazirlaniyor"); }
            catch (Exception ex)
            {
                // Pazaryeri bildirimi sessiz hataya gitmesin: fis hazir, islem durmuyor, ama
                // log'dan takip edilebilsin.
                _logger.LogWarning(ex, "Teslimat kabul bildirimi gonderilemedi: {Order}", order.ExternalNo);
                // The failure is logged with its exception and returned as notice. The cart and
                // the local status are kept, so the caller still gets a usable cart.
                notice = "Pazaryerine 'kabul edildi' bildirimi gonderilemedi: " + ex.Message;
            }
        }
        _audit.Write("teslimat.sepet", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "delivery_order", id,
            null, $"{order.ExternalNo} — {lines.Count} kalem sepete aktarildi");
        // Returns the cart state together with the optional notice.
        return new { cart = CartState(), notice };
    }

    /// <summary>
    /// Sends the marketplace invoice again for an order already linked to a completed sale.
    /// </summary>
    private async Task<object> RetryDeliveryInvoiceAsync(JsonElement p)
    {
        var id = Long(p, "id");
        var order = _delivery.Find(id) ?? throw new BridgeException("Siparis bulunamadi.");
        // Only an order with a SaleId can be invoiced; one that never went through the till is
        // rejected here.
        long saleId = order.SaleId ?? throw new BridgeException("Bu siparis bir satisa baglanmamis; once sepete aktarip satisi tamamlayin.");
        // The connector must be a configured TgoConnector, because InvoiceAsync is only available
        // on that type.
        var connector = _connectors.Find(order.Provider) as TgoConnector;
        if (connector == null || !connector.State.Configured)
            throw new BridgeException("Pazaryeri baglantisi yapilandirilmamis.");
        var sale = _saleStore.FindById(saleId) ?? throw new BridgeException("Bagli satis bulunamadi.");
        // The cargo amount comes from the stored order through CargoCentsFromRaw.
        var cargoCents = CargoCentsFromRaw(order);
        // The invoice total is the sale total plus cargo, as in 60,00 + 15,50 = 75,50. The VAT
        // figure is the sum of the per-rate VAT from VatSummary over the sale lines after the sale
        // discount. Errors from InvoiceAsync are not caught here, so the audit line is only
        // written after a successful call.
        await connector.InvoiceAsync(order.ExternalNo, sale.TotalCents + cargoCents, VatSummary.Build(
            sale.Lines.Select(l => (l.VatRate, l.LineTotalCents)), sale.DiscountCents)
        .Sum(g => g.VatCents));
        _audit.Write("teslimat.hazirlandi", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "delivery_order", id, null, order.ExternalNo + " — tekrar gonderildi");
        return new { ok = true };
    }

    private async Task<object> FetchDeliveryOrdersAsync(JsonElement p)
    {
        // Polls one provider on demand. An unknown code or a connector that cannot poll is
        // rejected before any network call.
        var providerCode = String(p, "saglayici");
        var connector = _connectors.Find(providerCode) ?? throw new BridgeException("Saglayici bulunamadi.");
        if (!connector.Capabilities.CanPoll)
            throw new BridgeException(DeliveryProvider.Label(providerCode) + " icin siparis cekme desteklenmiyor.");
        IReadOnlyList<IncomingOrder> orders;
        // Not-configured and invalid-operation errors from the fetch become user messages; any
        // other exception propagates.
        try { orders = await connector.FetchAsync(); }
        catch (NotConfiguredException ex) { throw new BridgeException(ex.Message); }
        catch (InvalidOperationException ex) { throw new BridgeException(ex.Message); }
        var fresh = 0;
        foreach (var incoming in orders)
        {
            // Item2 of Upsert is the "created" flag, so fresh counts only orders not stored
            // before. Re-fetching the same package leaves fresh at 0.
            if (_delivery.Upsert(providerCode, incoming.ExternalNo, incoming.CustomerName, incoming.CustomerNote,
                    incoming.OrderedAt, incoming.RawJson, incoming.Lines).Item2)
                fresh++;
        }
        // The audit line is written only when something new arrived; an empty poll leaves no trace
        // there.
        if (fresh > 0)
            _audit.Write("teslimat.cek", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                "delivery_order", null, null, $"{DeliveryProvider.Label(providerCode)}: {fresh} yeni siparis");
        // Every poll is logged with its total and new counts, including an empty one.
        _logger.LogInformation("{Provider}: {Total} siparis cekildi, {New} yeni", providerCode, orders.Count, fresh);
        // ok is the number of new orders and total is everything the provider returned.
        return new { total = orders.Count, ok = fresh, message = orders.Count == 0 ? "Bekleyen siparis yok." : $"{orders.Count} siparis alindi, {fresh} tanesi yeni." };
    }

    /// <summary>
    /// Reads an integer array property. A non-object element, a missing property or a non-array
    /// value gives an empty list.
    /// </summary>
    private static List<long> ReadLongArray(JsonElement p, string name)
    {
        var values = new List<long>();
        // Checking ValueKind first keeps TryGetProperty from being called on a non-object element,
        // where it would throw.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return values;
        foreach (var item in array.EnumerateArray())
        {
            // Entries that are not JSON numbers, such as strings or nulls, are skipped. A number
            // with a fraction, or one too large for a long, makes GetInt64 throw.
            if (item.ValueKind == JsonValueKind.Number) values.Add(item.GetInt64());
        }
        return values;
    }
}
