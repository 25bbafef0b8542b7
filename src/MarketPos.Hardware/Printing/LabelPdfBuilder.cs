/*
 * Lays out a label as a 1-bit dot matrix at 8 dots per mm and wraps that same matrix in a one-page
 * PDF. Build turns the fixed-size template and the label format into a template document and hands
 * it to BuildFromTemplate, which does all the layout. BuildFromTemplate converts each element into
 * one or more raster blocks: a rule, a spacer, EAN bars with their digits, or text lines produced
 * by Satirlar. It stacks the blocks top-down with a 1 mm gap between them and copies them onto a
 * full-paper canvas through Ciz. Pdf then compresses the canvas bits and writes a minimal PDF with
 * its own cross-reference table.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using MarketPos.Domain;

namespace MarketPos.Hardware.Printing;

/// <summary>
/// Etiketi baski matrisi olarak dizer (203 dpi, milimetrede 8 nokta) ve ayni matristen tek
/// sayfalik bir PDF uretir (onizleme ve arsiv). Metinleri <see cref="ILabelTextRenderer"/> cizer;
/// barkod EAN-13 / EAN-8 olarak cizilir, baska kodlar yalniz yazi olarak basilir.
/// </summary>
public static class LabelPdfBuilder
{
    /// <summary>Matris cozunurlugu: milimetrede nokta (203 dpi).</summary>
    public const int NoktaPerMm = 8;

    /// <summary>
    /// Gap between consecutive blocks; it is counted once fewer than the number of blocks when the
    /// content height is summed.
    /// </summary>
    private const int Aralik = NoktaPerMm;          // ogeler arasi 1 mm
    /// <summary>
    /// Bars are 80 dots (10 mm) high whatever the paper size.
    /// </summary>
    private const int BarkodYuksekligi = 10 * NoktaPerMm;

    /// <summary>Sabit boyutlu sablonla (<see cref="LabelTemplates"/>) etiket; icerik etiket bicimine gore.</summary>
    public static LabelPrintArtifact Build(ShelfLabelPayload etiket, LabelTemplate sablon, ILabelTextRenderer renderer)
    {
        // The barcode format gets only a clipped product name and the barcode. Every other format
        // (shelf and poster) also gets the wrapped name, a large price shrunk to fit, the unit
        // price and the origin.
        var ogeler = etiket.Bicim switch
        {
            LabelFormat.Barcode =>
            [
                Alan("urun", kalin: true, buyuk: false, "kirp"),
                new LabelTemplateElement { Tip = "barkod", Alan = "barkod" },
            ],
            _ => new List<LabelTemplateElement>
            {
                Alan("urun", kalin: true, buyuk: false, "satir_kaydir"),
                Alan("satis", kalin: true, buyuk: true, "kucult"),
                Alan("birimfiyat", kalin: false, buyuk: false, "kucult"),
                Alan("mensei", kalin: false, buyuk: false, "kirp"),
                new LabelTemplateElement { Tip = "barkod", Alan = "barkod" },
            },
        };
        // Paper counts as continuous when the template has no height, so the canvas height then
        // follows the content. All four margins are fixed at 2 mm.
        var belge = new LabelTemplateDocument
        {
            Ad = sablon.Name,
            Bicim = etiket.Bicim switch { LabelFormat.Barcode => "barkod", LabelFormat.Poster => "afis", _ => "raf" },
            Kagit = new LabelTemplatePaper { GenislikMm = sablon.WidthMm, YukseklikMm = sablon.HeightMm, Surekli = sablon.HeightMm is null },
            KenarMm = new LabelTemplateMargins { Sol = 2, Ust = 2, Sag = 2, Alt = 2 },
            Ogeler = ogeler,
        };
        // No placeholder resolver and no logo are passed, so "metin" placeholders resolve to null
        // and no logo block is added even for the poster format.
        return BuildFromTemplate(belge, etiket, renderer, null, null, showBarcode: true);
    }

    /// <summary>
    /// Tasarimci sablonuyla etiket. <paramref name="placeholder"/> "@magaza.ad" gibi yer tutuculari
    /// cozer; <paramref name="logo"/> afis biciminde ustte basilan logoyu (azami genislik noktayla) verir.
    /// </summary>
    public static LabelPrintArtifact BuildFromTemplate(
        LabelTemplateDocument sablon,
        ShelfLabelPayload etiket,
        ILabelTextRenderer renderer,
        Func<string, string?>? placeholder,
        Func<int, LabelRaster?>? logo,
        bool showBarcode)
    {
        // All geometry is in dots. Example: 80 mm paper with 2 mm margins gives width 640, left
        // offset 16 and usable width 608.
        var genislik = sablon.Kagit.GenislikMm * NoktaPerMm;
        var sol = sablon.KenarMm.Sol * NoktaPerMm;
        var kullanilir = genislik - sol - sablon.KenarMm.Sag * NoktaPerMm;
        if (kullanilir <= 0)
            throw new LabelTemplateRenderException("Kenar bosluklari kagit genisliginden buyuk.");

        // Yazi boyutu kagit genisligiyle buyur: 40 mm'de 8 pt, A4'te 42 pt.
        var normalPt = Math.Max(8.0, sablon.Kagit.GenislikMm / 5.0);
        // Converts points to mm (pt/72*25.4), then to dots, then adds 20% leading. Example: 80 mm
        // paper gives 16 pt, and 16/72*25.4*8*1.2 ≈ 54.2, which rounds up to 55 dots.
        var satirYuksekligi = (int)Math.Ceiling(normalPt / 72 * 25.4 * NoktaPerMm * 1.2);

        // Blocks are kept in top-to-bottom order together with their horizontal alignment inside
        // the usable width.
        var parcalar = new List<(LabelRaster Raster, BlockAlign Hiza)>();
        // The logo callback receives the usable width as the maximum width. The logo is centred
        // above every element, and only for the "afis" format when the callback returns a raster.
        if (sablon.Bicim == "afis" && logo?.Invoke(kullanilir) is { } logoRaster)
            parcalar.Add((logoRaster, BlockAlign.Center));

        foreach (var oge in sablon.Ogeler)
        {
            switch (oge.Tip)
            {
                case "cizgi":
                    // A full-width rule 2 dots (0.25 mm) thick.
                    var cizgi = new LabelRaster(kullanilir, 2);
                    for (var x = 0; x < kullanilir; x++) { cizgi[x, 0] = true; cizgi[x, 1] = true; }
                    parcalar.Add((cizgi, BlockAlign.Left));
                    break;
                case "bosluk":
                    // A blank 1-dot-wide block that is Satir line heights tall (1 when unset). The
                    // 1 mm gap after it still applies.
                    parcalar.Add((new LabelRaster(1, satirYuksekligi * (oge.Satir ?? 1)), BlockAlign.Left));
                    break;
                case "barkod":
                    // Bars are drawn only when Ean accepts the code. The code text is always
                    // printed beneath the bars at normal size, not bold.
                    if (!showBarcode || string.IsNullOrWhiteSpace(etiket.Barkod)) break;
                    if (Ean(etiket.Barkod, kullanilir) is { } barkod) parcalar.Add((barkod, BlockAlign.Center));
                    parcalar.Add((renderer.Render(etiket.Barkod, normalPt, false), BlockAlign.Center));
                    break;
                default:
                    // Every other element type goes through LabelFields.Text; unknown types yield
                    // null and are dropped. Large elements are drawn at 2.5 times the normal size.
                    var metin = LabelFields.Text(oge, etiket, placeholder);
                    if (string.IsNullOrEmpty(metin)) break;
                    var pt = oge.Buyuk ? normalPt * 2.5 : normalPt;
                    foreach (var satir in Satirlar(metin, pt, oge, kullanilir, renderer))
                        parcalar.Add((satir, LabelFields.Align(oge.Hiza)));
                    break;
            }
        }

        // Example: blocks of 28, 80 and 28 dots give 136 + 2 gaps × 8 = 152 dots.
        var icerik = parcalar.Sum(p => p.Raster.Height) + Aralik * Math.Max(0, parcalar.Count - 1);
        var ust = sablon.KenarMm.Ust * NoktaPerMm;
        var alt = sablon.KenarMm.Alt * NoktaPerMm;
        int yukseklik;
        // On fixed-height paper, content that overflows the margins throws instead of being
        // clipped.
        if (sablon.Kagit.YukseklikMm is int yukseklikMm)
        {
            yukseklik = yukseklikMm * NoktaPerMm;
            if (ust + icerik + alt > yukseklik)
                throw new LabelTemplateRenderException(
                    $"Ogeler {sablon.Kagit.GenislikMm}x{yukseklikMm} mm etikete sigmiyor.");
        }
        else
        {
            yukseklik = ust + icerik + alt;
        }

        // The canvas spans the full paper width; the margins stay blank because blocks are offset
        // by sol and start at ust.
        var tuval = new LabelRaster(genislik, yukseklik);
        var y = ust;
        foreach (var (raster, hiza) in parcalar)
        {
            // Offset within the usable width. Example: a 200-dot block centred in 608 gives
            // (608-200)/2 = 204, plus 16 = 220. A block wider than the usable width gets a
            // negative offset, and Ciz clips it.
            var x = sol + hiza switch
            {
                BlockAlign.Left => 0,
                BlockAlign.Right => kullanilir - raster.Width,
                _ => (kullanilir - raster.Width) / 2,
            };
            Ciz(tuval, raster, x, y);
            y += raster.Height + Aralik;
        }

        // Page height is converted back from dots to mm, so a continuous label gets a page that
        // fits its content.
        return new LabelPrintArtifact(tuval, Pdf(tuval, sablon.Kagit.GenislikMm, yukseklik / (double)NoktaPerMm));
    }

    /// <summary>
    /// Builds one of the centred built-in field elements with the given bold, size and overflow
    /// settings.
    /// </summary>
    private static LabelTemplateElement Alan(string alan, bool kalin, bool buyuk, string tasma) =>
        new() { Tip = "alan", Alan = alan, Hiza = "orta", Kalin = kalin, Buyuk = buyuk, Tasma = tasma };

    /// <summary>
    /// Metni tasma kuralina gore satirlara cizer: "satir_kaydir" kelimeleri alt satira atar,
    /// "kucult" yaziyi sigana dek kucultur (en az 6 pt), digerleri ("kirp") tasani keser.
    /// </summary>
    private static List<LabelRaster> Satirlar(string metin, double pt, LabelTemplateElement oge, int genislik,
        ILabelTextRenderer renderer)
    {
        var satirlar = new List<LabelRaster>();
        // Greedy word wrap. The text is split on spaces and each candidate line is rendered to
        // measure it. When adding a word overflows, the current line is flushed and the word
        // starts a new line. A single word wider than the width stays alone on its line and is
        // clipped.
        if (oge.Tasma == "satir_kaydir")
        {
            var satir = "";
            foreach (var kelime in metin.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var aday = satir.Length == 0 ? kelime : satir + " " + kelime;
                if (satir.Length > 0 && renderer.Render(aday, pt, oge.Kalin).Width > genislik)
                {
                    satirlar.Add(Kirp(renderer.Render(satir, pt, oge.Kalin), genislik));
                    satir = kelime;
                }
                else
                {
                    satir = aday;
                }
            }
            if (satir.Length > 0) satirlar.Add(Kirp(renderer.Render(satir, pt, oge.Kalin), genislik));
            return satirlar;
        }

        var raster = renderer.Render(metin, pt, oge.Kalin);
        // Each pass shrinks the size by 15% with a 6 pt floor, for example 40 → 34 → 28.9. Text
        // that still does not fit at 6 pt is clipped. Any other overflow rule clips a single line
        // straight away.
        while (oge.Tasma == "kucult" && raster.Width > genislik && pt > 6)
        {
            pt = Math.Max(6, pt * 0.85);
            raster = renderer.Render(metin, pt, oge.Kalin);
        }
        satirlar.Add(Kirp(raster, genislik));
        return satirlar;
    }

    private static LabelRaster Kirp(LabelRaster raster, int genislik)
    {
        // Returns the same instance when it already fits; otherwise only the left part is kept.
        if (raster.Width <= genislik) return raster;
        var kirpik = new LabelRaster(genislik, raster.Height);
        Ciz(kirpik, raster, 0, 0);
        return kirpik;
    }

    /// <summary>
    /// Copies by OR: it only sets dots and never clears them. Source dots that fall outside the
    /// target are skipped, so negative offsets are allowed.
    /// </summary>
    private static void Ciz(LabelRaster tuval, LabelRaster kaynak, int x0, int y0)
    {
        for (var y = 0; y < kaynak.Height; y++)
        {
            var ty = y0 + y;
            if (ty < 0 || ty >= tuval.Height) continue;
            for (var x = 0; x < kaynak.Width; x++)
            {
                var tx = x0 + x;
                if (tx >= 0 && tx < tuval.Width && kaynak[x, y]) tuval[tx, ty] = true;
            }
        }
    }

    // EAN sol (L) kodlari; G kodu R kodunun tersi, R kodu L kodunun tumleyenidir.
    private static readonly string[] EanL =
        ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];

    // EAN-13'te ilk hanenin belirledigi sol yari parite dizisi.
    private static readonly string[] EanParite =
        ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    /// <summary>13 ya da 8 haneli sayisal kodu EAN cubuklari olarak cizer; baska kodlarda <c>null</c>.</summary>
    private static LabelRaster? Ean(string kod, int genislik)
    {
        // The check digit is not verified; the digits are drawn as given.
        if (!kod.All(char.IsAsciiDigit) || kod.Length is not (13 or 8)) return null;

        string R(char d) => new(EanL[d - '0'].Select(c => c == '0' ? '1' : '0').ToArray());
        string G(char d) => new(R(d).Reverse().ToArray());

        // Module order is start guard, left half, centre guard, right half (R codes), end guard.
        // In EAN-13 the first digit is not drawn; it only picks the parity pattern of the six left
        // digits. This gives 95 modules for EAN-13 and 67 for EAN-8.
        var moduller = new StringBuilder("101");
        var (solHaneler, sagHaneler) = kod.Length == 13 ? (kod[1..7], kod[7..]) : (kod[..4], kod[4..]);
        for (var i = 0; i < solHaneler.Length; i++)
        {
            var g = kod.Length == 13 && EanParite[kod[0] - '0'][i] == 'G';
            moduller.Append(g ? G(solHaneler[i]) : EanL[solHaneler[i] - '0']);
        }
        moduller.Append("01010");
        foreach (var hane in sagHaneler) moduller.Append(R(hane));
        moduller.Append("101");

        // Iki yanda 9'ar modul sessiz bolge.
        var modul = Math.Max(1, genislik / (moduller.Length + 18));
        var raster = new LabelRaster(moduller.Length * modul, BarkodYuksekligi);
        for (var m = 0; m < moduller.Length; m++)
        {
            if (moduller[m] != '1') continue;
            for (var x = m * modul; x < (m + 1) * modul; x++)
                for (var y = 0; y < BarkodYuksekligi; y++)
                    raster[x, y] = true;
        }
        // Clips on labels so narrow that even 1-dot modules overflow.
        return Kirp(raster, genislik);
    }

    /// <summary>Matrisi tek sayfalik PDF'e tek renkli resim olarak koyar (sayfa kagit olcusunde).</summary>
    private static byte[] Pdf(LabelRaster raster, double genislikMm, double yukseklikMm)
    {
        // Invariant culture keeps the decimal separator a '.' as PDF syntax requires.
        static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // Converts mm to PDF points (1/72 inch).
        var w = N(genislikMm * 72 / 25.4);
        var h = N(yukseklikMm * 72 / 25.4);

        byte[] resim;
        using (var sikistirilmis = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray so its final block is flushed;
            // leaveOpen keeps the MemoryStream usable.
            using (var zlib = new ZLibStream(sikistirilmis, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(raster.Bits);
            resim = sikistirilmis.ToArray();
        }
        // Scales the unit-square image to the full page.
        var cizim = Encoding.ASCII.GetBytes($"q {w} 0 0 {h} 0 0 cm /Im0 Do Q\n");

        using var pdf = new MemoryStream();
        var konumlar = new List<long>();
        void Yaz(string metin) => pdf.Write(Encoding.ASCII.GetBytes(metin));
        // Records each object's byte offset for the xref table. Objects are numbered from 1 in
        // call order, so the fixed references 2, 3, 4 and 5 depend on this exact call order.
        void Nesne(string govde, byte[]? akis = null)
        {
            konumlar.Add(pdf.Position);
            Yaz($"{konumlar.Count} 0 obj\n{govde}\n");
            if (akis is not null)
            {
                Yaz("stream\n");
                pdf.Write(akis);
                Yaz("\nendstream\n");
            }
            Yaz("endobj\n");
        }

        Yaz("%PDF-1.4\n");
        Nesne("<< /Type /Catalog /Pages 2 0 R >>");
        Nesne("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Nesne($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>");
        // One bit per dot with byte-padded rows matches the raster layout. Decode [1 0] makes a 1
        // bit show as black.
        Nesne($"<< /Type /XObject /Subtype /Image /Width {raster.Width} /Height {raster.Height} /ColorSpace /DeviceGray " +
              $"/BitsPerComponent 1 /Decode [1 0] /Filter /FlateDecode /Length {resim.Length} >>", resim);
        Nesne($"<< /Length {cizim.Length} >>", cizim);

        // Every xref entry is 20 bytes with a 10-digit offset. Entry 0 is the free-list head, so
        // the size is the object count plus 1.
        var xref = pdf.Position;
        Yaz($"xref\n0 {konumlar.Count + 1}\n0000000000 65535 f \n");
        foreach (var konum in konumlar) Yaz($"{konum:D10} 00000 n \n");
        Yaz($"trailer\n<< /Size {konumlar.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
