/*
 * Deserializes label designer JSON with snake_case names, so "kagit.genislik_mm" maps to
 * Kagit.GenislikMm. Parse then validates the document, collecting every problem into one list and
 * throwing once, instead of stopping at the first error. ToJson writes with the same options, so a
 * parsed document comes back out with the same property names, leaving out null members.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MarketPos.Domain;

/// <summary>Etiket tasarimcisi JSON'unu okur, dogrular ve geri yazar. Gecersiz sablonda
/// tum hatalarla birlikte <see cref="LabelTemplateSchemaException"/> atilir.</summary>
public static class LabelTemplateSchema
{
    /// <summary>
    /// Array Contains compares strings ordinally, so a differently cased value such as "Raf" is
    /// rejected.
    /// </summary>
    private static readonly string[] Bicimler = ["raf", "afis", "barkod"];
    private static readonly string[] Tipler = ["alan", "barkod", "cizgi", "bosluk", "metin"];
    private static readonly string[] Alanlar = ["urun", "satis", "birimfiyat", "mensei", "barkod"];
    private static readonly string[] Hizalar = ["sol", "orta", "sag"];
    private static readonly string[] Tasmalar = ["satir_kaydir", "kucult", "kirp"];

    /// <summary>
    /// The relaxed encoder writes non-ASCII letters unescaped in ToJson output.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    public static LabelTemplateDocument Parse(string json)
    {
        LabelTemplateDocument? doc;
        try
        {
            // Deserialize returns null for the JSON literal null, which the next check reports as
            // an empty template.
            doc = JsonSerializer.Deserialize<LabelTemplateDocument>(json, Options);
        }
        catch (JsonException ex)
        {
            // Syntax errors and type mismatches, such as text in genislik_mm, end parsing with one
            // message before any field validation.
            throw new LabelTemplateSchemaException(["Gecersiz JSON: " + ex.Message]);
        }
        if (doc is null) throw new LabelTemplateSchemaException(["Sablon bos."]);

        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(doc.Ad)) errors.Add("ad bos olamaz.");
        if (!Bicimler.Contains(doc.Bicim)) errors.Add($"bicim '{doc.Bicim}' gecersiz (raf, afis, barkod).");
        // A null height passes, because `is <= 0` matches only non-null values; only a height that
        // is present must be positive.
        if (doc.Kagit is null || doc.Kagit.GenislikMm <= 0) errors.Add("kagit.genislik_mm sifirdan buyuk olmali.");
        else if (doc.Kagit.YukseklikMm is <= 0) errors.Add("kagit.yukseklik_mm sifirdan buyuk olmali.");
        // A null kenar_mm is replaced with zero margins, so the returned document never has a null
        // KenarMm.
        if (doc.KenarMm is null) doc.KenarMm = new();
        else if (doc.KenarMm.Sol < 0 || doc.KenarMm.Ust < 0 || doc.KenarMm.Sag < 0 || doc.KenarMm.Alt < 0)
            errors.Add("kenar_mm degerleri negatif olamaz.");
        if (doc.Ogeler is null || doc.Ogeler.Count == 0) errors.Add("ogeler en az bir oge icermeli.");
        else
        {
            for (int i = 0; i < doc.Ogeler.Count; i++)
            {
                var oge = doc.Ogeler[i];
                string yer = $"ogeler[{i}]";
                if (oge is null) { errors.Add($"{yer} bos."); continue; }
                // An unknown tip skips the remaining checks for that element, because the alan and
                // deger rules depend on tip.
                if (!Tipler.Contains(oge.Tip)) { errors.Add($"{yer}.tip '{oge.Tip}' gecersiz."); continue; }
                // For example, {"tip":"barkod"} with no alan gives "ogeler[0].alan '' gecersiz.",
                // because null interpolates as empty text.
                if (oge.Tip is "alan" or "barkod" && (oge.Alan is null || !Alanlar.Contains(oge.Alan)))
                    errors.Add($"{yer}.alan '{oge.Alan}' gecersiz.");
                if (oge.Tip == "metin" && string.IsNullOrEmpty(oge.Deger))
                    errors.Add($"{yer}.deger bos olamaz.");
                if (oge.Hiza is not null && !Hizalar.Contains(oge.Hiza))
                    errors.Add($"{yer}.hiza '{oge.Hiza}' gecersiz (sol, orta, sag).");
                if (oge.Tasma is not null && !Tasmalar.Contains(oge.Tasma))
                    errors.Add($"{yer}.tasma '{oge.Tasma}' gecersiz (satir_kaydir, kucult, kirp).");
                // A null satir is allowed; 0 or a negative value is reported whatever the tip.
                if (oge.Satir is <= 0)
                    errors.Add($"{yer}.satir sifirdan buyuk olmali.");
            }
        }
        // For example, an empty ad together with zero width gives one exception carrying both
        // messages.
        if (errors.Count > 0) throw new LabelTemplateSchemaException(errors);
        return doc;
    }

    public static string ToJson(LabelTemplateDocument document) =>
        JsonSerializer.Serialize(document, Options);
}
