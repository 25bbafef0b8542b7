// Stand-in for the NetGSM SMS provider: the HTTP GET that SmsService.SendAsync sends to the `sms.url` setting
// (usercode, password, gsmno, message, msgheader, dil, filter). It checks the account, the approved sender header
// and the number as the provider does, answers with NetGSM's body codes ("00 <job id>" on success; 30 wrong
// account, 40 header not approved, 20 empty message, 70 bad parameters) and keeps the messages it accepted.
namespace MarketPos.Stubs;

public sealed record AcceptedSms(string Number, string Message, string Header, string Filter);

public sealed class SmsProviderStub : IDisposable
{
    private readonly LoopbackHttpServer _server;
    private int _jobId = 100000;

    public SmsProviderStub(string userCode, string password, string approvedHeader)
    {
        _server = new LoopbackHttpServer(request =>
        {
            var q = request.Query;
            if (request.Method != "GET" || q["usercode"] != userCode || q["password"] != password)
                return (200, "30");
            if (q["msgheader"] != approvedHeader)
                return (200, "40");
            var number = q["gsmno"] ?? "";
            if (number.Length != 12 || !number.StartsWith("905", StringComparison.Ordinal) || !number.All(char.IsAsciiDigit)
                || q["filter"] is not ("11" or "12"))
                return (200, "70");
            if (string.IsNullOrEmpty(q["message"]))
                return (200, "20");
            Accepted.Add(new AcceptedSms(number, q["message"]!, q["msgheader"]!, q["filter"]!));
            return (200, "00 " + ++_jobId);
        });
    }

    public string Url => _server.BaseUrl + "sms/send/get";

    public List<AcceptedSms> Accepted { get; } = new();

    public void Dispose() => _server.Dispose();
}
