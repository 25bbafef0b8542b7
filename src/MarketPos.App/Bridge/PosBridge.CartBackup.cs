/*
 * Receives bridge calls from the HTML interface and routes each by method name to a handler, whose
 * object result goes back to the caller; this part also holds the handlers for cart tare and
 * clear, backup listing, creation and restore, and the Kurtarma code. Dispatch reads each call's
 * arguments out of the JSON element with typed helpers (String, Long, Int, Bool and the Optional
 * variants) and then calls the matched handler. The state-changing handlers here follow one order:
 * permission check, validation, service call, audit entry, then a fresh view such as CartState or
 * BackupList. A missing permission comes back as a PermissionResponse object, while other failures
 * are thrown as BridgeException. The Kurtarma handlers all work on the envelope path
 * KurtarmaZarfYolu, and KurtarmaOnayla accepts only after KurtarmaDeposu reports a code installed
 * at that path.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MarketPos.Data;
using MarketPos.Domain;
using MarketPos.Services;

namespace MarketPos.App.Bridge;

/// <summary>
/// HTML arayüzünden (JS) gelen köprü çağrılarını karşılar, ilgili uygulama servisine
/// yönlendirir ve sonucu döndürür.
/// </summary>
public sealed partial class PosBridge
{
    /// <summary>
    /// A switch expression evaluates the argument helpers only for the matched arm, so one call's
    /// parameters are never read for another method. Some handlers serve several names: "urun.ekle"
    /// and "urun.guncelle" both reach SaveProduct, told apart by the true or false flag. "urun.ara"
    /// calls SearchProducts with a term and a null category, and "urun.kategoriUrunleri" calls it
    /// with a null term and the "kategoriId" value. Cart additions go through EnsureAdded, while
    /// line edits, removals and discounts go through Ensure.
    /// </summary>
    private object Dispatch(string method, JsonElement p) => method switch
    {
        "sepet.durum" => CartState(null),
        "sepet.barkod" => EnsureAdded(_sales.AddByBarcode(String(p, "barkod"))),
        "sepet.urunEkle" => EnsureAdded(_sales.AddByProductId(Long(p, "urunId"), Long(p, "miktarMilli"))),
        "sepet.miktar" => Ensure(_sales.SetQuantity(Int(p, "satir"), Long(p, "miktarMilli"))),
        "sepet.fiyat" => Ensure(_sales.SetUnitPrice(Int(p, "satir"), Long(p, "birimFiyatKurus"))),
        "sepet.sil" => Ensure(_sales.RemoveLine(Int(p, "satir"), OptionalLong(p, "sebepId"), OptionalString(p, "not"))),
        "sepet.indirim" => Ensure(_sales.SetSaleDiscount(Long(p, "indirimKurus"), OptionalLong(p, "sebepId"))),
        "sepet.temizle" => Clear(p),
        "sepet.dara" => SetTare(Long(p, "daraMilli")),
        "sepet.yasOnayi" => EnsureAdded(_sales.ConfirmAgeAndAdd(Long(p, "urunId"), Long(p, "miktarMilli"), Bool(p, "teraziden"))),
        "sepet.odemeEkle" => AddPayment(p),
        "sepet.odemeSil" => Ensure(_sales.RemovePayment(Int(p, "sira"))),
        "sepet.fiyatListeSec" => SetCartPriceList(p),
        "beklet.al" => Park(p),
        "beklet.liste" => ParkedList(),
        "beklet.cagir" => ResumeParked(Long(p, "id")),
        "beklet.sil" => DiscardParked(Long(p, "id"), OptionalLong(p, "sebepId")),
        "urun.fiyatGor" => PriceCheck(String(p, "barkod")),
        "iade.fisBul" => FindReceipt(Long(p, "fisNo")),
        "etiket.bekleyen" => PendingLabels(),
        "etiket.basildi" => MarkLabelPrinted(Long(p, "urunId")),
        "denetim.supheli" => SuspiciousLog(p),
        "denetim.kalemIptal" => KalemIptalArsivi(p),
        "fis.arsiv" => ReceiptArchive(p),
        "fis.detay" => ReceiptDetail(Long(p, "fisNo")),
        "fis.fatura" => ReceiptInvoice(Long(p, "fisNo")),
        "rapor.skt" => ExpiryReport(p),
        "yedek.liste" => BackupList(),
        "yedek.al" => CreateBackup(),
        "yedek.geriYukle" => RestoreBackup(p),
        "kurtarma.durum" => KurtarmaState(),
        "kurtarma.kur" => KurtarmaKur(),
        "kurtarma.yenile" => KurtarmaYenile(),
        "kurtarma.onayla" => KurtarmaOnayla(),
        "rapor.ozet" => SalesReport(p),
        "rapor.kritikStok" => LowStock(p),
        "rapor.gunluk" => DailyChart(p),
        "rapor.stokHareket" => StockMovements(p),
        "rapor.takvim" => MonthCalendar(p),
        "oneri.siparis" => Replenishment(p),
        "oneri.siparisOlustur" => OrderFromSuggestions(p),
        "magaza.liste" => StoreList(),
        "magaza.kaydet" => SaveStore(p),
        "magaza.terminalDurum" => TerminalBinding(),
        "magaza.terminalBagla" => BindTerminal(p),
        "magaza.terminalCoz" => UnbindTerminal(p),
        "magaza.ozet" => StoreOverview(),
        "magaza.gorevGuncelle" => SetJobTitle(p),
        "magaza.izinListe" => LeaveList(p),
        "magaza.izinEkle" => AddLeave(p),
        "magaza.izinSil" => DeleteLeave(p),
        "magaza.cizelge" => RosterGrid(p),
        "magaza.cizelgeYaz" => SetRoster(p),
        "magaza.duyurular" => StoreAnnouncements(),
        "magaza.duyuruOkundu" => MarkAnnouncementRead(p),
        "merkez.panel" => HqDashboard(p),
        "merkez.personel" => HqStaff(),
        "merkez.personelAta" => HqAssignStaff(p),
        "merkez.magazaSifre" => HqSetStoreCode(p),
        "merkez.duyuruYayinla" => HqPublishAnnouncement(p),
        "merkez.duyuruListe" => HqAnnouncements(),
        "merkez.duyuruOkuyanlar" => HqAnnouncementReaders(p),
        "okc.durum" => OkcStatus(),
        "okc.ayarKaydet" => SaveOkcSettings(p),
        "odeme.kartCihaziDurum" => CardTerminalStatus(),
        "odeme.kartCihaziAyarKaydet" => SaveCardTerminalSettings(p),
        "fire.kaydet" => SaveWaste(p),
        "fire.rapor" => WasteReport(p),
        "imha.adaylar" => DestructionCandidates(p),
        "imha.olustur" => CreateDestructionReport(p),
        "imha.liste" => DestructionReportList(),
        "imha.detay" => DestructionReportDetail(p),
        "soguk.durum" => ColdChainStatus(),
        "soguk.olcum" => AddColdReading(p),
        "soguk.kayitlar" => ColdReadings(p),
        "soguk.noktaKaydet" => SaveColdPoint(p),
        "teslimat.durum" => DeliveryStatus(),
        "teslimat.liste" => DeliveryOrders(p),
        "teslimat.detay" => DeliveryOrderDetail(p),
        "teslimat.elleEkle" => AddManualDeliveryOrder(p),
        "teslimat.esle" => MapDeliveryProduct(p),
        "teslimat.durumDegistir" => SetDeliveryStatus(p),
        "denetim.kasiyer" => CashierBehaviour(p),
        "rapor.sepetAnalizi" => BasketAnalysis(p),
        "rapor.motor" => ReportEngineRun(p),
        "rapor.motor.pivot" => ReportEnginePivotRun(p),
        "rapor.hazirListe" => ReportPresetList(),
        "rapor.hazirCalistir" => ReportPresetRun(p),
        "rapor.kayitliListe" => SavedReportList(),
        "rapor.kayitliKaydet" => SavedReportSave(p),
        "rapor.kayitliSil" => SavedReportDelete(Long(p, "id")),
        "rapor.kayitliCalistir" => SavedReportRunEndpoint(p),
        "tedarikci.fiyatKarsilastir" => SupplierPriceComparison(p),
        "recete.liste" => RecipeList(),
        "recete.detay" => RecipeDetail(Long(p, "id")),
        "recete.kaydet" => SaveRecipe(p),
        "recete.sil" => DeleteRecipe(Long(p, "id")),
        "uretim.onizle" => PreviewProduction(p),
        "uretim.uygula" => ApplyProduction(p),
        "uretim.liste" => ProductionList(p),
        "urun.detay" => ProductDetail(Long(p, "id")),
        "urun.marj" => MarginPreview(Long(p, "fiyatKurus"), Long(p, "alisKurus")),
        "urun.marjdanFiyat" => PriceFromMargin(p),
        "urun.kodUret" => GenerateCode(p),
        "urun.gorselSec" => PickProductImage(p),
        "urun.gorselSil" => RemoveProductImage(p),
        "urun.ekle" => SaveProduct(p, true),
        "urun.guncelle" => SaveProduct(p, false),
        "urun.subeSeviyesi.kaydet" => SaveProductStoreLevel(p),
        "urun.subeSeviyesi.sil" => DeleteProductStoreLevel(p),
        "urun.topluFiyat" => BulkPriceChange(p),
        "fiyatListe.liste" => PriceListList(),
        "fiyatListe.ekle" => CreatePriceList(p),
        "fiyatListe.yenidenAdlandir" => RenamePriceList(p),
        "fiyatListe.aktif" => SetPriceListActive(p),
        "fiyatListe.sil" => DeletePriceList(Long(p, "id")),
        "fiyatListe.satirlar" => PriceListLines(Long(p, "id")),
        "fiyatListe.satirYaz" => SetPriceListLine(p),
        "fiyatListe.happyHourYaz" => SetPriceListHappyHour(p),
        "fiyatListe.satirSil" => RemovePriceListLine(p),
        "urun.dosyaSec" => PickImportFile(),
        "urun.iceriAktar" => RunImport(p),
        "barkod.katalogAra" => LookupBarkodKatalog(String(p, "barkod")),
        "disa.aktar" => ExportList(p),
        "terazi.aktar" => ExportToScale(),
        "terazi.markalar" => ScaleFormats(),
        "terazi.profilYaz" => SaveScaleProfile(p),
        "terazi.profilSil" => DeleteScaleProfile(p),
        "sayim.durum" => CountState(),
        "sayim.ac" => OpenCount(p),
        "sayim.satirlar" => CountLines(p),
        "sayim.yaz" => SetCounted(p),
        "sayim.tamamla" => CompleteCount(p),
        "sayim.iptal" => CancelCount(Long(p, "id")),
        "sayim.dosyaSec" => PickCountFile(),
        "sayim.iceriAktar" => ImportCount(p),
        "sayim.disariAktar" => ExportCount(p),
        "cari.ara" => CustomerSearch(OptionalString(p, "terim"), Bool(p, "sadeceBorclu"), Party(p), Bool(p, "haricTahsilatCarisi")),
        "cari.ekle" => AddCustomer(p),
        "cari.guncelle" => UpdateCustomer(p),
        "cari.ekstre" => Statement(Long(p, "id")),
        "cari.tahsilat" => CollectPayment(p),
        "cari.ozet" => Receivables(Party(p)),
        "cari.puan" => AddPoints(p),
        "cari.puanGecmis" => PointHistory(Long(p, "id")),
        "cari.gecikmis" => OverdueDebtors(p),
        "cari.smsIzin" => SetSmsConsent(p),
        "sms.onizle" => SmsPreviewBatch(p),
        "sms.kuyruk" => QueueSms(p),
        "sms.partiler" => SmsBatches(),
        "sms.parti" => SmsBatch(String(p, "parti")),
        "alis.onizle" => PreviewPurchase(p),
        "alis.kaydet" => SavePurchase(p),
        "stok.hizliGiris" => QuickStockEntry(p),
        "alis.liste" => PurchaseList(p),
        "alis.detay" => PurchaseDetail(Long(p, "id")),
        "siparis.liste" => OrderList(p),
        "siparis.ac" => CreateOrder(p),
        "siparis.satir" => SetOrderLine(p),
        "siparis.satirSil" => RemoveOrderLine(p),
        "siparis.detay" => OrderDetail(Long(p, "id")),
        "siparis.iptal" => CancelOrder(Long(p, "id")),
        "siparis.oneri" => OrderSuggestions(),
        "siparis.tedarikci" => SetOrderSupplier(p),
        "siparis.faturaYap" => OrderToPurchase(p),
        "kampanya.liste" => CampaignList(p),
        "kampanya.ac" => CreateCampaign(p),
        "kampanya.satir" => SetCampaignLine(p),
        "kampanya.satirSil" => RemoveCampaignLine(p),
        "kampanya.detay" => CampaignDetail(Long(p, "id")),
        "kampanya.iptal" => CancelCampaign(Long(p, "id")),
        "kampanya.uygula" => ApplyDueCampaigns(),
        "sepet.musteri" => SetCartCustomer(p),
        "oturum.durum" => SessionState(),
        "oturum.ac" => SignIn(String(p, "pin")),
        "oturum.girisParola" => SignInWithPassword(p),
        "oturum.kapat" => SignOut(),
        "oturum.onay" => ManagerApprove(String(p, "pin"), String(p, "yetki")),
        "personel.liste" => UserList(),
        "personel.ekle" => AddUser(p),
        "personel.guncelle" => UpdateUser(p),
        "personel.ozet" => PayrollSummary(p),
        "personel.odeme" => AddStaffPayment(p),
        "personel.odemeler" => StaffPayments(Long(p, "id")),
        "personel.ozlukOku" => StaffProfile(Long(p, "id")),
        "personel.ozluk" => UpdateStaffProfile(p),
        "mesai.durum" => ShiftClockState(),
        "mesai.basla" => StartWorkShift(p),
        "mesai.bitir" => EndWorkShift(p),
        "mesai.ozet" => WorkSummary(p),
        "evrak.liste" => StaffDocuments(p),
        "evrak.kaydet" => SaveStaffDocument(p),
        "evrak.sil" => DeleteStaffDocument(Long(p, "id")),
        "evrak.suresiGecen" => ExpiringDocuments(p),
        "ayar.yaz" => WriteSetting(String(p, "anahtar"), String(p, "deger")),
        "ayarlar.logoSec" => PickReceiptLogo(),
        "vardiya.durum" => ShiftState(),
        "sistem.durum" => SystemStatus(),
        "odeme.araclar" => PaymentMethods(),
        "odeme.aracKaydet" => SavePaymentMethod(p),
        "odeme.tahsilatCarileri" => SettlementAccounts(),
        "hediyeCeki.dogrula" => VerifyGiftVoucher(p),
        "hediyeCeki.olustur" => CreateGiftVoucher(p),
        "hediyeCeki.listele" => ListGiftVouchers(),
        "sebep.liste" => SebepList(),
        "sebep.aktifListe" => ActiveReasonsByType(),
        "sebep.kaydet" => SaveSebep(p),
        "sebep.aktifPasif" => SetSebepActive(p),
        "sebep.zorunlulukAyarla" => SetSebepZorunluluk(p),
        "gunsonu.ozet" => DayEnd(p),
        "vardiya.ac" => OpenShift(p),
        "vardiya.kapat" => CloseShift(p),
        "vardiya.kupurler" => ShiftDenominations(),
        "vardiya.rapor" => ShiftReportData(),
        "kasa.hareket" => AddCashMovement(p),
        "kasa.durum" => CashStatusReport(),
        "kasa.masraflar" => ExpenseBreakdown(),
        "urun.ara" => SearchProducts(OptionalString(p, "terim"), null),
        "urun.liste" => ProductPage(p),
        "urun.kategoriler" => Categories(),
        "hizli.liste" => QuickButtons(),
        "hizli.ata" => AssignQuickButton(p),
        "hizli.sil" => ClearQuickButton(p),
        "etiket.toplu" => QueueLabels(p),
        "urun.kategoriEkle" => SaveCategory(p, true),
        "urun.kategoriGuncelle" => SaveCategory(p, false),
        "urun.kategoriSil" => DeleteCategory(Long(p, "id")),
        "urun.kategoriUrunleri" => SearchProducts(null, Long(p, "kategoriId")),
        "tutar.coz" => ParseMoney(String(p, "metin")),
        "miktar.coz" => ParseQuantity(String(p, "metin"), (Unit)(int)(OptionalLong(p, "birim") ?? 0L)),
        "ayar.oku" => StoreSettings(),
        "yazici.liste" => InstalledPrinters(),
        "sablon.liste" => TemplateList(p),
        "sablon.kaydet" => SaveTemplate(p),
        "sablon.sil" => DeleteTemplate(Long(p, "id")),
        "sablon.varsayilan" => SetDefaultTemplate(Long(p, "id")),
        "sablon.onizle" => PreviewTemplate(p),
        "etiketSablon.liste" => LabelTemplateList(),
        "etiketSablon.detay" => LabelTemplateDetail(p),
        "etiketSablon.kaydet" => SaveLabelTemplate(p),
        "etiketSablon.sil" => DeleteLabelTemplate(Long(p, "id")),
        "etiketSablon.varsayilanYap" => SetDefaultLabelTemplate(Long(p, "id")),
        "etiketSablon.onizle" => PreviewLabelTemplate(p),
        "donanim.portlar" => SerialPorts(),
        "terazi.oku" => ReadScale(),
        "donanim.bagla" => ConnectPeripherals(),
        "gun.ozet" => DaySummary(),
        "musteriEkran.reklam.liste" => CustomerScreenAdList(),
        "musteriEkran.reklam.ekle" => AddCustomerScreenAd(),
        "musteriEkran.reklam.sil" => RemoveCustomerScreenAd(Long(p, "id")),
        "musteriEkran.reklam.aktif" => SetCustomerScreenAdActive(Long(p, "id"), Bool(p, "aktif")),
        "musteriEkran.reklam.sirala" => ReorderCustomerScreenAds(p),
        "musteriEkran.reklam.pencere" => SetCustomerScreenAdWindow(p),
        "musteriEkran.sepet" => CustomerScreenCart(),
        _ => throw new BridgeException("Bilinmeyen metot: " + method)
    };

    /// <summary>
    /// Sets the cart tare in milli units and returns the refreshed cart state, adding an audit
    /// entry only when a positive tare is set.
    /// </summary>
    private object SetTare(long tareMilli)
    {
        SaleResult result = _sales.SetTare(tareMilli);
        // A rejected tare throws before anything is audited, so the audit log only ever records
        // tares the sales service accepted.
        if (!result.Ok)
            throw new BridgeException(result.Error);

        // A zero or negative value skips the audit, so clearing the tare back to 0 updates the
        // cart without adding a "dara.ayarla" entry.
        if (tareMilli > 0)
        {
            // The entry records the terminal, the current user's name and id, and the tare
            // formatted with Quantity.Format using Unit.Kilogram, so the log shows a readable
            // weight rather than the raw milli number.
            _audit.Write("dara.ayarla", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
                null, null, null, Quantity.Format(tareMilli, Unit.Kilogram), null, null);
        }
        // Returns the whole cart instead of just a flag, so the interface can redraw totals that
        // depend on the new tare.
        return CartState(null);
    }

    /// <summary>
    /// Cancels the current sale, optionally with a reason id, and returns the emptied cart state or
    /// a permission request.
    /// </summary>
    private object Clear(JsonElement p)
    {
        SaleResult result = _sales.CancelCurrent(OptionalLong(p, "sebepId"));
        // NeedsPermission is checked before Ok, so a cancel that asks for approval comes back as a
        // PermissionResponse the interface can act on rather than as an exception.
        if (result.NeedsPermission != null)
            return PermissionResponse(result.NeedsPermission);
        if (!result.Ok)
            throw new BridgeException(result.Error);
        // The customer display is switched to idle only after a successful cancel; on failure it
        // keeps showing the current sale.
        _peripherals.ShowIdle();
        return CartState(null);
    }

    /// <summary>
    /// Projects each backup from _backups.List() into an interface row: full path, file name,
    /// creation time as dd.MM.yyyy HH:mm and size in megabytes. The size divides bytes by 1024
    /// twice and formats with one decimal, so 5,242,880 bytes gives 5.0 and shows as "5.0 MB", with
    /// the separator taken from the current culture. The "yol" value is what RestoreBackup later
    /// matches exactly.
    /// </summary>
    private object BackupList() =>
        _backups.List()
            .Select(item => new
            {
                yol = item.Path,
                ad = Path.GetFileName(item.Path),
                tarih = item.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                boyut = (item.SizeBytes / 1024d / 1024d).ToString("N1") + " MB"
            })
            .ToArray();

    /// <summary>
    /// Creates a manual backup and returns the updated backup list, so the new file appears without
    /// a separate "yedek.liste" call.
    /// </summary>
    private object CreateBackup()
    {
        // Backup creation needs the "kullanici" permission; without it no backup is made and a
        // permission response is returned.
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");

        // The label "elle" is passed to the backup service when creating the copy.
        BackupInfo backup = _backups.Create("elle");
        // Only the file name goes into the audit detail, so audit rows stay short, while the full
        // path goes to the information log on the next line.
        _audit.Write("yedek.al", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, Path.GetFileName(backup.Path), null, null);
        _logger.LogInformation("Yedek alindi: {Path}", backup.Path);
        return BackupList();
    }

    /// <summary>
    /// Restores the database from a listed backup and returns the name of the safety backup that
    /// Restore reports making first.
    /// </summary>
    private object RestoreBackup(JsonElement p)
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");

        // The requested path comes from the "yol" field of a BackupList row.
        string path = String(p, "yol");
        // The path must exactly equal one returned by the current listing. This uses ordinal,
        // case-sensitive string equality, so a path that differs only in letter case is rejected
        // before Restore is called.
        if (!_backups.List().Any(item => item.Path == path))
            throw new BridgeException("Gecersiz yedek dosyasi.");

        // Restore returns the path of a safety backup. That path is logged in full and returned as
        // just its file name, so the user can see which copy holds the state from before the
        // restore.
        string safetyBackup = _backups.Restore(path);
        _audit.Write("yedek.geriYukle", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, Path.GetFileName(path), null, null);
        // Logged as a warning rather than information because a restore replaces the current data.
        _logger.LogWarning("Geri yukleme yapildi: {Path} (geri yukleme oncesi guvenlik yedegi: {Safety})", path, safetyBackup);
        return new { ok = true, guvenlikYedegi = Path.GetFileName(safetyBackup) };
    }

    /// <summary>
    /// Reports whether the Kurtarma setup at KurtarmaZarfYolu counts as completed and whether the
    /// session holds the "kullanici" permission. It requires no permission itself, so the interface
    /// can show the state and decide which buttons to offer.
    /// </summary>
    private object KurtarmaState() =>
        new { tamamlandi = KurtarmaDeposu.TamamlandiMi(KurtarmaZarfYolu), yetkili = _session.Can("kullanici") };

    /// <summary>
    /// Installs a Kurtarma code for the first time and returns it to the caller in the response
    /// object.
    /// </summary>
    private object KurtarmaKur()
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");

        string zarfYolu = KurtarmaZarfYolu;
        // Refuses when TamamlandiMi is already true for the envelope path, so a completed setup
        // cannot be overwritten through this call; replacing it goes through KurtarmaYenile.
        if (KurtarmaDeposu.TamamlandiMi(zarfYolu))
            throw new BridgeException("Kurtarma kodu zaten olusturulmus - yenilemek icin ayri islem kullanilmali.");

        // Kur is given KurtarmaVeriAnahtari and the envelope path, and its returned code is passed
        // back to the interface as "kod".
        string kod = KurtarmaDeposu.Kur(KurtarmaVeriAnahtari, zarfYolu);
        // The audit entry carries no detail values, so the code itself never reaches the audit log
        // or the information log.
        _audit.Write("kurtarma.kuruldu", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, null, null, null);
        _logger.LogInformation("Kurtarma kodu ilk kez olusturuldu (onay bekleniyor).");
        return new { kod };
    }

    /// <summary>
    /// Confirms an installed Kurtarma code; the information log in KurtarmaKur marks a newly
    /// created code as waiting for this step.
    /// </summary>
    private object KurtarmaOnayla()
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");

        string zarfYolu = KurtarmaZarfYolu;
        // Throws unless KuruluMu reports an installed code, so KurtarmaKur must run before this
        // confirmation can succeed.
        if (!KurtarmaDeposu.KuruluMu(zarfYolu))
            throw new BridgeException("Once kurtarma kodu olusturulmali.");

        // Onayla is applied to the same envelope path that KurtarmaKur wrote.
        KurtarmaDeposu.Onayla(zarfYolu);
        _audit.Write("kurtarma.onaylandi", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, null, null, null);
        return new { ok = true };
    }

    /// <summary>
    /// Creates a new Kurtarma code with the same Kur call as KurtarmaKur and returns it as "kod".
    /// Unlike KurtarmaKur it skips the TamamlandiMi check, so it runs whether or not a completed
    /// setup already exists. It still requires the "kullanici" permission and writes a separate
    /// "kurtarma.yenilendi" audit entry.
    /// </summary>
    private object KurtarmaYenile()
    {
        if (!CheckPermission("kullanici"))
            return PermissionResponse("kullanici");

        string kod = KurtarmaDeposu.Kur(KurtarmaVeriAnahtari, KurtarmaZarfYolu);
        _audit.Write("kurtarma.yenilendi", _settings.TerminalId(), _session.CurrentUserName, _session.CurrentUserId,
            null, null, null, null, null, null);
        // Logged as a warning because backups tied to the earlier code stop opening with the new
        // one, as the message itself states.
        _logger.LogWarning("Kurtarma kodu YENILENDI - eski koda gomulu eski MPBAK2 yedekler artik yeni kodla acilmaz.");
        return new { kod };
    }
}
