/*
 * Renders a line of text into a black-and-white LabelRaster at thermal printer density. Render
 * measures the string on a throwaway 1x1 bitmap, draws it without smoothing onto a white bitmap of
 * exactly that size, and passes it to ToRaster. The logo loader also uses ToRaster to threshold
 * its scaled images.
 */
using System.Drawing;
using System.Drawing.Text;
using MarketPos.Hardware.Printing;

namespace MarketPos.App.Printing;

/// <summary>Metni GDI+ ile termal yazici cozunurlugunde (203 dpi) tek renkli matrise cizer.</summary>
public sealed class GdiLabelTextRenderer : ILabelTextRenderer
{
    /// <summary>Termal etiket/fis yazicilarinin nokta yogunlugu (8 nokta/mm).</summary>
    internal const float Dpi = 203f;

    public LabelRaster Render(string text, double fontSizePt, bool bold)
    {
        using var font = new Font("Arial", (float)fontSizePt, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        SizeF size;
        // Both bitmaps get the same 203 dpi, so the point-sized font measures and draws at the
        // same dot size. For example, 10 pt is 10/72 inch, which is about 28 dots.
        using (var olcu = new Bitmap(1, 1))
        {
            olcu.SetResolution(Dpi, Dpi);
            using var g = Graphics.FromImage(olcu);
            size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        }

        // Empty text measures zero wide, and a zero-sized Bitmap cannot be created, so each side
        // is at least one dot. Sizes round up so a last partial dot is not cut off.
        using var bitmap = new Bitmap(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)));
        bitmap.SetResolution(Dpi, Dpi);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            // Single-bit grid fitting turns off antialiasing, so drawn pixels are already pure
            // black or white before thresholding.
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            g.DrawString(text, font, Brushes.Black, 0, 0, StringFormat.GenericTypographic);
        }
        return ToRaster(bitmap);
    }

    /// <summary>Koyu (ve saydam olmayan) noktalar siyah olur.</summary>
    internal static LabelRaster ToRaster(Bitmap bitmap)
    {
        var raster = new LabelRaster(bitmap.Width, bitmap.Height);
        for (int y = 0; y < bitmap.Height; y++)
        {
            for (int x = 0; x < bitmap.Width; x++)
            {
                Color c = bitmap.GetPixel(x, y);
                // The weights sum to 1000, giving a brightness from 0 to 255. Pure red gives
                // 255*299/1000 = 76, which is below 128, so an opaque red pixel prints black. Any
                // pixel with alpha under 128 stays white whatever its colour.
                raster[x, y] = c.A >= 128 && (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;
            }
        }
        return raster;
    }
}
