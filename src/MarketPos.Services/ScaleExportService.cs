using System.Globalization;
using System.Text;
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>
/// Terazinin kendi programinin ice aldigi urun (PLU) dosyasi bicimi. <see cref="Fields"/> virgulle
/// ayrilmis alan adlaridir (<see cref="ScaleExportService.GecerliAlanlar"/>).
/// </summary>
public sealed record ScaleFormat(string Key, string DisplayName, bool Custom, string FileName, char Separator,
    int CodePage, bool PriceInCents, string Fields, string LineEnding)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// Terazi kodlu urunleri (PLU) secilen bicimde terazi klasorune yazar; terazinin programi dosyayi
/// oradan alir. Hazir bicimlere ek olarak kullanici profilleri ayarlarda saklanir.
/// </summary>
public sealed class ScaleExportService
{
    /// <summary>Secili bicimin anahtari.</summary>
    public const string KeyFormat = "terazi.marka";

    /// <summary>Dosyanin yazilacagi klasor; bossa uygulama klasoru altinda "terazi".</summary>
    public const string KeyFolder = "terazi.klasor";

    /// <summary>Kullanici profilleri (JSON).</summary>
    public const string KeyProfiles = "terazi.profiller";

    /// <summary>Bicimlerde kullanilabilecek alanlar.</summary>
    public static IReadOnlyList<string> GecerliAlanlar { get; } =
        ["plu", "barkod", "ad", "fiyat", "birim", "kdv", "rafomru"];

    private static readonly IReadOnlyList<ScaleFormat> BuiltIn =
    [
        new("standart", "Standart terazi (TXT, 857)", false, "PLU.TXT", ';', 857, true, "plu,ad,fiyat,birim", "\r\n"),
        new("csv", "Genel CSV (UTF-8)", false, "plu.csv", ';', 65001, false, "plu,barkod,ad,fiyat,birim,kdv", "\r\n"),
    ];

    private readonly ProductRepository _products;
    private readonly SettingsRepository _settings;

    public ScaleExportService(ProductRepository products, SettingsRepository settings)
    {
        _products = products;
        _settings = settings;
    }

    /// <summary>Hazir bicimler ve kullanici profilleri.</summary>
    public IReadOnlyList<ScaleFormat> AllFormats => BuiltIn.Concat(Profiles()).ToList();

    /// <summary>Ayardaki bicim; yoksa ilk hazir bicim.</summary>
    public ScaleFormat CurrentFormat
    {
        get
        {
            var key = _settings.Get(KeyFormat);
            // If the stored key names a deleted profile, the first built-in format is used.
            return AllFormats.FirstOrDefault(f => f.Key == key) ?? BuiltIn[0];
        }
    }

    public string Folder
    {
        get
        {
            var folder = _settings.Get(KeyFolder);
            return string.IsNullOrWhiteSpace(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketPos", "terazi")
                : folder.Trim();
        }
    }

    /// <summary>Kullanici profilini ekler ya da gunceller. Gecersiz girdide <see cref="InvalidOperationException"/>.</summary>
    public void SaveProfile(ProfilDto profile)
    {
        var key = (profile.Key ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0 || !key.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-'))
            throw new InvalidOperationException("Profil kodu bos olamaz; yalniz harf, rakam, - ve _ kullanilabilir.");
        if (BuiltIn.Any(f => f.Key == key))
            throw new InvalidOperationException("Hazir bicim degistirilemez; baska bir kodla yeni profil olusturun.");

        var fileName = (profile.FileName ?? "").Trim();
        if (fileName.Length == 0 || fileName.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            throw new InvalidOperationException("Dosya adi gecersiz.");

        var separatorText = profile.Separator ?? ";";
        // The text is not trimmed, so a single space is a valid separator. "tab", the two
        // characters \t, or a real tab all mean a tab.
        char separator = separatorText switch
        {
            "" => ';',
            "tab" or "\\t" or "\t" => '\t',
            { Length: 1 } => separatorText[0],
            _ => throw new InvalidOperationException("Ayrac tek karakter olmali (ya da 'tab')."),
        };

        var lineEnding = (profile.LineEnding ?? "crlf").Trim().ToLowerInvariant() switch
        {
            "" or "crlf" or "\r\n" => "\r\n",
            "lf" or "\n" => "\n",
            _ => throw new InvalidOperationException("Satir sonu 'crlf' ya da 'lf' olmali."),
        };

        try
        {
            // Called only to check that the code page resolves, and the result is discarded. An
            // invalid number gives ArgumentException and an unknown one gives
            // NotSupportedException.
            FileEncoding(profile.CodePage);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            throw new InvalidOperationException("Kod sayfasi desteklenmiyor: " + profile.CodePage);
        }

        var fields = SplitFields(profile.Fields ?? "");
        if (fields.Count == 0)
            throw new InvalidOperationException("En az bir alan secilmeli.");
        var unknown = fields.FirstOrDefault(f => !GecerliAlanlar.Contains(f));
        if (unknown != null)
            throw new InvalidOperationException($"Gecersiz alan: '{unknown}'. Gecerli alanlar: {string.Join(", ", GecerliAlanlar)}");

        var name = string.IsNullOrWhiteSpace(profile.DisplayName) ? key : profile.DisplayName.Trim();
        // A profile with the same key is replaced, and the updated one moves to the end of the
        // list.
        var list = Profiles().Where(f => f.Key != key).ToList();
        list.Add(new ScaleFormat(key, name, true, fileName, separator, profile.CodePage, profile.PriceInCents,
            string.Join(",", fields), lineEnding));
        _settings.Set(KeyProfiles, JsonSerializer.Serialize(list));
    }

    /// <summary>Kullanici profilini siler; hazir bicim ya da olmayan profilde <see cref="InvalidOperationException"/>.</summary>
    public void DeleteProfile(string key)
    {
        if (BuiltIn.Any(f => f.Key == key))
            throw new InvalidOperationException("Hazir bicimler silinemez.");
        var list = Profiles();
        if (list.RemoveAll(f => f.Key == key) == 0)
            throw new InvalidOperationException("Profil bulunamadi: " + key);
        _settings.Set(KeyProfiles, JsonSerializer.Serialize(list));
    }

    /// <summary>
    /// Terazi kodu (PLU) olan aktif urunleri secili bicimde dosyaya yazar. Kodu sayi olmayan ya da
    /// fiyati olmayan urunler atlanir. Klasore yazilamazsa IOException/UnauthorizedAccessException.
    /// </summary>
    public ExportResult Export()
    {
        var format = CurrentFormat;
        var fields = SplitFields(format.Fields);
        var skipped = new List<string>();
        var items = new List<(long Plu, Product Product)>();
        foreach (var product in _products.Search(null, null, 100000))
        {
            var code = product.Code?.Trim();
            // A product with no code is not a scale item, so it is left out silently and not
            // listed in skipped.
            if (string.IsNullOrEmpty(code)) continue;
            // The ASCII digit check rejects signs and non-ASCII digits that long.TryParse would
            // accept. TryParse fails on overflow past the long range. plu <= 0 drops "0" and
            // "000".
            if (!code.All(char.IsAsciiDigit) || !long.TryParse(code, out var plu) || plu <= 0)
            {
                skipped.Add($"{product.Name}: terazi kodu sayi degil ({code})");
                continue;
            }
            if (product.PriceCents <= 0)
            {
                skipped.Add($"{product.Name}: fiyat yok");
                continue;
            }
            items.Add((plu, product));
        }

        var text = new StringBuilder();
        // Rows are sorted by numeric PLU, so "9" comes before "10". Duplicate PLUs are all
        // written.
        foreach (var (plu, product) in items.OrderBy(i => i.Plu))
        {
            text.Append(string.Join(format.Separator, fields.Select(f => Field(f, plu, product, format))));
            text.Append(format.LineEnding);
        }

        var folder = Folder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, format.FileName);
        // Any existing file is overwritten whole. Characters the code page cannot hold are
        // replaced by the encoding's fallback.
        File.WriteAllBytes(path, FileEncoding(format.CodePage).GetBytes(text.ToString()));
        return new ExportResult(items.Count, path, skipped);
    }

    private static string Field(string field, long plu, Product product, ScaleFormat format) => field switch
    {
        "plu" => plu.ToString(CultureInfo.InvariantCulture),
        "barkod" => product.Barcode ?? "",
        "ad" => product.Name.Replace(format.Separator, ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(),
        "fiyat" => format.PriceInCents
            ? product.PriceCents.ToString(CultureInfo.InvariantCulture)
            : (product.PriceCents / 100m).ToString("0.00", CultureInfo.InvariantCulture),
        "birim" => Quantity.UnitSuffix(product.Unit),
        "kdv" => product.VatRate.ToString(CultureInfo.InvariantCulture),
        "rafomru" => product.ShelfLifeDays.ToString(CultureInfo.InvariantCulture),
        _ => "",
    };

    /// <summary>
    /// Fields may be separated by comma, semicolon or space: "plu; ad,,fiyat" gives plu, ad, fiyat.
    /// Duplicates are kept and written twice.
    /// </summary>
    private static List<string> SplitFields(string fields) =>
        fields.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToLowerInvariant())
            .ToList();

    private static Encoding FileEncoding(int codePage)
    {
        // 65001 is UTF-8 and needs no provider. GetBytes never writes a byte order mark, so the
        // file starts directly with data.
        if (codePage == 65001) return new UTF8Encoding(false);
        // On .NET the code pages beyond UTF-8 and a few others, such as 857, exist only after this
        // provider is registered; without it GetEncoding throws NotSupportedException.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(codePage);
    }

    private List<ScaleFormat> Profiles()
    {
        var json = _settings.Get(KeyProfiles);
        if (string.IsNullOrWhiteSpace(json)) return new List<ScaleFormat>();
        // A JSON null gives an empty list. Malformed JSON throws JsonException.
        return JsonSerializer.Deserialize<List<ScaleFormat>>(json) ?? new List<ScaleFormat>();
    }

    /// <summary>Bicim ekranindan gelen profil.</summary>
    public sealed class ProfilDto
    {
        public string? Key { get; set; }
        public string? DisplayName { get; set; }
        public string? FileName { get; set; }
        public string? Separator { get; set; }
        public string? LineEnding { get; set; }
        public string? Fields { get; set; }
        /// <summary>
        /// These defaults match the "standart" built-in format.
        /// </summary>
        public int CodePage { get; set; } = 857;
        public bool PriceInCents { get; set; } = true;
    }

    /// <summary>Aktarim sonucu: yazilan urun sayisi, dosya yolu, atlanan urunler ve nedeni.</summary>
    public sealed record ExportResult(int Count, string Path, List<string> Skipped);
}
