using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Where the customer-screen advertising images are kept — in %LOCALAPPDATA%, not beside
/// the server — and the checks a file has to pass before it is accepted.
/// </summary>
public sealed class CustomerScreenAdStore
{
    /// <summary>The same set ImageStore accepts.</summary>
    public static readonly string[] AllowedExtensions = ImageStore.AllowedExtensions;

    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes; a file of exactly this size is accepted, since both checks
    /// use "&gt;".
    /// </summary>
    public const long MaxBytes = 8L * 1024 * 1024;

    private readonly ILogger<CustomerScreenAdStore> _log;

    public CustomerScreenAdStore(ILogger<CustomerScreenAdStore> logger, string? rootOverride = null)
    {
        _log = logger;
        // An override replaces the whole path, including the MarketPos subfolders.
        Folder = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MarketPos", "customer-screen-ads");
    }

    public string Folder { get; }

    /// <summary>
    /// Copy a file in and return its stored name.
    ///
    /// The name is fresh and the old one is never reused.
    /// </summary>
    public string Add(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext))
        {
            throw new InvalidOperationException(
                $"Desteklenmeyen dosya turu: {ext}. Kabul edilenler: {string.Join(", ", AllowedExtensions)}");
        }

        // The size is known before a byte is copied — say so then.
        var info = new FileInfo(sourcePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Gorsel bulunamadi.", sourcePath);
        }
        if (info.Length > MaxBytes)
        {
            throw new InvalidOperationException(
                $"Gorsel cok buyuk ({info.Length / 1024 / 1024} MB). En fazla {MaxBytes / 1024 / 1024} MB olmali.");
        }

        Directory.CreateDirectory(Folder);
        // A fresh GUID in "N" form, 32 hex digits with no dashes, so the name never collides with
        // an earlier one.
        var name = Guid.NewGuid().ToString("N") + ext;
        var dest = Path.Combine(Folder, name);
        // Writing under a temporary name and moving at the end means a half-copied file never
        // appears under its final name.
        var temp = dest + ".tmp";
        try
        {
            // Count by what is actually written — a file can grow between the stat and
            // the copy, and the cap has to hold for what lands, not for what was stat'ed.
            using (var input = File.OpenRead(sourcePath))
            using (var output = File.Create(temp))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    copied += read;
                    // The check comes before the write, so the temp file never holds more than
                    // MaxBytes.
                    if (copied > MaxBytes)
                    {
                        throw new InvalidOperationException(
                            $"Gorsel cok buyuk. En fazla {MaxBytes / 1024 / 1024} MB olmali.");
                    }
                    output.Write(buffer, 0, read);
                }
            }
            File.Move(temp, dest);
        }
        catch
        {
            // Any failure, including the size cap, removes the partial temp file before
            // rethrowing.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            throw;
        }

        _log.LogInformation("Musteri ekrani gorseli kaydedildi: {File}", name);
        return name;
    }

    public void Delete(string fileName)
    {
        // Blank, path-like and unknown names are all ignored without an error.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }
        // It must be one file in this folder, not a path.
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(".."))
        {
            return;
        }
        var path = Path.Combine(Folder, fileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
