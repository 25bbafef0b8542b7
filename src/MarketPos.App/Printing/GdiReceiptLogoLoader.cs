using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using MarketPos.Hardware.Printing;

namespace MarketPos.App.Printing;

/// <summary>
/// Fis logosunu GDI+ ile okur, kagit genisligine sigacak sekilde kucultur ve tek renkli matrise
/// cevirir. Dosya yoksa, 5 MB'tan buyukse, 8 milyon pikselden cok ise ya da okunamiyorsa null.
/// </summary>
public sealed class GdiReceiptLogoLoader : IReceiptLogoLoader
{
    private const long MaxBytes = 5L * 1024 * 1024;
    private const long MaxPixels = 8_000_000;

    public LabelRaster? Load(string filePath, int maxWidthPx)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;
            var info = new FileInfo(filePath);
            if (!info.Exists || info.Length > MaxBytes)
                return null;

            using var image = Image.FromFile(filePath);
            if ((long)image.Width * image.Height > MaxPixels)
                return null;

            int width = Math.Min(image.Width, maxWidthPx);
            int height = Math.Max(1, (int)Math.Round((double)image.Height * width / image.Width));
            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, width, height);
            }
            return GdiLabelTextRenderer.ToRaster(bitmap);
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ArgumentException or IOException or ExternalException)
        {
            // GDI+ bozuk/desteklenmeyen bicimde OutOfMemoryException ya da ArgumentException atar.
            return null;
        }
    }
}
