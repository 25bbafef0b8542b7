/*
 * Serves the stock-side bridge requests: turning an open supplier order into a purchase invoice,
 * reorder suggestions, the receipt archive with its detail and info-slip views, the expiry report,
 * recipe upkeep, and production preview and apply. Each handler reads its JSON payload through the
 * shared field helpers, checks a permission key where it calls one, delegates to a store or
 * service, and returns an anonymous object whose money and quantities are already formatted for
 * display. An InvalidOperationException from a service is rethrown as BridgeException so its
 * message reaches the caller. Successful writes are then recorded through _audit.Write. Production
 * preview and apply share one payload reader, ReadProductionItems.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>
    /// Builds a Purchase from an open order's lines, saves it, then closes the order against the
    /// new purchase id. The save must come first because Close needs that id.
    /// </summary>
    private object OrderToPurchase(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var orderId = Long(p, "id");
        var order = _orders.Find(orderId) ?? throw new BridgeException("Siparis bulunamadi.");
        // Any status other than Open is refused, so an order that is already closed cannot produce
        // a second invoice.
        if (order.Status != OrderStatus.Open)
            throw new BridgeException("Yalnizca acik siparis faturaya donusturulebilir.");
        var lines = _orders.Lines(orderId);
        if (lines.Count == 0)
            throw new BridgeException("Sipariste kalem yok.");

        // Header fields come from the payload and the current session. A missing odenenKurus
        // becomes 0 paid, and the note links the invoice back to the order number.
        var purchase = new Purchase
        {
            TerminalId = _settings.TerminalId(),
            UserId = _session.CurrentUserId,
            UserName = _session.CurrentUserName,
            SupplierId = order.SupplierId,
            DocumentNo = OptionalString(p, "belgeNo"),
            VatIncluded = Bool(p, "kdvDahil"),
            PaidCents = OptionalLong(p, "odenenKurus") ?? 0,
            PaymentEntered = Bool(p, "odemeGirildi"),
            Note = $"Siparis #{orderId}",
        };
        // Name, barcode, unit and VAT rate are taken from the current product record, while
        // quantity and cost come from the order line. A product that no longer exists aborts the
        // whole conversion before anything is saved.
        foreach (var line in lines)
        {
            var product = _products.FindById(line.ProductId) ?? throw new BridgeException("Urun bulunamadi: " + line.Name);
            purchase.Lines.Add(new PurchaseLine
            {
                ProductId = line.ProductId, Name = product.Name, Barcode = product.Barcode,
                Unit = product.Unit, QuantityMilli = line.QuantityMilli, CostCents = line.CostCents,
                VatRate = product.VatRate,
            });
        }
        long purchaseId;
        // If saving fails, nothing has been written yet, so the service message is simply surfaced
        // as a BridgeException.
        try { purchaseId = _purchases.Save(purchase); }
        catch (InvalidOperationException ex) { throw new BridgeException(ex.Message); }
        // If closing fails after the save, the invoice stays stored. A warning is logged and the
        // id is returned with an explanatory message instead of throwing, and the audit entry
        // below is skipped on this path.
        try { _orders.Close(orderId, purchaseId); }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("Fatura {Purchase} yazildi ama siparis {Order} kapatilamadi: {Message}", purchaseId, orderId, ex.Message);
            return new { id = purchaseId, message = "Fatura kaydedildi ancak siparis kapatilamadi: " + ex.Message };
        }
        // The audit entry is written only when both the save and the close succeeded. It records
        // the order id as the target and the invoice number with its total.
        _audit.Write("siparis.faturaYap", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "purchase_order", orderId, null, $"Fatura #{purchaseId}, {Money.Format(purchase.TotalCents)}");
        return new { id = purchaseId, message = Money.Format(purchase.TotalCents) };
    }

    /// <summary>
    /// Returns up to 100 suggestions for the current store. estimatedCostCents is the product's
    /// stored purchase price, passed through as is, while suggested and current quantities are
    /// formatted in the product's own unit.
    /// </summary>
    private object OrderSuggestions() => _orders.Suggestions(100, CurrentStoreId()).Select(item => new
    {
        productId = item.Product.Id,
        product = item.Product.Name,
        currentStock = Quantity.Format(item.Product.StockMilli, item.Product.Unit),
        minimumStock = Quantity.Format(item.Product.MinStockMilli, item.Product.Unit),
        suggestedMilli = item.SuggestedMilli,
        suggestedQuantity = Quantity.Format(item.SuggestedMilli, item.Product.Unit),
        estimatedCostCents = item.Product.PurchasePriceCents,
        estimatedCost = Money.Format(item.Product.PurchasePriceCents),
    }).ToArray();

    private object ReceiptArchive(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        // The day count defaults to 1 and is cast from long to int. Math.Abs makes a negative
        // count behave like the positive one.
        var days = (int)(OptionalLong(p, "gun") ?? 1);
        // The window runs from local midnight to local midnight and is then converted to UTC. For
        // example, gun=1 covers today only, and gun=7 starts six days back, giving seven calendar
        // days that include today.
        var endExclusive = DateTime.Now.Date.AddDays(1).ToUniversalTime();
        var from = DateTime.Now.Date.AddDays(-Math.Abs(days) + 1).ToUniversalTime();
        var receiptNo = OptionalLong(p, "fisNo");
        // The receipt list is capped at 200 rows, but the summary is computed separately over the
        // whole window and ignores the fisNo filter. As a result, total and sum can describe more
        // receipts than are listed.
        var rows = _archive.List(_settings.TerminalId(), from, endExclusive, receiptNo, 200);
        var summary = _archive.Summary(_settings.TerminalId(), from, endExclusive);
        return new
        {
            receipts = rows.Select(r => new
            {
                receiptNo = r.ReceiptNo,
                kind = (int)r.Kind,
                kindLabel = r.Kind == SaleKind.Refund ? "Iade" : "Satis",
                completedAt = r.CompletedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                total = Money.Format(r.TotalCents),
                discount = r.DiscountCents > 0 ? Money.Format(r.DiscountCents) : null,
                cashier = r.UserName,
                customer = r.CustomerName,
                lines = r.LineCount,
                payments = OdemeOzeti(r.PaymentSummary),
                hasRefund = r.HasRefund,
            }).ToArray(),
            total = summary.Count,
            sum = Money.Format(summary.Turnover),
        };
    }

    /// <summary>
    /// Returns one receipt with its lines and payments for the current terminal. An unknown number
    /// throws, and a sale without a completion time yields a null date. The cashier field is the
    /// raw user id.
    /// </summary>
    private object ReceiptDetail(long receiptNo)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        var sale = _saleStore.FindByReceiptNo(_settings.TerminalId(), receiptNo) ?? throw new BridgeException($"Fis bulunamadi: {receiptNo}");
        return new
        {
            receiptNo = sale.ReceiptNo,
            kind = sale.Kind == SaleKind.Refund ? "Iade fisi" : "Satis fisi",
            completedAt = sale.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            cashier = sale.UserId,
            reason = sale.Reason,
            subtotal = Money.Format(sale.SubtotalCents),
            discount = Money.Format(sale.DiscountCents),
            total = Money.Format(sale.TotalCents),
            lines = sale.Lines.Select(line => new
            {
                name = line.Name,
                quantity = Quantity.Format(line.QuantityMilli, line.Unit),
                unit = Quantity.UnitSuffix(line.Unit),
                unitPrice = Money.Format(line.UnitPriceCents),
                vatRate = line.VatRate,
                tare = line.TareMilli > 0 ? Quantity.Format(line.TareMilli, line.Unit) : null,
                amount = Money.Format(line.LineTotalCents),
            }).ToArray(),
            payments = sale.Payments.Select(payment => new
            {
                method = OdemeAdi(payment.Kind),
                amount = Money.Format(payment.AmountCents),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Builds the non-fiscal information slip. Unlike ReceiptDetail, it resolves the cashier's
    /// name, looks up the customer only when the sale has one, and adds store details from
    /// settings, where only the store name has a fallback.
    /// </summary>
    private object ReceiptInvoice(long receiptNo)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        var sale = _saleStore.FindByReceiptNo(_settings.TerminalId(), receiptNo) ?? throw new BridgeException($"Fis bulunamadi: {receiptNo}");
        var customer = sale.CustomerId is { } customerId ? _customers.FindById(customerId) : null;
        // VAT groups are built from each line's rate and line total together with the sale-level
        // discount, so the group figures account for that discount.
        var vatGroups = VatSummary.Build(sale.Lines.Select(line => (line.VatRate, line.LineTotalCents)), sale.DiscountCents);
        return new
        {
            receiptNo = sale.ReceiptNo,
            title = sale.Kind == SaleKind.Refund ? "Iade Bilgi Fisi" : "Bilgi Fisi",
            dateTime = sale.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            cashier = sale.UserId is { } userId ? _users.FindById(userId)?.Name : null,
            disclaimer = "BU BELGE MALI FATURA DEGILDIR - BILGI AMACLIDIR",
            company = new { name = _settings.GetOrDefault("magaza.ad", "MAGAZA ADI"), address = _settings.Get("magaza.adres"), phone = _settings.Get("magaza.telefon"), taxOffice = _settings.Get("magaza.vergi_dairesi"), taxNumber = _settings.Get("magaza.vergi_no") },
            customer = customer is null ? null : new { name = customer.Name, address = customer.Address, phone = customer.Phone, taxNumber = customer.TaxNumber },
            lines = sale.Lines.Select(line => new
            {
                name = line.Name,
                quantity = Quantity.Format(line.QuantityMilli, line.Unit),
                unit = Quantity.UnitSuffix(line.Unit),
                unitPrice = Money.Format(line.UnitPriceCents),
                vatRate = line.VatRate,
                amount = Money.Format(line.LineTotalCents),
            }).ToArray(),
            vatGroups = vatGroups.Select(group => new
            {
                rate = group.Rate,
                net = Money.Format(group.BaseCents),
                vat = Money.Format(group.VatCents),
                gross = Money.Format(group.TotalCents),
            }).ToArray(),
            subtotal = Money.Format(sale.SubtotalCents),
            discount = Money.Format(sale.DiscountCents),
            hasDiscount = sale.DiscountCents > 0,
            total = Money.Format(sale.TotalCents),
            payments = sale.Payments.Select(payment => new
            {
                method = OdemeAdi(payment.Kind),
                amount = Money.Format(payment.AmountCents),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Lists products whose expiry falls within the given number of days from today's local date,
    /// defaulting to 30.
    /// </summary>
    private object ExpiryReport(JsonElement p)
    {
        if (!CheckPermission("rapor"))
            return PermissionResponse("rapor");
        var days = (int)(OptionalLong(p, "gun") ?? 30);
        var rows = _archive.Expiring(days, DateTime.Now.Date);
        return new
        {
            rows = rows.Select(row => new
            {
                productId = row.ProductId,
                product = row.Name,
                barcode = row.Barcode,
                expiryDate = row.ExpiryDate.ToString("dd.MM.yyyy"),
                daysLeft = row.DaysLeft,
                expired = row.DaysLeft < 0,
                stock = Quantity.Format(row.StockMilli, row.Unit) + " " + Quantity.UnitSuffix(row.Unit),
                value = Money.Format(row.StockValueCents),
            }).ToArray(),
            expired = rows.Count(r => r.DaysLeft < 0),
            soon = rows.Count(r => r.DaysLeft >= 0),
            totalValue = Money.Format(rows.Sum(r => r.StockValueCents)),
        };
    }

    /// <summary>
    /// Also serves as the response to SaveRecipe and DeleteRecipe, so the caller receives the
    /// refreshed list after each change.
    /// </summary>
    private object RecipeList() => new
    {
        recipes = _production.Recipes(true).Select(r => new { id = r.Id, name = r.Name, note = r.Note, count = r.LineCount }).ToArray(),
    };

    private object RecipeDetail(long id)
    {
        // The recipe is found by scanning the list that Recipes(false) returns. An unknown id
        // throws.
        var recipe = _production.Recipes(false).FirstOrDefault(r => r.Id == id) ?? throw new BridgeException("Recete bulunamadi.");
        var lines = _production.RecipeLines(id);
        return new
        {
            recipe.Id, recipe.Name, recipe.Note,
            lines = lines.Select(line =>
            {
                // A line may refer to a deleted product. It then shows a placeholder name, an
                // empty unit, fractional set to false, and the raw milli quantity as plain digits.
                var product = _products.FindById(line.ProductId);
                return new
                {
                    productId = line.ProductId, product = product?.Name ?? "(silinmis urun)",
                    role = line.Role, unit = product is null ? "" : Quantity.UnitSuffix(product.Unit),
                    fractional = product is not null && product.Unit != Unit.Piece,
                    quantityMilli = line.QuantityMilli,
                    quantity = product is null ? line.QuantityMilli.ToString() : Quantity.Format(line.QuantityMilli, product.Unit),
                };
            }).ToArray(),
        };
    }

    private object SaveRecipe(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        // The name is trimmed before the length check, so two spaces around a single letter still
        // fail.
        var name = String(p, "ad").Trim();
        if (name.Length < 2)
            throw new BridgeException("Recete adi en az 2 karakter olmali.");
        // All lines are validated before the service is called, so a bad row rejects the whole
        // save.
        var lines = ReadRecipeLines(p);
        long id;
        try
        {
            // The id is passed exactly as sent and may be null. The description is passed trimmed.
            id = _production.SaveRecipe(OptionalLong(p, "id"), name, Trimmed(p, "aciklama"), lines);
        }
        catch (InvalidOperationException ex) { throw new BridgeException(ex.Message); }
        _audit.Write("recete.kaydet", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "recipe", id, null, name);
        return RecipeList();
    }

    private List<RecipeLine> ReadRecipeLines(JsonElement p)
    {
        // A missing or non-array satirlar field is rejected. An empty array passes and produces an
        // empty line list.
        if (!p.TryGetProperty("satirlar", out var array) || array.ValueKind != JsonValueKind.Array)
            throw new BridgeException("Recete satirlari gonderilmedi.");
        var lines = new List<RecipeLine>();
        foreach (var item in array.EnumerateArray())
        {
            var role = String(item, "rol");
            // Only the exact strings girdi and cikti are accepted as roles. Product ids are not
            // looked up here.
            if (role != "girdi" && role != "cikti")
                throw new BridgeException("Gecersiz satir rolu: " + role);
            var qty = Long(item, "miktarMilli");
            // Zero or negative quantities are rejected, so every recipe line carries a positive
            // milli amount.
            if (qty <= 0)
                throw new BridgeException("Recete miktari sifirdan buyuk olmali.");
            lines.Add(new RecipeLine(Long(item, "urunId"), role, qty));
        }
        return lines;
    }

    /// <summary>
    /// Deletes a recipe and audits it. Unlike the save path, exceptions from DeleteRecipe are not
    /// translated into BridgeException.
    /// </summary>
    private object DeleteRecipe(long id)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        _production.DeleteRecipe(id);
        _audit.Write("recete.sil", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "recipe", id, null, null);
        return RecipeList();
    }

    /// <summary>
    /// Calculates production figures without writing anything: input cost, the cost share for each
    /// output, yield, loss and margin.
    /// </summary>
    private object PreviewProduction(JsonElement p)
    {
        var (inputs, outputs) = ReadProductionItems(p);
        // Input cost is the sum of each input's line cost, derived from its cost basis and
        // quantity.
        var inputCostCents = inputs.Sum(item => Quantity.LineCost(item.Product.CostBasisMilli, item.QuantityMilli));
        // The input cost is split across outputs weighted by quantity and sale price. The shares
        // come back in output order, which is why outputs below index into shares by position.
        var shares = CostAllocation.Distribute(inputCostCents, [.. outputs.Select(o => (Weight: o.QuantityMilli, Price: o.Product.PriceCents))]);
        // Yield and loss are reported only when every input and output uses a single unit. For
        // example, 10000 milli in and 8500 milli out gives a loss of 1500, and when outputs exceed
        // inputs the loss is clamped to 0.
        var unitsMatch = inputs.Select(x => x.Product.Unit).Concat(outputs.Select(x => x.Product.Unit)).Distinct().Count() == 1;
        var inputTotal = inputs.Sum(x => x.QuantityMilli);
        var outputTotal = outputs.Sum(x => x.QuantityMilli);
        return new
        {
            inputCost = Money.Format(inputCostCents),
            inputCostCents,
            yield = unitsMatch ? CostAllocation.Yield(inputTotal, outputTotal) : (double?)null,
            loss = unitsMatch ? Math.Max(0, inputTotal - outputTotal) : 0,
            lossLabel = unitsMatch && inputs.Count > 0 ? Quantity.Format(Math.Max(0, inputTotal - outputTotal), inputs[0].Product.Unit) : null,
            inputs = inputs.Select(item => new
            {
                productId = item.Product.Id, product = item.Product.Name,
                quantity = Quantity.Format(item.QuantityMilli, item.Product.Unit),
                unit = Quantity.UnitSuffix(item.Product.Unit),
                value = Money.Format(Quantity.LineCost(item.Product.CostBasisMilli, item.QuantityMilli)),
                stock = Quantity.Format(item.Product.StockMilli, item.Product.Unit),
                short_ = item.Product.TracksStock && item.QuantityMilli > item.Product.StockMilli,
            }).ToArray(),
            outputs = outputs.Select((item, index) => new
            {
                productId = item.Product.Id, product = item.Product.Name,
                quantity = Quantity.Format(item.QuantityMilli, item.Product.Unit),
                unit = Quantity.UnitSuffix(item.Product.Unit),
                allocated = Money.Format(shares[index].CostCents),
                allocatedPerUnit = Money.Format(Quantity.CostToDisplayCents(shares[index].CostBasisMilli)),
                price = Money.Format(item.Product.PriceCents),
                margin = item.Product.PriceCents > 0
                    ? Math.Round((100.0 * (item.Product.PriceCents -
                        Quantity.CostToDisplayCents(shares[index].CostBasisMilli))) / item.Product.PriceCents, 1)
                    : 0,
                noPrice = item.Product.PriceCents <= 0,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Validates the same payload as the preview, then has the production service apply it with the
    /// optional recipe id and name, the note, the terminal and the session user.
    /// </summary>
    private object ApplyProduction(JsonElement p)
    {
        if (!CheckPermission("urun"))
            return PermissionResponse("urun");
        var (inputs, outputs) = ReadProductionItems(p);
        long id;
        try
        {
            id = _production.Apply(OptionalLong(p, "receteId"), Trimmed(p, "receteAdi"), inputs, outputs,
                Trimmed(p, "aciklama"), _settings.TerminalId(), _session.CurrentUserId, _session.CurrentUserName);
        }
        catch (InvalidOperationException ex) { throw new BridgeException(ex.Message); }
        // The audit entry records only the counts of inputs and outputs, under the production id
        // the service returned.
        _audit.Write("uretim.uygula", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            "production", id, null, $"{inputs.Count} girdi -> {outputs.Count} cikti");
        return new { id };
    }

    /// <summary>
    /// Both lists must be non-empty, and no product may appear as both an input and an output.
    /// </summary>
    private (List<ProductionItem> inputs, List<ProductionItem> outputs) ReadProductionItems(JsonElement p)
    {
        var inputs = ReadItems(p, "girdiler");
        var outputs = ReadItems(p, "ciktilar");
        if (inputs.Count == 0)
            throw new BridgeException("En az bir girdi urunu secin.");
        if (outputs.Count == 0)
            throw new BridgeException("En az bir cikti urunu secin.");
        if (inputs.Select(x => x.Product.Id).Intersect(outputs.Select(x => x.Product.Id)).Any())
            throw new BridgeException("Bir urun hem girdi hem cikti olamaz.");
        return (inputs, outputs);
    }

    /// <summary>
    /// A missing or non-array field yields an empty list, which ReadProductionItems then rejects.
    /// Every listed product must exist, and quantities are taken as sent.
    /// </summary>
    private List<ProductionItem> ReadItems(JsonElement p, string field)
    {
        var list = new List<ProductionItem>();
        if (!p.TryGetProperty(field, out var array) || array.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in array.EnumerateArray())
        {
            var product = _products.FindById(Long(item, "urunId")) ?? throw new BridgeException("Urun bulunamadi.");
            list.Add(new ProductionItem(product, Long(item, "miktarMilli")));
        }
        return list;
    }
}
