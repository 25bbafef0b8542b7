namespace MarketPos.Hardware.Printing;

/// <summary>
/// Baskıyı işletim sistemi baskı kuyruğuna gönderir.
/// </summary>
public interface ILabelSpooler
{
    /// <param name="raster">Baskı matrisi (<see cref="ILabelTextRenderer"/> üretir).</param>
    /// <param name="printerName">Hedef yazıcı kuyruk adı.</param>
    /// <param name="documentName">Spool dokümanı adı.</param>
    void Spool(LabelRaster raster, string printerName, string documentName);
}
