namespace MarketPos.Domain;

/// <summary>Bir gunluk calisma: toplam sure, ara, calisilan sure (dakika) ve gunluk 11 saat siniri asildi mi.</summary>
public sealed record WorkDay(int TotalMinutes, int BreakMinutes, int WorkedMinutes, bool ExceedsDailyLimit);
