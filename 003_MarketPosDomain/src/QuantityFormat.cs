namespace MarketPos.Domain;

internal static class ScaledNumber
{
    internal static long Pow10(int n)
    {
        long p = 1;
        for (int i = 0; i < n; i++) p *= 10;
        return p;
    }
}
