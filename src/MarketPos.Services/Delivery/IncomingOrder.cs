namespace MarketPos.Services;

/// <summary>Platformdan gelen siparis; satirlari <c>DeliveryRepository.Upsert</c> bicimindedir.</summary>
public sealed record IncomingOrder(
    string ExternalNo,
    string? CustomerName,
    string? CustomerNote,
    DateTime? OrderedAt,
    string RawJson,
    IReadOnlyList<(string? Code, string Name, long QuantityMilli, long UnitPriceCents)> Lines);
