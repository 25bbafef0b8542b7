/*
 * Holds the fixed mapping between the local market schema and the cloud schema as read-only static
 * tables, plus two conversions between cloud DECIMAL amounts and integer kurus. The tables carry
 * no mutable state, and only ColumnRenames is read by code shown here. CloudColumnName looks up a
 * local table's rename list and falls back to the unchanged column name. DecimalTutarToKurus and
 * KurusToDecimalTutar are meant as a pair, but parsing truncates past two decimals, so a round
 * trip is exact only for amounts with at most two decimals.
 */
using System.Globalization;

namespace MarketPos.Domain;

/// <summary>
/// Yerel market semasi ile bulut semasi arasindaki tablo/kolon eslemeleri, yalnizca bir
/// tarafta bulunan tablo/kolonlar ve DECIMAL tutar ile kurus arasindaki donusumler.
/// </summary>
public static class CloudSchemaMap
{
    /// <summary>Yerel tablo adi -> bulut tablo adi.</summary>
    public static readonly IReadOnlyDictionary<string, string> MarketTables = new Dictionary<string, string>
    {
        ["product"] = "mp_product",
        ["product_group"] = "mp_product_group",
        ["customer"] = "mp_customer",
        ["sale"] = "mp_sale",
        ["sale_line"] = "mp_sale_line",
        ["sale_payment"] = "mp_sale_payment",
        ["stock_movement"] = "mp_stock_movement",
        ["setting"] = "mp_setting",
        ["receipt_counter"] = "mp_receipt_counter",
        ["price_history"] = "mp_price_history",
        ["label_queue"] = "mp_label_queue",
        ["audit_log"] = "mp_audit_log",
        ["shift"] = "mp_shift",
        ["cash_movement"] = "mp_cash_movement",
        ["purchase"] = "mp_purchase",
        ["purchase_line"] = "mp_purchase_line",
        ["stock_count"] = "mp_stock_count",
        ["stock_count_line"] = "mp_stock_count_line",
        ["payment_method"] = "mp_payment_method",
    };

    /// <summary>Yalnizca bulutta bulunan tablolar.</summary>
    public static readonly string[] CloudOnlyTables = ["mp_cart", "mp_cart_line", "mp_cart_payment"];

    /// <summary>Yerel tablo adi -> adi bulutta farkli olan kolonlar.</summary>
    public static readonly IReadOnlyDictionary<string, ColumnRename[]> ColumnRenames = new Dictionary<string, ColumnRename[]>
    {
        ["setting"] =
        [
            new ColumnRename("key", "anahtar", "Yerelde PK tek kolon (key/value); bulutta store_id+terminal_id+anahtar bileşik yapıya geçince Türkçeleşti."),
            new ColumnRename("value", "deger", "bkz. yukarı."),
        ],
        ["label_queue"] =
        [
            new ColumnRename("queued_at", "created_at", "Aynı anlam (kuyruğa girme zamanı), bulutta genel `created_at` adlandırmasına uyduruldu."),
        ],
        ["sale_line"] =
        [
            new ColumnRename("refund_of_line_id", "original_line_id", "İade satırını orijinal satıra bağlayan FK; anlam aynı, ad farklı."),
        ],
    };

    /// <summary>Yerel ve bulut modeli birebir eslesmeyen tablolar icin aciklamalar.</summary>
    public static readonly IReadOnlyDictionary<string, string> ModelDeviationNotes = new Dictionary<string, string>
    {
        ["price_history"] = "Yerelde tek `price_cents` + `valid_from` (yeni fiyatın kendisi). Bulut `mp_price_history` `old_cents` + `new_cents` + `created_at` tutuyor (eski/yeni fiyat çifti) ve yerel `note` yerine `reason` kolonu var.",
    };

    /// <summary>Bulut tablo adi -> yalnizca bulutta bulunan kolonlar.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> CloudOnlyColumns = new Dictionary<string, string[]>
    {
        ["mp_sale"] = ["subtotal_cents", "vat_cents", "paid_cents", "cost_cents", "user_name"],
        ["mp_shift"] = ["status", "diff_cents"],
        ["mp_cash_movement"] = ["user_name"],
        ["mp_purchase"] = ["operation_key"],
        ["mp_sale_payment"] = ["seq", "method_name"],
        ["mp_payment_method"] = ["created_at"],
    };

    /// <summary>Yerel tablo adi -> yalnizca yerelde bulunan kolonlar.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> LocalOnlyColumns = new Dictionary<string, string[]>
    {
        ["customer"] = ["custom1", "custom2", "custom3"],
        ["shift"] = ["note"],
        ["payment_method"] = ["updated_at"],
        ["sale"] = ["store_code"],
    };

    /// <summary>Kafe bulut semasinda DECIMAL tutulan para kolonlari (tablo, kolon).</summary>
    public static readonly (string Tablo, string Kolon)[] CafeCloudParaKolonlari =
    [
        ("pos_adisyon", "toplam"),
        ("pos_adisyon", "indirim"),
        ("pos_kalem", "birim_fiyat"),
        ("pos_odeme", "tutar"),
        ("pos_odeme_kalem", "tutar"),
        ("pos_gunsonu", "acilis"),
        ("pos_gunsonu", "satis"),
        ("pos_gunsonu", "beklenen"),
        ("pos_gunsonu", "sayilan"),
        ("pos_gunsonu", "fark"),
    ];

    /// <summary>Yerel kolonun buluttaki adi; yeniden adlandirma yoksa ayni ad doner.</summary>
    public static string CloudColumnName(string localTable, string localColumn)
    {
        // Tables with no entry skip the scan entirely, so CloudColumnName("product", "name")
        // returns "name" unchanged.
        if (ColumnRenames.TryGetValue(localTable, out var renames))
        {
            // The scan is linear, and the first matching entry wins if a local column appears
            // twice in the same array.
            foreach (var rename in renames)
            {
                // Matching uses string ==, which is ordinal and case-sensitive: ("setting", "key")
                // gives "anahtar", but ("setting", "Key") falls through.
                if (rename.LocalColumn == localColumn) return rename.CloudColumn;
            }
        }
        // An unknown table or column name is never rejected; the input name is passed through as
        // the cloud name.
        return localColumn;
    }

    /// <summary>"12.34" bicimli DECIMAL tutari kurusa cevirir (InvariantCulture).</summary>
    public static long DecimalTutarToKurus(string decimalTutar)
    {
        // Null, empty and whitespace input all raise the same FormatException, rather than
        // whatever decimal.Parse would raise for null.
        if (string.IsNullOrWhiteSpace(decimalTutar))
            throw new FormatException("Bos DECIMAL tutar kurusa cevrilemez.");
        // The parse uses NumberStyles.Number, so a comma is read as a thousands separator: "12,34"
        // becomes 1234 and then 123400 kurus. The cast truncates toward zero, so "12.345" gives
        // 1234.5, which becomes 1234, and "-0.005" becomes 0. A result outside the long range
        // throws OverflowException.
        return (long)(decimal.Parse(decimalTutar, CultureInfo.InvariantCulture) * 100m);
    }

    /// <summary>Kurusu iki ondalikli DECIMAL metnine cevirir (InvariantCulture).</summary>
    public static string KurusToDecimalTutar(long kurus) =>
        (kurus / 100m).ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// CloudColumnName reads only LocalColumn and CloudColumn, and Note is free-text explanation.
    /// </summary>
    public sealed record ColumnRename(string LocalColumn, string CloudColumn, string Note);
}
