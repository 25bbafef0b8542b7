using System.Text;
using ClosedXML.Excel;

namespace MarketPos.Services;

/// <summary>
/// Listeleri Excel (.xlsx) ya da CSV olarak yazar. Hucreler metin olarak yazilir (barkodun bastaki
/// sifirlari kaybolmasin). CSV ';' ayracli ve BOM'lu UTF-8'dir (Turkce Excel dogrudan acar).
/// </summary>
public static class SpreadsheetWriter
{
    public static void WriteCsv(string path, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var text = new StringBuilder();
        text.Append(string.Join(';', headers.Select(Quote))).Append("\r\n");
        foreach (var row in rows)
        {
            text.Append(string.Join(';', row.Select(Quote))).Append("\r\n");
        }
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    public static void WriteXlsx(string path, string title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(SheetName(title));
        for (var c = 0; c < headers.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = headers[c];
        }
        sheet.Row(1).Style.Font.Bold = true;

        var r = 2;
        foreach (var row in rows)
        {
            for (var c = 0; c < row.Count; c++)
            {
                sheet.Cell(r, c + 1).Value = row[c];
            }
            r++;
        }
        workbook.SaveAs(path);
    }

    private static string Quote(string value) =>
        value.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>Excel sayfa adi: en fazla 31 karakter, : \ / ? * [ ] olmadan.</summary>
    private static string SheetName(string title)
    {
        var name = new string(title.Where(ch => ch is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray()).Trim();
        if (name.Length == 0) name = "Liste";
        return name.Length > 31 ? name[..31] : name;
    }
}
