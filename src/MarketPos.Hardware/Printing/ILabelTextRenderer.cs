namespace MarketPos.Hardware.Printing;

/// <summary>Metni baskı matrisine çizer.</summary>
public interface ILabelTextRenderer
{
    /// <param name="text">Çizilecek metin.</param>
    /// <param name="fontSizePt">Pt cinsinden yazı tipi boyutu (örn. 14).</param>
    /// <param name="bold">Kalın mı.</param>
    /// <returns>Metnin baskı matrisi.</returns>
    LabelRaster Render(string text, double fontSizePt, bool bold);
}
