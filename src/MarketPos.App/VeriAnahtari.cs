/*
 * Returns one 32-byte data key per process. Al gives back the cached copy if there is one.
 * Otherwise it checks that the key file is not a link and unprotects it, or, when there is no
 * file, generates random bytes and stores them through Yerlestir. Yerlestir encrypts with
 * LocalMachine scope and the fixed entropy, writes a uniquely named temp file in a folder
 * restricted by ACL, and then moves it over the target, so the target is only touched by the final
 * move. Kilit guards the cache; Yerlestir re-enters it while Al already holds it, which a C# lock
 * allows on the same thread.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace MarketPos.App;

/// <summary>
/// Alan sifrelemesi ve yedekler icin veri anahtari: ilk istekte 32 rastgele bayt uretilir,
/// aktivasyon kaydi gibi DPAPI (LocalMachine) ile korunarak yalniz yetkili hesaplarin
/// erisebildigi bir klasorde saklanir.
/// </summary>
internal static class VeriAnahtari
{
    /// <summary>
    /// 32 bytes is a 256-bit key.
    /// </summary>
    private const int Uzunluk = 32;
    private const string DosyaAdi = "veri-anahtari.bin";

    /// <summary>
    /// A SHA-256 hash of a fixed text, passed to both Protect and Unprotect. A different value
    /// makes existing key files fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropi = SHA256.HashData(
        Encoding.UTF8.GetBytes("TorroDor.MarketPos.VeriAnahtari.v1"));

    private static readonly object Kilit = new();
    /// <summary>
    /// Stays null until Al succeeds or Yerlestir writes to the default path.
    /// </summary>
    private static byte[]? _anahtar;

    /// <summary>
    /// Recomputed on every access. LocalMachine scope lets any account on the machine unprotect the
    /// file, so the folder ACL is what limits who can read it.
    /// </summary>
    internal static string DosyaYolu =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MarketPos",
            "anahtar",
            DosyaAdi);

    /// <summary>Veri anahtarini dondurur; dosya yoksa bir kez uretip yazar.</summary>
    internal static byte[] Al()
    {
        lock (Kilit)
        {
            // The cached array itself is returned, so a caller that modifies it changes the key
            // for every later caller.
            if (_anahtar is not null)
                return _anahtar;
            var dosya = DosyaYolu;
            if (File.Exists(dosya))
            {
                // A missing file or a link throws before anything is cached, so the next call
                // tries again.
                DogrulaMevcutDosyayi(dosya);
                _anahtar = ProtectedData.Unprotect(
                    File.ReadAllBytes(dosya),
                    Entropi,
                    DataProtectionScope.LocalMachine);
            }
            else
            {
                // Yerlestir writes the file and, because the path is DosyaYolu, also fills
                // _anahtar. That is why the return below can assume it is set.
                var yeni = RandomNumberGenerator.GetBytes(Uzunluk);
                Yerlestir(yeni, dosya);
            }
            return _anahtar!;
        }
    }

    /// <summary>Anahtari (ornegin kurtarma kodundan geri yuklenmis olani) korumali olarak yazar.</summary>
    internal static void Yerlestir(byte[] veriAnahtari, string dosyaYolu)
    {
        ArgumentNullException.ThrowIfNull(veriAnahtari);
        // A bare file name has no directory part, so the folder setup is skipped.
        var klasor = Path.GetDirectoryName(dosyaYolu);
        if (!string.IsNullOrEmpty(klasor))
            GuvenliKlasoruSagla(klasor);
        var sifreli = ProtectedData.Protect(veriAnahtari, Entropi, DataProtectionScope.LocalMachine);
        // The temp file sits next to the target with a 32-hex-digit GUID suffix, so the move stays
        // inside one folder.
        var gecici = dosyaYolu + "." + Guid.NewGuid().ToString("N") + ".tmp";
        YazGeciciDosyayiGuvenli(gecici, sifreli);
        // overwrite: true replaces an existing key file, for example when a recovered key is
        // restored.
        File.Move(gecici, dosyaYolu, overwrite: true);
        lock (Kilit)
        {
            // The cache is updated only when the target is the default file, compared by full path
            // and ignoring case. The array is cloned so later changes to the caller's array do not
            // reach the cache.
            if (string.Equals(Path.GetFullPath(dosyaYolu), Path.GetFullPath(DosyaYolu), StringComparison.OrdinalIgnoreCase))
                _anahtar = (byte[])veriAnahtari.Clone();
        }
    }

    /// <summary>Klasoru olusturur; erisimi yalniz bu kullaniciya, SYSTEM'e ve yoneticilere birakir.</summary>
    internal static void GuvenliKlasoruSagla(string klasor)
    {
        // Returns the existing folder if present; the ACL below is reapplied each time.
        var bilgi = Directory.CreateDirectory(klasor);
        // On other systems the folder is created without any ACL change.
        if (!OperatingSystem.IsWindows())
            return;
        var guvenlik = new DirectorySecurity();
        // Protected and not preserving inheritance drops all inherited rules, so only the three
        // rules added below remain.
        guvenlik.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var kimlik in new IdentityReference[]
                 {
                     WindowsIdentity.GetCurrent().User!,
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                 })
        {
            // The inheritance flags pass these rules on to files and subfolders created later,
            // including the key and temp files.
            guvenlik.AddAccessRule(new FileSystemAccessRule(
                kimlik,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        bilgi.SetAccessControl(guvenlik);
    }

    /// <summary>Yeni bir gecici dosyaya yazar (var olani ezmez) ve diske indirir.</summary>
    internal static void YazGeciciDosyayiGuvenli(string dosyaYolu, byte[] veri)
    {
        // CreateNew throws if the file already exists. FileShare.None and WriteThrough keep other
        // openers out and send writes straight through.
        using var akis = new FileStream(dosyaYolu, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        akis.Write(veri);
        // Forces the bytes onto the disk before the caller moves the file into place.
        akis.Flush(flushToDisk: true);
    }

    /// <summary>Okunacak dosyanin var oldugunu ve baglanti (reparse point) olmadigini dogrular.</summary>
    internal static void DogrulaMevcutDosyayi(string dosyaYolu)
    {
        var bilgi = new FileInfo(dosyaYolu);
        if (!bilgi.Exists)
            throw new FileNotFoundException("Dosya bulunamadi.", dosyaYolu);
        // A symbolic link or junction at the key path is refused rather than followed.
        if (bilgi.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Dosya bir baglanti; okunmadi: " + dosyaYolu);
    }
}
