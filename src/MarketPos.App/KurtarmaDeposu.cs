/*
 * Keeps a recovery envelope file next to the data-key file and uses it with a recovery code to
 * rebuild the data key. Kur creates the code and envelope, writes the envelope and deletes any
 * earlier confirmation marker, so confirming must follow again; Onayla writes an empty marker
 * file. Recovery on another machine decodes the key, installs it, stores the envelope and confirms
 * it in one pass, and the backup path first pulls the envelope out of the backup file. Every write
 * goes through a temporary file that then replaces or is moved onto the target.
 */
using MarketPos.Data;

namespace MarketPos.App;

internal static class KurtarmaDeposu
{
    private const string DosyaAdi = "veri-anahtari.kurtarma.bin";
    private const string OnayDosyaAdi = "veri-anahtari.kurtarma.onaylandi";

    internal static string DosyaYolu => ZarfYoluIcin(VeriAnahtari.DosyaYolu);

    private static string ZarfYoluIcin(string veriAnahtariDosyaYolu)
        => Path.Combine(Path.GetDirectoryName(veriAnahtariDosyaYolu)!, DosyaAdi);

    internal static string OnayYoluIcin(string zarfDosyaYolu)
        => Path.Combine(Path.GetDirectoryName(zarfDosyaYolu)!, OnayDosyaAdi);

    internal static bool KuruluMu(string zarfDosyaYolu) => File.Exists(zarfDosyaYolu);

    /// <summary>
    /// Both files are needed, so a marker left without an envelope still counts as not completed.
    /// </summary>
    internal static bool TamamlandiMi(string zarfDosyaYolu)
        => KuruluMu(zarfDosyaYolu) && File.Exists(OnayYoluIcin(zarfDosyaYolu));

    internal static void Onayla(string zarfDosyaYolu)
        => ZarfYaz(OnayYoluIcin(zarfDosyaYolu), []);

    internal static string Kur(byte[] veriAnahtari, string zarfDosyaYolu)
    {
        var (kod, zarf) = MarketPos.Data.KurtarmaAnahtari.Uret(veriAnahtari);
        ZarfYaz(zarfDosyaYolu, zarf);
        // Kod artik yeniden basilabildigi icin istemde yeniden goruntulenmesi
        // gerekebilir; daha once onaylanmaya kalmissa onay gecersiz sayilmali.
        var onay = OnayYoluIcin(zarfDosyaYolu);
        if (File.Exists(onay))
        {
            // The attributes are reset first because File.Delete fails on a read-only file.
            File.SetAttributes(onay, FileAttributes.Normal);
            File.Delete(onay);
        }
        return kod;
    }

    internal static byte[] Kurtar(string kod, string zarfDosyaYolu)
    {
        var zarf = ZarfOku(zarfDosyaYolu);
        return MarketPos.Data.KurtarmaAnahtari.GeriYukle(kod, zarf);
    }

    internal static byte[] BaskaMakinedeKurtar(string kod, byte[] zarfBaytlari, string veriAnahtariDosyaYolu)
    {
        // Decoding comes first, so a wrong code throws before the key or the envelope is written.
        var veriAnahtari = MarketPos.Data.KurtarmaAnahtari.GeriYukle(kod, zarfBaytlari);
        VeriAnahtari.Yerlestir(veriAnahtari, veriAnahtariDosyaYolu);
        var zarfDosyaYolu = ZarfYoluIcin(veriAnahtariDosyaYolu);
        ZarfYaz(zarfDosyaYolu, zarfBaytlari);
        Onayla(zarfDosyaYolu);
        return veriAnahtari;
    }

    internal static byte[] YedekOlarakKurtar(
        string yedekYolu, string kod, string veriAnahtariDosyaYolu, string geriYuklenecekDbYolu)
    {
        var zarfBaytlari = MarketPos.Data.BackupService.ExtractRecoveryEnvelope(yedekYolu);
        var veriAnahtari = BaskaMakinedeKurtar(kod, zarfBaytlari, veriAnahtariDosyaYolu);
        // The same code decodes the envelope and decrypts the backup, and the key is already
        // installed before the database file is written.
        MarketPos.Data.BackupService.DecryptFileWithRecoveryCode(yedekYolu, geriYuklenecekDbYolu, kod);
        return veriAnahtari;
    }

    internal static byte[]? ZarfBaytlariniOkuVarsa(string zarfDosyaYolu)
        => File.Exists(zarfDosyaYolu) ? ZarfOku(zarfDosyaYolu) : null;

    private static void ZarfYaz(string zarfDosyaYolu, byte[] zarf)
    {
        var dizin = Path.GetDirectoryName(zarfDosyaYolu);
        if (!string.IsNullOrEmpty(dizin))
            VeriAnahtari.GuvenliKlasoruSagla(dizin);

        // A random suffix beside the target keeps the Replace or Move within one folder and keeps
        // two writes from sharing a temporary name.
        var gecici = zarfDosyaYolu + "." + Guid.NewGuid().ToString("N") + ".tmp";
        VeriAnahtari.YazGeciciDosyayiGuvenli(gecici, zarf);
        try
        {
            if (File.Exists(zarfDosyaYolu))
                File.Replace(gecici, zarfDosyaYolu, null);
            else
                File.Move(gecici, zarfDosyaYolu);
        }
        finally
        {
            // The temporary file remains only if Replace or Move failed, and an IOException here
            // is swallowed so that the first exception is not hidden.
            try { if (File.Exists(gecici)) File.Delete(gecici); }
            catch (IOException) { }
        }
    }

    private static byte[] ZarfOku(string zarfDosyaYolu)
    {
        VeriAnahtari.DogrulaMevcutDosyayi(zarfDosyaYolu);
        return File.ReadAllBytes(zarfDosyaYolu);
    }
}
