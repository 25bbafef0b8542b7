using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Oturum ve yetki. Kural motoru degil rol esleme: bir kullanicinin isleme yapamaz diye
/// engellenmesi ayri, mudurun onaylayarak gecmesi ayri izinle ele alinir.
/// Her mudur onayi denetim kaydina gider — kim karar verdi kanitlanabilmeli.
/// </summary>
public sealed class SessionService
{
    private readonly UserRepository users;
    private readonly AuditLogRepository audit;
    private readonly SettingsRepository settings;
    private readonly AuthorizationLogRepository authLog;
    private readonly ILogger<SessionService> logger;

    // Giris, kullanici adi girisi ve mudur onayi denemeleri ayri sayaclarda tutulur:
    // ortak sayacta basarisiz onay denemeleri kasanin giris PIN'ini de kilitleyebilirdi.
    private readonly MarketPos.Data.PersistentPinAttemptLimiter _pinLimiter;

    public SessionService(UserRepository users, AuditLogRepository audit, SettingsRepository settings,
        AuthorizationLogRepository authLog, ILogger<SessionService> logger)
    {
        this.users = users;
        this.audit = audit;
        this.settings = settings;
        this.authLog = authLog;
        this.logger = logger;
        _pinLimiter = new MarketPos.Data.PersistentPinAttemptLimiter(settings, 5, 900);
    }

    /// <summary>Oturum acmis kullanici. null → kullanici tanimlanmamis veya henuz giris yapilmamis oturum.</summary>
    public AppUser? CurrentUser { get; private set; }

    public bool IsSignedIn => CurrentUser != null;

    /// <summary>Sistemde kullanici kaydi varsa kasadan once giris istenir; yoksa ilk kurulumda acilis serbest kalir.</summary>
    public bool RequiresSignIn => users.Count() > 0;

    public int SignInLockedForSeconds => _pinLimiter.SecondsLocked("sec.pin_fail.signin");

    /// <summary>PIN ile giris. Sayac kilitliyse ya da PIN yanlissa false doner.</summary>
    public bool SignIn(string pin)
    {
        MarketPos.Domain.AppUser? user = null;
        var allowed = _pinLimiter.Attempt(
            "sec.pin_fail.signin",
            () => { user = users.Authenticate(pin); return user != null; });
        if (!allowed)
        {
            logger.LogWarning("Basarisiz giris denemesi (kilitli ya da yanlis PIN)");
            return false;
        }

        CurrentUser = user;
        audit.Write("oturum.acildi", settings.TerminalId(), userName: user.Name, userId: user.Id);
        logger.LogInformation("Oturum acildi: {User} ({Role})", user.Name, user.Role);
        return true;
    }

    /// <summary>Kullanici adi ve sifre ile giris; PIN girisinden ayri bir deneme sayaci kullanir.</summary>

    public bool SignInWithPassword(string username, string password)
    {
        MarketPos.Domain.AppUser? user = null;
        var allowed = _pinLimiter.Attempt(
            "sec.pin_fail.hesap",
            () => { user = users.AuthenticateByUsername(username, password); return user != null; });
        if (!allowed)
        {
            logger.LogWarning("Basarisiz kullanici adi girisi (kilitli ya da yanlis sifre)");
            return false;
        }

        CurrentUser = user;
        audit.Write("oturum.acildi", settings.TerminalId(), userName: user.Name, userId: user.Id,
            note: "kullanici adi ile");
        logger.LogInformation("Oturum acildi: {User} ({Role})", user.Name, user.Role);
        return true;
    }

    public void SignOut()
    {
        if (CurrentUser != null)
        {
            audit.Write("oturum.kapandi", settings.TerminalId(), userName: CurrentUser.Name,
                userId: CurrentUser.Id);
        }
        CurrentUser = null;
    }

    /// <summary>
    /// Aktif kullanicinin izni. Kullanici tanimlanmamis serbest kurulum modunda her sey izinlidir.
    /// </summary>
    public bool Can(string permission) => CurrentUser != null ? CurrentUser.Can(permission) : !RequiresSignIn;

    /// <summary>
    /// Kisiti PIN'i olan ust yetkili kisiyle — PIN'in sahibinin KENDI izniyle — gecirir.
    /// Onaylayanin adi ve hangi kullanici adina yapildigi denetim kaydina yazilir.
    /// Onay denemeleri giris PIN'inden ayri bir sayacta tutulur.
    /// </summary>

    public bool ManagerOverride(string pin, string permission, string? context = null)
    {
        MarketPos.Domain.AppUser? approver = null;
        var allowed = _pinLimiter.Attempt(
            "sec.pin_fail.override",
            () => { approver = users.Authenticate(pin); return approver != null && approver.Can(permission); });
        if (!allowed)
        {
            logger.LogWarning("Gecersiz mudur onayi denemesi (kilitli ya da yanlis PIN/yetki). Eylem: {Permission}", permission);
            return false;
        }
        audit.Write("kisit.gecersiz_kil", settings.TerminalId(),
            userName: approver!.Name, userId: approver.Id,
            newValue: Permissions.Describe(permission),
            note: context == null ? (CurrentUser?.Name ?? "kasiyer") + " adina onaylandi"
                : (CurrentUser?.Name ?? "kasiyer") + " adina onaylandi - " + context);
        authLog.Write(CurrentUser?.Id, approver.Id, permission, context);
        logger.LogInformation("Mudur onayi: {Approver} -> {Permission}", approver.Name, permission);
        return true;
    }

    public string? CurrentUserName => CurrentUser?.Name;

    public long? CurrentUserId => CurrentUser?.Id;
}
