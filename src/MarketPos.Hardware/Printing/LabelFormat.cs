namespace MarketPos.Hardware.Printing;

/// <summary>Etiket baskı biçimi.</summary>
public enum LabelFormat
{
    /// <summary>Raf etiketi: fiyat + kısa ad + barkod.</summary>
    Shelf,
    /// <summary>Poster etiketi: büyük fiyat + ürün adı + opsiyonel logo.</summary>
    Poster,
    /// <summary>Barkod etiketi: yalnız büyük barkod.</summary>
    Barcode
}
