/*
 * Serves the sales, low-stock and configurable report requests of the bridge, answering each with
 * anonymous objects that serialize to JSON with Turkish property names. Parameters come from a
 * JsonElement: ReadRange turns an optional day count into a local-calendar-day window expressed in
 * UTC, and metric and dimension keys are mapped to enum values through fixed dictionaries. Ad-hoc
 * engine runs, presets and saved reports all pass their results through BuildRowsResult or
 * BuildPivotResult, so flat and pivot answers share one shape whichever path produced them.
 * ArgumentException and InvalidOperationException from the report services are rethrown as
 * BridgeException, and saved-report saves and deletes write an audit entry only after the store
 * call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Fiscal;
using MarketPos.Hardware;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

public sealed partial class PosBridge
{
    private object SalesReport(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // With defaultDays 0, a request without "gun" covers only the current local day.
        var (from, to) = ReadRange(p, defaultDays: 0);
        var summary = _reports.Summary(from, to);
        var unknown = summary.UnknownCostLineCount;
        var missingCosts = _reports.ProductsWithoutCost();
        // Per-product rows hide gross profit when any of the product's lines has no cost, but the
        // summary profit below is always formatted; the missing-cost product list, the
        // unknown-cost line count and the revenue split by known and unknown cost are returned
        // beside it.
        object Row(ProductSalesRow row) => new
        {
            urunAdi = row.Name,
            miktar = Quantity.Format(row.QuantityMilli, row.Unit) + " " + Quantity.UnitSuffix(row.Unit),
            ciro = Money.Format(row.RevenueCents),
            // Maliyeti bilinmeyen satırı olan üründe brüt kâr gösterilmez.
            brutKar = row.UnknownCostLineCount > 0 ? null : Money.Format(row.RevenueCents - row.CostCents),
        };
        // Money fields are formatted strings, and brutKarKurus and tutarKurus also carry the raw
        // cent values. The group and payment tuples are read as name or kind, cents and count,
        // while the user tuple is read as name, count and cents. Hours are zero-padded, so hour 9
        // becomes "09:00".
        return new
        {
            satisSayisi = summary.SaleCount,
            iadeSayisi = summary.RefundCount,
            brut = Money.Format(summary.GrossCents),
            iadeTutar = Money.Format(summary.RefundCents),
            indirim = Money.Format(summary.DiscountCents),
            net = Money.Format(summary.NetCents),
            maliyet = Money.Format(summary.CostCents),
            brutKar = Money.Format(summary.ProfitCents),
            brutKarKurus = summary.ProfitCents,
            sepetOrtalama = Money.Format(summary.AverageBasketCents),
            maliyetsizUrun = missingCosts,
            maliyetBilinenCiro = Money.Format(summary.KnownCostRevenueCents),
            maliyetsizSatir = unknown,
            maliyetsizCiro = Money.Format(summary.UnknownCostRevenueCents),
            urunler30 = _reports.TopProducts(from, to, 20).Select(Row).ToArray(),
            kategoriKirilimi = _reports.ByGroup(from, to).Select(row => new
            {
                kategori = row.Item1,
                ciro = Money.Format(row.Item2),
                islem = row.Item3,
            }).ToArray(),
            odemeKirilimi = _reports.ByPaymentKind(from, to).Select(row => new
            {
                odeme = OdemeAdi(row.Item1),
                tutar = Money.Format(row.Item2),
                islem = row.Item3,
            }).ToArray(),
            saatlikDagilim = _reports.ByHour(from, to).Select(row => new
            {
                saat = row.Hour.ToString("00") + ":00",
                adet = row.SaleCount,
                tutar = Money.Format(row.TotalCents),
                tutarKurus = row.TotalCents,
            }).ToArray(),
            kasiyerKirilimi = _reports.ByUser(from, to).Select(row => new
            {
                kasiyer = row.Item1,
                satisAdedi = row.Item2,
                tutar = Money.Format(row.Item3),
            }).ToArray(),
        };
    }

    private object LowStock(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // An absent "esikMilli" falls back to 5_000 on the same milli scale as StockMilli, and at
        // most 100 rows are requested.
        var threshold = OptionalLong(p, "esikMilli") ?? 5_000;
        // The negatif flag also holds at exactly zero, so a product with StockMilli 0 is marked as
        // well as one below zero.
        return _reports.LowStock(threshold, 100).Select(row => new
        {
            urunId = row.ProductId,
            urunAdi = row.Name,
            stok = Quantity.Format(row.StockMilli, row.Unit) + " " + Quantity.UnitSuffix(row.Unit),
            negatif = row.StockMilli <= 0,
        }).ToArray();
    }

    /// <summary>
    /// Example: with gun = 7, from is today minus 6 days at local midnight and the upper bound is
    /// tomorrow's local midnight, giving seven calendar days including today. A gun of 0 or less,
    /// or an absent gun with defaultDays 0, gives just today.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) ReadRange(JsonElement p, int defaultDays = 0)
    {
        // Aralık yerel takvim gününe göre hesaplanır, sonra UTC'ye çevrilir.
        var usedDays = (int?)OptionalLong(p, "gun") ?? defaultDays;
        var today = DateTime.Now.Date;
        var from = usedDays <= 0 ? today : today.AddDays(-usedDays + 1);
        // Both bounds are local midnights converted to UTC, so their UTC clock time follows the
        // machine's time zone offset.
        return (from.ToUniversalTime(), today.AddDays(1).ToUniversalTime());
    }

    // Özel rapor menüsü: arayüz yalnız anahtar ve sayı gönderir, hangi sorgunun ya da
    // hangi formülün çalışacağını seçmez; anahtarlar sabit bir sözlükle eşlenir.
    private static List<ReportMetric> ParseMetricKeys(JsonElement p)
    {
        // A missing or non-array "metrikler" leaves the list empty, which is then rejected below.
        // Duplicate keys are kept, so a metric can appear twice in the metrikler name arrays,
        // while the per-row value dictionaries hold it once because the later write overwrites the
        // same key.
        var result = new List<ReportMetric>();
        if (p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("metrikler", out var list)
            && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                var key = item.GetString() ?? "";
                // Any key not in ReportMetricKeys fails the whole request rather than being
                // skipped.
                if (!ReportMetricKeys.TryGetValue(key, out var metric))
                    throw new BridgeException($"Bilinmeyen metrik: '{key}'.");
                result.Add(metric);
            }
        }
        if (result.Count == 0) throw new BridgeException("En az bir metrik secilmeli.");
        return result;
    }

    private object ReportEngineRun(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var metrics = ParseMetricKeys(p);
        // An absent "boyut" falls back to the key "yok", which has to exist in ReportDimensionKeys
        // for the request to go through.
        var boyut = OptionalString(p, "boyut") ?? "yok";
        if (!ReportDimensionKeys.TryGetValue(boyut, out var dimension))
            throw new BridgeException($"Bilinmeyen boyut: '{boyut}'.");
        var (from, to) = ReadRange(p, defaultDays: 0);
        // Each optional filter field that is absent in the request is passed as null.
        var filter = new ReportFilter(from, to,
            OptionalLong(p, "urunId"), OptionalLong(p, "kategoriId"),
            OptionalLong(p, "kasiyerId"), OptionalString(p, "terminalId"));
        List<ReportRow> rows;
        try
        {
            rows = _reports.RunEngine(metrics, dimension, filter);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
        return BuildRowsResult(boyut, metrics, rows);
    }

    // Özel, hazır ve kayıtlı raporlar aynı şekli döndürür — arayüz hepsi için
    // aynı işleyiciyi kullanabilsin diye.
    private static object BuildRowsResult(string dimensionKey, List<ReportMetric> metrics, List<ReportRow> rows)
    {
        // Metric enums are turned back into their string keys through ReportMetricNames, in the
        // order the request listed them.
        return new
        {
            boyut = dimensionKey,
            metrikler = metrics.Select(m => ReportMetricNames[m]).ToArray(),
            satirlar = rows.Select(row => new
            {
                anahtar = row.Key,
                etiket = row.Label,
                degerler = BuildReportRowValues(row, metrics),
            }).ToArray(),
        };
    }

    private static Dictionary<string, object?> BuildReportRowValues(ReportRow row, List<ReportMetric> metrics)
    {
        var values = new Dictionary<string, object?>();
        foreach (var metric in metrics)
        {
            var key = ReportMetricNames[metric];
            // The indexer expects every requested metric to be present in the row; unlike
            // BuildMetricValues there is no fallback to zero.
            var value = row.Values[metric];
            values[key] = value;
            // Money metrics get two entries: a metric named x carries the raw cent value under x
            // and the Money.Format string under xTutar.
            if (MoneyMetrics.Contains(metric)) values[key + "Tutar"] = Money.Format(value);
        }
        return values;
    }

    private object ReportEnginePivotRun(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var metrics = ParseMetricKeys(p);
        // Both pivot dimensions are mandatory here, unlike the flat run, which defaults its
        // dimension to "yok".
        var rowKey = OptionalString(p, "satirBoyut") ?? throw new BridgeException("'satirBoyut' zorunlu.");
        if (!ReportDimensionKeys.TryGetValue(rowKey, out var rowDimension))
            throw new BridgeException($"Bilinmeyen boyut: '{rowKey}'.");
        var columnKey = OptionalString(p, "sutunBoyut") ?? throw new BridgeException("'sutunBoyut' zorunlu.");
        if (!ReportDimensionKeys.TryGetValue(columnKey, out var columnDimension))
            throw new BridgeException($"Bilinmeyen boyut: '{columnKey}'.");
        var (from, to) = ReadRange(p, defaultDays: 0);
        var filter = new ReportFilter(from, to,
            OptionalLong(p, "urunId"), OptionalLong(p, "kategoriId"),
            OptionalLong(p, "kasiyerId"), OptionalString(p, "terminalId"));
        ReportPivotResult result;
        try
        {
            result = _reports.RunEnginePivot(metrics, rowDimension, columnDimension, filter);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
        return BuildPivotResult(rowKey, columnKey, metrics, result);
    }

    private static object BuildPivotResult(string rowDimensionKey, string colDimensionKey,
        List<ReportMetric> metrics, ReportPivotResult result)
    {
        return new
        {
            satirBoyut = rowDimensionKey,
            sutunBoyut = colDimensionKey,
            metrikler = metrics.Select(m => ReportMetricNames[m]).ToArray(),
            satirlar = result.Rows.Select(r => new { anahtar = r.Key, etiket = r.Label }).ToArray(),
            sutunlar = result.Columns.Select(c => new { anahtar = c.Key, etiket = c.Label }).ToArray(),
            hucreler = result.Rows.ToDictionary(
                r => r.Key,
                r => result.Columns
                    .Where(c => result.Cells.TryGetValue(r.Key, out var row) && row.ContainsKey(c.Key))
                    .ToDictionary(c => c.Key, c => BuildMetricValues(result.Cells[r.Key][c.Key], metrics))),
            satirToplamlari = result.Rows.ToDictionary(
                r => r.Key,
                r => BuildMetricValues(result.RowTotals[r.Key], metrics)),
            sutunToplamlari = result.Columns.ToDictionary(
                c => c.Key,
                c => BuildMetricValues(result.ColumnTotals[c.Key], metrics)),
            genelToplam = BuildMetricValues(result.GrandTotal, metrics),
        };
    }

    private static Dictionary<string, object?> BuildMetricValues(
        IReadOnlyDictionary<ReportMetric, long> values, List<ReportMetric> metrics)
    {
        var result = new Dictionary<string, object?>();
        foreach (var metric in metrics)
        {
            var key = ReportMetricNames[metric];
            // A metric missing from the value map is reported as 0, and as a formatted zero amount
            // for money metrics.
            var value = values.TryGetValue(metric, out var v) ? v : 0L;
            result[key] = value;
            if (MoneyMetrics.Contains(metric)) result[key + "Tutar"] = Money.Format(value);
        }
        return result;
    }

    private object ReportPresetList()
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        return new
        {
            on = ReportPresetCatalog.All.Select(preset => new
            {
                anahtar = preset.Id,
                ad = preset.Name,
                metrikler = preset.Metrics.Select(m => ReportMetricNames[m]).ToArray(),
                boyut = ReportDimensionNames[preset.Dimension],
                boyut2 = preset.Dimension2 is { } d2 ? (string?)ReportDimensionNames[d2] : null,
                varsayilanGun = preset.DefaultDays,
            }).ToArray(),
        };
    }

    private object ReportPresetRun(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var id = String(p, "id");
        var preset = ReportPresetCatalog.All.FirstOrDefault(x => x.Id == id)
            ?? throw new BridgeException($"Hazir rapor bulunamadi: '{id}'.");
        // The preset's DefaultDays is only the fallback, and a "gun" in the request overrides it.
        var (from, to) = ReadRange(p, preset.DefaultDays);
        // Presets run without product, category, user or terminal restrictions.
        var filter = new ReportFilter(from, to, null, null, null, null);
        var metrics = preset.Metrics.ToList();
        object result;
        try
        {
            // A preset with a second dimension runs as a pivot, otherwise as a flat row report,
            // and both end up in the same shared shapes.
            result = preset.Dimension2 is { } dimension2
                ? BuildPivotResult(ReportDimensionNames[preset.Dimension], ReportDimensionNames[dimension2],
                    metrics, _reports.RunEnginePivot(metrics, preset.Dimension, dimension2, filter))
                : BuildRowsResult(ReportDimensionNames[preset.Dimension],
                    metrics, _reports.RunEngine(metrics, preset.Dimension, filter));
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
        return new
        {
            anahtar = preset.Id,
            ad = preset.Name,
            baslangic = from.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            bitis = to.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            sonuc = result,
        };
    }

    private object SavedReportList()
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        return new
        {
            raporlar = _savedReports.List().Select(r => new
            {
                id = r.Id,
                ad = r.Name,
                metrikler = r.Metrics.Select(m => ReportMetricNames[m]).ToArray(),
                boyut = ReportDimensionNames[r.Dimension],
                boyut2 = r.Dimension2 is { } d2 ? (string?)ReportDimensionNames[d2] : null,
                urunId = r.ProductId,
                kategoriId = r.CategoryId,
                kasiyerId = r.UserId,
                terminalId = r.TerminalId,
                varsayilanGun = r.DefaultDays,
                olusturan = r.CreatedByName,
                olusturmaTarihi = r.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                guncellemeTarihi = r.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            }).ToArray(),
        };
    }

    private object SavedReportSave(JsonElement p)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        var metrics = ParseMetricKeys(p);
        var boyut = String(p, "boyut");
        if (!ReportDimensionKeys.TryGetValue(boyut, out var dimension))
            throw new BridgeException($"Bilinmeyen boyut: '{boyut}'.");
        ReportDimension? dimension2 = null;
        var boyut2 = OptionalString(p, "boyut2");
        // A blank or whitespace "boyut2" counts as no second dimension, so the report is saved as
        // a flat report.
        if (!string.IsNullOrWhiteSpace(boyut2))
        {
            if (!ReportDimensionKeys.TryGetValue(boyut2, out var d2))
                throw new BridgeException($"Bilinmeyen boyut: '{boyut2}'.");
            dimension2 = d2;
        }
        var report = new SavedReport
        {
            Id = OptionalLong(p, "id") ?? 0,
            Name = String(p, "ad"),
            Metrics = metrics,
            Dimension = dimension,
            Dimension2 = dimension2,
            ProductId = OptionalLong(p, "urunId"),
            CategoryId = OptionalLong(p, "kategoriId"),
            UserId = OptionalLong(p, "kasiyerId"),
            TerminalId = OptionalString(p, "terminalId"),
            DefaultDays = Int(p, "varsayilanGun"),
            CreatedByUserId = _session.CurrentUserId,
            CreatedByName = _session.CurrentUserName,
        };
        long id;
        try
        {
            id = _savedReports.Save(report);
        }
        catch (ArgumentException ex)
        {
            throw new BridgeException(ex.Message);
        }
        // The audit entry is written only after Save returns, so a rejected save leaves no audit
        // record.
        _audit.Write("rapor.kayitliKaydet", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "saved_report", entityId: id, entity: report.Name);
        return new { id };
    }

    private object SavedReportDelete(long id)
    {
        if (!CheckPermission("rapor")) return PermissionResponse("rapor");
        // An InvalidOperationException from Delete becomes a BridgeException, and in that case no
        // audit entry is written.
        try
        {
            _savedReports.Delete(id);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }
        _audit.Write("rapor.kayitliSil", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            entityType: "saved_report", entityId: id);
        return new { ok = true };
    }

    private object SavedReportRunEndpoint(JsonElement p)
    {
        // This endpoint does not call CheckPermission; it requires an open session and passes the
        // current user to the store's Run.
        var user = _session.CurrentUser ?? throw new BridgeException("Oturum acik degil.");
        var id = Long(p, "id");
        var gun = OptionalLong(p, "gun");
        SavedReportRunResult result;
        try
        {
            // A request "gun" overrides the saved default day count, and a null passes the choice
            // to the store.
            result = _savedReports.Run(id, user, gun is null ? null : (int)gun.Value);
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }
        var report = result.Report;
        var metrics = report.Metrics.ToList();
        // The pivot shape is used only when the report has a second dimension and the store
        // actually returned a pivot; otherwise result.Rows is rendered flat.
        object payload = report.Dimension2 is { } d2 && result.Pivot is not null
            ? BuildPivotResult(ReportDimensionNames[report.Dimension], ReportDimensionNames[d2], metrics, result.Pivot)
            : BuildRowsResult(ReportDimensionNames[report.Dimension], metrics, result.Rows);
        return new
        {
            id = report.Id,
            ad = report.Name,
            baslangic = result.FromUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            bitis = result.ToUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            sonuc = payload,
        };
    }
}
