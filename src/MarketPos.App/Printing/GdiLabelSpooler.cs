using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using MarketPos.Hardware.Printing;

namespace MarketPos.App.Printing;

/// <summary>Matrisi Windows baski kuyruguna (System.Drawing.Printing) gonderir.</summary>
public sealed class GdiLabelSpooler : ILabelSpooler
{
    public void Spool(LabelRaster raster, string printerName, string documentName)
    {
        using var bitmap = new Bitmap(raster.Width, raster.Height);
        bitmap.SetResolution(GdiLabelTextRenderer.Dpi, GdiLabelTextRenderer.Dpi);
        for (int y = 0; y < raster.Height; y++)
        {
            for (int x = 0; x < raster.Width; x++)
                bitmap.SetPixel(x, y, raster[x, y] ? Color.Black : Color.White);
        }

        using var document = new PrintDocument
        {
            DocumentName = documentName,
            PrintController = new StandardPrintController(),
        };
        document.PrinterSettings.PrinterName = printerName;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException("Yazici bulunamadi: " + printerName);
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            e.Graphics!.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(bitmap, 0, 0);
            e.HasMorePages = false;
        };
        document.Print();
    }
}
