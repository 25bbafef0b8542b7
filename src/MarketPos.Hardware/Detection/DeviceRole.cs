namespace MarketPos.Hardware.Detection;

/// <summary>Algılanan aygıtın rolü (terazi, fiş yazıcısı vb.).</summary>
public enum DeviceRole
{
    /// <summary>
    /// This is the first member, so default-initialised roles read as Unknown.
    /// </summary>
    Unknown,
    Scale,
    ReceiptPrinter,
    LabelPrinter,
    BarcodeScanner,
    CustomerDisplay,
    SerialBridge,
    FiscalDevice
}
