namespace MarketPos.Domain;

/// <summary>Etiket tasarimcisi sablonu (JSON: ad, bicim, kagit, kenar_mm, ogeler).
/// Bicim: "raf" | "afis" | "barkod". Cozumleme ve dogrulama <see cref="LabelTemplateSchema"/>'da.</summary>
public sealed class LabelTemplateDocument
{
    /// <summary>
    /// Defaults are non-null, so a missing key gives an empty value that Parse then reports.
    /// </summary>
    public string Ad { get; set; } = string.Empty;
    /// <summary>
    /// Must equal one of the lowercase names exactly; the match is case-sensitive.
    /// </summary>
    public string Bicim { get; set; } = string.Empty;
    public LabelTemplatePaper Kagit { get; set; } = new();
    /// <summary>
    /// Read from "kenar_mm". A JSON null here is replaced with zero margins by Parse.
    /// </summary>
    public LabelTemplateMargins KenarMm { get; set; } = new();
    public List<LabelTemplateElement> Ogeler { get; set; } = [];
}

/// <summary>Kagit olcusu (mm). YukseklikMm null ve Surekli = true: surekli rulo.</summary>
public sealed class LabelTemplatePaper
{
    public int GenislikMm { get; set; }
    public int? YukseklikMm { get; set; }
    public bool Surekli { get; set; }
}

/// <summary>Kenar bosluklari (mm).</summary>
public sealed class LabelTemplateMargins
{
    public int Sol { get; set; }
    public int Ust { get; set; }
    public int Sag { get; set; }
    public int Alt { get; set; }
}

/// <summary>Sablon ogesi. Tip: alan | barkod | cizgi | bosluk | metin.
/// Alan: urun | satis | birimfiyat | mensei | barkod. Deger: metin ogesinin yazisi ya da "@magaza.ad"
/// gibi yer tutucu. Hiza: sol | orta | sag. Tasma: satir_kaydir | kucult | kirp. Satir: bosluk satir sayisi.</summary>
public sealed class LabelTemplateElement
{
    public string Tip { get; set; } = string.Empty;
    public string? Alan { get; set; }
    public string? Deger { get; set; }
    public string? Hiza { get; set; }
    public bool Kalin { get; set; }
    public bool Buyuk { get; set; }
    public string? Tasma { get; set; }
    /// <summary>
    /// Null leaves it unset; Parse rejects values of 0 or less.
    /// </summary>
    public int? Satir { get; set; }
}
