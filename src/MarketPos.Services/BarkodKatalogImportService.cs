using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Barkod-ad katalogunu bir dosyadan (Excel/CSV: 1. sutun barkod, 2. sutun urun adi) doldurur.
/// Adlar Turkce kurallariyla duzeltilir; 13 haneli barkodun kontrol hanesi gecersizse kayit
/// "gecerli_kontrol_hane = 0" ile isaretlenir.
/// </summary>
public sealed class BarkodKatalogImportService
{
    private readonly BarkodKatalogRepository _katalog;

    public BarkodKatalogImportService(BarkodKatalogRepository katalog) => _katalog = katalog;

    /// <summary>Dosyadaki gecerli satirlari kataloga yazar; yazilan satir sayisini doner.</summary>
    public int Import(string path, string kaynak = "katalog")
    {
        var rows = SpreadsheetReader.Read(path, 1_000_000);
        // Keyed by barcode, so when a barcode repeats in the file the last row wins and only one
        // upsert is made for it.
        var kayitlar = new Dictionary<string, (string Barcode, string Name, string Source, bool HasValidCheck)>();
        foreach (var row in rows)
        {
            var barkod = row[0].Trim();
            // Baslik ve bos satirlar: barkod yalniz rakamdan olusur.
            if (barkod.Length == 0 || !barkod.All(char.IsAsciiDigit)) continue;
            var ad = ProductNameNormalizer.Normalize(row[1]);
            // U+FFFD marks text that failed to decode; such names are skipped rather than stored
            // garbled.
            if (ad.Length == 0 || ad.Contains('\uFFFD')) continue;
            // Only 13-digit barcodes are check-digit tested; every other length is stored as
            // valid.
            var gecerli = barkod.Length != 13 || ScaleBarcodeParser.IsValidEan13(barkod);
            kayitlar[barkod] = (barkod, ad, kaynak, gecerli);
        }
        // The count returned is that of unique barcodes after duplicates collapse, not of file
        // rows.
        return _katalog.BulkUpsert(kayitlar.Values, DateTime.UtcNow);
    }
}
