/*
 * Fills in default store settings and a demo catalog for a fresh installation. The settings step
 * and the catalog step are gated separately. Store defaults are written whenever the store name
 * setting is blank. Product groups and products are inserted only when the product table is empty.
 * Each group id returned by the group repository is passed into the private Add helper, which
 * builds the Product rows with starting stock.
 */
using MarketPos.Data;
using MarketPos.Domain;
using Microsoft.Extensions.Logging;

namespace MarketPos.Services;

/// <summary>
/// Ornek katalog ve varsayilan magaza bilgileri. Fiyatlar yalnizca ornektir.
/// </summary>
public static class SeedData
{
    /// <summary>Katalog bossa ornek veri, magaza bilgisi yoksa varsayilanlar ekler.</summary>
    public static void EnsureDemoData(ProductRepository products, ProductGroupRepository groups,
        SettingsRepository settings, ILogger logger)
    {
        // Only the store name is checked, so the five keys below are set together whenever the
        // name is null, empty or whitespace, even if address or phone already hold values.
        if (string.IsNullOrWhiteSpace(settings.Get("magaza.ad")))
        {
            settings.Set("magaza.ad", "MARKET POS");
            settings.Set("magaza.adres", "Ornek Mah. Ornek Cad. No:1");
            settings.Set("magaza.telefon", "0212 000 00 00");
            settings.Set("fis.dipnot", "Bizi tercih ettiginiz icin tesekkur ederiz");
            settings.Set("terazi.barkod.onek", "27");
        }

        // This check comes after the settings step, so settings defaults still apply on a database
        // that already has products. A single existing product skips all group and product
        // seeding.
        if (products.Count() > 0)
        {
            // Returning here also skips the log line, so nothing is logged when the catalog
            // already exists.
            return;
        }

        // Insert's return value is kept as the group id that Add stores in GroupId. The group
        // table itself is not checked, so groups are inserted again if products are empty but
        // groups remain.
        var manav = groups.Insert(new ProductGroup { Name = "Manav", Color = "#2e7d32", SortOrder = 1 });
        var sarkuteri = groups.Insert(new ProductGroup { Name = "Sarkuteri", Color = "#b8860b", SortOrder = 2 });
        var kasap = groups.Insert(new ProductGroup { Name = "Kasap", Color = "#c62828", SortOrder = 3 });
        var icecek = groups.Insert(new ProductGroup { Name = "Icecek", Color = "#0277bd", SortOrder = 4 });
        var gida = groups.Insert(new ProductGroup { Name = "Temel Gida", Color = "#5d4037", SortOrder = 5 });
        var atistirmalik = groups.Insert(new ProductGroup { Name = "Atistirmalik", Color = "#6a1b9a", SortOrder = 6 });
        var temizlik = groups.Insert(new ProductGroup { Name = "Temizlik", Color = "#00838f", SortOrder = 7 });

        // Paketli urunler (barkod + adet)
        Add(products, "8690504010012", null, "Su 0,5 lt", Unit.Piece, cents: 750, vat: 1, group: icecek);
        // Packaged goods have a barcode, no short code, and are sold per piece. Prices are integer
        // cents, so 1500 is stored as PriceCents 1500. VAT is passed as the whole numbers 1, 10 or
        // 20.
        Add(products, "8690504010029", null, "Ayran 300 ml", Unit.Piece, cents: 1500, vat: 1, group: icecek);
        Add(products, "8690504010074", null, "Kola 1 lt", Unit.Piece, cents: 4200, vat: 10, group: icecek);
        Add(products, "8690504010081", null, "Maden Suyu", Unit.Piece, cents: 1200, vat: 10, group: icecek);
        Add(products, "8690504010036", null, "Ekmek", Unit.Piece, cents: 1000, vat: 1, group: gida);
        Add(products, "8690504010043", null, "Sut 1 lt", Unit.Piece, cents: 3450, vat: 1, group: gida);
        Add(products, "8690504010098", null, "Yumurta 10'lu", Unit.Piece, cents: 6500, vat: 1, group: gida);
        Add(products, "8690504010104", null, "Makarna 500 g", Unit.Piece, cents: 2250, vat: 1, group: gida);
        Add(products, "8690504010111", null, "Ayciceg Yagi 1 lt", Unit.Piece, cents: 8900, vat: 1, group: gida);
        Add(products, "8690504010050", null, "Cikolata", Unit.Piece, cents: 2750, vat: 10, group: atistirmalik);
        Add(products, "8690504010128", null, "Cips", Unit.Piece, cents: 3500, vat: 10, group: atistirmalik);
        Add(products, "8690504010135", null, "Biskuvi", Unit.Piece, cents: 1750, vat: 10, group: atistirmalik);
        Add(products, "8690504010067", null, "Deterjan 2,5 kg", Unit.Piece, cents: 18900, vat: 20, group: temizlik);
        Add(products, "8690504010142", null, "Bulasik Deterjani", Unit.Piece, cents: 7500, vat: 20, group: temizlik);
        Add(products, "8690504010159", null, "Camasir Suyu", Unit.Piece, cents: 4900, vat: 20, group: temizlik);

        // Manav — kilo ile satilir
        Add(products, null, "00101", "Domates", Unit.Kilogram, cents: 3990, vat: 1, group: manav);
        // Weighed produce has no barcode and is found by the five-digit code. Unit.Kilogram makes
        // Add give it 50 units of starting stock instead of 100 pieces.
        Add(products, null, "00102", "Salatalik", Unit.Kilogram, cents: 2990, vat: 1, group: manav);
        Add(products, null, "00103", "Elma", Unit.Kilogram, cents: 4550, vat: 1, group: manav);
        Add(products, null, "00104", "Muz", Unit.Kilogram, cents: 6990, vat: 1, group: manav);
        Add(products, null, "00105", "Patates", Unit.Kilogram, cents: 2450, vat: 1, group: manav);
        Add(products, null, "00106", "Sogan", Unit.Kilogram, cents: 1990, vat: 1, group: manav);
        Add(products, null, "00107", "Limon", Unit.Kilogram, cents: 3750, vat: 1, group: manav);
        Add(products, null, "00108", "Portakal", Unit.Kilogram, cents: 3250, vat: 1, group: manav);

        // Sarkuteri
        Add(products, null, "00201", "Beyaz Peynir", Unit.Kilogram, cents: 34900, vat: 10, group: sarkuteri);
        // Deli codes use the 002xx range, after produce at 001xx and before butcher items at
        // 003xx.
        Add(products, null, "00202", "Kasar Peyniri", Unit.Kilogram, cents: 45900, vat: 10, group: sarkuteri);
        Add(products, null, "00203", "Zeytin Siyah", Unit.Kilogram, cents: 21900, vat: 10, group: sarkuteri);
        Add(products, null, "00204", "Sucuk", Unit.Kilogram, cents: 52900, vat: 10, group: sarkuteri);

        // Kasap
        Add(products, null, "00301", "Dana Kiyma", Unit.Kilogram, cents: 64900, vat: 10, group: kasap);
        Add(products, null, "00302", "Dana Kusbasi", Unit.Kilogram, cents: 72900, vat: 10, group: kasap);
        Add(products, null, "00303", "Tavuk But", Unit.Kilogram, cents: 18900, vat: 10, group: kasap);
        Add(products, null, "00304", "Tavuk Gogus", Unit.Kilogram, cents: 24900, vat: 10, group: kasap);

        // Both counts are read again after the inserts, so they cover the whole tables, including
        // any groups that already existed.
        logger.LogInformation("Ornek katalog olusturuldu: {Groups} kategori, {Products} urun",
            groups.Count(), products.Count());
    }

    /// <summary>
    /// The group parameter is the id from groups.Insert, not a SortOrder. Cents and vat are stored
    /// unchanged.
    /// </summary>
    private static void Add(ProductRepository repository, string? barcode, string? code, string name,
        Unit unit, long cents, int vat, long group)
    {
        // Stock depends only on unit: Piece gets Quantity.FromPieces(100), and any other unit gets
        // Quantity.FromDecimal(50m). Every seeded product has TracksStock set to true.
        repository.Insert(new Product
        {
            Barcode = barcode,
            Code = code,
            Name = name,
            GroupId = group,
            Unit = unit,
            PriceCents = cents,
            VatRate = vat,
            StockMilli = unit == Unit.Piece ? Quantity.FromPieces(100) : Quantity.FromDecimal(50m),
            TracksStock = true
        });
    }
}
