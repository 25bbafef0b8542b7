namespace MarketPos.Hardware.Printing;

/// <summary>
/// Tek renkli baski matrisi. Satirlar <see cref="Stride"/> baytliktir, her bayt 8 nokta tasir
/// (en anlamli bit soldaki nokta), 1 = siyah. Bu duzen ESC/POS <c>GS v 0</c> ile aynidir.
/// </summary>
public sealed class LabelRaster
{
    /// <summary>
    /// A new buffer is all zero, that is all white.
    /// </summary>
    public LabelRaster(int width, int height)
        : this(width, height, new byte[(width + 7) / 8 * height])
    {
    }

    public LabelRaster(int width, int height, byte[] bits)
    {
        // The buffer must be exactly Stride × Height bytes, with rows padded to whole bytes: width
        // 190 needs 24 bytes per row.
        if (bits.Length != (width + 7) / 8 * height)
            throw new ArgumentException("Nokta verisi boyutla uyusmuyor.", nameof(bits));
        Width = width;
        Height = height;
        Bits = bits;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride => (Width + 7) / 8;
    public byte[] Bits { get; }

    public bool this[int x, int y]
    {
        // Bit 7 is the leftmost dot: x = 10 falls in byte 1 of the row, mask 0x20.
        get => (Bits[y * Stride + x / 8] & (0x80 >> (x % 8))) != 0;
        set
        {
            if (value) Bits[y * Stride + x / 8] |= (byte)(0x80 >> (x % 8));
            else Bits[y * Stride + x / 8] &= (byte)~(0x80 >> (x % 8));
        }
    }
}

/// <summary>Uretilen etiket: yaziciya gidecek matris ve onizleme/arsiv icin PDF'i.</summary>
public sealed record LabelPrintArtifact(LabelRaster Raster, byte[] Pdf);

/// <summary>Etiket sablonu cizilemedi (ornegin ogeler kagida sigmiyor).</summary>
public sealed class LabelTemplateRenderException(string message) : Exception(message);
