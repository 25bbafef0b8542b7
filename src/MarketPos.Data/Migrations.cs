/*
 * Holds the SQLite schema of the point-of-sale database as versioned SQL scripts, one private
 * string constant per version, from the first set of tables to later columns, indexes, triggers
 * and seed rows. Later scripts ALTER tables that earlier ones create, and CREATE TABLE or ADD
 * COLUMN fails if its target already exists. The scripts must therefore run in ascending version
 * order, each exactly once. Many scripts add BEFORE UPDATE/DELETE triggers that RAISE(ABORT), so
 * sales, payments, audit, cash, stock and staff history can only grow, and a correction is written
 * as a new row. Money is kept as integer cents and quantities as integer thousandths ('_milli'),
 * so stored amounts never pass through floating point.
 */
using Microsoft.Data.Sqlite;

namespace MarketPos.Data;

/// <summary>
/// Semaya surumlu migration.
///
/// KURAL: Uygulanmis bir migration ASLA duzenlenmez. Semada degisiklik
/// gerekiyorsa yeni surum eklenir. Aksi halde yuklu kurulumlarin semasi
/// kodla uyusmaz ve hata rastgele zamanlarda patlar.
/// </summary>
internal static partial class Migrations
{
    /// <summary>
    /// Base schema that every later script builds on. Money columns hold integer cents, so 12.50 is
    /// stored as 1250. sale_line.product_id has no REFERENCES clause, so removing a product never
    /// touches past lines, which keep their own copied name, barcode and price. receipt_counter
    /// holds one last_no per terminal, and the unique (terminal_id, receipt_no) index on sale
    /// rejects a second receipt with the same number on the same terminal. SQLite applies the ON
    /// DELETE actions declared here only while foreign-key enforcement is on for the connection.
    /// </summary>
    private const string V1_Initial = @"-- ------------------------------------------------------------------
-- Urun grubu (kategori)
-- ------------------------------------------------------------------
CREATE TABLE product_group (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    color       TEXT,
    sort_order  INTEGER NOT NULL DEFAULT 0
);

-- ------------------------------------------------------------------
-- Urun
-- barcode UNIQUE: ayni barkod iki urune baglanamaz. NULL serbest —
-- tartili urunlerin sabit barkodu olmayabilir, PLU kodu ile bulunur.
-- ------------------------------------------------------------------
CREATE TABLE product (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    barcode              TEXT,
    code                 TEXT,
    name                 TEXT    NOT NULL,
    group_id             INTEGER REFERENCES product_group(id) ON DELETE SET NULL,
    unit                 INTEGER NOT NULL DEFAULT 0,
    price_cents          INTEGER NOT NULL DEFAULT 0,
    price2_cents         INTEGER NOT NULL DEFAULT 0,
    price3_cents         INTEGER NOT NULL DEFAULT 0,
    purchase_price_cents INTEGER NOT NULL DEFAULT 0,
    vat_rate             INTEGER NOT NULL DEFAULT 0,
    stock_milli          INTEGER NOT NULL DEFAULT 0,
    tracks_stock         INTEGER NOT NULL DEFAULT 1,
    is_active            INTEGER NOT NULL DEFAULT 1,
    created_at           TEXT    NOT NULL,
    updated_at           TEXT    NOT NULL
);

CREATE UNIQUE INDEX ux_product_barcode ON product(barcode) WHERE barcode IS NOT NULL;
CREATE INDEX        ix_product_code    ON product(code)    WHERE code    IS NOT NULL;
CREATE INDEX        ix_product_name    ON product(name);
CREATE INDEX        ix_product_group   ON product(group_id);

-- ------------------------------------------------------------------
-- Musteri / cari hesap
-- ------------------------------------------------------------------
CREATE TABLE customer (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    name          TEXT    NOT NULL,
    phone         TEXT,
    tax_number    TEXT,
    address       TEXT,
    balance_cents INTEGER NOT NULL DEFAULT 0,
    discount_rate INTEGER NOT NULL DEFAULT 0,
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_at    TEXT    NOT NULL,
    updated_at    TEXT    NOT NULL
);

CREATE INDEX ix_customer_name  ON customer(name);
CREATE INDEX ix_customer_phone ON customer(phone) WHERE phone IS NOT NULL;

-- ------------------------------------------------------------------
-- Kullanici / personel ve yetkileri
-- ------------------------------------------------------------------
CREATE TABLE app_user (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    name          TEXT    NOT NULL,
    pin_hash      TEXT,
    role          TEXT    NOT NULL DEFAULT 'kasiyer',
    permissions   TEXT    NOT NULL DEFAULT '',
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_at    TEXT    NOT NULL
);

-- ------------------------------------------------------------------
-- Satis fisi
-- terminal_id bastan var: cok kasa senaryosunda fis numaralari
-- kasa bazinda artar, sonradan eklemek numaralari catisir.
-- ------------------------------------------------------------------
CREATE TABLE sale (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    receipt_no     INTEGER NOT NULL,
    terminal_id    TEXT    NOT NULL,
    user_id        INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    customer_id    INTEGER REFERENCES customer(id) ON DELETE SET NULL,
    status         INTEGER NOT NULL DEFAULT 0,
    discount_cents INTEGER NOT NULL DEFAULT 0,
    total_cents    INTEGER NOT NULL DEFAULT 0,
    created_at     TEXT    NOT NULL,
    completed_at   TEXT
);

CREATE UNIQUE INDEX ux_sale_receipt ON sale(terminal_id, receipt_no);
CREATE INDEX        ix_sale_created ON sale(created_at);
CREATE INDEX        ix_sale_status  ON sale(status);

-- ------------------------------------------------------------------
-- Satis satiri
-- name/barcode/unit_price ANLIK KOPYADIR: urun sonradan degisse de
-- gecmis fis degismez.
-- ------------------------------------------------------------------
CREATE TABLE sale_line (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id          INTEGER NOT NULL REFERENCES sale(id) ON DELETE CASCADE,
    product_id       INTEGER NOT NULL,
    name             TEXT    NOT NULL,
    barcode          TEXT,
    unit             INTEGER NOT NULL DEFAULT 0,
    quantity_milli   INTEGER NOT NULL,
    unit_price_cents INTEGER NOT NULL,
    discount_cents   INTEGER NOT NULL DEFAULT 0,
    vat_rate         INTEGER NOT NULL DEFAULT 0,
    from_scale       INTEGER NOT NULL DEFAULT 0,
    line_no          INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_sale_line_sale    ON sale_line(sale_id);
CREATE INDEX ix_sale_line_product ON sale_line(product_id);

-- ------------------------------------------------------------------
-- Satis odemesi
-- DIKKAT: OKC (yazarkasa) acikken bu tabloya kayit CIHAZ ONAYINDAN
-- SONRA yazilir. Once yazip sonra onay beklemek, iptal edilen
-- tahsilatin ""odendi"" gorunmesine yol acar (SelfQR'da canlida oldu).
-- ------------------------------------------------------------------
CREATE TABLE sale_payment (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id        INTEGER NOT NULL REFERENCES sale(id) ON DELETE CASCADE,
    kind           INTEGER NOT NULL,
    amount_cents   INTEGER NOT NULL,
    tendered_cents INTEGER,
    created_at     TEXT    NOT NULL
);

CREATE INDEX ix_sale_payment_sale ON sale_payment(sale_id);

-- ------------------------------------------------------------------
-- Stok hareketi
-- ------------------------------------------------------------------
CREATE TABLE stock_movement (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id     INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    kind           TEXT    NOT NULL,
    quantity_milli INTEGER NOT NULL,
    balance_milli  INTEGER NOT NULL,
    reference      TEXT,
    note           TEXT,
    created_at     TEXT    NOT NULL
);

CREATE INDEX ix_stock_movement_product ON stock_movement(product_id, created_at);

-- ------------------------------------------------------------------
-- Ayarlar (eski kasa yazilimlarinda INI dosyasi olurdu)
-- ------------------------------------------------------------------
CREATE TABLE setting (
    key        TEXT PRIMARY KEY,
    value      TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

-- ------------------------------------------------------------------
-- Fis numarasi sayaci (kasa bazinda)
-- ------------------------------------------------------------------
CREATE TABLE receipt_counter (
    terminal_id TEXT PRIMARY KEY,
    last_no     INTEGER NOT NULL DEFAULT 0
);";

    /// <summary>
    /// Adds a nullable image column to products and product groups. Existing rows read NULL,
    /// because SQLite adds a column without rewriting or updating any row.
    /// </summary>
    private const string V2_ProductImage = @"ALTER TABLE product       ADD COLUMN image TEXT;
ALTER TABLE product_group ADD COLUMN image TEXT;";

    /// <summary>
    /// Makes sale, sale_line and sale_payment append-only: every UPDATE and DELETE on them aborts
    /// unconditionally, so a sale row must be inserted with its final status, totals and
    /// completed_at already set. A refund is a separate sale row with kind 1 that points back
    /// through original_sale_id. Columns that later scripts add to these tables with ALTER TABLE do
    /// not fire the triggers, since adding a column updates no row. price_history and audit_log get
    /// the same treatment. label_queue keys on product_id, so each product has at most one queued
    /// label, and the partial index covers only rows with printed_at NULL.
    /// </summary>
    private const string V3_LegalCompliance = @"-- ==================================================================
-- 1) SATIS KAYITLARI DEGISMEZ (VUK 359)
--
-- VUK 359/a-b: defter/kayit/belgelerde muhasebe hilesi yapmak veya
-- kayitlari yok etmek kacakcilik sucudur (18 ay - 5 yil hapis).
-- Bu yuzden tamamlanmis satis satiri GUNCELLENEMEZ ve SILINEMEZ.
-- Duzeltme yalnizca TERS KAYIT (iade/iptal fisi) ile yapilir.
--
-- Trigger'lar veritabani seviyesinde durur: uygulama kodundaki bir
-- hata bile kaydi bozamaz.
-- ==================================================================

-- Iade / iptal fisi orijinal fisi DEGISTIRMEZ, ayri bir kayit olarak yazilir.
ALTER TABLE sale ADD COLUMN kind             INTEGER NOT NULL DEFAULT 0;  -- 0 satis, 1 iade
ALTER TABLE sale ADD COLUMN original_sale_id INTEGER REFERENCES sale(id);
ALTER TABLE sale ADD COLUMN reason           TEXT;

CREATE INDEX ix_sale_original ON sale(original_sale_id) WHERE original_sale_id IS NOT NULL;

CREATE TRIGGER trg_sale_no_update BEFORE UPDATE ON sale
BEGIN
    SELECT RAISE(ABORT, 'Satis kaydi degistirilemez (VUK 359). Duzeltme icin iade fisi kesin.');
END;

CREATE TRIGGER trg_sale_no_delete BEFORE DELETE ON sale
BEGIN
    SELECT RAISE(ABORT, 'Satis kaydi silinemez (VUK 359). Duzeltme icin iade fisi kesin.');
END;

CREATE TRIGGER trg_sale_line_no_update BEFORE UPDATE ON sale_line
BEGIN
    SELECT RAISE(ABORT, 'Satis satiri degistirilemez (VUK 359).');
END;

CREATE TRIGGER trg_sale_line_no_delete BEFORE DELETE ON sale_line
BEGIN
    SELECT RAISE(ABORT, 'Satis satiri silinemez (VUK 359).');
END;

CREATE TRIGGER trg_sale_payment_no_update BEFORE UPDATE ON sale_payment
BEGIN
    SELECT RAISE(ABORT, 'Odeme kaydi degistirilemez (VUK 359).');
END;

CREATE TRIGGER trg_sale_payment_no_delete BEFORE DELETE ON sale_payment
BEGIN
    SELECT RAISE(ABORT, 'Odeme kaydi silinemez (VUK 359).');
END;

-- ==================================================================
-- 2) FIYAT DEGISIKLIGI GECMISI
--
-- Fiyat Etiketi Yonetmeligi md.11 (RG 11/10/2025-33044 ile degisik):
-- indirimden onceki fiyat, indirim tarihinden onceki ON GUN icindeki
-- EN DUSUK fiyattir; meyve-sebze gibi cabuk bozulanlarda bir onceki
-- fiyattir. ""Ispat kulfeti saticiya aittir"" -> gecmisi tutmak zorunlu.
-- ==================================================================
CREATE TABLE price_history (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id  INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    price_cents INTEGER NOT NULL,
    valid_from  TEXT    NOT NULL,
    user_id     INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    note        TEXT
);

CREATE INDEX ix_price_history_product ON price_history(product_id, valid_from);

CREATE TRIGGER trg_price_history_no_update BEFORE UPDATE ON price_history
BEGIN
    SELECT RAISE(ABORT, 'Fiyat gecmisi degistirilemez - ispat kulfeti saticidadir.');
END;

CREATE TRIGGER trg_price_history_no_delete BEFORE DELETE ON price_history
BEGIN
    SELECT RAISE(ABORT, 'Fiyat gecmisi silinemez - ispat kulfeti saticidadir.');
END;

-- ==================================================================
-- 3) RAF ETIKETI YENILEME KUYRUGU
--
-- Fiyat Etiketi Yonetmeligi md.10/1: etiket fiyati ile kasa fiyati
-- farkliysa TUKETICI LEHINE olan uygulanir. TKHK m.77/1-a cezasi
-- URUN BASINA kesilir. Fiyat degisince etiket basilana kadar uyari kapanmaz.
-- ==================================================================
CREATE TABLE label_queue (
    product_id  INTEGER PRIMARY KEY REFERENCES product(id) ON DELETE CASCADE,
    old_price   INTEGER,
    new_price   INTEGER NOT NULL,
    queued_at   TEXT    NOT NULL,
    printed_at  TEXT
);

CREATE INDEX ix_label_queue_pending ON label_queue(queued_at) WHERE printed_at IS NULL;

-- ==================================================================
-- 4) DENETIM KAYDI
--
-- Kim, ne zaman, hangi islemi yapti. Hem ic suistimal takibi hem
-- Ticaret Bakanligi / vergi denetiminde savunma dayanagi.
-- ==================================================================
CREATE TABLE audit_log (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    at         TEXT    NOT NULL,
    user_id    INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name  TEXT,
    terminal_id TEXT   NOT NULL,
    action     TEXT    NOT NULL,
    entity     TEXT,
    entity_id  INTEGER,
    old_value  TEXT,
    new_value  TEXT,
    note       TEXT
);

CREATE INDEX ix_audit_at     ON audit_log(at);
CREATE INDEX ix_audit_action ON audit_log(action, at);

CREATE TRIGGER trg_audit_no_update BEFORE UPDATE ON audit_log
BEGIN
    SELECT RAISE(ABORT, 'Denetim kaydi degistirilemez.');
END;

CREATE TRIGGER trg_audit_no_delete BEFORE DELETE ON audit_log
BEGIN
    SELECT RAISE(ABORT, 'Denetim kaydi silinemez.');
END;

-- ==================================================================
-- 5) SATIS KISITLARI (alkol/tutun) ve DARA
--
-- 4250 s.K. m.6: alkollu icki 22:00-06:00 arasi perakende SATILAMAZ.
-- 4250 m.6 / 4207 s.K.: 18 yas alti satis yasak.
-- Fiyat Etiketi Yon. md.9/2 (11/10/2025 eki): acik satilan urunlerde
-- net miktar belirlenirken DARANIN DUSURULMESI ZORUNLUDUR.
-- ==================================================================
ALTER TABLE product ADD COLUMN age_restricted  INTEGER NOT NULL DEFAULT 0;  -- 18 yas
ALTER TABLE product ADD COLUMN hour_restricted INTEGER NOT NULL DEFAULT 0;  -- 22:00-06:00

-- Kalem bazinda dusulen dara (mili-birim). Acik urunlerde zorunlu.
ALTER TABLE sale_line ADD COLUMN tare_milli INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Stores a held cart as a parked_sale header with parked_sale_line rows whose columns mirror
    /// sale_line, so a cart can be parked and later resumed without losing scale, tare or
    /// price-override flags. Unlike the sale tables, these tables have no immutability triggers,
    /// and deleting a header removes its lines through ON DELETE CASCADE. price_overridden is added
    /// to sale_line as well, so the flag survives when a parked cart becomes a sale.
    /// </summary>
    private const string V4_ParkedSales = @"CREATE TABLE parked_sale (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    terminal_id  TEXT    NOT NULL,
    label        TEXT,
    customer_id  INTEGER REFERENCES customer(id) ON DELETE SET NULL,
    discount_cents INTEGER NOT NULL DEFAULT 0,
    total_cents  INTEGER NOT NULL DEFAULT 0,
    line_count   INTEGER NOT NULL DEFAULT 0,
    parked_at    TEXT    NOT NULL
);

CREATE INDEX ix_parked_terminal ON parked_sale(terminal_id, parked_at);

CREATE TABLE parked_sale_line (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    parked_sale_id   INTEGER NOT NULL REFERENCES parked_sale(id) ON DELETE CASCADE,
    product_id       INTEGER NOT NULL,
    name             TEXT    NOT NULL,
    barcode          TEXT,
    unit             INTEGER NOT NULL DEFAULT 0,
    quantity_milli   INTEGER NOT NULL,
    unit_price_cents INTEGER NOT NULL,
    discount_cents   INTEGER NOT NULL DEFAULT 0,
    vat_rate         INTEGER NOT NULL DEFAULT 0,
    from_scale       INTEGER NOT NULL DEFAULT 0,
    tare_milli       INTEGER NOT NULL DEFAULT 0,
    price_overridden INTEGER NOT NULL DEFAULT 0,
    line_no          INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_parked_line ON parked_sale_line(parked_sale_id);

-- Satis satirinda elle fiyat girildi mi (fiste ve raporda isaretlenir).
ALTER TABLE sale_line ADD COLUMN price_overridden INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// The partial unique index ux_shift_open allows only one shift with closed_at NULL per
    /// terminal, so opening a second shift fails until the first one is closed. The immutability
    /// trigger tests OLD.closed_at. The update that closes a shift therefore passes, because its
    /// old value is still NULL, and every later update aborts. For example, setting closed_at and
    /// counted_cents together works once, but a second attempt to adjust counted_cents is rejected.
    /// Shifts can never be deleted. cash_movement rows are append-only, and sale gains shift_id so
    /// that each sale can be tied to the shift that rang it up.
    /// </summary>
    private const string V5_ShiftAndStaff = @"CREATE TABLE shift (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    terminal_id    TEXT    NOT NULL,
    user_id        INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name      TEXT,
    opened_at      TEXT    NOT NULL,
    closed_at      TEXT,
    opening_cents  INTEGER NOT NULL DEFAULT 0,
    counted_cents  INTEGER,
    expected_cents INTEGER,
    note           TEXT
);

CREATE INDEX ix_shift_terminal ON shift(terminal_id, opened_at);
CREATE UNIQUE INDEX ux_shift_open ON shift(terminal_id) WHERE closed_at IS NULL;

-- Kapanmis vardiya degistirilemez: kasa farki sonradan duzeltilemesin.
CREATE TRIGGER trg_shift_closed_immutable BEFORE UPDATE ON shift
WHEN OLD.closed_at IS NOT NULL
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis vardiya degistirilemez.');
END;

CREATE TRIGGER trg_shift_no_delete BEFORE DELETE ON shift
BEGIN
    SELECT RAISE(ABORT, 'Vardiya kaydi silinemez.');
END;

-- Kasadan yapilan nakit giris/cikislar (tedarikciye odeme, kasa takviyesi...)
CREATE TABLE cash_movement (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    shift_id     INTEGER REFERENCES shift(id) ON DELETE SET NULL,
    terminal_id  TEXT    NOT NULL,
    kind         TEXT    NOT NULL,          -- 'giris' | 'cikis'
    amount_cents INTEGER NOT NULL,
    reason       TEXT    NOT NULL,
    user_id      INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    created_at   TEXT    NOT NULL
);

CREATE INDEX ix_cash_movement_shift ON cash_movement(shift_id);

CREATE TRIGGER trg_cash_movement_no_update BEFORE UPDATE ON cash_movement
BEGIN
    SELECT RAISE(ABORT, 'Kasa hareketi degistirilemez.');
END;

CREATE TRIGGER trg_cash_movement_no_delete BEFORE DELETE ON cash_movement
BEGIN
    SELECT RAISE(ABORT, 'Kasa hareketi silinemez. Ters kayit girin.');
END;

-- Satisi hangi vardiyanin kestigi; gun sonu mutabakati buna dayanir.
ALTER TABLE sale ADD COLUMN shift_id INTEGER REFERENCES shift(id);
CREATE INDEX ix_sale_shift ON sale(shift_id) WHERE shift_id IS NOT NULL;";

    /// <summary>
    /// Customer ledger rows store a positive amount_cents, take their direction from kind, and
    /// store the running balance_cents after the row, so a statement can be read in created_at
    /// order without re-summing. Both UPDATE and DELETE always abort. Because customer_id also
    /// cascades on delete, deleting a customer that has ledger rows aborts while foreign keys are
    /// enforced, since the cascade reaches this trigger. credit_limit_cents defaults to 0 for every
    /// existing customer.
    /// </summary>
    private const string V6_CustomerAccount = @"CREATE TABLE customer_transaction (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id  INTEGER NOT NULL REFERENCES customer(id) ON DELETE CASCADE,
    kind         TEXT    NOT NULL,          -- 'borc' | 'tahsilat'
    amount_cents INTEGER NOT NULL,          -- her zaman pozitif; yon 'kind' ile
    balance_cents INTEGER NOT NULL,         -- islem sonrasi bakiye (ekstre icin)
    sale_id      INTEGER REFERENCES sale(id) ON DELETE SET NULL,
    note         TEXT,
    user_id      INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name    TEXT,
    terminal_id  TEXT,
    created_at   TEXT    NOT NULL
);

CREATE INDEX ix_customer_tx ON customer_transaction(customer_id, created_at);
CREATE INDEX ix_customer_tx_sale ON customer_transaction(sale_id) WHERE sale_id IS NOT NULL;

-- Cari hareket degistirilemez/silinemez: veresiye defterinde duzeltme
-- ters kayitla yapilir, aksi halde musteriyle ihtilafta dayanak kalmaz.
CREATE TRIGGER trg_customer_tx_no_update BEFORE UPDATE ON customer_transaction
BEGIN
    SELECT RAISE(ABORT, 'Cari hareket degistirilemez. Ters kayit girin.');
END;

CREATE TRIGGER trg_customer_tx_no_delete BEFORE DELETE ON customer_transaction
BEGIN
    SELECT RAISE(ABORT, 'Cari hareket silinemez. Ters kayit girin.');
END;

-- Borc limiti: asilirsa veresiye satis yonetici onayina takilir.
ALTER TABLE customer ADD COLUMN credit_limit_cents INTEGER NOT NULL DEFAULT 0;
ALTER TABLE customer ADD COLUMN note TEXT;";

    /// <summary>
    /// Suppliers share the customer table and are told apart by kind (0 customer, 1 supplier). The
    /// (kind, is_active) index serves lists of active rows of one kind. A purchase header and its
    /// lines can neither be updated nor deleted, so a purchase is corrected with a return document
    /// whose kind is 1. purchase_line copies the name, barcode and unit at entry time and has no
    /// REFERENCES clause on product_id. The product columns added at the end default to 0 or NULL,
    /// so existing products stay valid without a backfill.
    /// </summary>
    private const string V7_PurchaseAndSupplier = @"-- 0 = musteri, 1 = tedarikci
ALTER TABLE customer ADD COLUMN kind INTEGER NOT NULL DEFAULT 0;
CREATE INDEX ix_customer_kind ON customer(kind, is_active);

-- ------------------------------------------------------------------
-- Alis faturasi / mal girisi
-- kind: 0 = alis, 1 = alis iadesi (tutarlari negatif)
-- ------------------------------------------------------------------
CREATE TABLE purchase (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_id     INTEGER REFERENCES customer(id) ON DELETE SET NULL,
    kind            INTEGER NOT NULL DEFAULT 0,
    document_no     TEXT,
    document_date   TEXT    NOT NULL,
    vat_included    INTEGER NOT NULL DEFAULT 0,
    subtotal_cents  INTEGER NOT NULL DEFAULT 0,
    discount_cents  INTEGER NOT NULL DEFAULT 0,
    vat_cents       INTEGER NOT NULL DEFAULT 0,
    total_cents     INTEGER NOT NULL DEFAULT 0,
    paid_cents      INTEGER NOT NULL DEFAULT 0,
    note            TEXT,
    terminal_id     TEXT    NOT NULL,
    user_id         INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name       TEXT,
    created_at      TEXT    NOT NULL
);

CREATE INDEX ix_purchase_supplier ON purchase(supplier_id, created_at);
CREATE INDEX ix_purchase_date     ON purchase(document_date);

-- Alis kaydi da mali dayanaktir: degistirilemez, silinemez.
-- Duzeltme alis iadesi (kind = 1) ile yapilir.
CREATE TRIGGER trg_purchase_no_update BEFORE UPDATE ON purchase
BEGIN
    SELECT RAISE(ABORT, 'Alis faturasi degistirilemez. Duzeltme icin alis iadesi girin.');
END;

CREATE TRIGGER trg_purchase_no_delete BEFORE DELETE ON purchase
BEGIN
    SELECT RAISE(ABORT, 'Alis faturasi silinemez. Duzeltme icin alis iadesi girin.');
END;

CREATE TABLE purchase_line (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    purchase_id       INTEGER NOT NULL REFERENCES purchase(id) ON DELETE CASCADE,
    product_id        INTEGER NOT NULL,
    name              TEXT    NOT NULL,
    barcode           TEXT,
    unit              INTEGER NOT NULL DEFAULT 0,
    quantity_milli    INTEGER NOT NULL,
    cost_cents        INTEGER NOT NULL,          -- birim alis fiyati (KDV haric)
    discount_percent  INTEGER NOT NULL DEFAULT 0,
    vat_rate          INTEGER NOT NULL DEFAULT 0,
    sale_price_cents  INTEGER,                   -- doluysa urunun satis fiyati guncellenir
    line_no           INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_purchase_line ON purchase_line(purchase_id);

CREATE TRIGGER trg_purchase_line_no_update BEFORE UPDATE ON purchase_line
BEGIN
    SELECT RAISE(ABORT, 'Alis satiri degistirilemez.');
END;

CREATE TRIGGER trg_purchase_line_no_delete BEFORE DELETE ON purchase_line
BEGIN
    SELECT RAISE(ABORT, 'Alis satiri silinemez.');
END;

-- ------------------------------------------------------------------
-- Urun kartinda eksik kalan alanlar (POSSTART urun karti karsiligi)
-- ------------------------------------------------------------------
ALTER TABLE product ADD COLUMN pos_price_cents  INTEGER NOT NULL DEFAULT 0;  -- kartla farkli fiyat
ALTER TABLE product ADD COLUMN min_stock_milli  INTEGER NOT NULL DEFAULT 0;  -- kritik stok
ALTER TABLE product ADD COLUMN expiry_date      TEXT;                        -- son kullanma tarihi
ALTER TABLE product ADD COLUMN shelf_life_days  INTEGER NOT NULL DEFAULT 0;  -- raf omru
ALTER TABLE product ADD COLUMN origin           TEXT;                        -- ulke
ALTER TABLE product ADD COLUMN printer          TEXT;                        -- urun bazinda yazici
ALTER TABLE product ADD COLUMN attributes       TEXT;                        -- ozellikler
ALTER TABLE product ADD COLUMN loyalty_points   INTEGER NOT NULL DEFAULT 0;  -- puan
ALTER TABLE product ADD COLUMN supplier_id      INTEGER REFERENCES customer(id) ON DELETE SET NULL;

CREATE INDEX ix_product_supplier ON product(supplier_id) WHERE supplier_id IS NOT NULL;
CREATE INDEX ix_product_expiry   ON product(expiry_date) WHERE expiry_date IS NOT NULL;";

    /// <summary>
    /// Backfills the new per-product cost basis in thousandths of a cent from the existing purchase
    /// price. For example, purchase_price_cents 1250 becomes cost_basis_milli 1250000. Products
    /// with a purchase price of 0 or less keep the column default of 0. Sale and parked lines get a
    /// nullable cost_cents, so lines written before this script read NULL rather than a made-up
    /// cost.
    /// </summary>
    private const string V8_CostSnapshot = @"ALTER TABLE sale_line   ADD COLUMN cost_cents INTEGER;
ALTER TABLE parked_sale_line ADD COLUMN cost_cents INTEGER;

-- Urun kartinda maliyet tabani: mili-kurus (kurus x 1000).
-- purchase_price_cents gosterim icin kurus olarak kalir.
ALTER TABLE product ADD COLUMN cost_basis_milli INTEGER NOT NULL DEFAULT 0;

UPDATE product SET cost_basis_milli = purchase_price_cents * 1000
WHERE purchase_price_cents > 0;";

    /// <summary>
    /// Lets a refund line point at the exact sale_line it reverses. The link is a self-reference on
    /// sale_line, and the original line itself is never updated, since sale_line rejects updates.
    /// The partial index holds only refund lines, which keeps the lookup of refunds for a given
    /// line small.
    /// </summary>
    private const string V9_RefundLineLink = @"ALTER TABLE sale_line ADD COLUMN refund_of_line_id INTEGER
    REFERENCES sale_line(id);

CREATE INDEX ix_sale_line_refund_of ON sale_line(refund_of_line_id)
    WHERE refund_of_line_id IS NOT NULL;";

    /// <summary>
    /// A stock count moves from status 0 to 1 once. The header trigger tests OLD.status, so the
    /// completing update passes and any later update aborts. Line updates are checked against the
    /// parent's current status through a subquery, so lines stay editable while the count is open.
    /// For example, counted_milli can change from NULL to 480 before completion but not after.
    /// expected_milli and cost_basis_milli are copied when the line is created. The unique
    /// (count_id, product_id) index keeps each product to a single line per count.
    /// </summary>
    private const string V10_StockCount = @"CREATE TABLE stock_count (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    group_id      INTEGER REFERENCES product_group(id),
    note          TEXT,
    status        INTEGER NOT NULL DEFAULT 0,   -- 0 acik, 1 tamamlandi
    terminal_id   TEXT    NOT NULL,
    user_id       INTEGER REFERENCES app_user(id),
    user_name     TEXT,
    created_at    TEXT    NOT NULL,
    completed_at  TEXT
);

CREATE TABLE stock_count_line (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    count_id         INTEGER NOT NULL REFERENCES stock_count(id) ON DELETE CASCADE,
    product_id       INTEGER NOT NULL REFERENCES product(id),
    name             TEXT    NOT NULL,
    barcode          TEXT,
    unit             INTEGER NOT NULL,
    expected_milli   INTEGER NOT NULL,          -- sayim anindaki kayitli stok
    counted_milli    INTEGER,                   -- NULL = henuz sayilmadi
    cost_basis_milli INTEGER NOT NULL DEFAULT 0, -- fark tutarinin hesabi icin
    line_no          INTEGER NOT NULL
);

CREATE UNIQUE INDEX ux_stock_count_line ON stock_count_line(count_id, product_id);
CREATE INDEX ix_stock_count_status ON stock_count(status, created_at);

-- Tamamlanmis sayim kilitlenir; duzeltme yeni sayimla yapilir.
CREATE TRIGGER trg_stock_count_completed_immutable
BEFORE UPDATE ON stock_count
WHEN OLD.status = 1
BEGIN
    SELECT RAISE(ABORT, 'Tamamlanmis sayim degistirilemez.');
END;

CREATE TRIGGER trg_stock_count_line_locked
BEFORE UPDATE ON stock_count_line
WHEN (SELECT status FROM stock_count WHERE id = OLD.count_id) = 1
BEGIN
    SELECT RAISE(ABORT, 'Tamamlanmis sayimin satiri degistirilemez.');
END;

CREATE TRIGGER trg_stock_count_line_no_delete
BEFORE DELETE ON stock_count_line
WHEN (SELECT status FROM stock_count WHERE id = OLD.count_id) = 1
BEGIN
    SELECT RAISE(ABORT, 'Tamamlanmis sayimin satiri silinemez.');
END;";

    /// <summary>
    /// Adds an optional category and a payment_kind to cash movements. Every existing row receives
    /// payment_kind 1 through the column default, since the default fills in for rows written
    /// before the column existed. The partial index covers only categorised movements.
    /// </summary>
    private const string V11_CashDetail = @"ALTER TABLE cash_movement ADD COLUMN category TEXT;

-- Odeme turu: PaymentKind ile ayni sayisal degerler (1 nakit, 3 kart...).
ALTER TABLE cash_movement ADD COLUMN payment_kind INTEGER NOT NULL DEFAULT 1;

CREATE INDEX ix_cash_movement_category ON cash_movement(category)
    WHERE category IS NOT NULL;";

    /// <summary>
    /// Maps product shortcuts onto a page and position grid. The unique (page, position) index lets
    /// one button occupy each slot, so moving a button onto a taken slot fails until the other
    /// button moves away. Deleting a product removes its buttons by cascade.
    /// </summary>
    private const string V12_QuickButtons = @"CREATE TABLE quick_button (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    page       INTEGER NOT NULL DEFAULT 1,
    position   INTEGER NOT NULL,
    product_id INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    label      TEXT,
    color      TEXT
);

-- Bir konumda tek buton olabilir.
CREATE UNIQUE INDEX ux_quick_button_slot ON quick_button(page, position);";

    /// <summary>
    /// Purchase orders are open while status is 0. The header trigger tests OLD.status &lt;&gt; 0,
    /// so the update that closes (1) or cancels (2) an order passes, while later header updates and
    /// updates to that order's lines abort. Line checks read the parent order's status through a
    /// subquery on OLD.order_id. purchase_id links a closed order to the purchase it became. The
    /// unique (order_id, product_id) index stops a product from appearing twice on one order, so
    /// quantities must be merged into the existing line.
    /// </summary>
    private const string V13_PurchaseOrder = @"CREATE TABLE purchase_order (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_id  INTEGER REFERENCES customer(id),
    status       INTEGER NOT NULL DEFAULT 0,   -- 0 acik, 1 kapandi, 2 iptal
    note         TEXT,
    expected_at  TEXT,
    purchase_id  INTEGER REFERENCES purchase(id),
    terminal_id  TEXT    NOT NULL,
    user_id      INTEGER REFERENCES app_user(id),
    user_name    TEXT,
    created_at   TEXT    NOT NULL,
    closed_at    TEXT
);

CREATE TABLE purchase_order_line (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    order_id       INTEGER NOT NULL REFERENCES purchase_order(id) ON DELETE CASCADE,
    product_id     INTEGER NOT NULL REFERENCES product(id),
    name           TEXT    NOT NULL,
    barcode        TEXT,
    unit           INTEGER NOT NULL,
    quantity_milli INTEGER NOT NULL,
    cost_cents     INTEGER NOT NULL DEFAULT 0,
    line_no        INTEGER NOT NULL
);

CREATE UNIQUE INDEX ux_order_line ON purchase_order_line(order_id, product_id);
CREATE INDEX ix_order_status ON purchase_order(status, created_at);

-- Kapanan siparis degistirilemez: faturaya donusmustur.
CREATE TRIGGER trg_order_closed_immutable
BEFORE UPDATE ON purchase_order
WHEN OLD.status <> 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis siparis degistirilemez.');
END;

CREATE TRIGGER trg_order_line_locked
BEFORE UPDATE ON purchase_order_line
WHEN (SELECT status FROM purchase_order WHERE id = OLD.order_id) <> 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis siparisin satiri degistirilemez.');
END;";

    /// <summary>
    /// A campaign groups per-product price lines. normal_price_cents keeps the price from before
    /// the campaign so it can be restored, and applied records whether the campaign price has been
    /// written to the product. The unique (campaign_id, product_id) index allows one line per
    /// product in each campaign. status and its date fields are plain columns with no triggers
    /// guarding their order.
    /// </summary>
    private const string V14_Campaign = @"CREATE TABLE campaign (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    starts_on   TEXT    NOT NULL,
    ends_on     TEXT    NOT NULL,
    status      INTEGER NOT NULL DEFAULT 0,  -- 0 planlandi, 1 basladi, 2 bitti, 3 iptal
    terminal_id TEXT    NOT NULL,
    user_name   TEXT,
    created_at  TEXT    NOT NULL,
    started_at  TEXT,
    ended_at    TEXT
);

CREATE TABLE campaign_line (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    campaign_id       INTEGER NOT NULL REFERENCES campaign(id) ON DELETE CASCADE,
    product_id        INTEGER NOT NULL REFERENCES product(id),
    name              TEXT    NOT NULL,
    normal_price_cents INTEGER NOT NULL,   -- kampanya oncesi fiyat (geri donus icin)
    campaign_price_cents INTEGER NOT NULL,
    applied           INTEGER NOT NULL DEFAULT 0
);

CREATE UNIQUE INDEX ux_campaign_line ON campaign_line(campaign_id, product_id);
CREATE INDEX ix_campaign_status ON campaign(status, starts_on);";

    /// <summary>
    /// Adds a points balance to customers and an append-only movement log: points is signed (earned
    /// positive, spent negative), and balance is the total after the movement. Updates always
    /// abort. A delete is refused only while a customer row with the same id still exists, so the
    /// ON DELETE CASCADE from a customer that no longer exists is not blocked by this trigger.
    /// </summary>
    private const string V15_LoyaltyPoints = @"ALTER TABLE customer ADD COLUMN points INTEGER NOT NULL DEFAULT 0;

CREATE TABLE loyalty_movement (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL REFERENCES customer(id) ON DELETE CASCADE,
    points      INTEGER NOT NULL,          -- kazanim +, kullanim -
    balance     INTEGER NOT NULL,          -- hareket sonrasi bakiye
    sale_id     INTEGER REFERENCES sale(id),
    note        TEXT,
    user_name   TEXT,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_loyalty_customer ON loyalty_movement(customer_id, created_at);

CREATE TRIGGER trg_loyalty_no_update BEFORE UPDATE ON loyalty_movement
BEGIN
    SELECT RAISE(ABORT, 'Puan hareketi degistirilemez.');
END;

CREATE TRIGGER trg_loyalty_no_delete BEFORE DELETE ON loyalty_movement
WHEN (SELECT COUNT(*) FROM customer WHERE id = OLD.customer_id) > 0
BEGIN
    SELECT RAISE(ABORT, 'Puan hareketi silinemez.');
END;";

    /// <summary>
    /// Adds salary and contact fields to app_user and a staff payment log. kind and period are free
    /// text with no CHECK. Updates always abort, and a delete is refused only while the referenced
    /// app_user row still exists, so the cascade from a removed user can clear its payments.
    /// </summary>
    private const string V16_Payroll = @"ALTER TABLE app_user ADD COLUMN salary_cents INTEGER NOT NULL DEFAULT 0;
ALTER TABLE app_user ADD COLUMN hired_on TEXT;
ALTER TABLE app_user ADD COLUMN phone TEXT;
ALTER TABLE app_user ADD COLUMN note TEXT;

CREATE TABLE staff_payment (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id      INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    kind         TEXT    NOT NULL,   -- 'maas' | 'avans' | 'prim' | 'kesinti'
    amount_cents INTEGER NOT NULL,
    period       TEXT,               -- 'yyyy-MM' (maas icin)
    note         TEXT,
    terminal_id  TEXT    NOT NULL,
    created_by   TEXT,
    created_at   TEXT    NOT NULL
);

CREATE INDEX ix_staff_payment_user ON staff_payment(user_id, created_at);

CREATE TRIGGER trg_staff_payment_no_update BEFORE UPDATE ON staff_payment
BEGIN
    SELECT RAISE(ABORT, 'Personel odemesi degistirilemez. Ters kayit girin.');
END;

CREATE TRIGGER trg_staff_payment_no_delete BEFORE DELETE ON staff_payment
WHEN (SELECT COUNT(*) FROM app_user WHERE id = OLD.user_id) > 0
BEGIN
    SELECT RAISE(ABORT, 'Personel odemesi silinemez.');
END;";

    /// <summary>
    /// Completes the order lock from the earlier order script. Inserting a line into, or deleting a
    /// line from, a closed or cancelled order now aborts, and so does deleting the order itself.
    /// The move trigger tests NEW.order_id while the earlier line lock tests OLD.order_id, so
    /// changing a line's order_id needs both orders open. For example, moving a line from open
    /// order 5 to closed order 7 aborts here, and moving it from closed order 7 to open order 5
    /// aborts in the earlier lock.
    /// </summary>
    private const string V17_OrderLock = @"CREATE TRIGGER trg_order_line_no_insert
BEFORE INSERT ON purchase_order_line
WHEN (SELECT status FROM purchase_order WHERE id = NEW.order_id) <> 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis siparise satir eklenemez.');
END;

CREATE TRIGGER trg_order_line_no_delete
BEFORE DELETE ON purchase_order_line
WHEN (SELECT status FROM purchase_order WHERE id = OLD.order_id) <> 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis siparisin satiri silinemez.');
END;

-- Satir baska bir siparise TASINAMAZ: hedef de acik olmali.
CREATE TRIGGER trg_order_line_no_move
BEFORE UPDATE ON purchase_order_line
WHEN (SELECT status FROM purchase_order WHERE id = NEW.order_id) <> 0
BEGIN
    SELECT RAISE(ABORT, 'Satir kapanmis siparise tasinamaz.');
END;

-- Kapanmis siparis SILINEMEZ: silinirse satirlari da cascade ile gider
-- ve fatura ile arasindaki denetim bagi kopar.
CREATE TRIGGER trg_order_no_delete
BEFORE DELETE ON purchase_order
WHEN OLD.status <> 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis siparis silinemez.');
END;";

    /// <summary>
    /// Adds a descending created_at index so the newest stock movements across all products can be
    /// read first. IF NOT EXISTS makes the statement a no-op when an index with that name is
    /// already present.
    /// </summary>
    private const string V18_MovementDateIndex = @"CREATE INDEX IF NOT EXISTS ix_stock_movement_created
    ON stock_movement(created_at DESC);";

    /// <summary>
    /// Adds SMS consent fields to customers and an SMS log keyed by batch. Status starts as
    /// 'kuyruk'. The update trigger tests OLD.status, so the update that sets status to
    /// 'gonderildi' goes through, and any update after it aborts. Deleting any SMS row aborts
    /// whatever its status. parts defaults to 1 for a single-part message.
    /// </summary>
    private const string V19_Sms = @"ALTER TABLE customer ADD COLUMN sms_consent    INTEGER NOT NULL DEFAULT 0;
ALTER TABLE customer ADD COLUMN sms_consent_at TEXT;

CREATE TABLE sms_message (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    batch_id    TEXT    NOT NULL,
    customer_id INTEGER REFERENCES customer(id) ON DELETE SET NULL,
    phone       TEXT    NOT NULL,
    body        TEXT    NOT NULL,
    kind        TEXT    NOT NULL,
    parts       INTEGER NOT NULL DEFAULT 1,
    status      TEXT    NOT NULL DEFAULT 'kuyruk',
    error       TEXT,
    user_id     INTEGER,
    user_name   TEXT,
    created_at  TEXT    NOT NULL,
    sent_at     TEXT
);

CREATE INDEX ix_sms_batch   ON sms_message(batch_id);
CREATE INDEX ix_sms_created ON sms_message(created_at DESC);

-- Gonderilmis mesaj degistirilemez.
CREATE TRIGGER trg_sms_sent_no_update
BEFORE UPDATE ON sms_message
WHEN OLD.status = 'gonderildi'
BEGIN
    SELECT RAISE(ABORT, 'Gonderilmis SMS degistirilemez.');
END;

-- Hicbir SMS kaydi silinemez: silinebilen kayit delil olamaz.
CREATE TRIGGER trg_sms_no_delete
BEFORE DELETE ON sms_message
BEGIN
    SELECT RAISE(ABORT, 'SMS kaydi silinemez.');
END;";

    /// <summary>
    /// The partial unique index lets each user have only one staff_shift row with ended_at NULL, so
    /// a second clock-in fails until the first one is closed. The update trigger tests
    /// OLD.ended_at, so the clock-out update passes and the closed row stays fixed afterwards. An
    /// open row can still be edited or deleted. A closed row can be deleted only when its app_user
    /// row no longer exists, so a cascade from a removed user is not blocked. staff_document
    /// records have no triggers.
    /// </summary>
    private const string V20_Attendance = @"CREATE TABLE staff_shift (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id       INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    started_at    TEXT    NOT NULL,
    ended_at      TEXT,
    break_minutes INTEGER,
    note          TEXT,
    terminal_id   TEXT    NOT NULL,
    created_at    TEXT    NOT NULL
);

CREATE INDEX ix_staff_shift_user ON staff_shift(user_id, started_at DESC);

-- Ayni personelin AYNI ANDA iki acik vardiyasi olamaz: ""cikis
-- yapmayi unuttum"" durumu iki kayit uretirse mesai iki kez sayilir.
CREATE UNIQUE INDEX ux_staff_shift_open
    ON staff_shift(user_id) WHERE ended_at IS NULL;

-- Kapanmis vardiya degistirilemez.
CREATE TRIGGER trg_staff_shift_no_edit
BEFORE UPDATE ON staff_shift
WHEN OLD.ended_at IS NOT NULL
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis mesai kaydi degistirilemez.');
END;

CREATE TRIGGER trg_staff_shift_no_delete
BEFORE DELETE ON staff_shift
WHEN OLD.ended_at IS NOT NULL
  AND (SELECT COUNT(*) FROM app_user WHERE id = OLD.user_id) > 0
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis mesai kaydi silinemez.');
END;

CREATE TABLE staff_document (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id     INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    kind        TEXT    NOT NULL,
    number      TEXT,
    issued_on   TEXT,
    expires_on  TEXT,
    note        TEXT,
    created_at  TEXT    NOT NULL,
    updated_at  TEXT    NOT NULL
);

CREATE INDEX ix_staff_document_user   ON staff_document(user_id);
CREATE INDEX ix_staff_document_expiry ON staff_document(expires_on)
    WHERE expires_on IS NOT NULL;";

    /// <summary>
    /// Print templates are grouped by kind. The partial unique index allows at most one row with
    /// is_default = 1 per kind. To switch the default, the old default must be cleared before the
    /// new one is set, or the second update fails on the index.
    /// </summary>
    private const string V21_PrintTemplate = @"CREATE TABLE print_template (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    kind        TEXT    NOT NULL,           -- 'fis' | 'etiket'
    is_default  INTEGER NOT NULL DEFAULT 0,
    header      TEXT    NOT NULL DEFAULT '',
    footer      TEXT    NOT NULL DEFAULT '',
    created_at  TEXT    NOT NULL,
    updated_at  TEXT    NOT NULL
);

CREATE INDEX ix_print_template_kind ON print_template(kind);

-- Her tur icin EN FAZLA BIR varsayilan: ikisi birden varsayilan olsa
-- hangisinin basildigi rastgele olurdu.
CREATE UNIQUE INDEX ux_print_template_default
    ON print_template(kind) WHERE is_default = 1;";

    /// <summary>
    /// Payment methods have a unique code and a numeric kind, plus flags read at checkout and at
    /// day end. commission_bp holds an integer whose unit the column comment gives.
    /// sale_payment.method_id is nullable, so payments recorded before this script keep NULL.
    /// Because sale_payment rejects updates, those rows are never filled in later.
    /// </summary>
    private const string V22_PaymentMethod = @"CREATE TABLE payment_method (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    code              TEXT    NOT NULL UNIQUE,
    name              TEXT    NOT NULL,
    kind              INTEGER NOT NULL,
    is_active         INTEGER NOT NULL DEFAULT 1,
    sort_order        INTEGER NOT NULL DEFAULT 0,

    -- Cekmece yalnizca gercekten para giren araclarda acilir; kartta
    -- acilan cekmece hem gereksiz hem kasa sayimini bozan bir aliskanlik.
    opens_drawer      INTEGER NOT NULL DEFAULT 0,

    -- Gun sonunda ""kasada olmali"" rakamina giriyor mu.
    counts_as_cash    INTEGER NOT NULL DEFAULT 0,

    -- Yas sinirli urun (alkol/tutun) bu araclarla alinamaz.
    blocks_restricted INTEGER NOT NULL DEFAULT 0,

    -- Komisyon binde. Hakedis tahmini icin; muhasebe yerine gecmez.
    commission_bp     INTEGER NOT NULL DEFAULT 0,

    created_at        TEXT    NOT NULL,
    updated_at        TEXT    NOT NULL
);

CREATE INDEX ix_payment_method_active ON payment_method(is_active, sort_order);

-- Odemenin HANGI ARACLA yapildigi. NULL = eski kayit (arac tanimi
-- gelmeden once kesilmis fis); raporlar bunu kategorisinden okur.
ALTER TABLE sale_payment ADD COLUMN method_id INTEGER REFERENCES payment_method(id);

CREATE INDEX ix_sale_payment_method ON sale_payment(method_id);";

    /// <summary>
    /// Stores have a unique code. Group membership is a (group_id, store_id) pair, and removing
    /// either side drops the pair by cascade. app_user gets a scope that defaults to 'magaza' and
    /// an optional store_id. sale.store_code is plain text with no REFERENCES clause, so renaming
    /// or deleting a store does not change past sales, and the partial index skips rows from
    /// single-store installs where the column is NULL.
    /// </summary>
    private const string V23_Chain = @"CREATE TABLE store (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    code       TEXT    NOT NULL UNIQUE,
    name       TEXT    NOT NULL,
    region     TEXT,
    city       TEXT,
    format     TEXT,
    is_active  INTEGER NOT NULL DEFAULT 1,
    created_at TEXT    NOT NULL,
    updated_at TEXT    NOT NULL
);

CREATE INDEX ix_store_region ON store(region) WHERE region IS NOT NULL;

-- Magaza grubu: bolge, sehir, format ya da serbest secim.
CREATE TABLE store_group (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    name       TEXT    NOT NULL,
    note       TEXT,
    created_at TEXT    NOT NULL
);

CREATE TABLE store_group_member (
    group_id INTEGER NOT NULL REFERENCES store_group(id) ON DELETE CASCADE,
    store_id INTEGER NOT NULL REFERENCES store(id)       ON DELETE CASCADE,
    PRIMARY KEY (group_id, store_id)
);

CREATE INDEX ix_store_group_member_store ON store_group_member(store_id);

-- Kullanici kapsami. Varsayilan MAGAZA: mevcut kurulumlarda tek
-- magaza var ve kimse kazara butun zinciri gormemeli.
ALTER TABLE app_user ADD COLUMN scope    TEXT NOT NULL DEFAULT 'magaza';
ALTER TABLE app_user ADD COLUMN store_id INTEGER REFERENCES store(id);

-- Satisin kesildigi magaza. Tek magazali kurulumda bos kalir.
ALTER TABLE sale ADD COLUMN store_code TEXT;

CREATE INDEX ix_sale_store ON sale(store_code, completed_at)
    WHERE store_code IS NOT NULL;";

    /// <summary>
    /// price_rule holds one row per pricing rule. Kind, target and scope are integers whose meaning
    /// the schema does not constrain, and the date, minute and weekday columns bound when a rule
    /// may apply. sale_line_discount records each rule's effect per sale. line_index refers to a
    /// line by its position in the sale, not to a sale_line id, and rule_name is copied so the
    /// record still reads correctly after a rule is renamed or removed. Updates to these records
    /// abort.
    /// </summary>
    private const string V24_PriceRule = @"CREATE TABLE price_rule (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    name           TEXT    NOT NULL,
    kind           INTEGER NOT NULL,
    value_cents    INTEGER NOT NULL DEFAULT 0,
    buy_quantity   INTEGER NOT NULL DEFAULT 0,
    pay_quantity   INTEGER NOT NULL DEFAULT 0,

    target         INTEGER NOT NULL DEFAULT 2,
    target_id      INTEGER,

    scope          INTEGER NOT NULL DEFAULT 0,
    scope_value    TEXT,

    starts_on      TEXT,
    ends_on        TEXT,
    start_minute   INTEGER,
    end_minute     INTEGER,
    weekdays       INTEGER NOT NULL DEFAULT 0,

    min_quantity_milli INTEGER NOT NULL DEFAULT 0,
    min_amount_cents   INTEGER NOT NULL DEFAULT 0,

    priority       INTEGER NOT NULL DEFAULT 0,
    stackable      INTEGER NOT NULL DEFAULT 0,
    is_active      INTEGER NOT NULL DEFAULT 1,

    created_by     TEXT,
    created_at     TEXT    NOT NULL,
    updated_at     TEXT    NOT NULL
);

CREATE INDEX ix_price_rule_active ON price_rule(is_active, priority);

-- Hangi satira hangi kural ne kadar indirim uyguladi.
CREATE TABLE sale_line_discount (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id        INTEGER NOT NULL REFERENCES sale(id) ON DELETE CASCADE,
    line_index     INTEGER NOT NULL,
    rule_id        INTEGER,
    rule_name      TEXT    NOT NULL,
    discount_cents INTEGER NOT NULL,
    created_at     TEXT    NOT NULL
);

CREATE INDEX ix_sale_line_discount_sale ON sale_line_discount(sale_id);

-- Uygulanmis indirim DEGISTIRILEMEZ: satisin kendisi degistirilemez
-- (VUK 359) ve indirim satisin bir parcasidir.
CREATE TRIGGER trg_sale_line_discount_no_update
BEFORE UPDATE ON sale_line_discount
BEGIN
    SELECT RAISE(ABORT, 'Uygulanmis indirim degistirilemez.');
END;";

    /// <summary>
    /// Adds two integer label fields to products, both defaulting to 0 for existing rows.
    /// </summary>
    private const string V25_LabelFields = @"ALTER TABLE product ADD COLUMN deposit_cents INTEGER NOT NULL DEFAULT 0;
ALTER TABLE product ADD COLUMN domestic      INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Adds an integer reason code to campaigns. Every existing campaign reads 0 through the
    /// default.
    /// </summary>
    private const string V26_CampaignReason = @"ALTER TABLE campaign ADD COLUMN reason INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Each waste row is a fixed record of stock leaving the shelf. quantity_milli is positive for
    /// the amount removed, and cost_cents is the money value stored with it. For example, 2.5 units
    /// at a cost basis of 4000000 milli-cents per unit would be stored as 10000 cents, if
    /// cost_cents is taken as quantity times cost basis. Updates and deletes always abort. Because
    /// product_id cascades, deleting a product with waste rows aborts while foreign keys are
    /// enforced.
    /// </summary>
    private const string V27_Waste = @"CREATE TABLE waste (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id       INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    product_name     TEXT    NOT NULL,   -- anlik kopya: urun adi degisse de gecmis sabit
    unit             INTEGER NOT NULL DEFAULT 0,
    quantity_milli   INTEGER NOT NULL,   -- pozitif: stoktan CIKAN miktar
    cost_basis_milli INTEGER NOT NULL,   -- o andaki birim maliyet tabani
    cost_cents       INTEGER NOT NULL,   -- kaybin parasal degeri
    reason           TEXT    NOT NULL,   -- bozulma|kirilma|calinma|skt|numune|personel|soguk|diger
    note             TEXT,
    user_id          INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name        TEXT,
    terminal_id      TEXT    NOT NULL,
    created_at       TEXT    NOT NULL
);

CREATE INDEX ix_waste_date    ON waste(created_at);
CREATE INDEX ix_waste_product ON waste(product_id, created_at);
CREATE INDEX ix_waste_reason  ON waste(reason);

CREATE TRIGGER trg_waste_no_update BEFORE UPDATE ON waste
BEGIN
    SELECT RAISE(ABORT, 'Fire kaydi degistirilemez. Duzeltme icin ters kayit girin.');
END;

CREATE TRIGGER trg_waste_no_delete BEFORE DELETE ON waste
BEGIN
    SELECT RAISE(ABORT, 'Fire kaydi silinemez.');
END;";

    /// <summary>
    /// Recipes are editable templates, and productions are fixed records. A production copies its
    /// recipe name, and each production_line copies the product name, unit, quantity and cost. Its
    /// product_id has no REFERENCES clause, so editing or removing a recipe or product leaves past
    /// productions as they were. role separates consumed inputs ('girdi') from produced outputs
    /// ('cikti'). Both production tables reject every update and delete, while recipe and
    /// recipe_line do not.
    /// </summary>
    private const string V28_Production = @"-- Kayitli recete (sablon). Uretim fisi bundan TURETILIR ama ona
-- BAGLI DEGILDIR: recete sonradan degisse de gecmis uretimin
-- kalemleri sabit kalir.
CREATE TABLE recipe (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    note        TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT    NOT NULL,
    updated_at  TEXT    NOT NULL
);

-- role: 'girdi' | 'cikti'
CREATE TABLE recipe_line (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    recipe_id      INTEGER NOT NULL REFERENCES recipe(id) ON DELETE CASCADE,
    product_id     INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    role           TEXT    NOT NULL,
    quantity_milli INTEGER NOT NULL,
    line_no        INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_recipe_line ON recipe_line(recipe_id);

-- Uygulanmis uretim.
CREATE TABLE production (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    recipe_id     INTEGER REFERENCES recipe(id) ON DELETE SET NULL,
    recipe_name   TEXT,                      -- anlik kopya
    input_cost_cents  INTEGER NOT NULL DEFAULT 0,
    note          TEXT,
    user_id       INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    user_name     TEXT,
    terminal_id   TEXT    NOT NULL,
    created_at    TEXT    NOT NULL
);

CREATE INDEX ix_production_date ON production(created_at);

CREATE TABLE production_line (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    production_id    INTEGER NOT NULL REFERENCES production(id) ON DELETE CASCADE,
    product_id       INTEGER NOT NULL,
    product_name     TEXT    NOT NULL,       -- anlik kopya
    unit             INTEGER NOT NULL DEFAULT 0,
    role             TEXT    NOT NULL,       -- 'girdi' | 'cikti'
    quantity_milli   INTEGER NOT NULL,
    cost_cents       INTEGER NOT NULL,       -- girdide tuketilen, ciktida yuklenen
    cost_basis_milli INTEGER NOT NULL,       -- ciktinin yeni birim maliyeti
    line_no          INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_production_line ON production_line(production_id);

CREATE TRIGGER trg_production_no_update BEFORE UPDATE ON production
BEGIN
    SELECT RAISE(ABORT, 'Uygulanmis uretim degistirilemez.');
END;

CREATE TRIGGER trg_production_no_delete BEFORE DELETE ON production
BEGIN
    SELECT RAISE(ABORT, 'Uygulanmis uretim silinemez.');
END;

CREATE TRIGGER trg_production_line_no_update BEFORE UPDATE ON production_line
BEGIN
    SELECT RAISE(ABORT, 'Uretim satiri degistirilemez.');
END;

CREATE TRIGGER trg_production_line_no_delete BEFORE DELETE ON production_line
BEGIN
    SELECT RAISE(ABORT, 'Uretim satiri silinemez.');
END;";

    /// <summary>
    /// Adds chain-level staff fields and three scheduling tables. staff_leave stores a days count
    /// next to the date range, so the count is not derived from the dates. The unique (user_id,
    /// work_date) index on staff_roster gives each person one row per day, and start_minute NULL
    /// marks a day off. The announcement_read primary key (announcement_id, store_code) records the
    /// first reader per store, so a second insert for the same store and announcement fails.
    /// Announcements reject updates, but deletes are not blocked.
    /// </summary>
    private const string V29_ChainOperations = @"-- Magaza terminal kimligi. Mudurden BAGIMSIZ.
ALTER TABLE store ADD COLUMN access_code_hash TEXT;

-- Personelin gorev tanimi (reyon sorumlusu, kasiyer, depo...).
ALTER TABLE app_user ADD COLUMN job_title TEXT;

-- Personel numarasi: kasada kose rozetinde ve fiste gorunur.
-- Denetimde ""hangi kasiyer"" sorusunun kisa cevabi budur.
ALTER TABLE app_user ADD COLUMN staff_no TEXT;

-- Merkez tarafindan atanan magaza rolu:
--   'mudur' | 'mudurYardimcisi' | 'personel'
-- app_user.role (kasiyer/yonetici) YETKI kumesini belirler; bu alan
-- ORGANIZASYONDAKI yeri belirler. Ikisi ayri sorulardir: bir mudur
-- yardimcisinin kasa yetkisi olabilir de olmayabilir de.
ALTER TABLE app_user ADD COLUMN store_role TEXT NOT NULL DEFAULT 'personel';

CREATE INDEX ix_app_user_store ON app_user(store_id);

-- ------------------------------------------------------------------
-- Yillik izin ve devamsizlik
-- ------------------------------------------------------------------
CREATE TABLE staff_leave (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id    INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    kind       TEXT    NOT NULL,          -- yillik | ucretsiz | raporlu | mazeret
    starts_on  TEXT    NOT NULL,
    ends_on    TEXT    NOT NULL,
    days       INTEGER NOT NULL,
    note       TEXT,
    created_by TEXT,
    created_at TEXT    NOT NULL
);

CREATE INDEX ix_staff_leave_user ON staff_leave(user_id, starts_on);

-- ------------------------------------------------------------------
-- Haftalik vardiya cizelgesi
--
-- Gun basina TEK satir: ayni gune iki vardiya yazmak, mesai hesabini
-- ikiye katlar ve hangisinin gecerli oldugu bilinemez.
-- ------------------------------------------------------------------
CREATE TABLE staff_roster (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id      INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    work_date    TEXT    NOT NULL,
    start_minute INTEGER,                 -- NULL = izinli/off
    end_minute   INTEGER,
    note         TEXT,
    created_by   TEXT,
    created_at   TEXT    NOT NULL
);

CREATE UNIQUE INDEX ux_staff_roster ON staff_roster(user_id, work_date);

-- ------------------------------------------------------------------
-- Merkez duyurusu (tek yonlu)
-- ------------------------------------------------------------------
CREATE TABLE announcement (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    title       TEXT    NOT NULL,
    body        TEXT    NOT NULL,
    priority    INTEGER NOT NULL DEFAULT 0,   -- 0 bilgi, 1 onemli, 2 acil
    target_kind TEXT    NOT NULL,             -- hepsi | bolge | sehir | format | magaza
    target_value TEXT,
    starts_on   TEXT,
    ends_on     TEXT,
    created_by  TEXT,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_announcement_date ON announcement(created_at);

-- Okundu bilgisi MAGAZA bazindadir, kisi bazinda degil: duyuru
-- magazaya gonderilir, kim okuduysa magaza okumus sayilir.
CREATE TABLE announcement_read (
    announcement_id INTEGER NOT NULL REFERENCES announcement(id) ON DELETE CASCADE,
    store_code      TEXT    NOT NULL,
    user_name       TEXT,
    read_at         TEXT    NOT NULL,
    PRIMARY KEY (announcement_id, store_code)
);

-- Duyuru DEGISTIRILEMEZ: ""raftan kaldirin"" talimatinin sonradan
-- degistirilmesi, magazanin neye gore hareket ettigini belirsizlestirir.
CREATE TRIGGER trg_announcement_no_update BEFORE UPDATE ON announcement
BEGIN
    SELECT RAISE(ABORT, 'Duyuru degistirilemez. Yeni bir duyuru yayinlayin.');
END;";

    /// <summary>
    /// Adds a login name to app_user. The partial unique index rejects duplicate usernames while
    /// still allowing any number of users with NULL, who keep signing in without one.
    /// </summary>
    private const string V30_UserLogin = @"ALTER TABLE app_user ADD COLUMN username TEXT;

-- Kullanici adi BENZERSIZ: ayni adla iki kisi olursa hangisinin
-- girdigi belirsizlesir ve denetim kaydi anlamini yitirir.
CREATE UNIQUE INDEX ux_app_user_username
    ON app_user(username) WHERE username IS NOT NULL;";

    /// <summary>
    /// Daily per-store totals keyed by (store_code, metric_date), so there is a single row per
    /// store per day and a recompute for the same day must update or replace that row instead of
    /// adding another. All totals default to 0, and metric_date is text in the stated day format,
    /// so ranges compare as strings in date order.
    /// </summary>
    private const string V31_StoreMetric = @"CREATE TABLE store_metric (
    store_code      TEXT    NOT NULL,
    metric_date     TEXT    NOT NULL,        -- yyyy-MM-dd (yerel gun)
    sales_cents     INTEGER NOT NULL DEFAULT 0,
    receipt_count   INTEGER NOT NULL DEFAULT 0,
    cost_cents      INTEGER NOT NULL DEFAULT 0,
    waste_cents     INTEGER NOT NULL DEFAULT 0,
    refund_cents    INTEGER NOT NULL DEFAULT 0,
    staff_total     INTEGER NOT NULL DEFAULT 0,
    staff_on_leave  INTEGER NOT NULL DEFAULT 0,
    updated_at      TEXT    NOT NULL,
    PRIMARY KEY (store_code, metric_date)
);

CREATE INDEX ix_store_metric_date ON store_metric(metric_date);";

    /// <summary>
    /// Adds a region text to app_user with an index, so users can be listed by region.
    /// </summary>
    private const string V32_RegionManager = @"ALTER TABLE app_user ADD COLUMN region TEXT;

CREATE INDEX ix_app_user_region ON app_user(region);";

    /// <summary>
    /// Groups waste rows into destruction reports. report_no is unique. waste_report_line pairs
    /// reports with waste rows, and the extra unique index on waste_id stops one waste row from
    /// appearing in two reports even though the primary key alone would allow it. Reports reject
    /// updates and deletes, while waste_report_line has no such triggers.
    /// </summary>
    private const string V33_DestructionReport = @"CREATE TABLE waste_report (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    report_no    TEXT    NOT NULL UNIQUE,   -- yil bazli sira: 2026-0001
    from_date    TEXT    NOT NULL,          -- kapsanan fire kayitlarinin
    to_date      TEXT    NOT NULL,          -- tarih araligi (yerel gun)
    line_count   INTEGER NOT NULL,
    total_cents  INTEGER NOT NULL,          -- imha edilen malin maliyeti
    place        TEXT,                      -- imha yeri
    method       TEXT,                      -- imha sekli
    witness1     TEXT    NOT NULL,          -- tutanagi imzalayan (zorunlu)
    witness2     TEXT,                      -- ikinci imza
    note         TEXT,
    created_by   TEXT,
    created_at   TEXT    NOT NULL
);

CREATE INDEX ix_waste_report_date ON waste_report(created_at);

CREATE TABLE waste_report_line (
    report_id INTEGER NOT NULL REFERENCES waste_report(id) ON DELETE CASCADE,
    waste_id  INTEGER NOT NULL REFERENCES waste(id)        ON DELETE CASCADE,
    PRIMARY KEY (report_id, waste_id)
);

-- Bir fire kaydi IKI tutanakta yer alamaz.
CREATE UNIQUE INDEX ux_waste_report_line_waste ON waste_report_line(waste_id);

CREATE TRIGGER trg_waste_report_no_update BEFORE UPDATE ON waste_report
BEGIN
    SELECT RAISE(ABORT, 'Imha tutanagi degistirilemez. Duzeltme yeni tutanakla yapilir.');
END;

CREATE TRIGGER trg_waste_report_no_delete BEFORE DELETE ON waste_report
BEGIN
    SELECT RAISE(ABORT, 'Imha tutanagi silinemez.');
END;";

    /// <summary>
    /// Temperatures are stored as integer tenths of a degree, so -18.5 °C is -185 and a range of
    /// -22.0 to -18.0 is min_x10 -220 and max_x10 -180. Each reading copies the thresholds that
    /// applied when it was taken and stores in_range, so changing a cold point's limits later does
    /// not change how past readings are judged. Readings reject updates and deletes.
    /// </summary>
    private const string V34_ColdChain = @"CREATE TABLE cold_point (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    name         TEXT    NOT NULL,
    min_x10      INTEGER NOT NULL,     -- esik alt sinir, onda bir derece
    max_x10      INTEGER NOT NULL,     -- esik ust sinir
    is_active    INTEGER NOT NULL DEFAULT 1,
    sort_order   INTEGER NOT NULL DEFAULT 0,
    created_at   TEXT    NOT NULL
);

CREATE TABLE cold_reading (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    point_id        INTEGER NOT NULL REFERENCES cold_point(id) ON DELETE CASCADE,
    celsius_x10     INTEGER NOT NULL,
    min_at_reading  INTEGER NOT NULL,  -- olcum anindaki esik (dondurulmus)
    max_at_reading  INTEGER NOT NULL,
    in_range        INTEGER NOT NULL,  -- o anki esige gore uygun mu
    note            TEXT,              -- asimda alinan aksiyon
    user_name       TEXT,
    terminal_id     TEXT    NOT NULL,
    created_at      TEXT    NOT NULL
);

CREATE INDEX ix_cold_reading_point ON cold_reading(point_id, created_at);
CREATE INDEX ix_cold_reading_date  ON cold_reading(created_at);

CREATE TRIGGER trg_cold_reading_no_update BEFORE UPDATE ON cold_reading
BEGIN
    SELECT RAISE(ABORT, 'Sicaklik kaydi degistirilemez. Duzeltme yeni olcumle yapilir.');
END;

CREATE TRIGGER trg_cold_reading_no_delete BEFORE DELETE ON cold_reading
BEGIN
    SELECT RAISE(ABORT, 'Sicaklik kaydi silinemez.');
END;";

    /// <summary>
    /// Orders pulled from delivery providers. The unique (provider, external_no) index makes a
    /// second import of the same order fail instead of creating a duplicate. Order lines keep the
    /// provider's name and code as received, and product_id stays nullable until a match is found.
    /// delivery_product_map remembers provider code to product matches with one row per (provider,
    /// external_code), so later orders can be matched without asking again.
    /// </summary>
    private const string V35_Delivery = @"CREATE TABLE delivery_order (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    provider       TEXT    NOT NULL,     -- getir|trendyol|yemeksepeti|elle
    external_no    TEXT    NOT NULL,     -- saglayicinin siparis numarasi
    status         TEXT    NOT NULL,     -- yeni|hazirlaniyor|tamamlandi|iptal
    customer_name  TEXT,
    customer_note  TEXT,
    total_cents    INTEGER NOT NULL DEFAULT 0,
    sale_id        INTEGER REFERENCES sale(id) ON DELETE SET NULL,
    raw_json       TEXT,
    ordered_at     TEXT,                 -- saglayicidaki siparis zamani
    created_at     TEXT    NOT NULL,     -- bize dustugu an
    updated_at     TEXT    NOT NULL
);

-- Ayni siparis iki kez cekilemez.
CREATE UNIQUE INDEX ux_delivery_order_external
    ON delivery_order(provider, external_no);

CREATE INDEX ix_delivery_order_status ON delivery_order(status, created_at);

CREATE TABLE delivery_order_line (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    order_id       INTEGER NOT NULL REFERENCES delivery_order(id) ON DELETE CASCADE,
    external_code  TEXT,                 -- saglayicidaki urun kodu / barkod
    name           TEXT    NOT NULL,     -- saglayicidan gelen ad (anlik kopya)
    quantity_milli INTEGER NOT NULL,
    unit_price_cents INTEGER NOT NULL DEFAULT 0,
    product_id     INTEGER REFERENCES product(id) ON DELETE SET NULL,
    line_no        INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX ix_delivery_line_order ON delivery_order_line(order_id);

-- Dis urun kodu -> bizim urun karti. Siparisten bagimsiz yasar.
CREATE TABLE delivery_product_map (
    provider      TEXT    NOT NULL,
    external_code TEXT    NOT NULL,
    product_id    INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    created_at    TEXT    NOT NULL,
    PRIMARY KEY (provider, external_code)
);

CREATE INDEX ix_delivery_map_product ON delivery_product_map(product_id);";

    /// <summary>
    /// Keeps a set of products whose stock or price changed, holding one row per product. Both
    /// triggers upsert, so a second change only refreshes queued_at. datetime('now') writes UTC
    /// text. The price trigger fires only when price_cents is named in an UPDATE, and its IS NOT
    /// comparison also skips updates that write back the same price, NULL included. For example,
    /// setting 1250 to 1250 queues nothing, and 1250 to 1199 queues the product.
    /// </summary>
    private const string V36_DeliveryStockQueue = @"CREATE TABLE delivery_stock_queue (
    product_id INTEGER PRIMARY KEY REFERENCES product(id) ON DELETE CASCADE,
    queued_at  TEXT NOT NULL
);

-- Stok hareketi olan her urun kuyruga girer.
CREATE TRIGGER trg_stock_movement_to_delivery_queue
AFTER INSERT ON stock_movement
BEGIN
    INSERT INTO delivery_stock_queue (product_id, queued_at)
    VALUES (NEW.product_id, datetime('now'))
    ON CONFLICT(product_id) DO UPDATE SET queued_at = excluded.queued_at;
END;

-- Satis fiyati degisen urun de kuyruga girer: pazaryerindeki fiyat
-- rafla ayni olmali (raf ile kasa fiyati farkliysa ucuz olan gecerli).
CREATE TRIGGER trg_product_price_to_delivery_queue
AFTER UPDATE OF price_cents ON product
WHEN NEW.price_cents IS NOT OLD.price_cents
BEGIN
    INSERT INTO delivery_stock_queue (product_id, queued_at)
    VALUES (NEW.id, datetime('now'))
    ON CONFLICT(product_id) DO UPDATE SET queued_at = excluded.queued_at;
END;";

    /// <summary>
    /// Records who added each sale or parked line. ON DELETE RESTRICT means that, while foreign
    /// keys are enforced, an app_user referenced by any line cannot be deleted. added_by_name is
    /// copied beside the id, so the name on a line stays fixed when the user is renamed.
    /// </summary>
    private const string V37_LineAuthor = @"ALTER TABLE sale_line        ADD COLUMN added_by_user_id INTEGER
    REFERENCES app_user(id) ON DELETE RESTRICT;
ALTER TABLE sale_line        ADD COLUMN added_by_name    TEXT;
ALTER TABLE parked_sale_line ADD COLUMN added_by_user_id INTEGER
    REFERENCES app_user(id) ON DELETE RESTRICT;
ALTER TABLE parked_sale_line ADD COLUMN added_by_name    TEXT;";

    /// <summary>
    /// Adds a cost_source label next to the cost basis on products and on sale and parked lines,
    /// whose new columns start NULL. Products that already had a positive cost basis are marked
    /// 'gecis', so their basis can be told apart from basis values set by later operations.
    /// Products with a basis of 0 keep NULL.
    /// </summary>
    private const string V38_LineCostBasis = @"ALTER TABLE product ADD COLUMN cost_source TEXT;

ALTER TABLE sale_line        ADD COLUMN cost_basis_milli INTEGER;
ALTER TABLE sale_line        ADD COLUMN cost_source      TEXT;
ALTER TABLE parked_sale_line ADD COLUMN cost_basis_milli INTEGER;
ALTER TABLE parked_sale_line ADD COLUMN cost_source      TEXT;

UPDATE product SET cost_source = 'gecis' WHERE cost_basis_milli > 0;";

    /// <summary>
    /// A carton barcode sells a whole pack of a piece-counted product. The CHECK accepts either
    /// both columns unset, or a non-blank barcode with a multiplier of at least 1 on a product with
    /// unit 0. For example, carton barcode 'X' with multiplier 12 on unit 0 passes, while the same
    /// values on unit 1 fail. Existing rows receive NULL and 0 and satisfy the first branch. Every
    /// branch in the triggers guards with IS NOT NULL first, because comparing NULL with = yields
    /// NULL rather than a match. The unique partial index separately stops two products from
    /// sharing a carton barcode.
    /// </summary>
    private const string V39_CartonBarcode = @"ALTER TABLE product ADD COLUMN carton_barcode    TEXT;
ALTER TABLE product ADD COLUMN carton_multiplier INTEGER NOT NULL DEFAULT 0
    CHECK (
        (carton_barcode IS NULL AND carton_multiplier = 0)
        OR
        (carton_barcode IS NOT NULL
         AND length(trim(carton_barcode)) > 0
         AND carton_multiplier >= 1
         AND unit = 0)
        -- unit = 0 <-> Unit.Piece (Quantity.cs) — koli carpani PARCA
        -- sayisidir, tartili/olculu urunde (Kilogram/Litre/Metre)
        -- ayni formul yanlis olcekte miktar uretir (bkz. AddCartonLine).
    );

CREATE UNIQUE INDEX ux_product_carton_barcode
    ON product(carton_barcode) WHERE carton_barcode IS NOT NULL;

-- Capraz cakisma engeli (INSERT): yeni urunun koli barkodu BASKA bir
-- urunun TEKIL barkoduyla YA DA PLU'suyla (code), ya da yeni urunun
-- tekil barkodu/PLU'su BASKA bir urunun koli barkoduyla ayni olamaz.
CREATE TRIGGER trg_product_barcode_carton_no_overlap_insert
BEFORE INSERT ON product
WHEN (NEW.carton_barcode IS NOT NULL
        AND EXISTS (SELECT 1 FROM product
                     WHERE barcode = NEW.carton_barcode OR code = NEW.carton_barcode))
    OR (NEW.barcode IS NOT NULL
        AND EXISTS (SELECT 1 FROM product WHERE carton_barcode = NEW.barcode))
    OR (NEW.code IS NOT NULL
        AND EXISTS (SELECT 1 FROM product WHERE carton_barcode = NEW.code))
    -- 🔴 KENDI KENDINE CAKISMA (denetim bulgusu).
    -- EXISTS sorgulari INSERT sirasinda satirin KENDISINI goremez;
    -- UPDATE tarafi da `id <> NEW.id` ile kendini bilerek dislar.
    -- Yani bir urunun koli barkodu KENDI tekil barkodu/PLU'suyla ayni
    -- olabiliyordu — o kod okutulunca tekil/PLU yolu one gecer ve
    -- koli yerine BIR ADET satilirdi.
    OR (NEW.carton_barcode IS NOT NULL
        AND (NEW.carton_barcode = NEW.barcode OR NEW.carton_barcode = NEW.code))
BEGIN
    SELECT RAISE(ABORT, 'Bu barkod baska bir urunde tekil/koli barkodu olarak zaten kayitli.');
END;

-- Ayni engel UPDATE icin: yalnizca barcode/code/carton_barcode
-- degisince tetiklenir, ilgisiz bir alan (fiyat, stok) guncellemesinde
-- gereksiz sorgu calismaz.
CREATE TRIGGER trg_product_barcode_carton_no_overlap_update
BEFORE UPDATE OF barcode, code, carton_barcode ON product
WHEN (NEW.carton_barcode IS NOT NULL
        AND EXISTS (SELECT 1 FROM product
                     WHERE id <> NEW.id
                       AND (barcode = NEW.carton_barcode OR code = NEW.carton_barcode)))
    OR (NEW.barcode IS NOT NULL
        AND EXISTS (SELECT 1 FROM product WHERE id <> NEW.id AND carton_barcode = NEW.barcode))
    OR (NEW.code IS NOT NULL
        AND EXISTS (SELECT 1 FROM product WHERE id <> NEW.id AND carton_barcode = NEW.code))
    -- 🔴 KENDI KENDINE CAKISMA (denetim bulgusu).
    -- EXISTS sorgulari INSERT sirasinda satirin KENDISINI goremez;
    -- UPDATE tarafi da `id <> NEW.id` ile kendini bilerek dislar.
    -- Yani bir urunun koli barkodu KENDI tekil barkodu/PLU'suyla ayni
    -- olabiliyordu — o kod okutulunca tekil/PLU yolu one gecer ve
    -- koli yerine BIR ADET satilirdi.
    OR (NEW.carton_barcode IS NOT NULL
        AND (NEW.carton_barcode = NEW.barcode OR NEW.carton_barcode = NEW.code))
BEGIN
    SELECT RAISE(ABORT, 'Bu barkod baska bir urunde tekil/koli barkodu olarak zaten kayitli.');
END;";

    /// <summary>
    /// One row per calendar day, enforced by the text primary key, so a day is either a full or a
    /// half holiday and cannot be both. Because the checks compare day against date(day), only
    /// canonical dates can be stored: '2026-04-23' passes, while a trailing space or time part, as
    /// in '2026-04-23 00:00', does not. created_at has no format check.
    /// </summary>
    private const string V40_CalendarHoliday = @"CREATE TABLE calendar_holiday (
    -- ⚠️ CHECK'ler denetim bulgusu: kolon tipi tek basina yetmiyor.
    -- 'YYYY-MM-DD' disi bir metin girilirse okuma tarafindaki
    -- ParseExact patlar; hatayi YAZMA aninda vermek daha iyi.
    -- 🔴 GLOB TEK BASINA YETMIYOR — olculdu:
    --   GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]' deseni
    --   ('{4}' gibi tekrar sozdizimi SQLite GLOB'da YOKTUR) '2026-02-30',
    --   '2026-99-99' ve '2026-13-01'i KABUL EDIYOR (ucu de gecti).
    --   Sonra okuma tarafindaki ParseExact patlardi.
    -- `date(d) = d` bunlarin ucunu de reddediyor (olculdu) ve
    -- dolgusuz '2026-2-3'u de eliyor.
    -- Alt sinir: '0001-01-01' — date() '0000-01-01'i kabul ediyor
    -- ama .NET DateTime o yili tasimiyor.
    day         TEXT    PRIMARY KEY
                CHECK (date(day) IS NOT NULL
                       AND date(day) = day
                       AND day >= '0001-01-01'),
    -- 0 tam gun tatil, 1 yarim gun (arife). Baska deger anlamsiz.
    is_half_day INTEGER NOT NULL DEFAULT 0 CHECK (is_half_day IN (0, 1)),
    -- trim() varsayilan olarak YALNIZ bosluk temizler; sekme/satir
    -- sonundan olusan bir ad gecerdi. Karakter kumesi acikca veriliyor.
    name        TEXT    NOT NULL
                CHECK (length(trim(name, ' ' || char(9) || char(10)
                                  || char(11) || char(12) || char(13))) > 0),
    created_at  TEXT    NOT NULL
);";

    /// <summary>
    /// Business-defined reasons for comps, voids and discounts. tip accepts exactly the three
    /// listed values. The name check trims only space, tab, line feed and carriage return before
    /// testing the length. The table has no delete trigger. Reasons taken out of use are set to
    /// aktif 0, and the (tip, aktif) index serves listing the active reasons of one type.
    /// </summary>
    private const string V41_PosSebep =
@"CREATE TABLE pos_sebep (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,

    -- Sabit uclu kapali kume (SaleReasonType ile AYNI degerler).
    tip        TEXT    NOT NULL CHECK (tip IN ('ikram', 'iptal', 'indirim')),

    -- Isletmenin tanimladigi GERCEK sebep metni. Bos/sadece-bosluk
    -- kabul edilmez — ""ad girilmemis"" ile ""ad silinmis"" ayni sey
    -- degil, ikincisi icin `aktif = 0` kullanilir.
    ad         TEXT    NOT NULL
               CHECK (length(trim(ad, ' ' || char(9) || char(10) || char(13))) > 0),

    -- Silme yok (yukarida aciklandi); kullanimdan kaldirilan sebep
    -- burada pasiflesir, gecmis audit_log kayitlari okunabilir kalir.
    aktif      INTEGER NOT NULL DEFAULT 1 CHECK (aktif IN (0, 1)),

    created_at TEXT    NOT NULL
);

-- ""Ikram sebepleri"", ""iptal sebepleri"" gibi tur bazli listeleme icin.
CREATE INDEX ix_pos_sebep_tip ON pos_sebep(tip, aktif);";

    /// <summary>
    /// Adds five free-text custom columns to products and three to customers, all NULL for existing
    /// rows. Their headings are looked up from the setting keys named in the column comments, not
    /// stored here.
    /// </summary>
    private const string V42_CustomFieldSlots = @"ALTER TABLE product  ADD COLUMN custom1 TEXT;  -- ozel alan 1 (baslik: setting.urun.ozel1.baslik)
ALTER TABLE product  ADD COLUMN custom2 TEXT;  -- ozel alan 2 (baslik: setting.urun.ozel2.baslik)
ALTER TABLE product  ADD COLUMN custom3 TEXT;  -- ozel alan 3 (baslik: setting.urun.ozel3.baslik)
ALTER TABLE product  ADD COLUMN custom4 TEXT;  -- ozel alan 4 (baslik: setting.urun.ozel4.baslik)
ALTER TABLE product  ADD COLUMN custom5 TEXT;  -- ozel alan 5 (baslik: setting.urun.ozel5.baslik)
ALTER TABLE customer ADD COLUMN custom1 TEXT;  -- ozel alan 1 (baslik: setting.musteri.ozel1.baslik)
ALTER TABLE customer ADD COLUMN custom2 TEXT;  -- ozel alan 2 (baslik: setting.musteri.ozel2.baslik)
ALTER TABLE customer ADD COLUMN custom3 TEXT;  -- ozel alan 3 (baslik: setting.musteri.ozel3.baslik)";

    /// <summary>
    /// Lets an audit row reference a reason. audit_log rejects updates, so the reason has to be
    /// present when the row is inserted. Existing rows stay NULL, and the partial index covers only
    /// rows that have a reason.
    /// </summary>
    private const string V43_AuditReasonId = @"ALTER TABLE audit_log ADD COLUMN reason_id INTEGER REFERENCES pos_sebep(id);

CREATE INDEX ix_audit_log_reason ON audit_log(reason_id) WHERE reason_id IS NOT NULL;";

    /// <summary>
    /// Adds a nullable counted_at to count lines. Once a count is completed, the line lock trigger
    /// stops it from being set.
    /// </summary>
    private const string V46_StockCountCountedAt = @"ALTER TABLE stock_count_line ADD COLUMN counted_at TEXT;";

    /// <summary>
    /// Keeps the original unit price on sale and parked lines whose price was overridden by hand.
    /// The column is nullable, so lines without an override carry NULL.
    /// </summary>
    private const string V47_PriceBeforeOverride = @"ALTER TABLE sale_line        ADD COLUMN price_before_override_cents INTEGER;
ALTER TABLE parked_sale_line ADD COLUMN price_before_override_cents INTEGER;";

    /// <summary>
    /// A barcode catalogue keyed by the non-empty barcode text. The name must contain something
    /// other than spaces, tabs, line feeds or carriage returns, and the check-digit flag accepts
    /// only 0 or 1, defaulting to 1.
    /// </summary>
    private const string V48_BarkodKatalog = @"CREATE TABLE barkod_katalog (
    barkod                 TEXT    NOT NULL
                            PRIMARY KEY
                            CHECK (length(barkod) > 0),
    ad                     TEXT    NOT NULL
                            CHECK (length(trim(ad, ' ' || char(9) || char(10) || char(13))) > 0),
    kaynak                 TEXT    NOT NULL,
    gecerli_kontrol_hane   INTEGER NOT NULL DEFAULT 1 CHECK (gecerli_kontrol_hane IN (0, 1)),
    guncelleme             TEXT    NOT NULL
);";

    /// <summary>
    /// Keeps a copy of each line removed from an open cart, together with who removed it, on which
    /// terminal, when and why. product_id has no REFERENCES clause, so the copy outlives the
    /// product. reason_id references pos_sebep, which has no delete trigger and whose rows are
    /// retired through aktif. The partial index on reason_id covers only rows that have a reason.
    /// </summary>
    private const string V49_PosKalemIptal = @"CREATE TABLE pos_kalem_iptal (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,

    -- SaleLine'in silinme anindaki TAM KOPYASI (fis alanlariyla ayni sekil).
    product_id         INTEGER NOT NULL,
    name               TEXT    NOT NULL,
    barcode            TEXT,
    unit               INTEGER NOT NULL,
    quantity_milli     INTEGER NOT NULL,
    unit_price_cents   INTEGER NOT NULL,
    discount_cents     INTEGER NOT NULL,
    vat_rate           INTEGER NOT NULL,
    cost_cents         INTEGER,
    cost_basis_milli   INTEGER,
    cost_source        TEXT,
    price_overridden   INTEGER NOT NULL DEFAULT 0 CHECK (price_overridden IN (0, 1)),
    added_by_user_id   INTEGER,
    added_by_name      TEXT,

    -- Iptalin kendisi: kim / nerede / ne zaman / neden.
    terminal_id        TEXT    NOT NULL,
    removed_by_user_id INTEGER,
    removed_by_name    TEXT,
    reason_id          INTEGER REFERENCES pos_sebep(id),
    note               TEXT,
    removed_at         TEXT    NOT NULL
);

CREATE INDEX ix_pos_kalem_iptal_removed_at ON pos_kalem_iptal(removed_at);
CREATE INDEX ix_pos_kalem_iptal_product    ON pos_kalem_iptal(product_id);
CREATE INDEX ix_pos_kalem_iptal_reason      ON pos_kalem_iptal(reason_id) WHERE reason_id IS NOT NULL;";

    /// <summary>
    /// Adds tenant_id to sales with a default of 1. Every sale written before this script reads 1
    /// without an UPDATE running, so the sale immutability triggers are not involved.
    /// </summary>
    private const string V57_LocalTenantId = @"ALTER TABLE sale ADD COLUMN tenant_id INTEGER NOT NULL DEFAULT 1;

CREATE INDEX ix_sale_tenant ON sale(tenant_id);";

    /// <summary>
    /// Adds an optional client-side id to sales. The partial unique index makes a second insert
    /// with the same non-NULL client_uid fail, so a sale sent twice is stored once, while any
    /// number of sales with NULL remain allowed.
    /// </summary>
    private const string V58_SaleClientUid = @"ALTER TABLE sale ADD COLUMN client_uid TEXT;

CREATE UNIQUE INDEX ux_sale_client_uid ON sale(client_uid) WHERE client_uid IS NOT NULL;";

    /// <summary>
    /// Seeds 11 cash denominations in cents, from 20000 down to 5, ordered by sort_order.
    /// value_cents must be UNIQUE because shift_cash_count references that column rather than the
    /// id, and SQLite requires a foreign-key parent column to be a primary key or have a unique
    /// index. A shift's breakdown has one row per denomination, enforced by the unique index, and
    /// the counted total is the sum of value times quantity: 3 × 20000 plus 4 × 50 gives 60200
    /// cents. The rows can never be updated or deleted.
    /// </summary>
    private const string V61_ShiftCashCount = @"CREATE TABLE cash_denomination (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    value_cents  INTEGER NOT NULL UNIQUE CHECK (value_cents > 0),
    label        TEXT    NOT NULL,
    sort_order   INTEGER NOT NULL DEFAULT 0,
    is_active    INTEGER NOT NULL DEFAULT 1 CHECK (is_active IN (0, 1)),
    created_at   TEXT    NOT NULL
);

INSERT INTO cash_denomination (value_cents, label, sort_order, is_active, created_at) VALUES
    (20000, '200 TL', 1,  1, datetime('now')),
    (10000, '100 TL', 2,  1, datetime('now')),
    (5000,  '50 TL',  3,  1, datetime('now')),
    (2000,  '20 TL',  4,  1, datetime('now')),
    (1000,  '10 TL',  5,  1, datetime('now')),
    (500,   '5 TL',   6,  1, datetime('now')),
    (100,   '1 TL',   7,  1, datetime('now')),
    (50,    '50 Kr',  8,  1, datetime('now')),
    (25,    '25 Kr',  9,  1, datetime('now')),
    (10,    '10 Kr',  10, 1, datetime('now')),
    (5,     '5 Kr',   11, 1, datetime('now'));

-- Kapanan vardiyanin kupur dokumu. Vardiya ile AYNI transaction'da
-- yazilir (ShiftRepository.CloseWithCounts); shift zaten kapandiktan
-- sonra degistirilemez oldugu icin bu satirlar da oyle olmali.
CREATE TABLE shift_cash_count (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    shift_id          INTEGER NOT NULL REFERENCES shift(id),
    denom_value_cents INTEGER NOT NULL REFERENCES cash_denomination(value_cents),
    quantity          INTEGER NOT NULL CHECK (quantity >= 0),
    created_at        TEXT    NOT NULL
);

CREATE UNIQUE INDEX ux_shift_cash_count ON shift_cash_count(shift_id, denom_value_cents);
CREATE INDEX ix_shift_cash_count_shift ON shift_cash_count(shift_id);

CREATE TRIGGER trg_shift_cash_count_no_update BEFORE UPDATE ON shift_cash_count
BEGIN
    SELECT RAISE(ABORT, 'Kupur dokumu degistirilemez.');
END;

CREATE TRIGGER trg_shift_cash_count_no_delete BEFORE DELETE ON shift_cash_count
BEGIN
    SELECT RAISE(ABORT, 'Kupur dokumu silinemez.');
END;

-- ⚠️ DENETIM BULGUSU: UPDATE/DELETE engeli tek basina ""immutable""
-- saglamiyordu — kapanmis bir vardiyaya YENI bir kupur satiri
-- eklenebiliyordu (dokum ile shift.counted_cents ayrisirdi). Bu
-- trigger, ebeveyn vardiya zaten kapanmissa INSERT'i de reddeder.
-- ShiftRepository.CloseWithCounts BUNU BILEREK dokumu vardiya HALA
-- ACIKKEN yazip kapanisi SONRA yapiyor (ayni transaction) — bu
-- trigger o sirayla CALISIR, ters sirayla calismazdi.
CREATE TRIGGER trg_shift_cash_count_no_insert_after_close
BEFORE INSERT ON shift_cash_count
WHEN (SELECT closed_at FROM shift WHERE id = NEW.shift_id) IS NOT NULL
BEGIN
    SELECT RAISE(ABORT, 'Kapanmis vardiyaya kupur satiri eklenemez.');
END;";

    /// <summary>
    /// Logs actions that needed approval. The approver is required, the requester may be NULL, and
    /// islem_tipi must be non-empty. Rows can never be updated or deleted, and the two indexes
    /// serve lookups by date and by approver.
    /// </summary>
    private const string V73_AuthorizedActions = @"CREATE TABLE pos_yetkili_islemleri (
    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    talep_eden_personel_id  INTEGER REFERENCES app_user(id),
    onaylayan_personel_id   INTEGER NOT NULL REFERENCES app_user(id),
    islem_tipi              TEXT    NOT NULL CHECK (length(islem_tipi) > 0),
    baglam                  TEXT,
    tarih                   TEXT    NOT NULL
);

CREATE INDEX ix_pos_yetkili_islemleri_tarih ON pos_yetkili_islemleri(tarih);
CREATE INDEX ix_pos_yetkili_islemleri_onaylayan ON pos_yetkili_islemleri(onaylayan_personel_id);

CREATE TRIGGER trg_pos_yetkili_islemleri_no_update BEFORE UPDATE ON pos_yetkili_islemleri
BEGIN
    SELECT RAISE(ABORT, 'Yetkili islem kaydi degistirilemez.');
END;

CREATE TRIGGER trg_pos_yetkili_islemleri_no_delete BEFORE DELETE ON pos_yetkili_islemleri
BEGIN
    SELECT RAISE(ABORT, 'Yetkili islem kaydi silinemez.');
END;";

    /// <summary>
    /// Adds a keyed hash of the customer phone number. The partial index lets a customer be found
    /// by hashing an entered number and looking up the result, with rows that have no hash left out
    /// of the index.
    /// </summary>
    private const string V74_CustomerPhoneHmac = @"ALTER TABLE customer ADD COLUMN phone_hmac TEXT;

CREATE INDEX ix_customer_phone_hmac ON customer(phone_hmac) WHERE phone_hmac IS NOT NULL;";

    /// <summary>
    /// Refuses to delete a user who has any staff_shift or staff_payment row. This BEFORE DELETE
    /// trigger runs ahead of the cascades on those tables, so such a user is kept along with all
    /// related history. A user with no such rows can still be deleted.
    /// </summary>
    private const string V75_StaffHistoryDeleteGuard = @"CREATE TRIGGER trg_app_user_no_delete_with_history
BEFORE DELETE ON app_user
WHEN (SELECT COUNT(*) FROM staff_shift   WHERE user_id = OLD.id) > 0
  OR (SELECT COUNT(*) FROM staff_payment WHERE user_id = OLD.id) > 0
BEGIN
    SELECT RAISE(ABORT,
        'Mesai veya odeme gecmisi olan personel silinemez. Once pasif yapin.');
END;";

    /// <summary>
    /// Tracks stock per received batch with an optional expiry date. quantity_milli may not go
    /// below 0, so consuming more than a batch holds fails that update. In the FEFO index,
    /// (expiry_date IS NULL) sorts 0 before 1, so dated batches come first by earliest expiry and
    /// undated ones last, with ties broken by received_at and then id. For example, batches
    /// expiring on the 3rd, on the 9th and undated are consumed in that order. Both indexes leave
    /// out empty batches.
    /// </summary>
    private const string V80_ProductBatch = @"ALTER TABLE purchase_line ADD COLUMN batch_no    TEXT;
ALTER TABLE purchase_line ADD COLUMN expiry_date TEXT;

CREATE TABLE product_batch (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id     INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    batch_no       TEXT,
    expiry_date    TEXT,
    quantity_milli INTEGER NOT NULL CHECK (quantity_milli >= 0),
    purchase_id    INTEGER REFERENCES purchase(id) ON DELETE SET NULL,
    received_at    TEXT    NOT NULL,
    created_at     TEXT    NOT NULL
);

-- Iki AYRI kismi (partial) indeks: biri ConsumeFefo'nun urun+FEFO
-- sorgusu icin (WHERE quantity_milli > 0 sorgusundaki filtreyle
-- BIREBIR ayni kosul), digeri Expiring()'in urunsuz/global SKT
-- taramasi icin -- ikisinin filtre+siralamasi FARKLI, TEK indeks
-- ikisini birden karsilayamaz.
CREATE INDEX ix_product_batch_fefo
    ON product_batch(product_id, (expiry_date IS NULL), expiry_date, received_at, id)
    WHERE quantity_milli > 0;

CREATE INDEX ix_product_batch_expiring
    ON product_batch(expiry_date, received_at, id)
    WHERE quantity_milli > 0 AND expiry_date IS NOT NULL;";

    /// <summary>
    /// Adds maximum and optimal stock levels to products beside the existing minimum, all in
    /// thousandths of a unit and defaulting to 0.
    /// </summary>
    private const string V96_ProductMaxOptimalStock = @"ALTER TABLE product ADD COLUMN max_stock_milli     INTEGER NOT NULL DEFAULT 0;
ALTER TABLE product ADD COLUMN optimal_stock_milli INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Per-store overrides of the product stock levels. The unique (product_id, store_id) index
    /// allows one row per pair, so edits must update that row. Deleting either the product or the
    /// store removes it by cascade.
    /// </summary>
    private const string V97_ProductStoreStockLevel = @"CREATE TABLE product_store_stock_level (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id          INTEGER NOT NULL REFERENCES product(id) ON DELETE CASCADE,
    store_id            INTEGER NOT NULL REFERENCES store(id)   ON DELETE CASCADE,
    min_stock_milli     INTEGER NOT NULL DEFAULT 0,
    max_stock_milli     INTEGER NOT NULL DEFAULT 0,
    optimal_stock_milli INTEGER NOT NULL DEFAULT 0,
    created_at          TEXT    NOT NULL,
    updated_at          TEXT    NOT NULL
);

CREATE UNIQUE INDEX ux_product_store_stock_level
    ON product_store_stock_level(product_id, store_id);
CREATE INDEX ix_product_store_stock_level_store
    ON product_store_stock_level(store_id);";

    /// <summary>
    /// Adds a credit warning limit to customers, separate from credit_limit_cents, defaulting to 0
    /// for every existing customer.
    /// </summary>
    private const string V105_CustomerCreditWarningLimit = @"ALTER TABLE customer ADD COLUMN credit_warning_limit_cents INTEGER NOT NULL DEFAULT 0;";

    /// <summary>
    /// Lists files shown on the customer-facing screen in position order, with an active flag
    /// defaulting to 1.
    /// </summary>
    private const string V120_CustomerScreenAd = @"CREATE TABLE customer_screen_ad (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    file_name   TEXT    NOT NULL,
    position    INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT    NOT NULL
);

CREATE INDEX ix_customer_screen_ad_position ON customer_screen_ad(position);";

    /// <summary>
    /// Named price lists whose names must be unique. Each list holds one price per product,
    /// enforced by the (price_list_id, product_id) primary key, and deleting either a list or a
    /// product removes the matching prices by cascade.
    /// </summary>
    private const string V135_PriceList = @"CREATE TABLE price_list (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT    NOT NULL,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT    NOT NULL,
    updated_at  TEXT    NOT NULL
);

CREATE UNIQUE INDEX ux_price_list_name ON price_list(name);

CREATE TABLE price_list_line (
    price_list_id INTEGER NOT NULL REFERENCES price_list(id) ON DELETE CASCADE,
    product_id    INTEGER NOT NULL REFERENCES product(id)    ON DELETE CASCADE,
    price_cents   INTEGER NOT NULL,
    updated_at    TEXT    NOT NULL,
    PRIMARY KEY (price_list_id, product_id)
);

CREATE INDEX ix_price_list_line_product ON price_list_line(product_id);";

    /// <summary>
    /// Marks customers that act as settlement accounts and lets a payment method point at one
    /// through settlement_customer_id. Both partial indexes cover only rows where the marker or
    /// link is set.
    /// </summary>
    private const string V165_SettlementAccount = @"ALTER TABLE customer ADD COLUMN is_settlement_account INTEGER NOT NULL DEFAULT 0;
CREATE INDEX ix_customer_settlement ON customer(is_settlement_account)
    WHERE is_settlement_account = 1;

ALTER TABLE payment_method ADD COLUMN settlement_customer_id INTEGER
    REFERENCES customer(id);
CREATE INDEX ix_payment_method_settlement ON payment_method(settlement_customer_id)
    WHERE settlement_customer_id IS NOT NULL;";

    /// <summary>
    /// Gift vouchers have a unique code. The initial amount must be above 0 and the balance may not
    /// fall below 0, so an update that would overdraw a voucher fails on the CHECK. status is free
    /// text defaulting to 'active'.
    /// </summary>
    private const string V166_GiftVoucher = @"CREATE TABLE gift_voucher (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    code                  TEXT    NOT NULL,
    initial_amount_cents  INTEGER NOT NULL CHECK (initial_amount_cents > 0),
    balance_cents         INTEGER NOT NULL CHECK (balance_cents >= 0),
    status                TEXT    NOT NULL DEFAULT 'active',
    expires_at            TEXT,
    note                  TEXT,
    created_at            TEXT    NOT NULL,
    updated_at            TEXT    NOT NULL,
    used_at               TEXT
);

CREATE UNIQUE INDEX ux_gift_voucher_code ON gift_voucher(code);
CREATE INDEX ix_gift_voucher_status ON gift_voucher(status);";

    /// <summary>
    /// Links a payment to the gift voucher it drew on. sale_payment rejects updates, so the link
    /// must be set when the payment is inserted, and rows written earlier stay NULL.
    /// </summary>
    private const string V167_SalePaymentGiftVoucherLink = @"ALTER TABLE sale_payment ADD COLUMN gift_voucher_id INTEGER
    REFERENCES gift_voucher(id);
CREATE INDEX ix_sale_payment_gift_voucher ON sale_payment(gift_voucher_id)
    WHERE gift_voucher_id IS NOT NULL;";

    /// <summary>
    /// Saved report definitions. default_days must be positive. The product, category and user
    /// filters become NULL when their target is deleted, so the report survives with a wider scope.
    /// created_by_name is copied beside the id, so the creator's name stays fixed when the user is
    /// renamed.
    /// </summary>
    private const string V168_SavedReport = @"CREATE TABLE saved_report (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    name                TEXT    NOT NULL,
    grain               TEXT    NOT NULL,
    metrics             TEXT    NOT NULL,
    dimension           TEXT    NOT NULL,
    dimension2          TEXT,
    product_id          INTEGER REFERENCES product(id) ON DELETE SET NULL,
    category_id         INTEGER REFERENCES product_group(id) ON DELETE SET NULL,
    user_id             INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    terminal_id         TEXT,
    default_days        INTEGER NOT NULL CHECK (default_days > 0),
    created_by_user_id  INTEGER REFERENCES app_user(id) ON DELETE SET NULL,
    created_by_name     TEXT,
    created_at          TEXT    NOT NULL,
    updated_at          TEXT    NOT NULL
);

CREATE INDEX ix_saved_report_name ON saved_report(name);";

    /// <summary>
    /// Label templates are grouped by bicim. The partial unique index allows one default per bicim,
    /// so switching the default means clearing the old one before setting the new one, as with
    /// print templates.
    /// </summary>
    private const string V169_LabelTemplate = @"CREATE TABLE label_template (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    name           TEXT    NOT NULL,
    bicim          TEXT    NOT NULL,           -- 'raf' | 'afis' | 'barkod'
    template_json  TEXT    NOT NULL,           -- LabelTemplateSchema.Parse'dan GECMIS
    is_default     INTEGER NOT NULL DEFAULT 0,
    created_at     TEXT    NOT NULL,
    updated_at     TEXT    NOT NULL
);

CREATE INDEX ix_label_template_bicim ON label_template(bicim);

-- Her bicim icin EN FAZLA BIR varsayilan (print_template ile AYNI desen).
CREATE UNIQUE INDEX ux_label_template_default
    ON label_template(bicim) WHERE is_default = 1;";

    /// <summary>
    /// Adds happy-hour start, end and day columns to price lists, all nullable text. The schema
    /// puts no format check on them.
    /// </summary>
    private const string V170_PriceListHappyHour = @"ALTER TABLE price_list ADD COLUMN happy_hour_baslangic TEXT;
ALTER TABLE price_list ADD COLUMN happy_hour_bitis     TEXT;
ALTER TABLE price_list ADD COLUMN happy_hour_gunler    TEXT;";

    /// <summary>
    /// Adds an optional start and end to each screen ad. Both are nullable text with no format
    /// check.
    /// </summary>
    private const string V171_CustomerScreenAdWindow = @"ALTER TABLE customer_screen_ad ADD COLUMN baslangic TEXT;
ALTER TABLE customer_screen_ad ADD COLUMN bitis     TEXT;";

    /// <summary>
    /// Records salary changes with the date from which each applies, and rows can never be updated
    /// or deleted. The closing INSERT gives every existing user one starting row with their current
    /// salary_cents, dated hired_on or '1970-01-01' when hired_on is NULL. For example, a user with
    /// salary 3000000 and no hire date gets a row effective from 1970-01-01. Each backfilled row
    /// carries a fixed created_by text.
    /// </summary>
    private const string V172_StaffSalaryHistory = @"CREATE TABLE staff_salary_history (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id        INTEGER NOT NULL REFERENCES app_user(id) ON DELETE CASCADE,
    salary_cents   INTEGER NOT NULL,
    effective_from TEXT    NOT NULL,   -- yyyy-MM-dd, yerel takvim gunu
    created_at     TEXT    NOT NULL,
    created_by     TEXT
);

CREATE INDEX ix_staff_salary_history_user
    ON staff_salary_history(user_id, effective_from);

CREATE TRIGGER trg_staff_salary_history_no_update
BEFORE UPDATE ON staff_salary_history
BEGIN
    SELECT RAISE(ABORT, 'Maas gecmisi kaydi degistirilemez.');
END;

CREATE TRIGGER trg_staff_salary_history_no_delete
BEFORE DELETE ON staff_salary_history
BEGIN
    SELECT RAISE(ABORT, 'Maas gecmisi kaydi silinemez.');
END;

INSERT INTO staff_salary_history (user_id, salary_cents, effective_from, created_at, created_by)
SELECT id, salary_cents, COALESCE(hired_on, '1970-01-01'), datetime('now'), 'migration-v170'
FROM app_user;";
}
