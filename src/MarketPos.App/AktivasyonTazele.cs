/*
 * Extends a stored activation by posting its token to a server. On a success status, the record is
 * rewritten with a fresh 30-day end time. DeneAsync reads the record with Aktivasyon.Oku, checks
 * DenenmeliMi, calls SorAsync and saves any result with Aktivasyon.Yaz. Any exception, including a
 * timeout or network failure, is swallowed, so the stored record stays unchanged.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MarketPos.App;

/// <summary>
/// Kayıttaki token ile sunucudan doğrulama ister; başarılı olursa aktivasyonun bitiş tarihini uzatır.
/// </summary>
internal static class AktivasyonTazele
{
    internal static readonly TimeSpan Aralik = TimeSpan.FromDays(1);
    internal static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(8);

    private const string Yol = "/api/desktop/v1/dogrula.php";

    internal static bool DenenmeliMi(Aktivasyon.Kayit? kayit, DateTimeOffset simdi)
    {
        if (kayit is null)
            return false;
        if (string.IsNullOrWhiteSpace(kayit.Token))
            return false;
        var kalan = kayit.BitisUtc - simdi;
        if (kalan <= TimeSpan.Zero)
            return false;
        // A refresh is attempted only after at least one day of the period has passed, since the
        // limit is 30 − 1 = 29 days. With 29.5 days left nothing is sent; with 28 days left the
        // request goes out.
        return kalan <= Aktivasyon.Sure - Aralik;
    }

    /// <summary>
    /// The new end is counted from the check time, not from the old end, so remaining days do not
    /// accumulate across refreshes.
    /// </summary>
    internal static Aktivasyon.Kayit Tazelenmis(Aktivasyon.Kayit kayit, DateTimeOffset simdi) =>
        kayit with { BitisUtc = simdi + Aktivasyon.Sure };

    internal static async Task<Aktivasyon.Kayit?> SorAsync(
        HttpClient http, string? sunucu, Aktivasyon.Kayit kayit,
        DateTimeOffset simdi, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sunucu))
            sunucu = "https://market.example";

        // Cancels when either the caller's token fires or the 8-second limit expires.
        using var kaynak = CancellationTokenSource.CreateLinkedTokenSource(ct);
        kaynak.CancelAfter(ZamanAsimi);
        using var istek = new HttpRequestMessage(HttpMethod.Post, sunucu.TrimEnd('/') + Yol);
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", kayit.Token);
        istek.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var cevap = await http.SendAsync(istek, kaynak.Token).ConfigureAwait(false);
        // Only the status code decides the outcome; the response body is never read.
        return cevap.IsSuccessStatusCode ? Tazelenmis(kayit, simdi) : null;
    }

    internal static async Task DeneAsync(
        HttpClient http, string? sunucu, CancellationToken ct = default)
    {
        try
        {
            var simdi = DateTimeOffset.UtcNow;
            var kayit = Aktivasyon.Oku();
            if (!DenenmeliMi(kayit, simdi))
                return;
            // The null-forgiving operator holds because DenenmeliMi returns false for a null
            // record.
            var guncel = await SorAsync(http, sunucu, kayit!, simdi, ct).ConfigureAwait(false);
            if (guncel is not null)
                Aktivasyon.Yaz(guncel);
        }
        catch
        {
        }
    }
}
