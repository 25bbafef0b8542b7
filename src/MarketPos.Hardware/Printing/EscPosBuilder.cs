using System.Text;
using MarketPos.Domain;

namespace MarketPos.Hardware.Printing;

/// <summary>
/// Fis yazicisina (ESC/POS) gidecek baytlari uretir: satis fisi, cekmece acma, raf etiketi,
/// tasarimci sablonuyla etiket ve imha tutanagi. Metin PC857 (Turkce) kod sayfasiyla yazilir.
/// 58/60 mm kagitta satir 32, 80 mm kagitta 48 karakterdir (Font A).
/// </summary>
public static class EscPosBuilder
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private const byte Lf = 0x0A;

    /// <summary>ESC t ile secilen PC857 (Turkce) karakter tablosunun numarasi.</summary>
    private const byte Pc857Table = 13;

    private static readonly Encoding Metin = TurkishEncoding();

    private static Encoding TurkishEncoding()
    {
        // Code page 857 is not built into .NET Core. Registering the provider first lets
        // GetEncoding(857) succeed.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(857);
    }

    /// <summary>Kagit genisligine gore bir satirdaki karakter sayisi.</summary>
    public static int Sutun(int paperMm) => paperMm <= 60 ? 32 : 48;

    /// <summary>Kagit genisligine gore basilabilir nokta genisligi (203 dpi; logo olceklemesi icin).</summary>
    public static int NoktaGenisligi(int paperMm) => paperMm <= 60 ? 384 : 576;

    /// <summary>Desteklenen kagit genislikleri: 58, 60, 80 mm.</summary>
    public static bool GecerliKagitGenisligi(int mm) => mm is 58 or 60 or 80;

    /// <summary>Satis fisi; <c>Tip == "kasa"</c> ise yalniz cekmece acma komutu.</summary>
    public static byte[] Build(ReceiptPayload fis)
    {
        // Every output starts with ESC @ and the code table selection from the Writer constructor,
        // including the drawer-only case.
        var w = new Writer(Sutun(fis.Kagit));
        // "kasa" yields only the drawer pulse, with no text and no cut.
        if (fis.Tip == "kasa")
        {
            w.Drawer();
            return w.ToArray();
        }

        w.Align(BlockAlign.Center);
        if (fis.Logo is not null) w.Raster(fis.Logo);
        // Double size halves Columns, so the shop name wraps at 24 characters on 80 mm paper and
        // at 16 on 58 mm.
        w.Style(bold: true, size: 2);
        w.Wrapped(fis.MagazaAdi);
        w.Style(bold: false, size: 1);
        if (!string.IsNullOrWhiteSpace(fis.Adres)) w.Wrapped(fis.Adres);
        if (!string.IsNullOrWhiteSpace(fis.Telefon)) w.Wrapped("Tel: " + fis.Telefon);
        Blocks(w, fis.UstBloklar);

        w.Align(BlockAlign.Left);
        w.Rule();
        w.Pair(fis.Tarih, "FIS NO: " + fis.FisNo);
        if (!string.IsNullOrWhiteSpace(fis.Kasiyer)) w.Line("KASIYER: " + fis.Kasiyer);

        if (fis.Kalemler.Count > 0)
        {
            w.Rule();
            foreach (var kalem in fis.Kalemler)
            {
                w.Wrapped(kalem.Ad);
                w.Pair($"  {Quantity.Format(kalem.MiktarMilli, kalem.Birim)} {Quantity.UnitSuffix(kalem.Birim)} x {Money.Format(kalem.BirimFiyatCents)}",
                    Money.Format(kalem.TutarCents));
            }
            w.Rule();
            w.Pair("ARA TOPLAM", Money.Format(fis.AraToplamCents));
            // The discount line appears only when the discount is nonzero, and its amount gets a
            // leading minus.
            if (fis.IndirimCents != 0) w.Pair("INDIRIM", "-" + Money.Format(fis.IndirimCents));
            w.Style(bold: true, size: 2);
            w.Pair("TOPLAM", Money.Format(fis.ToplamCents));
            w.Style(bold: false, size: 1);
            // The discount is passed along with each line's rate and total, and one line prints
            // per entry VatSummary returns.
            foreach (var kdv in VatSummary.Build(fis.Kalemler.Select(k => (k.KdvOrani, k.TutarCents)), fis.IndirimCents))
                w.Pair($"KDV %{kdv.Rate}", Money.Format(kdv.VatCents));
        }

        if (fis.Odemeler.Count > 0)
        {
            w.Rule();
            foreach (var odeme in fis.Odemeler)
            {
                w.Pair(OdemeAdi(odeme.Tip), Money.Format(odeme.TutarCents));
                // Tendered amount and change print only when more was handed over than this
                // payment: 10000 cents tendered on 8750 gives 1250 change.
                if (odeme.AlinanCents is long alinan && alinan > odeme.TutarCents)
                {
                    w.Pair("  ALINAN", Money.Format(alinan));
                    w.Pair("  PARA USTU", Money.Format(alinan - odeme.TutarCents));
                }
            }
        }

        Blocks(w, fis.AltBloklar);
        w.Align(BlockAlign.Center);
        if (!string.IsNullOrWhiteSpace(fis.Dipnot)) w.Wrapped(fis.Dipnot);
        if (!fis.MaliBelge) w.Line("MALI DEGERI YOKTUR");
        // The cut comes before the drawer pulse.
        w.Cut();
        if (fis.CekmeceAc) w.Drawer();
        return w.ToArray();
    }

    /// <summary>Fis yazicisindan raf etiketi, afis ya da barkod etiketi.</summary>
    public static byte[] BuildShelfLabel(ShelfLabelPayload etiket)
    {
        var w = new Writer(Sutun(etiket.Kagit));
        w.Align(BlockAlign.Center);
        // Barcode format prints only the barcode and skips name, price and the other lines.
        if (etiket.Bicim != LabelFormat.Barcode)
        {
            var afis = etiket.Bicim == LabelFormat.Poster;
            w.Style(bold: true, size: afis ? 2 : 1);
            w.Wrapped(etiket.UrunAdi);
            w.Style(bold: false, size: 1);
            if (!string.IsNullOrWhiteSpace(etiket.Ozellik)) w.Wrapped(etiket.Ozellik);
            // The price is triple size on posters and double otherwise. At triple size a 48-column
            // line holds 16 characters, and a longer price is cut.
            w.Style(bold: true, size: afis ? 3 : 2);
            w.Line(Money.FormatWithUnit(etiket.FiyatCents));
            w.Style(bold: false, size: 1);
            if (etiket.EskiFiyatCents is long eski) w.Line("Eski fiyat: " + Money.FormatWithUnit(eski));
            w.Line($"Birim fiyat: {Money.FormatWithUnit(etiket.BirimFiyatCents)}/{etiket.BirimEk}");
            if (etiket.DepozitoCents > 0) w.Line("Depozito: " + Money.FormatWithUnit(etiket.DepozitoCents));
            if (!string.IsNullOrWhiteSpace(etiket.Mensei)) w.Line("Mensei: " + etiket.Mensei);
            if (etiket.YerliUretim) w.Line("YERLI URETIM");
            if (!string.IsNullOrWhiteSpace(etiket.GecerlilikTarihi)) w.Line("Fiyat degisim: " + etiket.GecerlilikTarihi);
        }
        if (!string.IsNullOrWhiteSpace(etiket.Barkod)) w.Barcode(etiket.Barkod);
        w.Cut();
        return w.ToArray();
    }

    /// <summary>Etiket tasarimcisi sablonunu fis yazicisinda metin olarak basar.</summary>
    public static byte[] BuildLabelFromTemplate(LabelTemplateDocument sablon, ShelfLabelPayload etiket,
        Func<string, string>? yerTutucuCoz)
    {
        var w = new Writer(Sutun(sablon.Kagit.GenislikMm));
        foreach (var oge in sablon.Ogeler)
        {
            switch (oge.Tip)
            {
                case "cizgi":
                    w.Rule();
                    break;
                case "bosluk":
                    // A null Satir gives one blank line.
                    for (var i = 0; i < (oge.Satir ?? 1); i++) w.Line("");
                    break;
                case "barkod":
                    if (string.IsNullOrWhiteSpace(etiket.Barkod)) break;
                    w.Align(BlockAlign.Center);
                    w.Barcode(etiket.Barkod);
                    break;
                default:
                    var metin = LabelFields.Text(oge, etiket, yerTutucuCoz);
                    if (string.IsNullOrEmpty(metin)) break;
                    var size = oge.Buyuk ? 2 : 1;
                    // "kucult" drops to normal size when the text will not fit at double size,
                    // e.g. 20 characters against 16 columns on 58 mm paper.
                    if (oge.Tasma == "kucult" && metin.Length > w.Columns / size) size = 1;
                    w.Align(LabelFields.Align(oge.Hiza));
                    w.Style(oge.Kalin, size);
                    // Any other overflow setting prints one line and cuts the excess.
                    if (oge.Tasma == "satir_kaydir") w.Wrapped(metin);
                    else w.Line(metin);
                    w.Style(bold: false, size: 1);
                    break;
            }
        }
        w.Cut();
        return w.ToArray();
    }

    /// <summary>Imha tutanagi.</summary>
    public static byte[] BuildDestructionReport(DestructionPayload tutanak)
    {
        var w = new Writer(Sutun(tutanak.Kagit));
        w.Align(BlockAlign.Center);
        w.Style(bold: true, size: 2);
        w.Wrapped("IMHA TUTANAGI");
        w.Style(bold: true, size: 1);
        w.Wrapped(tutanak.MagazaAdi);
        w.Style(bold: false, size: 1);
        if (!string.IsNullOrWhiteSpace(tutanak.Adres)) w.Wrapped(tutanak.Adres);
        if (!string.IsNullOrWhiteSpace(tutanak.VergiNo)) w.Line("Vergi No: " + tutanak.VergiNo);

        w.Align(BlockAlign.Left);
        w.Rule();
        w.Line("Tutanak No: " + tutanak.TutanakNo);
        w.Line("Tarih: " + tutanak.Tarih);
        w.Line("Donem: " + tutanak.Donem);
        w.Rule();
        foreach (var kalem in tutanak.Kalemler)
        {
            w.Wrapped(kalem.Ad);
            w.Pair($"  {kalem.Miktar}  {kalem.Neden}", kalem.Tutar);
        }
        w.Rule();
        w.Style(bold: true, size: 1);
        w.Pair("TOPLAM", tutanak.Toplam);
        w.Style(bold: false, size: 1);
        if (!string.IsNullOrWhiteSpace(tutanak.Yer)) w.Wrapped("Imha yeri: " + tutanak.Yer);
        if (!string.IsNullOrWhiteSpace(tutanak.Sekil)) w.Wrapped("Imha sekli: " + tutanak.Sekil);
        if (!string.IsNullOrWhiteSpace(tutanak.Not)) w.Wrapped("Not: " + tutanak.Not);
        // Empty signature names are skipped. Each present one gets a blank line, the name and a
        // dotted signature line.
        foreach (var imza in new[] { tutanak.Imza1, tutanak.Imza2 })
        {
            if (string.IsNullOrWhiteSpace(imza)) continue;
            w.Line("");
            w.Wrapped(imza);
            w.Line("Imza: ....................");
        }
        w.Cut();
        return w.ToArray();
    }

    /// <summary>
    /// Baytlardaki komutlari atip basilacak metni dondurur (onizleme). Logo "[LOGO]", karekod
    /// "[QR: ...]" olarak, barkod rakamlariyla gorunur.
    /// </summary>
    public static string ToPlainText(byte[] data)
    {
        var sb = new StringBuilder();
        var text = new List<byte>();
        string? qr = null;

        void Flush()
        {
            if (text.Count == 0) return;
            sb.Append(Metin.GetString(text.ToArray()));
            text.Clear();
        }

        // Only the command forms this builder writes are recognised, and each one's length is
        // skipped by hand. A new command with another length needs a case here.
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            if (b == Esc)
            {
                Flush();
                // ESC @ is 2 bytes, ESC p is 5, and the other ESC commands used here are 3. The
                // loop increment adds the last byte.
                i += data[i + 1] switch { (byte)'@' => 1, (byte)'p' => 4, _ => 2 };
            }
            else if (b == Gs)
            {
                Flush();
                switch ((char)data[i + 1])
                {
                    case 'V':
                        // GS V with a function of 65 or more carries a feed byte: GS V 66 0 is 4
                        // bytes.
                        i += data[i + 2] >= 65 ? 3 : 2;
                        break;
                    case 'v':
                        // x is the width in bytes and y the height in rows, so x * y image bytes
                        // follow the 8-byte header.
                        var x = data[i + 4] | data[i + 5] << 8;
                        var y = data[i + 6] | data[i + 7] << 8;
                        sb.Append("[LOGO]\n");
                        i += 7 + x * y;
                        break;
                    case 'k':
                        // The length byte is at i+3 and the data starts at i+4. The CODE128 "{B"
                        // prefix is removed so only the code itself shows.
                        var code = Metin.GetString(data, i + 4, data[i + 3]);
                        sb.Append(code.StartsWith("{B", StringComparison.Ordinal) ? code[2..] : code).Append('\n');
                        i += 3 + data[i + 3];
                        break;
                    case '(':
                        // pL and pH count every byte after them: cn, fn, m and the data. fn 80
                        // stores the data (length minus 3), and fn 81 prints what was stored.
                        var length = data[i + 3] | data[i + 4] << 8;
                        if (data[i + 6] == 80) qr = Encoding.UTF8.GetString(data, i + 8, length - 3);
                        if (data[i + 6] == 81) sb.Append("[QR: ").Append(qr).Append("]\n");
                        i += 4 + length;
                        break;
                    default:
                        i += 2;
                        break;
                }
            }
            else if (b == Lf)
            {
                Flush();
                sb.Append('\n');
            }
            else
            {
                text.Add(b);
            }
        }
        Flush();
        return sb.ToString();
    }

    private static void Blocks(Writer w, List<PrintBlock> bloklar)
    {
        foreach (var blok in bloklar)
        {
            switch (blok.Kind)
            {
                case BlockKind.Rule:
                    w.Rule();
                    break;
                case BlockKind.Space:
                    // Space blocks print between 1 and 10 blank lines, whatever count is set.
                    for (var i = 0; i < Math.Clamp(blok.Lines, 1, 10); i++) w.Line("");
                    break;
                case BlockKind.Qr:
                    w.Align(blok.Align);
                    w.Qr(blok.Text);
                    break;
                default:
                    w.Align(blok.Align);
                    w.Style(blok.Bold, blok.Large ? 2 : 1);
                    w.Wrapped(blok.Text);
                    w.Style(bold: false, size: 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Payment kinds not listed here print their enum name in upper case.
    /// </summary>
    private static string OdemeAdi(PaymentKind tip) => tip switch
    {
        PaymentKind.Cash => "NAKIT",
        PaymentKind.Cheque => "CEK",
        PaymentKind.CreditCard => "KREDI KARTI",
        PaymentKind.MealCard => "YEMEK KARTI",
        PaymentKind.Free => "UCRETSIZ",
        PaymentKind.Complimentary => "IKRAM",
        PaymentKind.OnAccount => "VERESIYE",
        PaymentKind.GiftVoucher => "HEDIYE CEKI",
        _ => tip.ToString().ToUpperInvariant(),
    };

    /// <summary>ESC/POS komut ve metin yazici; satir genisligini yazi boyutuna gore izler.</summary>
    private sealed class Writer
    {
        private readonly List<byte> _bytes = [];
        private readonly int _paperColumns;

        public Writer(int columns)
        {
            _paperColumns = columns;
            Columns = columns;
            // ESC @ resets the printer, then ESC t selects table 13 so PC857 bytes print as
            // Turkish letters.
            Raw(Esc, (byte)'@', Esc, (byte)'t', Pc857Table);
        }

        /// <summary>Gecerli yazi boyutunda bir satirdaki karakter sayisi.</summary>
        public int Columns { get; private set; }

        public byte[] ToArray() => _bytes.ToArray();

        private void Raw(params byte[] bytes) => _bytes.AddRange(bytes);

        /// <summary>
        /// Any value other than Left or Right centres.
        /// </summary>
        public void Align(BlockAlign align) =>
            Raw(Esc, (byte)'a', (byte)(align switch { BlockAlign.Left => 0, BlockAlign.Right => 2, _ => 1 }));

        /// <summary>Kalinlik ve yazi boyutu (1 normal, 2 iki kat, 3 uc kat en ve boy).</summary>
        public void Style(bool bold, int size)
        {
            // GS ! carries the width multiplier in the high nibble and the height in the low one:
            // size 2 gives 0x11, size 3 gives 0x22. Columns becomes 48 / 3 = 16 on 80 mm paper.
            Raw(Esc, (byte)'E', (byte)(bold ? 1 : 0), Gs, (byte)'!', (byte)((size - 1) << 4 | (size - 1)));
            Columns = _paperColumns / size;
        }

        public void Line(string text)
        {
            // Overlong text is cut, not wrapped.
            if (text.Length > Columns) text = text[..Columns];
            _bytes.AddRange(Metin.GetBytes(text));
            _bytes.Add(Lf);
        }

        /// <summary>Metni kelime kelime satirlara boler; satirdan uzun kelime bolunur.</summary>
        public void Wrapped(string text)
        {
            var line = "";
            // Repeated spaces collapse. A word longer than a line is split at exactly Columns
            // characters: 40 letters at 32 columns give 32, then 8.
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var rest = word;
                while (rest.Length > 0)
                {
                    var candidate = line.Length == 0 ? rest : line + " " + rest;
                    if (candidate.Length <= Columns)
                    {
                        line = candidate;
                        rest = "";
                    }
                    else if (line.Length > 0)
                    {
                        Line(line);
                        line = "";
                    }
                    else
                    {
                        Line(rest[..Columns]);
                        rest = rest[Columns..];
                    }
                }
            }
            if (line.Length > 0) Line(line);
        }

        /// <summary>Solda metin, sagda tutar; sigmazsa tutar alt satirda saga yaslanir.</summary>
        public void Pair(string left, string right)
        {
            // At least one space is kept between the two texts. Left 20 and right 12 need 33 on 32
            // columns, so they go on two lines.
            if (left.Length + 1 + right.Length <= Columns)
            {
                Line(left + new string(' ', Columns - left.Length - right.Length) + right);
                return;
            }
            Line(left);
            Line(right.PadLeft(Columns));
        }

        public void Rule() => Line(new string('-', Columns));

        /// <summary>
        /// Feeds four lines with ESC d, then cuts with GS V 66 0.
        /// </summary>
        public void Cut() => Raw(Esc, (byte)'d', 4, Gs, (byte)'V', 66, 0);

        /// <summary>Cekmece acma darbesi (pin 2, 50 ms acik / 500 ms kapali).</summary>
        public void Drawer() => Raw(Esc, (byte)'p', 0, 25, 250);

        public void Raster(LabelRaster raster)
        {
            // GS v 0 with mode 0 takes the width in bytes and the height in dots, each low byte
            // first. Bits must hold Stride * Height bytes, which ToPlainText also skips.
            Raw(Gs, (byte)'v', (byte)'0', 0,
                (byte)(raster.Stride & 0xFF), (byte)(raster.Stride >> 8),
                (byte)(raster.Height & 0xFF), (byte)(raster.Height >> 8));
            _bytes.AddRange(raster.Bits);
        }

        /// <summary>13 haneli sayisal kod EAN-13, 8 haneli EAN-8, digerleri CODE128 olarak basilir.</summary>
        public void Barcode(string code)
        {
            // Sets the bar height to 80 dots and the module width to 2, with readable characters
            // printed below (GS H 2).
            Raw(Gs, (byte)'h', 80, Gs, (byte)'w', 2, Gs, (byte)'H', 2);
            var numeric = code.All(char.IsAsciiDigit);
            // Only 13- or 8-digit all-numeric codes use EAN-13 (67) or EAN-8 (68). Everything else
            // uses CODE128 (73), with "{B" selecting code set B.
            var (type, data) = numeric && code.Length == 13 ? ((byte)67, code)
                : numeric && code.Length == 8 ? ((byte)68, code)
                : ((byte)73, "{B" + code);
            var bytes = Metin.GetBytes(data);
            // The data length goes in a single byte.
            Raw(Gs, (byte)'k', type, (byte)bytes.Length);
            _bytes.AddRange(bytes);
        }

        /// <summary>Karekod (model 2, modul boyutu 6, hata duzeltme L).</summary>
        public void Qr(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            // pL and pH also count cn, fn and m, hence the +3.
            var length = bytes.Length + 3;
            // Selects model 2, module size 6 and error correction L (48), stores the data (80),
            // then prints it (81).
            Raw(Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0);
            Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, 6);
            Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 48);
            Raw(Gs, (byte)'(', (byte)'k', (byte)(length & 0xFF), (byte)(length >> 8), 49, 80, 48);
            _bytes.AddRange(bytes);
            Raw(Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48);
        }
    }
}
