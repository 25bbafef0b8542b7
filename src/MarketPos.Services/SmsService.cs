using System.Net.Http;
using System.Text.RegularExpressions;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Services;

/// <summary>Gondermeden once — "ne kadar mesaj, ne tutar" kasiyer gorur, dogru bilerek onaylar.</summary>
/// <param name="Recipients">Gonderilecek alicilar — once kuyruga yazilip partide sunucuya gonderilir.</param>
/// <param name="Skipped">Atlanan alicilar ve nedeni (izin yok, cep no yok, bos mesaj)</param>
/// <param name="PartCount">Toplam SMS parca sayisi — fiyat buna gore hesaplanir</param>
/// <param name="AllGsm7">Tum mesajlar GSM7 mi (degilse parca basi daha az karakter, tutar artar)</param>
public sealed record SmsPreview(IReadOnlyList<SmsRecipient> Recipients, IReadOnlyList<string> Skipped,
    int PartCount, bool AllGsm7);

/// <summary>Bir SMS alicisi, gonderilecek icerikle birlikte.</summary>
public sealed record SmsRecipient(long? CustomerId, string Name, string Phone, string Body);

/// <summary>
/// Cari kitle mesajlasmasi: borc hatirlatma ve serbest icerik. NetGSM HTTP API'si —
/// kimlik bilgileri ayarda, gonderimler kalici kuyruktan.
/// </summary>
public sealed partial class SmsService
{
    private readonly SmsRepository repository;
    private readonly SettingsRepository settings;

    /// <summary>Borc hatirlatma iletisi</summary>
    public const string KindDebt = "borc";

    /// <summary>Kampanya / pazarlama iletisi — yalnizca tanitim izni olan alicilara gider</summary>
    public const string KindPromo = "tanitim";
    public const string KeyProvider = "sms.saglayici";
    public const string KeyUrl = "sms.url";
    public const string KeyUser = "sms.kullanici";
    public const string KeyPassword = "sms.sifre";
    public const string KeyHeader = "sms.baslik";
    public const string KeySuccessCodes = "sms.basari_kodlari";
    public const string NetgsmUrl = "https://api.netgsm.com.tr/sms/send/get";

    public SmsService(SmsRepository repository, SettingsRepository settings)
    {
        this.repository = repository;
        this.settings = settings;
    }

    /// <summary>NetGSM govdesinin basindaki hata kodunun kasiyere anlamli karsiligi;
    /// bilinmeyen kodda govde oldugu gibi doner</summary>
    public static string? DescribeNetgsmError(string body)
    {
        var code = new string(body.Trim().TakeWhile(char.IsAsciiDigit).ToArray());
        var describe = code switch
        {
            "20" => "Mesaj metni sorunlu ya da karakter sayısı aşıldı",
            "30" => "Kullanıcı adı/şifre yanlış, API erişimi yok ya da IP kısıtı var",
            "40" => "Mesaj başlığı Netgsm'de ONAYLI DEĞİL",
            "50" => "İYS kontrolü: alıcı İYS'de kayıtlı değil ya da ret vermiş",
            "51" => "İYS marka bilgisi eksik",
            "70" => "Gönderilen parametreler hatalı",
            "80" => "Gönderim sınırı aşıldı",
            "85" => "Aynı numaraya çok sık gönderim (dakikada 20 sınırı)",
            _ => null,
        };
        return describe is null ? body.Trim() : code + " — " + describe;
    }

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(settings.Get(KeyUrl))
        && !string.IsNullOrWhiteSpace(settings.Get(KeyUser))
        && !string.IsNullOrWhiteSpace(settings.Get(KeyPassword))
        && !string.IsNullOrWhiteSpace(settings.Get(KeyHeader));

    /// <summary>Govde basari kodlarindan biriyle basliyor ve kodun hemen ardindan rakam gelmiyorsa
    /// gonderim basarili sayilir</summary>
    public static bool IsSuccess(string body, IEnumerable<string>? successCodes = null)
    {
        var trimmed = body.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        foreach (var code in successCodes ?? DefaultSuccessCodes)
        {
            var pattern = code.Trim();
            if (pattern.Length == 0 || !trimmed.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Kod 00 iken "004..." gibi uzunca bir sayi basarili sayilmamali
            if (trimmed.Length <= pattern.Length || !char.IsAsciiDigit(trimmed[pattern.Length]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Liste + mesaj sablonu hesaplanir, ekranda gosterilmeden once (asla bilmeden mesaj
    /// gonderilmez — her SMS'in bir bedeli var).
    /// Borc hatirlatmasi borcu olanlara ya da tanitim izni olanlara; kampanya yalnizca tanitim
    /// izni olanlara gider.
    /// </summary>
    public SmsPreview Preview(IReadOnlyList<(long? CustomerId, string Name, string? Phone, long BalanceCents, bool PromoConsent)> people,
        string template, string kind, string? storeName)
    {
        var recipients = new List<SmsRecipient>();
        var skipped = new List<string>();
        foreach (var (customerId, name, phone, balance, consent) in people)
        {
            if (kind == KindPromo && !consent)
            {
                skipped.Add($"{name}: tanitim izni yok");
                continue;
            }

            if (kind == KindDebt && balance <= 0 && !consent)
            {
                skipped.Add($"{name}: borcu yok (izinsiz tanitim olurdu)");
                continue;
            }

            var normalized = SmsText.NormalizePhone(phone);
            if (normalized == null)
            {
                skipped.Add($"{name}: gecerli cep numarasi yok");
                continue;
            }

            var body = Render(template, name, balance, storeName);
            if (string.IsNullOrWhiteSpace(body))
            {
                skipped.Add($"{name}: mesaj bos");
                continue;
            }

            recipients.Add(new SmsRecipient(customerId, name, normalized, body));
        }

        var parts = recipients.Sum(r => SmsText.PartCount(r.Body));
        var allGsm = recipients.All(r => SmsText.IsGsm7(r.Body));
        return new SmsPreview(recipients, skipped, parts, allGsm);
    }

    /// <summary>{ad} — alici adi; {borc} — bakiyenin mutlak degeri; {magaza} — magaza adi</summary>
    public static string Render(string template, string name, long balanceCents, string? storeName)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ad"] = name,
            ["borc"] = Money.Format(Math.Abs(balanceCents)),
            ["magaza"] = storeName ?? string.Empty
        };

        return TokenPattern().Replace(template, match =>
            values.TryGetValue(match.Groups["ad"].Value, out var value) ? value : match.Value).Trim();
    }

    /// <summary>Sablon simgesi: kucuk harf ve alt cizgiden olusan {ad} bicimi.</summary>
    [GeneratedRegex(@"\{(?<ad>[a-z_]+)\}")]
    private static partial Regex TokenPattern();

    /// <summary>Onaydan sonra cagrilir — alicilar once kuyruga yazilir, asil gonderim arka planda
    /// (<see cref="SendAsync"/>); 200 kisilik toplu bir mesaj UI icinde teker teker gitmek zorunda kalmaz.</summary>
    public string Queue(SmsPreview preview, string kind, long? userId, string? userName)
    {
        return repository.Queue(
            preview.Recipients.Select(r => (r.CustomerId, r.Phone, r.Body)).ToList(),
            kind, userId, userName);
    }

    /// <summary>
    /// Bekleyen SMS'leri saglayiciya gonderir — <paramref name="batchId"/> verilirse yalnizca o parti,
    /// verilmezse sira bekleyen her sey.
    /// HTTP 200 donse de govde saglayici hatasi olabilir; basari <see cref="IsSuccess"/> ile denetlenir.
    /// </summary>
    public async Task<(int Sent, int Failed)> SendAsync(string? batchId, HttpClient http, CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("SMS saglayici ayarlari eksik.");
        }

        var url = settings.Get(KeyUrl)!;
        var user = settings.Get(KeyUser)!;
        var password = settings.Get(KeyPassword) ?? string.Empty;
        var header = settings.Get(KeyHeader)!;
        var successCodes = (settings.Get(KeySuccessCodes) ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (successCodes.Length == 0)
        {
            successCodes = DefaultSuccessCodes;
        }

        int sent = 0, failed = 0;
        foreach (var message in repository.Pending(batchId))
        {
            ct.ThrowIfCancellationRequested();
            // Atomik sahiplenme — ayni mesaji iki gonderici birden gondermesin
            if (!repository.Claim(message.Id))
            {
                continue;
            }

            try
            {
                var query = new Dictionary<string, string>
                {
                    ["usercode"] = user,
                    ["password"] = password,
                    ["gsmno"] = message.Phone,
                    ["message"] = message.Body,
                    ["msgheader"] = header,
                    ["dil"] = "TR",
                    // Tanitim iletilerinde 12, digerlerinde 11
                    ["filter"] = message.Kind == KindPromo ? "12" : "11"
                };
                string uri = url + (url.Contains('?') ? "&" : "?") + string.Join("&",
                    query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));

                using var response = await http.GetAsync(uri, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {Truncate(body)}");
                }

                if (!IsSuccess(body, successCodes))
                {
                    throw new InvalidOperationException("Saglayici hatasi: " + Truncate(DescribeNetgsmError(body)!));
                }

                repository.MarkSent(message.Id);
                sent++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Iptal hata olarak isaretlenmez, yukari iletilir
                throw;
            }
            catch (Exception ex)
            {
                repository.MarkFailed(message.Id, Truncate(ex.Message));
                failed++;
            }
        }

        return (sent, failed);
    }

    private static readonly string[] DefaultSuccessCodes = ["00", "01", "02"];

    private static string Truncate(string text) => text.Length > 200 ? text[..200] : text;
}
