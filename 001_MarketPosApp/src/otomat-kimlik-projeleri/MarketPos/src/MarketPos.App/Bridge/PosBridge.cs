using System.Text.Json;
using System.Windows;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private object CashStatusReport()
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        (var start, var end) = LocalDayRange();
        var status = cau.ForRange(cad.TerminalId(), start, end);
        return new ff<string, string, string, string, string, string, string, string, string, string, long, string, string, string, int, string, long?, string, int, List<string>>(Money.Format(status.CarriedOverCents), Money.Format(status.CashSalesCents), Money.Format(status.CardSalesCents), Money.Format(status.CreditSalesCents), Money.Format(status.CashRefundsCents), Money.Format(status.CashInCents), Money.Format(status.CashOutCents), Money.Format(status.ExpenseCashCents), Money.Format(status.ExpenseOtherCents), Money.Format(status.TransferCents), status.ExpectedCashCents, Money.Format(status.ExpectedCashCents), Money.Format(status.SupplierDebtCents), Money.Format(status.CustomerReceivableCents), status.CustomerCount, Money.Format(status.StockValueCents), status.GrossProfitCents, status.GrossProfitCents.HasValue ? Money.Format(status.GrossProfitCents.Value) : null, status.UnknownCostLineCount, cau.ExpenseCategories(20));
    }

    private object ExpenseBreakdown()
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        (var start, var end) = LocalDayRange();
        return cau.Expenses(cad.TerminalId(), start, end)
            .Select(row => new fg<string, string, int>(row.Category, Money.Format(row.AmountCents), row.Count))
            .ToArray();
    }

    private static (DateTime start, DateTime end) LocalDayRange()
    {
        var dayStart = DateTime.Now.Date;
        return (dayStart.ToUniversalTime(), dayStart.AddDays(1).ToUniversalTime());
    }

    private object CountState()
    {
        var open = cat.FindOpen();
        if (open is null) return new fh<bool>(false);
        (var lines, var counted, var differences, var expected) = cat.Summary(open.Id);
        return new fi<bool, long, string, string, string, int, int, int, long, string>(true, open.Id, open.Note, open.UserName, open.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), lines, counted, differences, expected, Money.Format(expected));
    }

    private object OpenCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        if (cat.FindOpen() is not null)
        {
            throw new BridgeException("Zaten acik bir sayim var. Once onu tamamlayin veya iptal edin.");
        }
        var id = cat.Open(OptionalLong(p, "kategoriId"), OptionalString(p, "aciklama"), cad.TerminalId(), cal.CurrentUserId, cal.CurrentUserName);
        ccf.Write("sayim.ac", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, "stock_count", id);
        return CountState();
    }

    private object CountLines(JsonElement p)
    {
        var id = Long(p, "id");
        return cat.Lines(id, Bool(p, "sadeceFarkli"), OptionalString(p, "terim")).Take(500)
            .Select(line => new fj<long, string, string, string, bool, long, string, long?, string, long, string?, string?, bool>(line.ProductId, line.Name, line.Barcode, Quantity.UnitSuffix(line.Unit), line.Unit != QuantityMode.Unit, line.ExpectedMilli, Quantity.Format(line.ExpectedMilli, line.Unit), line.CountedMilli, line.CountedMilli.HasValue ? Quantity.Format(line.CountedMilli.Value, line.Unit) : null, line.DifferenceMilli, line.Counted ? Quantity.Format(line.DifferenceMilli, line.Unit) : null, line.Counted ? Money.Format(line.DifferenceCents) : null, line.Counted))
            .ToArray();
    }

    private object SetCounted(JsonElement p)
    {
        var id = Long(p, "id");
        var productId = Long(p, "urunId");
        long? milli = p.TryGetProperty("miktarMilli", out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt64() : null;
        if (milli is < 0)
        {
            throw new BridgeException("Sayim miktari negatif olamaz.");
        }
        cat.SetCounted(id, productId, milli);
        return CountState();
    }

    private object PickCountFile()
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Sayim dosyasi sec",
            Filter = "Sayim dosyasi (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt",
            CheckFileExists = true,
        };
        var ok = Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) == true;
        return ok ? new fk<bool, string, string>(true, dialog.FileName, Path.GetFileName(dialog.FileName)) : new fk<bool, string, string>(false, null, null);
    }

    private object ImportCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        var id = Long(p, "id");
        var count = cat.Find(id) ?? throw new BridgeException("Sayim bulunamadi.");
        if (count.IsCompleted)
        {
            throw new BridgeException("Tamamlanmis sayima aktarim yapilamaz.");
        }
        var path = String(p, "yol");
        List<SpreadsheetReader.Row> rows;
        CountImportResult result;
        try
        {
            rows = SpreadsheetReader.Read(path, 20000);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or NotSupportedException)
        {
            throw new BridgeException("Dosya okunamadi: " + exception.Message);
        }
        result = cbn.Read(rows);
        foreach ((var productId, var milli) in result.Totals)
        {
            cat.SetCounted(id, productId, milli);
        }
        ccf.Write("sayim.iceriAktar", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, "stock_count", id, detail: $"{result.Totals.Count} urun", reason: Path.GetFileName(path));
        return new fl<int, string[], int, int, object>(result.Totals.Count, result.Missing.ToArray(), result.Missing.Count, result.Invalid, CountState());
    }

    private object ExportCount(JsonElement p)
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        var id = Long(p, "id");
        var count = cat.Find(id) ?? throw new BridgeException("Sayim bulunamadi.");
        var lines = cat.Lines(id, count.IsCompleted);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sayim listesini kaydet",
            FileName = $"sayim-{id}-{DateTime.Now:yyyyMMdd}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            DefaultExt = ".xlsx",
        };
        if (Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new fm<bool>(false);
        }
        var headers = count.IsCompleted
            ? new[] { "Barkod", "Urun", "Beklenen", "Sayilan", "Fark", "Fark Tutari" }
            : new[] { "Barkod", "Urun", "Beklenen", "Sayilan" };
        var rowsOut = lines
            .Select(line => count.IsCompleted
                ? new[]
                {
                    line.Barcode ?? "",
                    line.Name,
                    Quantity.Format(line.ExpectedMilli, line.Unit),
                    line.CountedMilli.HasValue ? Quantity.Format(line.CountedMilli.Value, line.Unit) : "",
                    Quantity.Format(line.DifferenceMilli, line.Unit),
                    Money.Format(line.DifferenceCents),
                }
                : new[] { line.Barcode ?? "", line.Name, Quantity.Format(line.ExpectedMilli, line.Unit), "" })
            .ToList();
        try
        {
            if (dialog.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                SpreadsheetWriter.WriteCsv(dialog.FileName, headers, rowsOut);
            }
            else
            {
                SpreadsheetWriter.WriteXlsx(dialog.FileName, "Sayim", headers, rowsOut);
            }
        }
        catch (IOException exception)
        {
            throw new BridgeException("Dosya yazilamadi: " + exception.Message);
        }
        return new fn<bool, int, string>(true, rowsOut.Count, dialog.FileName);
    }

    private object CompleteCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        var id = Long(p, "id");
        (var updated, var difference) = cat.Complete(id);
        ccf.Write("sayim.tamamla", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, "stock_count", id, detail: $"{updated} urun, fark {Money.Format(difference)}");
        cci.LogInformation("Sayim tamamlandi: {Count}, {Updated} urun, fark {Difference} kurus", id, updated, difference);
        return new fo<int, long, string>(updated, difference, Money.Format(difference));
    }

    private object CancelCount(long countId)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        cat.Cancel(countId);
        ccf.Write("sayim.iptal", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, "stock_count", countId);
        return CountState();
    }

    private object ExportList(JsonElement p)
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        var kind = String(p, "liste");
        var xlsx = OptionalString(p, "bicim") != "csv";
        (var headers, var rows, var title) = kind switch
        {
            "urunler" => ProductExport(),
            "cari" => CustomerExport(PartyKind.Customer),
            "tedarikci" => CustomerExport(PartyKind.Supplier),
            "stok" => StockExport(),
            _ => throw new BridgeException("Bilinmeyen liste: " + kind),
        };
        if (rows.Count == 0)
        {
            throw new BridgeException("Aktarilacak kayit yok.");
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title + " disa aktar",
            FileName = $"{kind}-{DateTime.Now:yyyyMMdd-HHmm}",
            DefaultExt = xlsx ? ".xlsx" : ".csv",
            Filter = xlsx ? "Excel (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv",
        };
        if (Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new fm<bool>(false);
        }
        try
        {
            if (xlsx)
            {
                SpreadsheetWriter.WriteXlsx(dialog.FileName, title, headers, rows);
            }
            else
            {
                SpreadsheetWriter.WriteCsv(dialog.FileName, headers, rows);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new BridgeException("Dosya yazilamadi: " + exception.Message);
        }
        ccf.Write("disa.aktar", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, detail: $"{kind}: {rows.Count} kayit");
        return new fp<bool, string, int>(true, Path.GetFileName(dialog.FileName), rows.Count);
    }

    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) ProductExport()
    {
        List<string> headers = ["Barkod", "Kod", "Urun Adi", "Kategori", "Birim", "Satis Fiyati", "Alis Fiyati", "KDV", "Stok", "Kritik Stok", "Mensei", "SKT"];
        var groupNames = cac.All().ToDictionary(g => g.Id, g => g.Name);
        var all = cab.Search(null, null, 20000)
            .Select(product => new List<string>
            {
                product.Barcode ?? "",
                product.Code ?? "",
                product.Name,
                product.GroupId is { } gid ? groupNames.GetValueOrDefault(gid, "") : "",
                Quantity.UnitSuffix(product.Unit),
                Money.Format(product.PriceCents),
                Money.Format(product.PurchasePriceCents),
                product.VatRate.ToString(),
                Quantity.Format(product.StockMilli, product.Unit),
                product.MinStockMilli > 0 ? Quantity.Format(product.MinStockMilli, product.Unit) : "",
                product.Origin ?? "",
                product.ExpiryDate?.ToString("dd.MM.yyyy") ?? "",
            })
            .ToList();
        return (headers, all.Cast<IReadOnlyList<string>>().ToList(), "Urunler");
    }

    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) CustomerExport(PartyKind kind)
    {
        List<string> headers = ["Ad", "Telefon", "Vergi No", "Adres", "Bakiye", "Limit", "Puan", "Aciklama"];
        var rows = cah.Search(null, false, 20000, kind)
            .Select(customer => new List<string>
            {
                customer.Name,
                customer.Phone ?? "",
                customer.TaxNumber ?? "",
                customer.Address ?? "",
                Money.Format(customer.BalanceCents),
                customer.CreditLimitCents > 0 ? Money.Format(customer.CreditLimitCents) : "",
                customer.Points.ToString(),
                customer.Note ?? "",
            })
            .ToList();
        return (headers, rows.Cast<IReadOnlyList<string>>().ToList(), kind == PartyKind.Supplier ? "Tedarikciler" : "Musteriler");
    }

    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) StockExport()
    {
        List<string> headers = ["Barkod", "Urun Adi", "Birim", "Stok", "Birim Maliyet", "Stok Degeri", "Kritik"];
        var overrides = CurrentStoreOverrides();
        var rows = cab.Search(null, null, 20000)
            .Where(product => product.TracksStock)
            .Select(product =>
            {
                var value = Quantity.LineCost(product.CostBasisMilli, product.StockMilli);
                return new List<string>
                {
                    product.Barcode ?? "",
                    product.Name,
                    Quantity.UnitSuffix(product.Unit),
                    Quantity.Format(product.StockMilli, product.Unit),
                    Money.Format(product.PurchasePriceCents),
                    Money.Format(value),
                    IsLowStockEffective(product, overrides) ? "KRITIK" : "",
                };
            })
            .ToList();
        return (headers, rows.Cast<IReadOnlyList<string>>().ToList(), "Stok");
    }

    private object ScaleFormats()
    {
        return new fq<fr<string, string, bool, string, string, int, bool, string>[], IReadOnlyList<string>, string, string>(car.AllFormats.Select(f => new fr<string, string, bool, string, string, int, bool, string>(f.Key, f.DisplayName, f.Custom, f.FileName, f.Separator.ToString(), f.CodePage, f.PriceInCents, f.Fields)).ToArray(), ScaleExportService.GecerliAlanlar, car.CurrentFormat.Key, car.Folder);
    }

    private object SaveScaleProfile(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }
        var profile = new ScaleExportService.ProfilDto
        {
            Key = OptionalString(p, "kod"),
            DisplayName = OptionalString(p, "ad"),
            FileName = OptionalString(p, "dosyaAdi"),
            Separator = OptionalString(p, "ayrac"),
            CodePage = p.TryGetProperty("kodSayfasi", out var cp) && cp.TryGetInt32(out var cpv) ? cpv : 857,
            LineEnding = OptionalString(p, "satirSonu"),
            PriceInCents = !p.TryGetProperty("fiyatKurus", out var fk) || fk.ValueKind != JsonValueKind.False,
            Fields = OptionalString(p, "alanlar"),
        };
        try
        {
            car.SaveProfile(profile);
        }
        catch (InvalidOperationException exception)
        {
            throw new BridgeException(exception.Message);
        }
        return ScaleFormats();
    }

    private object DeleteScaleProfile(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }
        var key = OptionalString(p, "kod") ?? string.Empty;
        try
        {
            car.DeleteProfile(key);
        }
        catch (InvalidOperationException exception)
        {
            throw new BridgeException(exception.Message);
        }
        return ScaleFormats();
    }

    private object ExportToScale()
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        ScaleExportService.ExportResult result;
        try
        {
            result = car.Export();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new BridgeException("Terazi klasorune yazilamadi (" + car.Folder + "): " + exception.Message);
        }
        ccf.Write("terazi.aktar", cad.TerminalId(), cal.CurrentUserName, cal.CurrentUserId, detail: $"{result.Count} urun -> {result.Path}");
        cci.LogInformation("Terazi aktarimi: {Count} urun, {Path}", result.Count, result.Path);
        return new fs<int, string, int, string[]>(result.Count, result.Path, result.Skipped.Count, result.Skipped.Take(20).ToArray());
    }
}
