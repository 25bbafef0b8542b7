/*
 * Drives staff, sign-in, payroll, attendance, staff documents, store team, store and headquarters
 * jobs through the bridge, plus the work-time, leave and PIN-limiter rules behind them. Every test
 * except the leave-entitlement one starts from Chain, which creates three staff members and two
 * stores, binds the terminal to the first store and leaves the headquarters manager signed in.
 * Staff and store ids follow insertion order, and the tests rely on those ids. SignInAs switches
 * users, and Names pulls one string field from each row of a result. The rule tests also call
 * WorkTime, LeaveBalance and PersistentPinAttemptLimiter directly and set expected values against
 * them.
 */
using System.Text.Json;
using MarketPos.Data;
using MarketPos.Domain;

namespace MarketPos.Tests;

/// <summary>Jobs (sign-in, staff, payroll, attendance, documents, store team, stores, HQ) through the bridge.</summary>
public class JobsStaffTests
{
    // ---------- setup: HQ manager (1, PIN 1111), store manager Ali (2, 3333), cashier Ayse (3, 2222);
    // stores M01 (Ege, this terminal) and M02 (Marmara). Signed in as HQ.

    private static async Task<BridgeHost> Chain()
    {
        var host = new BridgeHost();
        // The headquarters manager is added before any sign-in, which makes it staff id 1; the
        // other two become ids 2 and 3.
        await host.Ok("personel.ekle", new { ad = "Merkez Mudur", pin = "1111", yonetici = true, kullaniciAdi = "merkez", kapsam = "merkez" });
        await host.Ok("oturum.ac", new { pin = "1111" });
        await host.Ok("personel.ekle", new { ad = "Ali Mudur", pin = "3333", yonetici = true, kapsam = "magaza" });
        await host.Ok("personel.ekle", new { ad = "Ayse Kasiyer", pin = "2222", kullaniciAdi = "ayse", yetkiler = new[] { "iade" } });
        await host.Ok("magaza.kaydet", new { kod = "M01", ad = "Kordon", bolge = "Ege", sehir = "Izmir" });
        await host.Ok("magaza.kaydet", new { kod = "M02", ad = "Kadikoy", bolge = "Marmara", sehir = "Istanbul" });
        // The store password is set before binding, because binding to a store without a password
        // is refused.
        await host.Ok("merkez.magazaSifre", new { magazaId = 1, sifre = "kordon1" });
        await host.Ok("magaza.terminalBagla", new { kod = "M01", sifre = "kordon1" });
        // The store manager and the cashier are both assigned to store 1, the store this terminal
        // is bound to.
        await host.Ok("merkez.personelAta", new { personelId = 2, unvan = "mudur", magazaId = 1 });
        await host.Ok("merkez.personelAta", new { personelId = 3, unvan = "personel", magazaId = 1, gorev = "Kasiyer" });
        return host;
    }

    private static async Task SignInAs(BridgeHost host, string pin)
    {
        // Signing out first means each switch starts from a signed-out session.
        await host.Ok("oturum.kapat");
        await host.Ok("oturum.ac", new { pin });
    }

    private static string[] Names(JsonElement rows, string field) =>
        rows.EnumerateArray().Select(row => row.GetProperty(field).GetString()!).ToArray();

    // ---------- one test per job

    [Fact]
    public async Task SignIn_ByPinAndPassword_AndSignOut()
    {
        using var host = await Chain();
        // The shift is opened for the headquarters manager, so that user's sign-out is refused
        // below.
        await host.Ok("vardiya.ac", new { acilisKurus = 10000, kullanici = "Merkez Mudur" });
        Assert.StartsWith("Vardiyaniz acik.", await host.Error("oturum.kapat")); // kendi kasa vardiyasi acikken cikamaz
        Assert.Equal("PIN hatali.", await host.Error("oturum.ac", new { pin = "9999" }));
        // Signing in with another PIN succeeds even though the open shift blocks sign-out.
        var ali = await host.Ok("oturum.ac", new { pin = "3333" });
        Assert.Equal("Ali Mudur", ali.GetProperty("name").GetString());
        Assert.Equal("mudur", ali.GetProperty("storeRole").GetString());
        await host.Ok("oturum.kapat");
        Assert.False((await host.Ok("oturum.durum")).GetProperty("signedIn").GetBoolean());
        await host.Error("oturum.girisParola", new { kullaniciAdi = "ayse", sifre = "0000" });
        // The user name matches regardless of case ("AYSE" finds "ayse"), and the password
        // accepted here is the same string as that user's PIN.
        var ayse = await host.Ok("oturum.girisParola", new { kullaniciAdi = "AYSE", sifre = "2222" });
        Assert.Equal(new[] { "iade" }, ayse.GetProperty("permissions").EnumerateArray().Select(x => x.GetString()));
        // The cashier was added without a scope and reports "magaza".
        Assert.Equal("magaza", ayse.GetProperty("scope").GetString());
    }

    [Fact]
    public async Task StaffAccounts_AddUpdateList()
    {
        using var host = await Chain();
        // A two-digit PIN is refused; a PIN needs at least four digits.
        Assert.Equal("PIN en az 4 hane olmali.", await host.Error("personel.ekle", new { ad = "Veli", pin = "12" }));
        // A user name that is already taken is refused.
        await host.Error("personel.ekle", new { ad = "Veli", pin = "4444", kullaniciAdi = "ayse" });
        var list = (await host.Ok("personel.guncelle", new
        {
            id = 3, ad = "Ayse K", yonetici = false, aktif = true, kullaniciAdi = "ayse", yetkiler = new[] { "iade", "rapor", "yok" },
        })).GetProperty("liste");
        var ayse = list.EnumerateArray().Single(u => u.GetProperty("id").GetInt64() == 3);
        // The unknown permission "yok" is dropped, and the valid ones keep the order in which they
        // were given.
        Assert.Equal(new[] { "iade", "rapor" }, ayse.GetProperty("yetkiler").EnumerateArray().Select(x => x.GetString()));
        var scopes = (await host.Ok("personel.liste")).GetProperty("liste").EnumerateArray()
            .ToDictionary(u => u.GetProperty("ad").GetString()!, u => u.GetProperty("kapsam").GetString());
        Assert.Equal("merkez", scopes["Merkez Mudur"]);
        Assert.Equal("magaza", scopes["Ali Mudur"]);
    }

    [Fact]
    public async Task Payroll_ProfilePaymentsAndSummary()
    {
        using var host = await Chain();
        await host.Ok("personel.ozluk", new { id = 3, maasKurus = 2250000, iseGiris = "2020-03-01", telefon = "5551112233" });
        // Only ISO "yyyy-MM-dd" dates are accepted for the hire date; the dotted form fails.
        await host.Error("personel.ozluk", new { id = 3, maasKurus = 2250000, iseGiris = "01.03.2020" });
        var profile = await host.Ok("personel.ozlukOku", new { id = 3 });
        Assert.Equal(2250000, profile.GetProperty("maasKurus").GetInt64());
        Assert.Equal("2020-03-01", profile.GetProperty("iseGiris").GetString());
        await host.Ok("personel.odeme", new { id = 3, tip = "avans", tutarKurus = 100000, donem = "2026-01" });
        await host.Ok("personel.odeme", new { id = 3, tip = "kesinti", tutarKurus = 5000, donem = "2026-01" });
        // A payment type other than the two used above is rejected and is not counted among the
        // payments.
        await host.Error("personel.odeme", new { id = 3, tip = "harclik", tutarKurus = 100 });
        Assert.Equal(2, (await host.Ok("personel.odemeler", new { id = 3 })).GetArrayLength());
        var ayse = (await host.Ok("personel.ozet", new { gun = 30 })).GetProperty("personel").EnumerateArray()
            .Single(u => u.GetProperty("id").GetInt64() == 3);
        // "950,00" is 100000 − 5000 kurus, the advance less the deduction recorded above.
        Assert.Equal("950,00", ayse.GetProperty("net").GetString());
    }

    [Fact]
    public async Task Attendance_StartEndAndSummary()
    {
        using var host = await Chain();
        // Without a staff id the attendance record starts for the signed-in user.
        await host.Ok("mesai.basla", new { not = "sabah" });
        Assert.Equal("Bu personelin zaten acik mesaisi var.", await host.Error("mesai.basla"));
        // Giving a staff id starts a record for that person, so two records are open at once.
        var state = await host.Ok("mesai.basla", new { personelId = 3 });
        Assert.True(state.GetProperty("acik").GetBoolean());
        Assert.Equal(2, state.GetProperty("aktif").GetArrayLength());
        // A negative break length is rejected and the record stays open.
        await host.Error("mesai.bitir", new { molaDakika = -5 });
        await host.Ok("mesai.bitir", new { molaDakika = 0 });
        Assert.Equal(1, (await host.Ok("mesai.durum")).GetProperty("aktif").GetArrayLength());
        await host.Ok("mesai.bitir", new { personelId = 3 });
        // Once the cashier's record is closed, a second close fails because nothing is open.
        Assert.Equal("Acik mesai kaydi yok.", await host.Error("mesai.bitir", new { personelId = 3 }));
        // The seven-day summary has a row for each of the two people who had records.
        Assert.Equal(2, (await host.Ok("mesai.ozet", new { gun = 7 })).GetProperty("satirlar").GetArrayLength());
    }

    [Fact]
    public async Task StaffDocuments_SaveListDelete()
    {
        using var host = await Chain();
        var health = (await host.Ok("evrak.kaydet", new { personelId = 3, tur = "saglik_raporu", no = "S1", bitis = "2030-01-01" })).GetProperty("id").GetInt64();
        await host.Ok("evrak.kaydet", new { personelId = 2, tur = "adli_sicil", no = "A1" });
        // A whitespace-only document type is rejected, so only two documents exist.
        await host.Error("evrak.kaydet", new { personelId = 2, tur = " " });
        Assert.Equal(2, (await host.Ok("evrak.liste")).GetProperty("satirlar").GetArrayLength());
        await host.Ok("evrak.sil", new { id = health });
        // After deleting the cashier's only document, filtering by that staff member returns
        // nothing.
        var left = (await host.Ok("evrak.liste", new { personelId = 3 })).GetProperty("satirlar");
        Assert.Equal(0, left.GetArrayLength());
    }

    [Fact]
    public async Task StoreTeam_RolesLeaveRoster()
    {
        using var host = await Chain();
        // A hire date is recorded for the cashier before the leave checks below.
        await host.Ok("personel.ozluk", new { id = 3, maasKurus = 0, iseGiris = "2020-03-01" });
        // The store manager, who belongs to the same store, edits the cashier's duty.
        await SignInAs(host, "3333");
        var team = await host.Ok("magaza.gorevGuncelle", new { id = 3, gorev = "Reyon" });
        Assert.Equal("Magaza Muduru", team.GetProperty("rol").GetString());
        Assert.Contains("Reyon", Names(team.GetProperty("personel"), "gorev"));
        var year = DateTime.Now.Year;
        // The inclusive range from the 5th to the 9th counts as 5 days of annual leave.
        await host.Ok("magaza.izinEkle", new { personelId = 3, tur = "yillik", baslangic = $"{year}-01-05", bitis = $"{year}-01-09" });
        var withSick = await host.Ok("magaza.izinEkle", new { personelId = 3, tur = "raporlu", baslangic = $"{year}-02-01", bitis = $"{year}-02-02" });
        // An unknown leave type is rejected, and so is an end date before the start date.
        await host.Error("magaza.izinEkle", new { personelId = 3, tur = "bilinmez", baslangic = $"{year}-03-01", bitis = $"{year}-03-02" });
        await host.Error("magaza.izinEkle", new { personelId = 3, tur = "yillik", baslangic = $"{year}-03-05", bitis = $"{year}-03-01" });
        var balance = withSick.GetProperty("bakiyeler").EnumerateArray().Single(b => b.GetProperty("userId").GetInt64() == 3);
        Assert.Equal(5, balance.GetProperty("kullanilan").GetInt32()); // yalniz yillik izin duser
        // The remaining balance is the entitlement minus the 5 annual days; the sick leave does
        // not reduce it.
        Assert.Equal(balance.GetProperty("hak").GetInt32() - 5, balance.GetProperty("kalan").GetInt32());
        var sick = withSick.GetProperty("izinler").EnumerateArray().Single(l => l.GetProperty("turKod").GetString() == "raporlu");
        // Deleting the sick leave leaves only the annual leave.
        var after = await host.Ok("magaza.izinSil", new { id = sick.GetProperty("id").GetInt64() });
        Assert.Equal(1, after.GetProperty("izinler").GetArrayLength());
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // An hour of 25 is rejected; the accepted shift is then listed as "09:00-17:30".
        await host.Error("magaza.cizelgeYaz", new { personelId = 3, tarih = today, basla = "25:00", bitir = "17:00" });
        await host.Ok("magaza.cizelgeYaz", new { personelId = 3, tarih = today, basla = "09:00", bitir = "17:30" });
        var roster = await host.Ok("magaza.cizelge");
        var ayse = roster.GetProperty("personel").EnumerateArray().Single(r => r.GetProperty("userId").GetInt64() == 3);
        Assert.Contains("09:00-17:30", ayse.GetProperty("satirlar").EnumerateArray().Select(d => d.GetProperty("shift").GetString()));
    }

    [Fact]
    public async Task Stores_SaveAndBindTerminal()
    {
        using var host = await Chain();
        // An empty store code is refused, and so is the code of an existing store.
        await host.Error("magaza.kaydet", new { kod = "", ad = "Bos" });
        await host.Error("magaza.kaydet", new { kod = "M02", ad = "Ayni kod" });
        var stores = await host.Ok("magaza.liste");
        Assert.Equal(new[] { "M01", "M02" }, Names(stores.GetProperty("magazalar"), "kod"));
        Assert.Equal("M01", stores.GetProperty("bagliKod").GetString());
        // A wrong store password gives an error, while the right one answers with "bagli" false.
        await host.Error("magaza.terminalCoz", new { sifre = "yanlis1" });
        Assert.False((await host.Ok("magaza.terminalCoz", new { sifre = "kordon1" })).GetProperty("bagli").GetBoolean());
        // Sifresi tanimlanmamis magazaya baglanilamaz.
        await host.Error("magaza.terminalBagla", new { kod = "M02", sifre = "" });
        await host.Ok("merkez.magazaSifre", new { magazaId = 2, sifre = "kadikoy2" });
        // The lowercase code "m02" finds store M02, and the terminal is then reported as bound to
        // it.
        var bound = await host.Ok("magaza.terminalBagla", new { kod = "m02", sifre = "kadikoy2" });
        Assert.Equal("Kadikoy", bound.GetProperty("ad").GetString());
        Assert.Equal("M02", (await host.Ok("magaza.terminalDurum")).GetProperty("kod").GetString());
    }

    [Fact]
    public async Task Headquarters_StaffPasswordsAnnouncements()
    {
        using var host = await Chain();
        // Store passwords shorter than six characters are refused.
        Assert.Equal("Magaza sifresi en az 6 karakter olmali.", await host.Error("merkez.magazaSifre", new { magazaId = 2, sifre = "abc" }));
        // Assigning staff without a store id fails.
        await host.Error("merkez.personelAta", new { personelId = 3, unvan = "mudur" });
        var staff = (await host.Ok("merkez.personel")).GetProperty("personel").EnumerateArray()
            .Single(s => s.GetProperty("id").GetInt64() == 2);
        // The store label combines code and name with a dash.
        Assert.Equal("M01 — Kordon", staff.GetProperty("magaza").GetString());
        // One announcement targets every store and one targets a single region; a region target
        // without a region value is refused.
        await host.Ok("merkez.duyuruYayinla", new { baslik = "Bayram", metin = "Bayramda kapaliyiz", hedefTur = "hepsi", oncelik = 1 });
        await host.Ok("merkez.duyuruYayinla", new { baslik = "Marmara", metin = "Bolge toplantisi", hedefTur = "bolge", hedefDeger = "Marmara" });
        await host.Error("merkez.duyuruYayinla", new { baslik = "Hedefsiz", metin = "x", hedefTur = "bolge" });
        Assert.Equal(2, (await host.Ok("merkez.duyuruListe")).GetProperty("liste").GetArrayLength());
        await SignInAs(host, "3333");
        var own = await host.Ok("magaza.duyurular");
        // The store manager's store is in the other region, so only the announcement for every
        // store is shown.
        Assert.Equal(new[] { "Bayram" }, Names(own.GetProperty("liste"), "baslik"));
        var read = await host.Ok("magaza.duyuruOkundu", new { id = 1 });
        // Marking announcement 1 as read leaves no unread announcements for this user.
        Assert.Equal(0, read.GetProperty("okunmamis").GetInt32());
        await SignInAs(host, "1111");
        // The reader list names the store manager and that person's store code.
        var reader = (await host.Ok("merkez.duyuruOkuyanlar", new { id = 1 }))[0];
        Assert.Equal("Ali Mudur", reader.GetProperty("personel").GetString());
        Assert.Equal("M01", reader.GetProperty("magaza").GetString());
        var panel = await host.Ok("merkez.panel", new { gun = 7 });
        Assert.Equal("M01", panel.GetProperty("magazalar")[0].GetProperty("magaza").GetString());
        Assert.Equal(1, panel.GetProperty("bekleyenMagaza").GetInt32());
    }

    // ---------- rules

    [Fact]
    public async Task PinSignIn_LocksAfterFiveFailures_ApprovalsCountedApart()
    {
        using var host = await Chain();
        await host.Ok("oturum.kapat");
        // Five wrong PINs lock PIN sign-in, after which even the correct PIN fails.
        for (var i = 0; i < 5; i++)
            await host.Error("oturum.ac", new { pin = "0000" });
        await host.Error("oturum.ac", new { pin = "1111" }); // dogru PIN de kilitte reddedilir
        Assert.True(host.Get<MarketPos.Services.SessionService>().SignInLockedForSeconds > 0);
        // The approval check still accepts the correct PIN during the lock, so approvals are
        // counted apart from sign-ins.
        Assert.True((await host.Ok("oturum.onay", new { pin = "1111", yetki = "kullanici" })).GetProperty("onay").GetBoolean());

        // A limiter allowing 2 failures with a 900-second lock, kept in the settings store under
        // the key "test.pin".
        var limiter = new PersistentPinAttemptLimiter(host.Get<SettingsRepository>(), 2, 900);
        // A success followed by one failure does not lock; the second failure does, for between 1
        // and 900 seconds.
        Assert.True(limiter.Attempt("test.pin", () => true));
        Assert.False(limiter.Attempt("test.pin", () => false));
        Assert.Equal(0, limiter.SecondsLocked("test.pin"));
        Assert.False(limiter.Attempt("test.pin", () => false));
        Assert.InRange(limiter.SecondsLocked("test.pin"), 1, 900);
        // While locked, the attempt fails even though the check would succeed.
        Assert.False(limiter.Attempt("test.pin", () => true));
    }

    [Fact]
    public async Task ManagerApproval_LetsOneRefusedActionThroughOnce()
    {
        using var host = await Chain();
        await SignInAs(host, "2222");
        // The cashier lacks the "kullanici" permission, so adding staff comes back flagged and
        // names the permission required.
        var refused = await host.Ok("personel.ekle", new { ad = "Veli", pin = "4444" });
        Assert.True(refused.GetProperty("izinGerekli").GetBoolean());
        Assert.Equal("kullanici", refused.GetProperty("yetki").GetString());
        // An approval needs the PIN of someone who holds the permission; the cashier's own PIN is
        // refused.
        await host.Error("oturum.onay", new { pin = "2222", yetki = "kullanici" }); // kasiyerin bu yetkisi yok
        await host.Ok("oturum.onay", new { pin = "3333", yetki = "kullanici" });
        // After the store manager's approval the refused action goes through once, and the next
        // one is refused again.
        var added = await host.Ok("personel.ekle", new { ad = "Veli", pin = "4444" });
        Assert.Contains("Veli", Names(added.GetProperty("liste"), "ad"));
        Assert.True((await host.Ok("personel.ekle", new { ad = "Can", pin = "5555" })).GetProperty("izinGerekli").GetBoolean());
    }

    [Fact]
    public async Task Scope_DecidesHeadquartersAndStoreScreens()
    {
        using var host = await Chain();
        // The only headquarters user cannot be moved to store scope.
        Assert.Equal("Bu, tanimli tek merkez kullanicisi. Once baska bir merkez kullanicisi tanimlayin.",
            await host.Error("personel.guncelle", new { id = 1, ad = "Merkez Mudur", yonetici = true, aktif = true, kapsam = "magaza" }));
        // The new user becomes id 4 and is assigned to store 2, outside the store manager's store.
        await host.Ok("personel.ekle", new { ad = "Kadikoy Kasa", pin = "6666" });
        await host.Ok("merkez.personelAta", new { personelId = 4, unvan = "personel", magazaId = 2 });

        await SignInAs(host, "3333"); // magaza kapsamli mudur
        Assert.Equal("magaza", (await host.Ok("oturum.durum")).GetProperty("scope").GetString());
        // A store-scoped manager is refused the headquarters panel and staff assignment, but can
        // open the store summary.
        await host.Error("merkez.panel");
        await host.Error("merkez.personelAta", new { personelId = 3, unvan = "mudurYardimcisi", magazaId = 1 });
        await host.Ok("magaza.ozet");
        // Staff belonging to another store cannot be edited from store scope.
        Assert.Equal("Bu personel baska bir magazaya bagli.", await host.Error("magaza.gorevGuncelle", new { id = 4, gorev = "Kasa" }));

        await SignInAs(host, "2222"); // magaza gorevlisi
        // The cashier is refused even the store summary.
        await host.Error("magaza.ozet");

        await SignInAs(host, "1111"); // merkez: her magazanin ekibine erisir
        // Headquarters scope can edit staff in any store and open the panel.
        await host.Ok("magaza.gorevGuncelle", new { id = 4, gorev = "Kasa" });
        await host.Ok("merkez.panel");
    }

    [Fact]
    public async Task Overtime_FromWeeklyAndDailyLimits_PaidAtTimeAndAHalf()
    {
        // Five 600-minute days make 3000 minutes; over the 2700-minute weekly limit (45 hours)
        // that is 300 minutes of overtime.
        Assert.Equal(300, WorkTime.WeeklyOvertimeMinutes(3000, new[] { 600, 600, 600, 600, 600 }));
        // Three 720-minute days are 2160 minutes, under the weekly limit, but each is 60 minutes
        // over the 660-minute daily limit: 3 × 60 = 180.
        Assert.Equal(180, WorkTime.WeeklyOvertimeMinutes(2160, new[] { 720, 720, 720 })); // 45 saat altinda da gunluk 11 saat asimi
        // 10 minutes of overtime are rounded up to 30.
        Assert.Equal(30, WorkTime.RoundOvertimeMinutes(10));
        // A monthly salary of 2250000 kurus divided by 225 hours gives an hourly rate of 10000
        // kurus.
        Assert.Equal(10000, WorkTime.HourlyRateCents(2250000));
        // 300 minutes is 5 hours × 10000 × 1.5 = 75000 kurus.
        Assert.Equal(75000, WorkTime.OvertimePayCents(300, 10000));

        using var host = await Chain();
        await host.Ok("personel.ozluk", new { id = 3, maasKurus = 2250000 });
        // Monday of the previous ISO week, so all five days fall inside the 14-day window read
        // below.
        var monday = WorkTime.StartOfIsoWeek(DateTime.Now.Date).AddDays(-7);
        using (var connection = host.Get<Database>().OpenConnection())
            for (var day = 0; day < 5; day++)
            {
                using var command = connection.CreateCommand();
                // Rows are inserted straight into the table; 08:00 to 19:00 less a 60-minute break
                // is 600 minutes a day, 3000 over five days.
                command.CommandText = "INSERT INTO staff_shift (user_id, started_at, ended_at, break_minutes, terminal_id, created_at) VALUES (3, $s, $e, 60, 'K1', $s)";
                // Start and end times are stored as UTC round-trip ("O") strings.
                command.Parameters.AddWithValue("$s", monday.AddDays(day).AddHours(8).ToUniversalTime().ToString("O"));
                command.Parameters.AddWithValue("$e", monday.AddDays(day).AddHours(19).ToUniversalTime().ToString("O"));
                command.ExecuteNonQuery();
            }
        var row = (await host.Ok("mesai.ozet", new { gun = 14, personelId = 3 })).GetProperty("satirlar")[0];
        Assert.Equal(3000, row.GetProperty("workedMinutes").GetInt32());
        Assert.Equal(300, row.GetProperty("overtimeMinutes").GetInt32());
        // 300 overtime minutes at the 10000-kurus hourly rate come to 75000 kurus, shown as
        // "750,00".
        Assert.Equal("750,00", row.GetProperty("overtimePay").GetString());
    }

    [Fact]
    public void Leave_ByServiceYears_TwentyDaysAtEighteenAndYoungerAndFiftyAndOlder()
    {
        var hired = new DateTime(2020, 3, 1);
        // One day short of a full year gives no entitlement; at one year it is 14 days.
        Assert.Equal(0, LeaveBalance.Entitlement(hired, new DateTime(2021, 2, 28)));
        Assert.Equal(14, LeaveBalance.Entitlement(hired, new DateTime(2021, 3, 1)));
        // Six years of service give 20 days and fifteen years give 26.
        Assert.Equal(20, LeaveBalance.Entitlement(hired, new DateTime(2026, 3, 1)));
        Assert.Equal(26, LeaveBalance.Entitlement(hired, new DateTime(2035, 3, 1)));
        var asOf = new DateTime(2022, 3, 1);
        // Staff aged 18 or younger, or 50 or older, get 20 days even with only two years of
        // service; at 19, or one day short of 50, the entitlement falls back to 14.
        Assert.Equal(20, LeaveBalance.Entitlement(hired, asOf, birthDate: asOf.AddYears(-18)));      // 18. dogum gunu
        Assert.Equal(20, LeaveBalance.Entitlement(hired, asOf, birthDate: asOf.AddYears(-19).AddDays(1))); // hala 18
        Assert.Equal(14, LeaveBalance.Entitlement(hired, asOf, birthDate: asOf.AddYears(-19)));      // 19
        Assert.Equal(20, LeaveBalance.Entitlement(hired, asOf, birthDate: asOf.AddYears(-50)));      // 50. dogum gunu
        Assert.Equal(14, LeaveBalance.Entitlement(hired, asOf, birthDate: asOf.AddYears(-50).AddDays(1)));
        // The day count includes both ends: the 5th to the 9th is 5 days.
        Assert.Equal(5, LeaveBalance.DayCount(new DateTime(2026, 1, 5), new DateTime(2026, 1, 9)));
    }

    [Fact]
    public async Task ExpiredDocuments_ListedBySuresiGecen()
    {
        using var host = await Chain();
        var today = DateTime.Now.Date;
        await host.Ok("evrak.kaydet", new { personelId = 3, tur = "saglik_raporu", bitis = today.AddDays(-1).ToString("yyyy-MM-dd") });
        await host.Ok("evrak.kaydet", new { personelId = 2, tur = "ehliyet", bitis = today.AddDays(10).ToString("yyyy-MM-dd") });
        // A document without an expiry date is never listed as due.
        await host.Ok("evrak.kaydet", new { personelId = 2, tur = "kimlik" });
        // With a zero-day window only the already expired document is listed.
        var due = await host.Ok("evrak.suresiGecen", new { gun = 0 });
        Assert.Equal(new[] { "saglik_raporu" }, Names(due.GetProperty("satirlar"), "tur"));
        Assert.Equal(1, due.GetProperty("gecmis").GetInt32());
        var soon = await host.Ok("evrak.suresiGecen", new { gun = 30 });
        // A 30-day window adds the document expiring in 10 days after the expired one, while the
        // expired count stays 1.
        Assert.Equal(new[] { "saglik_raporu", "ehliyet" }, Names(soon.GetProperty("satirlar"), "tur"));
        Assert.Equal(1, soon.GetProperty("gecmis").GetInt32());
    }
}
