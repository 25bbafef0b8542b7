namespace MarketPos.Domain;

/// <summary>Otomatik fiyat listesi seçimi.</summary>
public static class PriceListEngine
{
    /// <summary>
    /// Şu anki yerel saatte geçerli aktif listelerden Id'si en küçük olanı döner; yoksa null.
    /// </summary>
    public static long? AutomaticId(IReadOnlyList<PriceList> lists, DateTime localNow) =>
        lists
            .Where(l => l.IsActive && l.HappyHourActiveNow(localNow))
            .OrderBy(l => l.Id)
            .Select(l => (long?)l.Id)
            .FirstOrDefault();
}
