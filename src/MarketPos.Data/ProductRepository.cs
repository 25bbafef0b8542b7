/*
 * Reads and writes product rows in SQLite for the point-of-sale screens. It covers barcode,
 * carton-barcode and scale-code lookups, paged search with a matching count, batch lookups by id,
 * inserts, updates, and finding free internal barcodes and scale codes. Every public method opens
 * its own connection through the shared Database and disposes it before returning. Rows come back
 * through Map, which reads columns by position in SelectColumns order. Rows go out through Bind,
 * which validates the product and fills the parameters shared by the INSERT and UPDATE statements.
 * Update runs in one transaction, so the product row, a manual stock movement, a price history row
 * and the label queue entry are committed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using MarketPos.Domain;

namespace MarketPos.Data;

/// <summary>
/// Urun veri erisim katmani. Arayuz alttaki tablonun SQL ayrintilarini bilmez.
/// </summary>
public sealed class ProductRepository
{
    /// <summary>
    /// Source of every connection; each method asks it for a fresh connection instead of keeping
    /// one open.
    /// </summary>
    private readonly Database _database;

    /// <summary>
    /// This column order is a contract with Map, which reads by ordinal: id is 0, cost_source 31,
    /// optimal_stock_milli 40. Adding or moving a column here means shifting every affected index
    /// in Map.
    /// </summary>
    private const string SelectColumns = @"id, barcode, code, name, group_id, unit, price_cents, price2_cents, price3_cents,
purchase_price_cents, vat_rate, stock_milli, tracks_stock, is_active, image,
age_restricted, hour_restricted, created_at, updated_at,
pos_price_cents, min_stock_milli, expiry_date, shelf_life_days, origin,
printer, attributes, loyalty_points, supplier_id, cost_basis_milli,
deposit_cents, domestic, cost_source, carton_barcode, carton_multiplier,
custom1, custom2, custom3, custom4, custom5,
max_stock_milli, optimal_stock_milli";

    public ProductRepository(Database database)
    {
        _database = database;
    }

    /// <summary>Barkoda gore urun getirir (kasiyerin okutma yolu).</summary>
    public Product? FindByBarcode(string barcode)
    {
        // Only active products can be found here, so a barcode that matches only an inactive row
        // returns null. LIMIT 1 means a duplicated barcode still yields a single product.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + SelectColumns
            + " FROM product WHERE barcode = $b AND is_active = 1 LIMIT 1";
        command.Parameters.AddWithValue("$b", barcode);

        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Barkodu KOLI barkodu olarak arar; yalnizca aktif urunler arasinda
    /// en fazla bir satir doner.
    /// </summary>
    public Product? FindByCartonBarcode(string barcode)
    {
        // Only the carton_barcode column is matched; CartonMultiplier is returned on the product
        // but not applied here.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + SelectColumns
            + " FROM product WHERE carton_barcode = $b AND is_active = 1 LIMIT 1";
        command.Parameters.AddWithValue("$b", barcode);

        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>Terazi tarti kodundan urun getirir.</summary>
    public Product? FindByCode(string code)
    {
        // Same rules as the barcode lookup: active rows only, and at most one result.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + SelectColumns
            + " FROM product WHERE code = $c AND is_active = 1 LIMIT 1";
        command.Parameters.AddWithValue("$c", code);

        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Verilen urunlerin gruplarini toplu getirir: { urunId: groupId (null
    /// olabilir) }. Her urun icin ayri sorgu yerine hepsini tek sorguda alir.
    /// </summary>
    public Dictionary<long, long?> GroupsOf(IEnumerable<long> productIds)
    {
        // Non-positive ids are dropped and duplicates removed first; if nothing is left, an empty
        // map is returned without opening a connection.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        var result = new Dictionary<long, long?>();
        if (ids.Count == 0) return result;

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();

        // One numbered parameter per id keeps the values out of the SQL text; for ids [7, 9] the
        // clause becomes id IN ($p0,$p1).
        var names = ids.Select((_, i) => "$p" + i).ToList();
        for (int i = 0; i < ids.Count; i++)
            command.Parameters.AddWithValue(names[i], ids[i]);

        command.CommandText =
            "SELECT id, group_id FROM product WHERE id IN (" + string.Join(",", names) + ")";

        using var reader = command.ExecuteReader();
        while (reader.Read())
            result[reader.GetInt64(0)] = reader.IsDBNull(1) ? null : reader.GetInt64(1);

        return result;
    }

    /// <summary>
    /// Verilen urunlerden yas siniri olan ilkinin adini doner; hic yoksa null doner.
    /// </summary>
    public string? FirstAgeRestricted(IEnumerable<long> productIds)
    {
        // Same id filtering as GroupsOf; an empty or all-non-positive list returns null without
        // querying.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return null;

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        var names = ids.Select((_, i) => "$p" + i).ToList();
        for (int i = 0; i < ids.Count; i++) command.Parameters.AddWithValue(names[i], ids[i]);
        command.CommandText = "SELECT name FROM product WHERE age_restricted = 1 AND id IN ("
            + string.Join(",", names) + ") LIMIT 1";
        // ExecuteScalar gives null when no row matches, and the as-cast turns that into the null
        // return.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Unlike the other lookups, this does not filter on is_active, so deactivated products can
    /// still be loaded by id.
    /// </summary>
    public Product? FindById(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + SelectColumns + " FROM product WHERE id = $i LIMIT 1";
        command.Parameters.AddWithValue("$i", id);

        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Urunleri arar (arama arayuzu). Ad icinde gecme, barkod ya da kodla.
    /// </summary>
    public List<Product> Search(string? term, long? groupId = null, int limit = 100, int offset = 0)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();

        // is_active = 1 is always present, so the joined WHERE clause is never empty.
        var conditions = new List<string> { "is_active = 1" };
        if (!string.IsNullOrWhiteSpace(term))
        {
            // The term matches the name as a substring and barcode or code exactly, both after
            // trimming: "  elma " searches name LIKE %elma% and barcode or code = elma.
            conditions.Add("(name LIKE $t OR barcode = $exact OR code = $exact)");
            command.Parameters.AddWithValue("$t", "%" + term.Trim() + "%");
            command.Parameters.AddWithValue("$exact", term.Trim());
        }
        if (groupId != null)
        {
            conditions.Add("group_id = $g");
            command.Parameters.AddWithValue("$g", groupId.Value);
        }

        // The conditions hold only fixed SQL with placeholders, so the interpolation puts no user
        // text into the statement; results are ordered by name before LIMIT and OFFSET pick the
        // page.
        command.CommandText = $"SELECT {SelectColumns} FROM product " +
                              $"WHERE {string.Join(" AND ", conditions)} " +
                              "ORDER BY name LIMIT $l OFFSET $o";
        command.Parameters.AddWithValue("$l", limit);
        // A negative offset is clamped to 0; limit is passed through as given.
        command.Parameters.AddWithValue("$o", Math.Max(0, offset));

        var result = new List<Product>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    /// <summary>Ayni filtreyle toplam satir sayisi (sayfalama cubugu icin).</summary>
    public int Count(string? term, long? groupId = null)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();

        // These conditions must stay identical to Search so the total matches the rows that paging
        // walks through.
        var conditions = new List<string> { "is_active = 1" };
        if (!string.IsNullOrWhiteSpace(term))
        {
            conditions.Add("(name LIKE $t OR barcode = $exact OR code = $exact)");
            command.Parameters.AddWithValue("$t", "%" + term.Trim() + "%");
            command.Parameters.AddWithValue("$exact", term.Trim());
        }
        if (groupId != null)
        {
            conditions.Add("group_id = $g");
            command.Parameters.AddWithValue("$g", groupId.Value);
        }

        command.CommandText = "SELECT COUNT(*) FROM product WHERE " + string.Join(" AND ", conditions);
        // COUNT(*) comes back as a 64-bit integer, which Convert narrows to int.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Yeni urun ekler ve Id'sini doner.</summary>
    public long Insert(Product product)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The trailing SELECT last_insert_rowid() runs on the same connection right after the
        // INSERT, so ExecuteScalar returns the new row's id.
        command.CommandText = @"INSERT INTO product (barcode, code, name, group_id, unit, price_cents, price2_cents,
    price3_cents, purchase_price_cents, vat_rate, stock_milli, tracks_stock, is_active,
    image, age_restricted, hour_restricted, created_at, updated_at,
    pos_price_cents, min_stock_milli, expiry_date, shelf_life_days, origin,
    deposit_cents, domestic,
    printer, attributes, loyalty_points, supplier_id, cost_basis_milli,
    cost_source, carton_barcode, carton_multiplier,
    custom1, custom2, custom3, custom4, custom5,
    max_stock_milli, optimal_stock_milli)
VALUES ($barcode, $code, $name, $group, $unit, $price, $price2, $price3, $purchase,
    $vat, $stock, $tracks, $active, $image, $age, $hour, $created, $updated,
    $posPrice, $minStock, $expiry, $shelfLife, $origin,
    $deposit, $domestic,
    $printer, $attributes, $points, $supplier, $costBasis,
    $costSource, $cartonBarcode, $cartonMultiplier,
    $custom1, $custom2, $custom3, $custom4, $custom5,
    $maxStock, $optimalStock);
SELECT last_insert_rowid();";

        // Maliyet tabani bos ve alis fiyati varsa, urun kartindaki alis
        // fiyatindan turetilir.
        if (product.CostBasisMilli == 0 && product.PurchasePriceCents > 0)
        {
            // checked makes an overflowing product throw OverflowException instead of wrapping.
            // The derived values are written into the passed Product, so the caller's object
            // carries them after the call.
            product.CostBasisMilli = checked(product.PurchasePriceCents * Quantity.CostScale);
            product.CostSource = "urun_karti";
        }

        // Bind can throw ArgumentException for an unknown cost source, invalid carton data or
        // inconsistent stock thresholds, before anything is executed.
        Bind(command, product);
        // created_at and updated_at get the same UTC round-trip ("O") string, which Map parses
        // back with RoundtripKind.
        string now = DateTime.UtcNow.ToString("O");
        command.Parameters.AddWithValue("$created", now);
        command.Parameters.AddWithValue("$updated", now);

        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Urunu gunceller. Fiyat degistiyse fiyat gecmisine ve etiket kuyruguna
    /// kaydeder; stok elle duzeltildiyse elle-duzeltme hareketi dusurur.
    /// </summary>
    public void Update(Product product, long? userId = null, string? priceNote = null)
    {
        using var connection = _database.OpenConnection();
        // If any step throws before Commit, disposing the uncommitted transaction rolls it back,
        // so the product row and its log rows change together or not at all.
        using var transaction = connection.BeginTransaction();

        // Duzeltme oncesi degerleri once oku.
        long? oldPrice = null;
        long? oldStock = null;

        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Reading inside the same transaction captures the values the UPDATE is about to
            // overwrite. If no row has this id, both stay null and no stock movement or price
            // entries are written.
            read.CommandText = "SELECT price_cents, stock_milli FROM product WHERE id = $id";
            read.Parameters.AddWithValue("$id", product.Id);
            using var reader = read.ExecuteReader();
            if (reader.Read())
            {
                oldPrice = reader.IsDBNull(0) ? null : reader.GetInt64(0);
                oldStock = reader.GetInt64(1);
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"UPDATE product SET barcode = $barcode, code = $code, name = $name, group_id = $group,
    unit = $unit, price_cents = $price, price2_cents = $price2, price3_cents = $price3,
    purchase_price_cents = $purchase, vat_rate = $vat, stock_milli = $stock,
    tracks_stock = $tracks, is_active = $active, image = $image,
    age_restricted = $age, hour_restricted = $hour, updated_at = $updated,
    pos_price_cents = $posPrice, min_stock_milli = $minStock,
    expiry_date = $expiry, shelf_life_days = $shelfLife, origin = $origin,
    deposit_cents = $deposit, domestic = $domestic,
    printer = $printer, attributes = $attributes, loyalty_points = $points,
    supplier_id = $supplier, cost_basis_milli = $costBasis,
    cost_source = $costSource, carton_barcode = $cartonBarcode,
    carton_multiplier = $cartonMultiplier,
    custom1 = $custom1, custom2 = $custom2, custom3 = $custom3,
    custom4 = $custom4, custom5 = $custom5,
    max_stock_milli = $maxStock, optimal_stock_milli = $optimalStock
WHERE id = $id";

            // Bind supplies the shared parameters; $id and $updated are added here because only
            // the UPDATE needs $id and it leaves created_at untouched.
            Bind(command, product);
            command.Parameters.AddWithValue("$id", product.Id);
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        // Stok elle degistiyse izlenebilir kayit.
        if (oldStock != null && oldStock.Value != product.StockMilli && product.TracksStock)
        {
            // Reached only for stock-tracked products whose stock differs from the stored value.
            // The quantity is the signed difference: stock going from 5000 to 3500 writes -1500
            // with balance 3500.
            using var move = connection.CreateCommand();
            move.Transaction = transaction;
            move.CommandText = @"INSERT INTO stock_movement
    (product_id, kind, quantity_milli, balance_milli, reference, note, created_at)
VALUES ($p, 'elle_duzeltme', $q, $balance, $ref, $note, $at)";
            move.Parameters.AddWithValue("$p", product.Id);
            move.Parameters.AddWithValue("$q", product.StockMilli - oldStock.Value);
            move.Parameters.AddWithValue("$balance", product.StockMilli);
            move.Parameters.AddWithValue("$ref", $"urun/{product.Id}");
            // The note names the user only when userId is given; otherwise NULL is stored.
            move.Parameters.AddWithValue("$note", userId == null ? (object)DBNull.Value : $"Urun karti, kullanici {userId}");
            move.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            move.ExecuteNonQuery();
        }

        // Fiyat degistiyse izlenebilir kayit + etiket kuyrugu.
        if (oldPrice != null && oldPrice.Value != product.PriceCents)
        {
            // One timestamp is shared by the price history row and the label queue entry, so both
            // carry the same time.
            string at = DateTime.UtcNow.ToString("O");

            using (var history = connection.CreateCommand())
            {
                history.Transaction = transaction;
                // Each price change appends a row with the new price, valid from now, plus the
                // optional user and note.
                history.CommandText = @"INSERT INTO price_history (product_id, price_cents, valid_from, user_id, note)
VALUES ($p, $price, $at, $user, $note)";
                history.Parameters.AddWithValue("$p", product.Id);
                history.Parameters.AddWithValue("$price", product.PriceCents);
                history.Parameters.AddWithValue("$at", at);
                history.Parameters.AddWithValue("$user", userId as object ?? DBNull.Value);
                history.Parameters.AddWithValue("$note", (object?)priceNote ?? DBNull.Value);
                history.ExecuteNonQuery();
            }

            using (var queue = connection.CreateCommand())
            {
                queue.Transaction = transaction;
                // One queue row is kept per product. Example: an unprinted entry with old 100 and
                // new 120 that changes again to 130 keeps old 100 and sets new 130. If that entry
                // had been printed, old becomes 120, new 130, and printed_at is cleared so it
                // prints again.
                queue.CommandText = @"INSERT INTO label_queue (product_id, old_price, new_price, queued_at, printed_at)
VALUES ($p, $old, $new, $at, NULL)
ON CONFLICT(product_id) DO UPDATE SET
    -- old_price = RAFTA FIILEN ASILI fiyat. Fiyat Etiketi Yonetmeligi md.10/1: etiket ile
    -- kasa fiyati farkliysa TUKETICI LEHINE olan uygulanir (bkz.
    -- PriceHistoryRepository.ShelfPriceIfCheaper). Bu yuzden KOSULLU:
    --   satir HENUZ BASILMADIYSA -> raf hala eski old_price'i gosteriyor  -> KORU
    --   satir BASILDIYSA         -> raf artik o satirin new_price'ini gosteriyor -> GECIS
    -- Kosulsuz `old_price = $old` YANLIS olurdu: basilmamis durumda rafta OLMAYAN bir
    -- fiyati 'raf fiyati' sayar ve musteriden FAZLA tahsilata yol acar (md.10/1 ihlali).
    old_price = CASE WHEN label_queue.printed_at IS NOT NULL
                     THEN label_queue.new_price
                     ELSE label_queue.old_price END,
    new_price = $new, queued_at = $at, printed_at = NULL";
                queue.Parameters.AddWithValue("$p", product.Id);
                // For a product with no queue row yet, $old is the price read before this update.
                queue.Parameters.AddWithValue("$old", oldPrice.Value);
                queue.Parameters.AddWithValue("$new", product.PriceCents);
                queue.Parameters.AddWithValue("$at", at);
                queue.ExecuteNonQuery();
            }
        }

        // Nothing written above is visible to other connections until this commit succeeds.
        transaction.Commit();
    }

    /// <summary>
    /// Kullanilmayan 13 haneli bir DAHILI barkod verir (on ek + sira numarasi).
    /// Barkodun kendisi `Pricing.InternalBarcode` ile uretilir.
    /// </summary>
    public string NextInternalBarcode(string prefix = "29")
    {
        using var connection = _database.OpenConnection();

        // Up to 50 candidates are tried. Each attempt re-reads the current maximum and adds the
        // attempt number, so with a highest used sequence of 5 the candidates are 6, 7, 8 and so
        // on while the maximum stays unchanged.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            long seq;
            using (var next = connection.CreateCommand())
            {
                // Only 13-character barcodes starting with the prefix count, and characters 3
                // through 12 are read as the sequence; COALESCE gives 0 when none exist, so the
                // first candidate is 1.
                next.CommandText = @"SELECT COALESCE(MAX(CAST(SUBSTR(barcode, 3, 10) AS INTEGER)), 0)
FROM product
WHERE barcode LIKE $p AND LENGTH(barcode) = 13";
                next.Parameters.AddWithValue("$p", prefix + "%");
                seq = Convert.ToInt64(next.ExecuteScalar()) + 1 + attempt;
            }

            string barcode = Pricing.InternalBarcode(seq, prefix);

            // Zaten varsa sonrakini dene.
            using var check = connection.CreateCommand();
            check.CommandText = "SELECT 1 FROM product WHERE barcode = $b LIMIT 1";
            check.Parameters.AddWithValue("$b", barcode);
            // A null scalar means no product, active or inactive, has this barcode, so it is
            // returned.
            if (check.ExecuteScalar() == null) return barcode;
        }

        // Reached only after all 50 candidates were already in use.
        throw new InvalidOperationException("Bos barkod bulunamadi.");
    }

    /// <summary>
    /// Kullanilmayan en kucuk terazi kodunu verir (1..maxCode arasi);
    /// bos kod kalmadiysa hata firlatir.
    /// </summary>
    public string NextScaleCode(int maxCode = 99999)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // SQLite casts text that does not start with digits to 0, so the > 0 filter drops
        // non-numeric codes along with empty and NULL ones.
        command.CommandText = @"SELECT CAST(code AS INTEGER) FROM product
WHERE code IS NOT NULL AND code <> '' AND CAST(code AS INTEGER) > 0
ORDER BY CAST(code AS INTEGER)";

        // Collecting every used code in a set and scanning upward returns the smallest gap: with
        // codes 1, 2 and 4 in use the result is "3". Inactive products are not filtered out, so
        // their codes count as taken.
        var used = new HashSet<long>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) used.Add(reader.GetInt64(0));

        for (long next = 1; next <= maxCode; next++)
            if (!used.Contains(next)) return next.ToString();

        // Reached only when every number from 1 to maxCode is taken.
        throw new InvalidOperationException("Bos terazi kodu kalmadi.");
    }

    /// <summary>Urun sayisi (test ve listeler icin).</summary>
    public int Count()
    {
        // Counts every row, active or not, unlike the filtered Count overload.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM product";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    // ------------------------------------------------------------------

    private static void Bind(SqliteCommand command, Product p)
    {
        // Fills the parameters shared by Insert and Update and leaves $created, $updated and $id
        // to the callers. Null reference fields and empty nullable ids become DBNull so SQLite
        // stores NULL.
        command.Parameters.AddWithValue("$barcode", (object?)p.Barcode ?? DBNull.Value);
        command.Parameters.AddWithValue("$code", (object?)p.Code ?? DBNull.Value);
        command.Parameters.AddWithValue("$name", p.Name);
        command.Parameters.AddWithValue("$group", p.GroupId as object ?? DBNull.Value);
        // The unit is stored as its integer value, which Map casts back to Unit.
        command.Parameters.AddWithValue("$unit", (int)p.Unit);
        command.Parameters.AddWithValue("$price", p.PriceCents);
        command.Parameters.AddWithValue("$price2", p.Price2Cents);
        command.Parameters.AddWithValue("$price3", p.Price3Cents);
        command.Parameters.AddWithValue("$purchase", p.PurchasePriceCents);
        command.Parameters.AddWithValue("$vat", p.VatRate);
        command.Parameters.AddWithValue("$stock", p.StockMilli);
        // Flags are stored as 1 or 0, and Map treats only 1 as true.
        command.Parameters.AddWithValue("$tracks", p.TracksStock ? 1 : 0);
        command.Parameters.AddWithValue("$active", p.IsActive ? 1 : 0);
        command.Parameters.AddWithValue("$image", (object?)p.Image ?? DBNull.Value);
        command.Parameters.AddWithValue("$age", p.AgeRestricted ? 1 : 0);
        command.Parameters.AddWithValue("$hour", p.HourRestricted ? 1 : 0);
        command.Parameters.AddWithValue("$posPrice", p.PosPriceCents);
        command.Parameters.AddWithValue("$minStock", p.MinStockMilli);
        // The expiry date is stored as yyyy-MM-dd text with no time part.
        command.Parameters.AddWithValue("$expiry", (object?)p.ExpiryDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        command.Parameters.AddWithValue("$shelfLife", p.ShelfLifeDays);
        command.Parameters.AddWithValue("$origin", (object?)p.Origin ?? DBNull.Value);
        command.Parameters.AddWithValue("$deposit", p.DepositCents);
        command.Parameters.AddWithValue("$domestic", p.Domestic ? 1 : 0);
        command.Parameters.AddWithValue("$printer", (object?)p.Printer ?? DBNull.Value);
        command.Parameters.AddWithValue("$attributes", (object?)p.Attributes ?? DBNull.Value);
        command.Parameters.AddWithValue("$points", p.LoyaltyPoints);
        command.Parameters.AddWithValue("$supplier", p.SupplierId as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$costBasis", p.CostBasisMilli);
        // Validation is interleaved with binding; a throw leaves a partly bound command that is
        // never executed. A null CostSource is allowed, but a non-null one must pass
        // CostSources.Gecerli.
        if (p.CostSource != null && !CostSources.Gecerli(p.CostSource))
            throw new ArgumentException(
                $"Bilinmeyen maliyet kaynagi: '{p.CostSource}'. " +
                $"Gecerli degerler: {string.Join(", ", CostSources.Tumu)}.", nameof(p));
        // A multiplier of 12 is accepted; 10001 throws.
        if (p.CartonMultiplier > 10000)
            throw new ArgumentException(
                $"Koli carpani en fazla 10000 olabilir (verilen: {p.CartonMultiplier}).", nameof(p));
        command.Parameters.AddWithValue("$costSource", (object?)p.CostSource ?? DBNull.Value);

        // Koli barkodu ile carpan birlikte tutarli olmali:
        //   barkod yok, carpan 0  -> gecerli
        //   barkod var, carpan >0 -> gecerli
        //   digerleri             -> hata
        bool cartonBarcodeGirili = !string.IsNullOrWhiteSpace(p.CartonBarcode);
        // Examples: a carton barcode with multiplier 0 throws, and multiplier 6 with no barcode
        // throws. A whitespace-only barcode counts as none, so it needs multiplier 0. A carton
        // barcode is accepted only on Unit.Piece products.
        if (cartonBarcodeGirili && p.CartonMultiplier <= 0)
            throw new ArgumentException(
                "Koli barkodu girildiyse carpan sifirdan buyuk olmali.", nameof(p));
        if (!cartonBarcodeGirili && p.CartonMultiplier != 0)
            throw new ArgumentException(
                "Koli carpani girildiyse koli barkodu da girilmeli.", nameof(p));
        if (cartonBarcodeGirili && p.Unit != Unit.Piece)
            throw new ArgumentException(
                "Koli barkodu yalnizca adetli urunlerde tanimlanabilir; tartili/olculu urunde carpan anlamsizdir.", nameof(p));

        command.Parameters.AddWithValue("$cartonBarcode", (object?)p.CartonBarcode ?? DBNull.Value);
        command.Parameters.AddWithValue("$cartonMultiplier", p.CartonMultiplier);

        // Serbest ek alanlar.
        command.Parameters.AddWithValue("$custom1", (object?)p.Custom1 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom2", (object?)p.Custom2 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom3", (object?)p.Custom3 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom4", (object?)p.Custom4 ?? DBNull.Value);
        command.Parameters.AddWithValue("$custom5", (object?)p.Custom5 ?? DBNull.Value);

        // Stok esikleri (max/optimum): negatif olamaz; 0 "yok" demektir.
        if (p.MaxStockMilli < 0) throw new ArgumentException("Maksimum stok negatif olamaz.", nameof(p));
        if (p.OptimalStockMilli < 0) throw new ArgumentException("Optimum stok negatif olamaz.", nameof(p));
        if (p.MaxStockMilli > 0 && p.MinStockMilli > 0 && p.MaxStockMilli < p.MinStockMilli)
            throw new ArgumentException("Maksimum stok, kritik stok esiginden kucuk olamaz.", nameof(p));
        if (p.OptimalStockMilli > 0 && p.MinStockMilli > 0 && p.OptimalStockMilli < p.MinStockMilli)
            throw new ArgumentException("Optimum stok, kritik stok esiginden kucuk olamaz.", nameof(p));
        // Optimum above maximum, such as optimal 8000 with max 5000, throws.
        if (p.OptimalStockMilli > 0 && p.MaxStockMilli > 0 && p.OptimalStockMilli > p.MaxStockMilli)
            throw new ArgumentException("Optimum stok, maksimum stoktan buyuk olamaz.", nameof(p));

        command.Parameters.AddWithValue("$maxStock", p.MaxStockMilli);
        command.Parameters.AddWithValue("$optimalStock", p.OptimalStockMilli);
    }

    private static Product Map(SqliteDataReader r)
    {
        // Reads by ordinal in SelectColumns order, using IsDBNull only on nullable columns.
        // Created and updated times use RoundtripKind so the UTC kind written by Insert and Update
        // is kept. The expiry date is parsed from the yyyy-MM-dd text Bind wrote.
        return new Product
        {
            Id = r.GetInt64(0),
            Barcode = r.IsDBNull(1) ? null : r.GetString(1),
            Code = r.IsDBNull(2) ? null : r.GetString(2),
            Name = r.GetString(3),
            GroupId = r.IsDBNull(4) ? null : r.GetInt64(4),
            Unit = (Unit)r.GetInt32(5),
            PriceCents = r.GetInt64(6),
            Price2Cents = r.GetInt64(7),
            Price3Cents = r.GetInt64(8),
            PurchasePriceCents = r.GetInt64(9),
            VatRate = r.GetInt32(10),
            StockMilli = r.GetInt64(11),
            TracksStock = r.GetInt32(12) == 1,
            IsActive = r.GetInt32(13) == 1,
            Image = r.IsDBNull(14) ? null : r.GetString(14),
            AgeRestricted = r.GetInt32(15) == 1,
            HourRestricted = r.GetInt32(16) == 1,
            CreatedAt = DateTime.Parse(r.GetString(17), null, System.Globalization.DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(r.GetString(18), null, System.Globalization.DateTimeStyles.RoundtripKind),
            PosPriceCents = r.GetInt64(19),
            MinStockMilli = r.GetInt64(20),
            ExpiryDate = r.IsDBNull(21) ? null : DateTime.Parse(r.GetString(21)),
            ShelfLifeDays = r.GetInt32(22),
            Origin = r.IsDBNull(23) ? null : r.GetString(23),
            Printer = r.IsDBNull(24) ? null : r.GetString(24),
            Attributes = r.IsDBNull(25) ? null : r.GetString(25),
            LoyaltyPoints = r.GetInt32(26),
            SupplierId = r.IsDBNull(27) ? null : r.GetInt64(27),
            CostBasisMilli = r.GetInt64(28),
            CostSource = r.IsDBNull(31) ? null : r.GetString(31),
            DepositCents = r.GetInt64(29),
            Domestic = r.GetInt32(30) == 1,
            CartonBarcode = r.IsDBNull(32) ? null : r.GetString(32),
            CartonMultiplier = r.GetInt32(33),
            Custom1 = r.IsDBNull(34) ? null : r.GetString(34),
            Custom2 = r.IsDBNull(35) ? null : r.GetString(35),
            Custom3 = r.IsDBNull(36) ? null : r.GetString(36),
            Custom4 = r.IsDBNull(37) ? null : r.GetString(37),
            Custom5 = r.IsDBNull(38) ? null : r.GetString(38),
            MaxStockMilli = r.GetInt64(39),
            OptimalStockMilli = r.GetInt64(40),
        };
    }
}
