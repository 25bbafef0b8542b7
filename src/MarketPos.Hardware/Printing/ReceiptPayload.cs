using MarketPos.Domain;

namespace MarketPos.Hardware.Printing;

/// <summary>
/// Fis yazicisina gidecek fisin verisi. <see cref="Tip"/> "satis" bir satis fisi,
/// "kasa" yalniz cekmece acma komutudur (kagit basilmaz).
/// </summary>
public sealed class ReceiptPayload
{
    public string Tip { get; init; } = "satis";

    /// <summary>Kagit genisligi (mm): 58, 60 veya 80.</summary>
    public int Kagit { get; init; } = 80;

    public string MagazaAdi { get; init; } = "";
    public string? Adres { get; init; }
    public string? Telefon { get; init; }
    public string Tarih { get; init; } = "";
    public long FisNo { get; init; }
    public string? Kasiyer { get; init; }
    public string? Dipnot { get; init; }
    public LabelRaster? Logo { get; init; }

    /// <summary>Fis sablonunun ust ve alt bloklari.</summary>
    public List<PrintBlock> UstBloklar { get; init; } = new();
    public List<PrintBlock> AltBloklar { get; init; } = new();

    public List<ReceiptLine> Kalemler { get; init; } = new();
    public long AraToplamCents { get; init; }
    public long IndirimCents { get; init; }
    public long ToplamCents { get; init; }
    public List<ReceiptPayment> Odemeler { get; init; } = new();

    /// <summary>Fis basildiktan sonra cekmece acilsin mi (nakit odemede).</summary>
    public bool CekmeceAc { get; init; }

    /// <summary>Mali belge degilse fisin altina "MALI DEGERI YOKTUR" yazilir.</summary>
    public bool MaliBelge { get; init; }
}

/// <summary>Fis kalemi.</summary>
public sealed class ReceiptLine
{
    public string Ad { get; init; } = "";
    public long MiktarMilli { get; init; }
    public Unit Birim { get; init; }
    public long BirimFiyatCents { get; init; }
    public long TutarCents { get; init; }
    public int KdvOrani { get; init; }
}

/// <summary>Fisteki odeme; nakitte <see cref="AlinanCents"/> musteriden alinan tutardir.</summary>
public sealed class ReceiptPayment
{
    public PaymentKind Tip { get; init; }
    public long TutarCents { get; init; }
    public long? AlinanCents { get; init; }
}

/// <summary>Raf / afis / barkod etiketi verisi.</summary>
public sealed record ShelfLabelPayload
{
    /// <summary>Kagit genisligi (mm); ESC/POS ile basilan etikette sutun sayisini belirler.</summary>
    public int Kagit { get; set; }
    /// <summary>
    /// Cropped on barcode labels and word-wrapped on the other fixed-size labels.
    /// </summary>
    public string UrunAdi { get; set; } = "";
    public string? Ozellik { get; set; }
    public long FiyatCents { get; set; }
    /// <summary>
    /// Printed as the formatted amount, a slash and BirimEk.
    /// </summary>
    public long BirimFiyatCents { get; set; }

    /// <summary>Birim eki ("ad", "kg", "lt", "m").</summary>
    public string BirimEk { get; set; } = "ad";
    /// <summary>
    /// Null omits the origin line; otherwise it prints as "Mensei: " plus the value.
    /// </summary>
    public string? Mensei { get; set; }
    public bool YerliUretim { get; set; }
    public long DepozitoCents { get; set; }

    /// <summary>Indirimden onceki fiyat; yalniz fiyat dustuyse dolu.</summary>
    public long? EskiFiyatCents { get; set; }

    /// <summary>Fiyatin gecerli oldugu tarih ("dd.MM.yyyy").</summary>
    public string? GecerlilikTarihi { get; set; }
    /// <summary>
    /// Null or blank drops the barcode from labels. Only 8- or 13-digit codes become bars; others
    /// print as text.
    /// </summary>
    public string? Barkod { get; set; }
    /// <summary>
    /// Chooses the element list in LabelPdfBuilder.Build and the format name written into its
    /// template.
    /// </summary>
    public LabelFormat Bicim { get; set; }
}

/// <summary>Imha tutanagi (yazicidan basilan hali; metinler hazir bicimlenmis).</summary>
public sealed class DestructionPayload
{
    public int Kagit { get; init; } = 80;
    public string TutanakNo { get; init; } = "";
    public string Tarih { get; init; } = "";
    public string Donem { get; init; } = "";
    public string MagazaAdi { get; init; } = "";
    public string? Adres { get; init; }
    public string? VergiNo { get; init; }
    public string? Yer { get; init; }
    public string? Sekil { get; init; }
    public string? Imza1 { get; init; }
    public string? Imza2 { get; init; }
    public string? Not { get; init; }
    public string Toplam { get; init; } = "";
    public List<DestructionItem> Kalemler { get; init; } = new();
}

/// <summary>Imha tutanagi kalemi.</summary>
public sealed class DestructionItem
{
    public string Ad { get; init; } = "";
    public string Miktar { get; init; } = "";
    public string Neden { get; init; } = "";
    public string Tutar { get; init; } = "";
}

/// <summary>
/// Yazdirma hedefi. <see cref="BaglantiTip"/> <c>yazici.baglanti</c> ayaridir: "ag" ise baytlar
/// <see cref="Ip"/>:<see cref="Port"/> adresine ham TCP ile, aksi halde Windows'taki
/// <see cref="WindowsYazici"/> kuyruguna RAW olarak gider.
/// </summary>
public sealed class PrinterTarget
{
    /// <summary>
    /// Used in the spool document name and in timeout and late-result messages.
    /// </summary>
    public string Ad { get; init; } = "";
    /// <summary>
    /// Anything other than "ag" goes to the Windows spooler.
    /// </summary>
    public string BaglantiTip { get; init; } = "";
    public string? WindowsYazici { get; init; }

    /// <summary>Ag yazicisinin adresi; "host" ya da "host:port".</summary>
    public string? Ip { get; init; }
    /// <summary>
    /// Used unless Ip ends in ":port".
    /// </summary>
    public int Port { get; init; } = 9100;
}
