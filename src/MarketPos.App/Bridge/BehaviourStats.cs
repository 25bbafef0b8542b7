namespace MarketPos.App.Bridge;

/// <summary>
/// Kasiyerler arasi kiyas ("denetim.kasiyer"): izlenen eylemlerin (iptal, indirim, iade...)
/// 100 fise dusen sayisi, ayni eylemin diger kasiyerlerdeki oranıyla karsilastirilir.
/// En az <see cref="MinSales"/> fis kesen kasiyerler kiyaslanir; takim oraninin
/// <see cref="FlagRatio"/> katini gecen oran isaretlenir.
/// </summary>
public static class BehaviourStats
{
    public const int MinSales = 20;
    public const double FlagRatio = 2.0;

    public sealed record Row(string User, string Action, int Count, int SaleCount,
        double Rate, double PeerRate, double Score, bool Flagged);

    public static List<Row> Compare(
        IReadOnlyDictionary<string, int> salesByUser,
        IEnumerable<(string User, string Action, int Count)> actionCounts)
    {
        var counts = actionCounts.ToList();
        // Only users with at least MinSales sales serve as peers or can be flagged.
        var eligible = salesByUser.Where(x => x.Value >= MinSales).Select(x => x.Key).ToHashSet();
        var rows = new List<Row>();
        foreach (var (user, action, count) in counts)
        {
            var sales = salesByUser.GetValueOrDefault(user);
            // Rate is actions per 100 sales. For example, 6 voids over 40 sales gives 15.0; a user
            // with no sales gets 0.
            var rate = sales > 0 ? 100.0 * count / sales : 0;
            // Peers exclude the user. Their counts and sales are pooled: 4 voids over 80 peer
            // sales gives 5.0. A user rate of 15.0 then scores 3.0, which is at least FlagRatio,
            // so the row is flagged.
            var peers = eligible.Where(peer => peer != user).ToList();
            var peerSales = peers.Sum(peer => salesByUser[peer]);
            var peerCount = counts.Where(row => row.Action == action && peers.Contains(row.User)).Sum(row => row.Count);
            var peerRate = peerSales > 0 ? 100.0 * peerCount / peerSales : 0;
            var score = peerRate > 0 ? rate / peerRate : 0;
            // Ineligible users get a row but are never flagged. When peers have a zero rate, any
            // nonzero rate is flagged even though its score is 0.
            var flagged = eligible.Contains(user) && peers.Count > 0
                && (peerRate > 0 ? score >= FlagRatio : rate > 0);
            // Rounding applies only to the returned values; the flag is decided on unrounded
            // numbers.
            rows.Add(new Row(user, action, count, sales, Math.Round(rate, 1), Math.Round(peerRate, 1),
                Math.Round(score, 2), flagged));
        }
        // Flagged rows come first, then the highest score.
        return rows.OrderByDescending(row => row.Flagged).ThenByDescending(row => row.Score).ToList();
    }
}
