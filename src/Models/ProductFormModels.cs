/*
 * Binds the product form's posted fields and turns them into a ProductInput for saving.
 * ToInputAsync first stores any uploaded images through FileStorageService and appends their paths
 * to the gallery. It then pairs the spec lists and the variant lists by index, dropping incomplete
 * rows, and finally copies the single-value fields. Images are written to storage while the input
 * is being built, before anything uses it.
 */
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Models;

/// <summary>
/// فرم ثبت/ویرایش محصول فروشنده — مدیر یا خود فروشنده. نام فیلدها همان نام‌های Product است.
/// </summary>
public class ProductFormModel
{
    public int Id { get; set; }
    /// <summary>Read only for an admin; a seller always saves as itself.</summary>
    public int? SellerId { get; set; }
    public int? CatalogProductId { get; set; }
    /// <summary>Admin only: put the saved product into the shared catalog.</summary>
    public bool AddToCatalog { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Slug { get; set; }
    public int? CategoryId { get; set; }
    public string? Brand { get; set; }
    public string? Sku { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? MainImageUrl { get; set; }
    public decimal Price { get; set; }
    public int DiscountPercent { get; set; }
    public DateTime? DiscountStartUtc { get; set; }
    public DateTime? DiscountEndUtc { get; set; }
    // قیمت‌های هر «عدد» محصول
    public decimal? UnitPriceConsumer { get; set; }
    public decimal? UnitPriceSeller { get; set; }
    public UnitPriceDisplay UnitPriceDisplay { get; set; }
    public int Stock { get; set; }
    public decimal ShippingCost { get; set; }
    public int DeliveryDays { get; set; }
    /// <summary>
    /// Nullable, so an empty form field reaches ProductInput as null rather than 0.
    /// </summary>
    public int? MinOrderQuantity { get; set; }
    public bool IsActive { get; set; }
    public bool IsFeatured { get; set; }

    public List<string>? GalleryUrls { get; set; }
    public List<string>? SpecNames { get; set; }
    public List<string>? SpecValues { get; set; }
    // Variant fields pair by index, one entry per variant row of the form.
    public List<int>? VariantIds { get; set; }
    public List<string>? VariantNames { get; set; }
    public List<string>? VariantValues { get; set; }
    public List<string?>? VariantSkus { get; set; }
    public List<decimal>? VariantPriceDeltas { get; set; }
    public List<int>? VariantStocks { get; set; }
    public List<bool>? VariantActive { get; set; }

    public async Task<ProductInput> ToInputAsync(
        FileStorageService files,
        List<Microsoft.AspNetCore.Http.IFormFile>? images,
        CancellationToken ct = default)
    {
        // A null list counts as empty and blank URLs are dropped; URLs already posted keep their
        // order, and new uploads are appended after them.
        var gallery = (GalleryUrls ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        foreach (var img in images ?? new List<Microsoft.AspNetCore.Http.IFormFile>())
        {
            // A save that reports failure or gives no path adds nothing to the gallery, and its
            // message is discarded.
            var (ok, rel, _) = await files.SaveImageAsync(img, "products", ct);
            if (ok && rel is not null) gallery.Add(rel);
        }

        var specs = new List<ProductSpecInput>();
        // SpecNames drives the loop: a name with no value at its index, or with a blank one, drops
        // the row, and values past the last name are ignored. Names ["Color", "Size"] with values
        // ["Red"] give one spec, Color = Red.
        for (var i = 0; i < (SpecNames?.Count ?? 0); i++)
        {
            var n = SpecNames![i];
            var v = SpecValues != null && i < SpecValues.Count ? SpecValues[i] : null;
            if (!string.IsNullOrWhiteSpace(n) && !string.IsNullOrWhiteSpace(v))
                specs.Add(new ProductSpecInput(n, v));
        }

        var variants = new List<ProductVariantInput>();
        // A skipped row still advances i, so later rows keep reading their own id, SKU, price,
        // stock and active flag at the same index. Names ["Size", "", "Size"] with values ["S",
        // "M", "L"] give variants S and L, which take entries 0 and 2 of the other lists.
        for (var i = 0; i < (VariantNames?.Count ?? 0); i++)
        {
            var n = VariantNames![i];
            var v = VariantValues != null && i < VariantValues.Count ? VariantValues[i] : null;
            if (string.IsNullOrWhiteSpace(n) || string.IsNullOrWhiteSpace(v)) continue;
            // A missing id, price or stock at this index counts as 0, and a missing active flag as
            // active.
            variants.Add(new ProductVariantInput(
                VariantIds != null && i < VariantIds.Count ? VariantIds[i] : 0,
                n, v,
                VariantSkus != null && i < VariantSkus.Count ? VariantSkus[i] : null,
                VariantPriceDeltas != null && i < VariantPriceDeltas.Count ? VariantPriceDeltas[i] : 0m,
                VariantStocks != null && i < VariantStocks.Count ? VariantStocks[i] : 0,
                VariantActive == null || i >= VariantActive.Count || VariantActive[i]));
        }

        // A blank MainImageUrl falls back to the first gallery entry, which may be a just-uploaded
        // image, or to null when the gallery is empty. SellerId and AddToCatalog are not copied
        // into the input.
        return new ProductInput
        {
            Id = Id,
            CatalogProductId = CatalogProductId,
            Title = Title,
            Slug = Slug,
            CategoryId = CategoryId,
            Brand = Brand,
            Sku = Sku,
            ShortDescription = ShortDescription,
            Description = Description,
            MainImageUrl = string.IsNullOrWhiteSpace(MainImageUrl) ? gallery.FirstOrDefault() : MainImageUrl,
            Price = Price,
            DiscountPercent = DiscountPercent,
            DiscountStartUtc = DiscountStartUtc,
            DiscountEndUtc = DiscountEndUtc,
            UnitPriceConsumer = UnitPriceConsumer,
            UnitPriceSeller = UnitPriceSeller,
            UnitPriceDisplay = UnitPriceDisplay,
            Stock = Stock,
            ShippingCost = ShippingCost,
            DeliveryDays = DeliveryDays,
            MinOrderQuantity = MinOrderQuantity,
            IsActive = IsActive,
            IsFeatured = IsFeatured,
            Gallery = gallery,
            Specs = specs,
            Variants = variants
        };
    }
}
