using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Urun gorsellerini dosya sisteminde tutar (%LocalAppData%/MarketPos/images).
/// <para>
/// Adlandirma: tek dosya adi "{urunId}{uzanti}", dosya adindan urun bulunur (ekstra
/// DB kaydi gerekmez). Ayni anda tek kayit: yeni secilen gorsel eskisini ezer,
/// uzanti degisirse eski silinir.
/// </para>
/// <para>Boyut/format sinirlari: en fazla 8 MB; png/jpg/jpeg/bmp/webp kabul edilir.</para>
/// </summary>
public sealed class ImageStore
{
    /// <summary>8 MB ust sinir.</summary>
    public const long MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Save's cleanup loop and Delete also walk this list. An extension added here also needs a
    /// case in HasValidSignature, or every upload with it is rejected.
    /// </summary>
    public static readonly string[] AllowedExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp"];

    private readonly ILogger<ImageStore> _logger;

    /// <summary>Ortak gorsel klasoru.</summary>
    public string Folder { get; }

    public ImageStore(ILogger<ImageStore> logger)
    {
        _logger = logger;
        Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MarketPos", "images");
        // Klasor ILK kayitta olusturuluyor (Save icinde Directory.CreateDirectory
        // cagrilir) — ilk acilista bos klasor olusmasin.
    }

    /// <summary>
    /// <paramref name="sourcePath"/> dosyasini <paramref name="productId"/> adiyla
    /// kaydeder ve kaydedilen dosya adini doner ("23.jpg"). Bulunamazsa
    /// <see cref="FileNotFoundException"/>, boyut/uzanti/icerik
    /// tutarsizligi <see cref="InvalidOperationException"/>.
    /// <para>
    /// Icerik kontrolu "magic byte": uzantisi elle degistirilmis dosyalari reddeder.
    /// Sadece imza kontrolu yapilir, tam format dogrulamasi degil.
    /// </para>
    /// </summary>
    public string Save(long productId, string sourcePath)
    {
        // The extension is lowercased, so "23.JPG" is stored as "23.jpg".
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext))
            throw new InvalidOperationException(
                $"Desteklenmeyen dosya turu: {ext}. " +
                $"Kabul edilenler: {string.Join(", ", AllowedExtensions)}");

        var info = new FileInfo(sourcePath);
        if (!info.Exists) throw new FileNotFoundException("Gorsel bulunamadi.", sourcePath);
        // This first size check uses file metadata. The copy loop counts the bytes actually read
        // and enforces the limit again.
        if (info.Length > MaxBytes)
            throw new InvalidOperationException(
                $"Gorsel cok buyuk ({info.Length / 1024 / 1024} MB). " +
                $"En fazla {MaxBytes / 1024 / 1024} MB olmali.");

        // This does nothing if the folder already exists.
        Directory.CreateDirectory(Folder);
        // The name depends only on id and extension, so saving again with the same extension
        // replaces the image, e.g. product 23 gives "23.jpg".
        var fileName = productId.ToString() + ext;
        var dest     = Path.Combine(Folder, fileName);
        // The copy goes to a temp file that is then moved over dest, so a failed copy never leaves
        // a partial image under the final name.
        var tmp      = dest + ".tmp";
        try
        {
            using (var src = File.OpenRead(sourcePath))
            using (var dstStream = File.Create(tmp))
            {
                // Ilk blogu okuyup imzayi kontrol et — tam dosyayi RAM'e almaya gerek yok.
                var buffer = new byte[81920];
                var total  = 0L;
                // An empty file reads 0 bytes, matches no signature and is rejected.
                var read   = src.Read(buffer);
                if (!HasValidSignature(ext, buffer.AsSpan(0, read)))
                    throw new InvalidOperationException(
                        $"Gorsel dosyasi bozuk veya gecersiz: icerik '{ext}' uzantisiyla uyusmuyor.");

                // The block already read for the signature is written in the first pass; each
                // later Read refills the buffer.
                while (read > 0) // ilk okuma imza kontrolu icin yapildi
                {
                    total += read;
                    // The limit is 8,388,608 bytes. Going past it throws, and the catch below
                    // removes the temp file.
                    if (total > MaxBytes)
                        throw new InvalidOperationException(
                            $"Gorsel cok buyuk. En fazla {MaxBytes / 1024 / 1024} MB olmali.");
                    dstStream.Write(buffer, 0, read);
                    read = src.Read(buffer);
                }
            }
            File.Move(tmp, dest, overwrite: true);
        }
        catch
        {
            // Any failure, including signature and size errors, removes the temp file and rethrows
            // the original exception.
            if (File.Exists(tmp)) File.Delete(tmp);
            throw;
        }

        // Uzanti degistiyse eski (farkli uzantili) dosyayi temizle — tek kayit kurali.
        foreach (var other in AllowedExtensions)
        {
            // This runs only after the move succeeded, so a failed save keeps the previous image
            // under whatever extension it had.
            var otherPath = Path.Combine(Folder, productId.ToString() + other);
            if (other != ext && File.Exists(otherPath)) File.Delete(otherPath);
        }
        _logger.LogInformation("Urun gorseli kaydedildi: {File}", fileName);
        return fileName;
    }

    /// <summary>
    /// Dosyanin ilk byte'larinin (magic number), dosya uzantisiyla uyumlu
    /// olup olmadigini kontrol eder. Sadece bu 5 format icin (AllowedExtensions
    /// ile ayni liste).
    /// </summary>
    private static bool HasValidSignature(string extension, ReadOnlySpan<byte> header) => extension switch
    {
        ".png" => header.Length >= 8 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 &&
                  header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A,
        ".jpg" or ".jpeg" => header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF,
        ".bmp"  => header.Length >= 2 && header[0] == 0x42 && header[1] == 0x4D, // "BM"
        ".webp" => header.Length >= 12 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 &&
                   header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50, // "RIFF....WEBP"
        _ => false,
    };

    /// <summary>Urunun tum uzantilardaki gorsel dosyalarini siler (yoksa sessizce gecer).</summary>
    public void Delete(long productId)
    {
        foreach (var ext in AllowedExtensions)
        {
            var path = Path.Combine(Folder, productId.ToString() + ext);
            // Every allowed extension is tried, so an image is removed whatever extension it was
            // saved with. Missing files are skipped.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>Gorsel dosyasini arayuzde gosterilebilmesi icin data URI (<c>data:image/png;base64,...</c>)
    /// olarak verir. Dosya yoksa/uzanti tanidik degilse null.</summary>
    public string? DataUri(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // Path traversal'i engelle: yalnizca basit dosya adi kabul, yol
        // ayiraclari reddedilir.
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(".."))
            return null;
        // The checks above reject names containing a separator or "..", so only bare names like
        // "23.jpg" are combined with Folder.
        var path = Path.Combine(Folder, fileName);
        if (!File.Exists(path)) return null;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // An existing file with an extension not in the list still returns null.
        if (!AllowedExtensions.Contains(ext)) return null;
        var mime = ext switch
        {
            ".png"              => "image/png",
            ".webp"             => "image/webp",
            ".bmp"              => "image/bmp",
            _                   => "image/jpeg", // .jpg/.jpeg
        };
        try
        {
            // The whole file is loaded, and base64 adds about a third, so an 8 MB image becomes
            // roughly 10.7 MB of text.
            var bytes = File.ReadAllBytes(path);
            return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
        catch (IOException ex)
        {
            // Dosya okunamazsa (kilitli/izinsiz/bozuk disk) null doner; log
            // "urun gorseli neden gozukmuyor" sorusuna kok bulmayi kolaylastirir.
            _logger.LogWarning(ex, "Gorsel okunamadi: {File}", fileName);
            return null;
        }
    }
}
