namespace MarketPos.Services;

/// <summary>Bir senkron turunun sonucu: cekilen ve yeni siparis sayisi, gonderilen stok satiri, hata metni.</summary>
public sealed record SyncOutcome(int OrdersFetched, int OrdersNew, int StockSent, string? Error);
