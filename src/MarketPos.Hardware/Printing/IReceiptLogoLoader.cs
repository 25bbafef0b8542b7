namespace MarketPos.Hardware.Printing;

/// <summary>Fiş logosunu yükleyen soyutlama.</summary>
public interface IReceiptLogoLoader
{
    /// <param name="filePath">Logo dosyasının yolu.</param>
    /// <param name="maxWidthPx">Azami genişlik (piksel).</param>
    /// <returns>Logonun baskı matrisi.</returns>
    LabelRaster? Load(string filePath, int maxWidthPx);
}
