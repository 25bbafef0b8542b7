/*
 * Serves bridge requests for today's cash report, stock counts, list exports and scale export
 * profiles, answering with anonymous objects whose Turkish keys are serialized back to the caller.
 * Most handlers check a permission first and, when it fails, return a permission response instead
 * of throwing; other problems surface as BridgeException. OpenCount refuses a second open count,
 * and CountState always reports whatever FindOpen returns, so several count handlers answer with
 * that refreshed state. Dialogs run through the WPF dispatcher, and file failures are rewrapped as
 * BridgeException carrying the original message.
 */
using System.Text.Json;
using System.Windows;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;
using Microsoft.Extensions.Logging;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    /// <summary>
    /// Summarises this terminal's cash for the local calendar day. Every amount is formatted with
    /// Money.Format, but expected cash and gross profit are also sent as raw kuruş so the caller
    /// can calculate with them. Gross profit is nullable: when the service gives no value, brutKar
    /// is null rather than a formatted zero, and maliyetsizSatir carries the count of lines with
    /// unknown cost. Expense categories are requested with a limit of 20.
    /// </summary>
    private object CashStatusReport()
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        (var start, var end) = LocalDayRange();
        var status = _cashStatus.ForRange(_settings.TerminalId(), start, end);
        return new
        {
            devir = Money.Format(status.CarriedOverCents),
            nakitSatis = Money.Format(status.CashSalesCents),
            kartSatis = Money.Format(status.CardSalesCents),
            veresiyeSatis = Money.Format(status.CreditSalesCents),
            nakitIade = Money.Format(status.CashRefundsCents),
            kasayaGiren = Money.Format(status.CashInCents),
            kasadanCikan = Money.Format(status.CashOutCents),
            nakitGider = Money.Format(status.ExpenseCashCents),
            digerGider = Money.Format(status.ExpenseOtherCents),
            transfer = Money.Format(status.TransferCents),
            beklenenNakitKurus = status.ExpectedCashCents,
            beklenenNakit = Money.Format(status.ExpectedCashCents),
            tedarikciBorcu = Money.Format(status.SupplierDebtCents),
            musteriAlacagi = Money.Format(status.CustomerReceivableCents),
            musteriSayisi = status.CustomerCount,
            stokDegeri = Money.Format(status.StockValueCents),
            brutKarKurus = status.GrossProfitCents,
            brutKar = status.GrossProfitCents.HasValue ? Money.Format(status.GrossProfitCents.Value) : null,
            maliyetsizSatir = status.UnknownCostLineCount,
            giderKategorileri = _cashStatus.ExpenseCategories(20)
        };
    }

    /// <summary>
    /// Returns today's expense rows for this terminal as category, formatted amount and count;
    /// ToArray materialises the query before the result leaves the method.
    /// </summary>
    private object ExpenseBreakdown()
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        (var start, var end) = LocalDayRange();
        return _cashStatus.Expenses(_settings.TerminalId(), start, end)
            .Select(row => new { kategori = row.Category, tutar = Money.Format(row.AmountCents), adet = row.Count })
            .ToArray();
    }

    /// <summary>
    /// Takes local midnight today and local midnight tomorrow and converts both to UTC, so queries
    /// on UTC timestamps cover exactly the local day. Example: at UTC+3 the local day becomes 21:00
    /// UTC the previous day up to 21:00 UTC today. DateTime.Now.Date keeps Kind Local, which is
    /// what lets ToUniversalTime apply the offset; on a daylight-saving change day the range is 23
    /// or 25 hours long.
    /// </summary>
    private static (DateTime start, DateTime end) LocalDayRange()
    {
        var dayStart = DateTime.Now.Date;
        return (dayStart.ToUniversalTime(), dayStart.AddDays(1).ToUniversalTime());
    }

    /// <summary>
    /// When no count is open, the reply holds only acik=false. Otherwise the line, counted and
    /// differing totals come from the service's Summary tuple, the creation time is shown in local
    /// time, and the difference is sent both as raw kuruş and formatted.
    /// </summary>
    private object CountState()
    {
        var open = _stockCounts.FindOpen();
        if (open is null) return new { acik = false };
        (var lines, var counted, var differences, var differenceCents) = _stockCounts.Summary(open.Id);
        return new
        {
            acik = true,
            id = open.Id,
            aciklama = open.Note,
            kullanici = open.UserName,
            tarih = open.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            satir = lines,
            sayilan = counted,
            farkli = differences,
            farkKurus = differenceCents,
            farkTutar = Money.Format(differenceCents)
        };
    }

    private object OpenCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        // This check keeps to one open count at a time; CountState reads only FindOpen, so it
        // could not pick between two open counts.
        if (_stockCounts.FindOpen() is not null)
        {
            throw new BridgeException("Zaten acik bir sayim var. Once onu tamamlayin veya iptal edin.");
        }
        // Category and note are optional and reach Open as null when absent; the terminal and the
        // current session user are recorded with the count.
        var id = _stockCounts.Open(OptionalLong(p, "kategoriId"), OptionalString(p, "aciklama"), _settings.TerminalId(), _session.CurrentUserId, _session.CurrentUserName);
        _audit.Write("sayim.ac", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "stock_count", id);
        // Replies with the full state rather than the new id, giving the same shape as a plain
        // CountState call.
        return CountState();
    }

    /// <summary>
    /// Returns at most 500 lines of a count, optionally only differing lines or lines matching a
    /// search term. Quantities are in thousandths and are formatted per unit, and teraziMi is true
    /// for any unit other than Piece. Counted quantity, difference and difference amount are null
    /// for uncounted lines, so the UI can tell "not counted" apart from a count of zero.
    /// </summary>
    private object CountLines(JsonElement p)
    {
        var id = Long(p, "id");
        return _stockCounts.Lines(id, Bool(p, "sadeceFarkli"), OptionalString(p, "terim")).Take(500)
            .Select(line => new
            {
                urunId = line.ProductId,
                ad = line.Name,
                barkod = line.Barcode,
                birim = Quantity.UnitSuffix(line.Unit),
                teraziMi = line.Unit != Unit.Piece,
                beklenenMilli = line.ExpectedMilli,
                beklenen = Quantity.Format(line.ExpectedMilli, line.Unit),
                sayilanMilli = line.CountedMilli,
                sayilan = line.CountedMilli.HasValue ? Quantity.Format(line.CountedMilli.Value, line.Unit) : null,
                farkMilli = line.DifferenceMilli,
                fark = line.Counted ? Quantity.Format(line.DifferenceMilli, line.Unit) : null,
                farkTutar = line.Counted ? Money.Format(line.DifferenceCents) : null,
                sayildi = line.Counted
            })
            .ToArray();
    }

    private object SetCounted(JsonElement p)
    {
        var id = Long(p, "id");
        var productId = Long(p, "urunId");
        // The quantity is taken only when miktarMilli is a JSON number; if it is missing, null or
        // a string, a null count is passed on. GetInt64 throws for a number that does not fit a
        // long integer, such as 1.5.
        long? milli = p.TryGetProperty("miktarMilli", out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt64() : null;
        // A null never matches `is < 0`, so only an actual negative number is rejected; zero is
        // accepted as a real count.
        if (milli is < 0)
        {
            throw new BridgeException("Sayim miktari negatif olamaz.");
        }
        _stockCounts.SetCounted(id, productId, milli);
        return CountState();
    }

    /// <summary>
    /// Dispatcher.Invoke runs the open-file dialog on the UI thread, which WPF dialogs require.
    /// ShowDialog returns bool?, so only true counts as a pick. Both branches use the same casts so
    /// the conditional yields a single anonymous type.
    /// </summary>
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
        return ok
            ? new { ok = true, yol = (string?)dialog.FileName, ad = (string?)Path.GetFileName(dialog.FileName) }
            : new { ok = false, yol = (string?)null, ad = (string?)null };
    }

    private object ImportCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        var id = Long(p, "id");
        // An unknown id throws. A completed count is rejected before the file is read, so a
        // finished count never takes imported quantities.
        var count = _stockCounts.Find(id) ?? throw new BridgeException("Sayim bulunamadi.");
        if (count.IsCompleted)
        {
            throw new BridgeException("Tamamlanmis sayima aktarim yapilamaz.");
        }
        var path = String(p, "yol");
        List<SpreadsheetReader.Row> rows;
        CountImportResult result;
        // Only IO, invalid-data and not-supported errors become a readable message; any other
        // exception propagates unchanged.
        try
        {
            rows = SpreadsheetReader.Read(path, 20000);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or NotSupportedException)
        {
            throw new BridgeException("Dosya okunamadi: " + exception.Message);
        }
        // The import result carries per-product totals, the entries that matched no product and an
        // invalid count; each total is written with SetCounted for this count.
        result = _countImport.Read(rows);
        foreach ((var productId, var milli) in result.Totals)
        {
            _stockCounts.SetCounted(id, productId, milli);
        }
        // The audit stores the number of imported products as detail and only the file name, not
        // the full path, as the reason.
        _audit.Write("sayim.iceriAktar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "stock_count", id, detail: $"{result.Totals.Count} urun", reason: Path.GetFileName(path));
        // The current CountState is nested so the UI can refresh after one call, and the unmatched
        // entries are sent both as a list and as a count.
        return new
        {
            aktarilan = result.Totals.Count,
            bulunamayan = result.Missing.ToArray(),
            bulunamayanAdet = result.Missing.Count,
            hatali = result.Invalid,
            durum = CountState()
        };
    }

    private object ExportCount(JsonElement p)
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        var id = Long(p, "id");
        var count = _stockCounts.Find(id) ?? throw new BridgeException("Sayim bulunamadi.");
        // The second argument is the flag CountLines fills from sadeceFarkli, so a completed count
        // exports only its differing lines while an open count exports every line.
        var lines = _stockCounts.Lines(id, count.IsCompleted);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sayim listesini kaydet",
            FileName = $"sayim-{id}-{DateTime.Now:yyyyMMdd}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            DefaultExt = ".xlsx",
        };
        // If the user cancels, nothing is written and the reply is ok=false.
        if (Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new { ok = false };
        }
        // An open count gets four columns with Sayilan left blank; a completed count adds
        // difference quantity and difference amount, and each row's cells follow the same branch
        // so they line up with the headers.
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
            // The format follows the chosen file's extension, compared case-insensitively; any
            // name not ending in .csv is written as xlsx. Only IOException is turned into a
            // message here.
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
        return new { ok = true, adet = rowsOut.Count, yol = dialog.FileName };
    }

    /// <summary>
    /// Complete returns the number of updated products and the total difference in kuruş; both go
    /// to the audit trail and the log, and the reply carries the difference both raw and formatted.
    /// </summary>
    private object CompleteCount(JsonElement p)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        var id = Long(p, "id");
        (var updated, var difference) = _stockCounts.Complete(id);
        _audit.Write("sayim.tamamla", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "stock_count", id, detail: $"{updated} urun, fark {Money.Format(difference)}");
        _logger.LogInformation("Sayim tamamlandi: {Count}, {Updated} urun, fark {Difference} kurus", id, updated, difference);
        return new { guncellenen = updated, farkKurus = difference, fark = Money.Format(difference) };
    }

    /// <summary>
    /// Takes the count id directly instead of a JSON payload, writes an audit entry after Cancel
    /// returns, and replies with the refreshed CountState.
    /// </summary>
    private object CancelCount(long countId)
    {
        if (!CheckPermission("urun"))
        {
            return PermissionResponse("urun");
        }
        _stockCounts.Cancel(countId);
        _audit.Write("sayim.iptal", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, "stock_count", countId);
        return CountState();
    }

    private object ExportList(JsonElement p)
    {
        if (!CheckPermission("rapor"))
        {
            return PermissionResponse("rapor");
        }
        var kind = String(p, "liste");
        // Any bicim other than "csv", including a missing one, selects xlsx.
        var xlsx = OptionalString(p, "bicim") != "csv";
        (var headers, var rows, var title) = kind switch
        {
            "urunler" => ProductExport(),
            "cari" => CustomerExport(PartyKind.Customer),
            "tedarikci" => CustomerExport(PartyKind.Supplier),
            "stok" => StockExport(),
            _ => throw new BridgeException("Bilinmeyen liste: " + kind),
        };
        // An empty list is rejected before the save dialog opens, so no empty file is created.
        if (rows.Count == 0)
        {
            throw new BridgeException("Aktarilacak kayit yok.");
        }
        // The suggested name is the list kind plus the current date and hour-minute, with no
        // extension; DefaultExt adds .xlsx or .csv to match the one filter offered.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title + " disa aktar",
            FileName = $"{kind}-{DateTime.Now:yyyyMMdd-HHmm}",
            DefaultExt = xlsx ? ".xlsx" : ".csv",
            Filter = xlsx ? "Excel (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv",
        };
        if (Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
        {
            return new { ok = false };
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
        // The audit entry is written only after the file was saved, and records the list kind and
        // row count.
        _audit.Write("disa.aktar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, detail: $"{kind}: {rows.Count} kayit");
        return new { ok = true, dosya = Path.GetFileName(dialog.FileName), adet = rows.Count };
    }

    /// <summary>
    /// Group names are loaded once into a dictionary keyed by id, so each product's category is a
    /// lookup; a missing or unknown group gives an empty cell. Minimum stock appears only when
    /// positive. The Cast is needed because List&lt;List&lt;string&gt;&gt; cannot be used as
    /// List&lt;IReadOnlyList&lt;string&gt;&gt;, generic lists being invariant.
    /// </summary>
    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) ProductExport()
    {
        List<string> headers = ["Barkod", "Kod", "Urun Adi", "Kategori", "Birim", "Satis Fiyati", "Alis Fiyati", "KDV", "Stok", "Kritik Stok", "Mensei", "SKT"];
        var groupNames = _groups.All().ToDictionary(g => g.Id, g => g.Name);
        var all = _products.Search(null, null, 20000)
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

    /// <summary>
    /// Customers and suppliers share one column layout; only the Search kind and the sheet title
    /// differ. The credit limit is left blank unless it is positive.
    /// </summary>
    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) CustomerExport(PartyKind kind)
    {
        List<string> headers = ["Ad", "Telefon", "Vergi No", "Adres", "Bakiye", "Limit", "Puan", "Aciklama"];
        var rows = _customers.Search(null, false, 20000, kind)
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

    /// <summary>
    /// Only products with TracksStock are exported. Stock value comes from Quantity.LineCost over
    /// CostBasisMilli and StockMilli, while the unit-cost column shows the purchase price.
    /// </summary>
    private (List<string> headers, List<IReadOnlyList<string>> rows, string title) StockExport()
    {
        List<string> headers = ["Barkod", "Urun Adi", "Birim", "Stok", "Birim Maliyet", "Stok Degeri", "Kritik"];
        // The overrides are fetched once and reused for every product's low-stock check.
        var overrides = CurrentStoreOverrides();
        var rows = _products.Search(null, null, 20000)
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

    /// <summary>
    /// Lists every scale format with its settings, together with the allowed field names, the key
    /// of the selected format and the target folder.
    /// </summary>
    private object ScaleFormats()
    {
        return new
        {
            markalar = _scaleExport.AllFormats.Select(f => new
            {
                kod = f.Key,
                ad = f.DisplayName,
                ozel = f.Custom,
                dosyaAdi = f.FileName,
                ayrac = f.Separator.ToString(),
                kodSayfasi = f.CodePage,
                fiyatKurus = f.PriceInCents,
                alanlar = f.Fields
            }).ToArray(),
            gecerliAlanlar = ScaleExportService.GecerliAlanlar,
            secili = _scaleExport.CurrentFormat.Key,
            klasor = _scaleExport.Folder
        };
    }

    private object SaveScaleProfile(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
        {
            return PermissionResponse("kullanici");
        }
        // The code page falls back to 857 when kodSayfasi is missing or not a 32-bit integer.
        // PriceInCents is false only when fiyatKurus is literally JSON false; a missing, true or
        // any other value gives true.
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
        // Errors the service reports as InvalidOperationException reach the caller as
        // BridgeException with the same message, and a successful save answers with the refreshed
        // format list.
        try
        {
            _scaleExport.SaveProfile(profile);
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
        // A missing kod is passed as an empty key rather than null; service errors are rewrapped
        // as in SaveScaleProfile.
        var key = OptionalString(p, "kod") ?? string.Empty;
        try
        {
            _scaleExport.DeleteProfile(key);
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
        // IO and access errors name the scale folder in the message so the user can see which
        // location failed.
        try
        {
            result = _scaleExport.Export();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new BridgeException("Terazi klasorune yazilamadi (" + _scaleExport.Folder + "): " + exception.Message);
        }
        // The audit and the log record the exported count and the output path only after Export
        // succeeded.
        _audit.Write("terazi.aktar", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId, detail: $"{result.Count} urun -> {result.Path}");
        _logger.LogInformation("Terazi aktarimi: {Count} urun, {Path}", result.Count, result.Path);
        // The reply gives the full number of skipped items but lists at most 20 of them.
        return new
        {
            adet = result.Count,
            yol = result.Path,
            atlanan = result.Skipped.Count,
            atlananlar = result.Skipped.Take(20).ToArray()
        };
    }
}
