/*
 * Binds the create and edit form for a catalog product and turns it into a CatalogProductInput for
 * the services layer. ToInputAsync first saves any uploaded images through FileStorageService and
 * appends their paths to the submitted gallery URLs. It then pairs the spec and option name lists
 * with their value lists by index and builds the input. A blank main image falls back to the
 * gallery.
 */
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Models;

/// <summary>فرم ثبت/ویرایش محصول کاتالوگ — مدیر یا فروشنده.</summary>
public class CatalogProductFormModel
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    public string? Brand { get; set; }
    public string? Sku { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? MainImageUrl { get; set; }
    public decimal? SuggestedPrice { get; set; }
    // قیمت‌های هر «عدد» محصول
    public decimal? UnitPriceConsumer { get; set; }
    public decimal? UnitPriceSeller { get; set; }
    public UnitPriceDisplay UnitPriceDisplay { get; set; }
    public int MinOrderQuantity { get; set; } = 1;
    public bool IsActive { get; set; }

    public List<string>? GalleryUrls { get; set; }
    public List<string>? SpecNames { get; set; }
    public List<string>? SpecValues { get; set; }
    public List<string>? OptionNames { get; set; }
    public List<string>? OptionValues { get; set; }

    public async Task<CatalogProductInput> ToInputAsync(
        FileStorageService files,
        List<Microsoft.AspNetCore.Http.IFormFile> images,
        CancellationToken ct = default)
    {
        // A null gallery list counts as empty, and blank entries are dropped before the uploads
        // are added.
        var gallery = (GalleryUrls ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        foreach (var img in images ?? new List<Microsoft.AspNetCore.Http.IFormFile>())
        {
            // Each upload is stored under "catalog". An upload that reports failure or returns no
            // relative path is skipped without error, so the gallery holds only stored images,
            // after the existing URLs.
            var (ok, rel, _) = await files.SaveImageAsync(img, "catalog", ct);
            if (ok && rel is not null) gallery.Add(rel);
        }

        var specs = new List<ProductSpecInput>();
        // The name list drives the loop, so values beyond the last name are ignored. A pair is
        // dropped when either side is blank or the value index is missing. For example, names
        // [Color, Size] with values [Red] give one spec, Color=Red.
        for (var i = 0; i < (SpecNames?.Count ?? 0); i++)
        {
            var n = SpecNames![i];
            var v = SpecValues != null && i < SpecValues.Count ? SpecValues[i] : null;
            if (!string.IsNullOrWhiteSpace(n) && !string.IsNullOrWhiteSpace(v))
                specs.Add(new ProductSpecInput(n, v));
        }
        var opts = new List<CatalogOptionInput>();
        // Options are paired exactly like specs, with the name list setting the count.
        for (var i = 0; i < (OptionNames?.Count ?? 0); i++)
        {
            var n = OptionNames![i];
            var v = OptionValues != null && i < OptionValues.Count ? OptionValues[i] : null;
            if (!string.IsNullOrWhiteSpace(n) && !string.IsNullOrWhiteSpace(v))
                opts.Add(new CatalogOptionInput(n, v));
        }

        // When no main image was given, the first gallery entry is used, which is an existing URL
        // before any new upload. It stays null if the gallery is also empty.
        return new CatalogProductInput
        {
            Id = Id,
            Title = Title,
            CategoryId = CategoryId,
            Brand = Brand,
            Sku = Sku,
            ShortDescription = ShortDescription,
            Description = Description,
            MainImageUrl = string.IsNullOrWhiteSpace(MainImageUrl) ? gallery.FirstOrDefault() : MainImageUrl,
            SuggestedPrice = SuggestedPrice,
            UnitPriceConsumer = UnitPriceConsumer,
            UnitPriceSeller = UnitPriceSeller,
            UnitPriceDisplay = UnitPriceDisplay,
            MinOrderQuantity = MinOrderQuantity,
            IsActive = IsActive,
            Gallery = gallery,
            Specs = specs,
            Options = opts
        };
    }
}
