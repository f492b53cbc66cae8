/*
 * Round-trips catalogue products through .xlsx workbooks built and read with ClosedXML, using a
 * Products sheet and a Variants sheet. Both sheets share a two-row header: display headings on the
 * first row and the English keys that import matches on the second. Export loads products with
 * their category, images, specs and variants and flattens each into cells, and the sample builder
 * writes the same layout with fixed rows. Import maps header keys to columns, matches each
 * Products row to a stored product by id or slug, saves it through ProductAdminService, and
 * records the slug and file id each saved product got. Those maps then drive the Variants sheet
 * pass, which replaces each resolved product's variants, and all messages collect into the
 * returned ProductImportResult.
 */
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Excel round-trip for catalogue products: export, a sample file, and import.
/// </summary>
public class ProductExcelService
{
    /// <summary>
    /// Shared by every query and save in one import; ChangeTracker.Clear after a failed save
    /// detaches entities tracked by earlier rows as well.
    /// </summary>
    private readonly ShopDbContext _db;
    /// <summary>
    /// Product writes go through its SaveAsync, while new categories are added directly through
    /// _db.
    /// </summary>
    private readonly ProductAdminService _products;

    /// <summary>
    /// Import matches both sheet names case-insensitively; if no sheet is named Products, the first
    /// worksheet is read instead.
    /// </summary>
    private const string ProductsSheet = "Products";
    private const string VariantsSheet = "Variants";
    /// <summary>
    /// Data therefore starts on row 3, and ReadHeaderMap reads the keys from this row.
    /// </summary>
    private const int HeaderRows = 2;   // row 1: Persian headings, row 2: English keys
    /// <summary>
    /// The count is checked at the start of each row or product, so the list can end slightly above
    /// it once a stop message and the Variants sheet messages are added.
    /// </summary>
    private const int MaxErrors = 50;   // cap the error list so one bad file cannot flood the panel

    // English key → Persian heading, in export order. The import matches on the key, never the heading,
    // so the Persian text can change without breaking files that are already out there.
    private static readonly (string Key, string Label)[] ProductColumns =
    {
        ("Id", "شناسه (خالی = محصول جدید)"),
        ("Title", "عنوان محصول"),
        ("Slug", "نامک (آدرس)"),
        ("Category", "دسته\u200cبندی"),
        ("Sku", "کد کالا"),
        ("Brand", "برند"),
        ("ShortDescription", "توضیح کوتاه"),
        ("Description", "توضیحات"),
        ("MainImageUrl", "تصویر اصلی"),
        ("Gallery", "گالری تصاویر (جدا با |)"),
        ("Price", "قیمت (تومان)"),
        ("UnitPriceConsumer", "قیمت هر عدد برای مصرف\u200cکننده (تومان)"),
        ("UnitPriceSeller", "قیمت هر عدد برای فروشنده (تومان)"),
        ("UnitPriceDisplay", "نمایش قیمت هر عدد (هیچ\u200cکدام / مصرف\u200cکننده / فروشنده / هر دو)"),
        ("DiscountPercent", "درصد تخفیف"),
        ("DiscountStartUtc", "شروع تخفیف (UTC)"),
        ("DiscountEndUtc", "پایان تخفیف (UTC)"),
        ("Stock", "موجودی"),
        ("ShippingCost", "هزینه ارسال (تومان)"),
        ("DeliveryDays", "زمان آماده\u200cسازی (روز)"),
        ("IsActive", "فعال"),
        ("IsFeatured", "منتخب"),
        ("Specs", "مشخصات فنی (نام=مقدار، جدا با |)"),
        ("Variants", "تنوع\u200cها (نام=مقدار:اختلاف قیمت:موجودی، جدا با |)"),
        ("SellerId", "شناسه فروشنده"),
    };

    /// <summary>
    /// Layout of the Variants sheet; ReadHeaderMap's heading fallback also searches these labels.
    /// </summary>
    private static readonly (string Key, string Label)[] VariantColumns =
    {
        ("ProductId", "شناسه محصول"),
        ("ProductSlug", "نامک محصول"),
        ("VariantId", "شناسه تنوع (خالی = تنوع جدید)"),
        ("AttributeName", "نام ویژگی"),
        ("AttributeValue", "مقدار ویژگی"),
        ("Sku", "کد کالا"),
        ("PriceDelta", "اختلاف قیمت (تومان)"),
        ("Stock", "موجودی"),
        ("IsActive", "فعال"),
    };

    public ProductExcelService(ShopDbContext db, ProductAdminService products)
    {
        _db = db;
        _products = products;
    }

    /// <summary>
    /// Returns the bytes of an .xlsx file; a null sellerId exports every product, otherwise only
    /// products whose SellerId equals it.
    /// </summary>
    public async Task<byte[]> ExportAsync(int? sellerId = null, CancellationToken ct = default)
    {
        IQueryable<Product> query = _db.Products
            .AsNoTracking()
            .AsSplitQuery() // Images, Specs and Variants are one-to-many: a single join would multiply the rows.
            .Include(p => p.Category)
            .Include(p => p.Images)
            .Include(p => p.Specs)
            .Include(p => p.Variants);

        // Comparing against the nullable parameter keeps the filter a translatable equality on the
        // column.
        if (sellerId.HasValue) query = query.Where(p => p.SellerId == sellerId);

        // Ordered by Id so repeated exports list products in the same row order.
        var products = await query.OrderBy(p => p.Id).ToListAsync(ct);

        using var workbook = new XLWorkbook();

        var sheet = workbook.AddWorksheet(ProductsSheet);
        WriteHeader(sheet, ProductColumns);

        // With two header rows the first product lands on row 3.
        var row = HeaderRows + 1; // first data row
        foreach (var p in products)
        {
            // Cells are written by position while the header comes from ProductColumns, so the
            // order of these writes must match that array; adding a column means changing both.
            var col = 1;
            sheet.Cell(row, col++).SetValue(p.Id);
            sheet.Cell(row, col++).SetValue(p.Title);
            sheet.Cell(row, col++).SetValue(p.Slug);
            sheet.Cell(row, col++).SetValue(p.Category?.Name ?? string.Empty);
            sheet.Cell(row, col++).SetValue(p.Sku ?? string.Empty);
            sheet.Cell(row, col++).SetValue(p.Brand ?? string.Empty);
            sheet.Cell(row, col++).SetValue(p.ShortDescription ?? string.Empty);
            sheet.Cell(row, col++).SetValue(p.Description ?? string.Empty);
            sheet.Cell(row, col++).SetValue(p.MainImageUrl ?? string.Empty);
            // Gallery URLs in SortOrder joined by '|'; SplitList on import splits the cell back on
            // the same character.
            sheet.Cell(row, col++).SetValue(string.Join('|', p.Images.OrderBy(i => i.SortOrder).Select(i => i.Url)));
            sheet.Cell(row, col++).SetValue(p.Price);
            // Left blank when unset, so re-importing reads null and keeps the stored value instead
            // of writing zero.
            SetOptional(sheet.Cell(row, col++), p.UnitPriceConsumer);
            SetOptional(sheet.Cell(row, col++), p.UnitPriceSeller);
            // Written as the label from UnitPrices.DisplayLabel; Display on import accepts labels,
            // English names or the numbers 0 to 3.
            sheet.Cell(row, col++).SetValue(UnitPrices.DisplayLabel(p.UnitPriceDisplay));
            sheet.Cell(row, col++).SetValue(p.DiscountPercent);
            // FormatDate writes UTC with a trailing Z, and Date parses it back as universal time.
            sheet.Cell(row, col++).SetValue(FormatDate(p.DiscountStartUtc));
            sheet.Cell(row, col++).SetValue(FormatDate(p.DiscountEndUtc));
            sheet.Cell(row, col++).SetValue(p.Stock);
            sheet.Cell(row, col++).SetValue(p.ShippingCost);
            sheet.Cell(row, col++).SetValue(p.DeliveryDays);
            // Both flags are written as words that Bool lists among its true and false values.
            sheet.Cell(row, col++).SetValue(p.IsActive ? "بله" : "خیر");
            sheet.Cell(row, col++).SetValue(p.IsFeatured ? "بله" : "خیر");
            // Each spec is Name=Value; import splits at the first '=' only, so a value may itself
            // contain '='.
            sheet.Cell(row, col++).SetValue(string.Join('|', p.Specs.OrderBy(s => s.SortOrder).Select(s => $"{s.Name}={s.Value}")));
            // The compact variant cell; ParseVariants reads this same format back.
            sheet.Cell(row, col++).SetValue(FormatVariants(p.Variants));
            // Formatted with the invariant culture and left blank when the product has no seller.
            sheet.Cell(row, col).SetValue(p.SellerId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            row++;
        }

        // A second sheet for variants: one row per variant, repeating the product key.
        var variantSheet = workbook.AddWorksheet(VariantsSheet);
        WriteHeader(variantSheet, VariantColumns);
        var variantRow = HeaderRows + 1;
        foreach (var p in products)
        {
            // Each variant row repeats the product's id and slug, so import can resolve it by
            // either.
            foreach (var v in p.Variants.OrderBy(v => v.SortOrder))
            {
                var col = 1;
                variantSheet.Cell(variantRow, col++).SetValue(p.Id);
                variantSheet.Cell(variantRow, col++).SetValue(p.Slug);
                variantSheet.Cell(variantRow, col++).SetValue(v.Id);
                variantSheet.Cell(variantRow, col++).SetValue(v.AttributeName);
                variantSheet.Cell(variantRow, col++).SetValue(v.AttributeValue);
                variantSheet.Cell(variantRow, col++).SetValue(v.Sku ?? string.Empty);
                variantSheet.Cell(variantRow, col++).SetValue(v.PriceDelta);
                variantSheet.Cell(variantRow, col++).SetValue(v.Stock);
                variantSheet.Cell(variantRow, col).SetValue(v.IsActive ? "بله" : "خیر");
                variantRow++;
            }
        }

        // Widths are sized after all rows are written so they fit the longest cell.
        sheet.Columns().AdjustToContents();
        variantSheet.Columns().AdjustToContents();

        // SaveAs writes the whole package into memory and ToArray returns those bytes.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>A sample workbook with two products in two categories, and its variants sheet.</summary>
    public byte[] BuildSampleFile()
    {
        // Builds a template in the export layout with no ids, so importing it creates the
        // products.
        using var workbook = new XLWorkbook();

        var products = workbook.AddWorksheet(ProductsSheet);
        WriteHeader(products, ProductColumns);
        // Sample products occupy rows 3 and 4, directly under the two header rows.
        WriteSampleProduct(products, 3, "گوشی موبایل نمونه", "sample-phone", "کالای دیجیتال", 18_500_000m, 10, 25,
            "رنگ=مشکی|حافظه=۱۲۸ گیگابایت|گارانتی=۱۸ ماهه",
            "رنگ=مشکی:0:10|رنگ=آبی:250000:5|حافظه=۲۵۶ گیگابایت:1500000:8",
            19_900_000m, 18_500_000m, UnitPriceDisplay.Consumer);
        WriteSampleProduct(products, 4, "هدفون بی\u200cسیم نمونه", "sample-headphone", "لوازم جانبی", 1_250_000m, 0, 60,
            "نوع اتصال=بلوتوث|مدت شارژ=۳۰ ساعت",
            "رنگ=سفید:0:30|رنگ=مشکی:0:30",
            1_450_000m, 1_250_000m, UnitPriceDisplay.Both);

        // Sample variant rows have a blank ProductId and resolve only by ProductSlug.
        var variants = workbook.AddWorksheet(VariantsSheet);
        WriteHeader(variants, VariantColumns);
        // On import the Variants sheet replaces a resolved product's variants, so sample-phone
        // ends with these two variants (not the three in its cell) and sample-headphone with one.
        WriteSampleVariant(variants, 3, "sample-phone", "رنگ", "مشکی", 0m, 10);
        WriteSampleVariant(variants, 4, "sample-phone", "رنگ", "آبی", 250_000m, 5);
        WriteSampleVariant(variants, 5, "sample-headphone", "رنگ", "سفید", 0m, 30);

        products.Columns().AdjustToContents();
        variants.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Each variant becomes name=value:delta:stock in SortOrder; "0.##" drops trailing zeros, so a
    /// delta of 250000.00 is written as 250000. Sku and IsActive are not carried in this format.
    /// </summary>
    private static string FormatVariants(IEnumerable<ProductVariant> variants)
        => string.Join('|', variants.OrderBy(v => v.SortOrder)
            .Select(v => $"{v.AttributeName}={v.AttributeValue}:{v.PriceDelta:0.##}:{v.Stock}"));

    /// <summary>
    /// Writes one sample row by position up to the Variants column, leaving SellerId blank.
    /// </summary>
    private static void WriteSampleProduct(IXLWorksheet sheet, int row, string title, string slug, string category,
        decimal price, int discount, int stock, string specs, string variants,
        decimal unitPriceConsumer, decimal unitPriceSeller, UnitPriceDisplay unitPriceDisplay)
    {
        var col = 1;
        sheet.Cell(row, col++).SetValue(string.Empty); // Id — empty = new product
        sheet.Cell(row, col++).SetValue(title);
        sheet.Cell(row, col++).SetValue(slug);
        sheet.Cell(row, col++).SetValue(category);
        sheet.Cell(row, col++).SetValue(string.Empty); // Sku
        sheet.Cell(row, col++).SetValue(string.Empty); // Brand
        sheet.Cell(row, col++).SetValue("توضیح کوتاه نمونه");
        sheet.Cell(row, col++).SetValue("توضیحات کامل محصول اینجا نوشته می\u200cشود.");
        sheet.Cell(row, col++).SetValue("/uploads/products/sample.jpg"); // MainImageUrl
        sheet.Cell(row, col++).SetValue(string.Empty); // Gallery
        sheet.Cell(row, col++).SetValue(price);
        // Unit prices are always set here, unlike export, where SetOptional may leave them blank.
        sheet.Cell(row, col++).SetValue(unitPriceConsumer);
        sheet.Cell(row, col++).SetValue(unitPriceSeller);
        sheet.Cell(row, col++).SetValue(UnitPrices.DisplayLabel(unitPriceDisplay));
        sheet.Cell(row, col++).SetValue(discount);
        sheet.Cell(row, col++).SetValue(string.Empty); // DiscountStartUtc
        sheet.Cell(row, col++).SetValue(string.Empty); // DiscountEndUtc
        sheet.Cell(row, col++).SetValue(stock);
        sheet.Cell(row, col++).SetValue(0);             // ShippingCost
        sheet.Cell(row, col++).SetValue(2);             // DeliveryDays
        sheet.Cell(row, col++).SetValue("بله");         // IsActive
        sheet.Cell(row, col++).SetValue("خیر");         // IsFeatured
        sheet.Cell(row, col++).SetValue(specs);
        sheet.Cell(row, col).SetValue(variants);
    }

    /// <summary>
    /// Writes one Variants sheet row with only slug, attribute, delta, stock and the active flag
    /// filled in.
    /// </summary>
    private static void WriteSampleVariant(IXLWorksheet sheet, int row, string productSlug, string name, string value, decimal delta, int stock)
    {
        var col = 1;
        sheet.Cell(row, col++).SetValue(string.Empty); // ProductId
        sheet.Cell(row, col++).SetValue(productSlug);
        sheet.Cell(row, col++).SetValue(string.Empty); // VariantId — new variant
        sheet.Cell(row, col++).SetValue(name);
        sheet.Cell(row, col++).SetValue(value);
        sheet.Cell(row, col++).SetValue(string.Empty); // Sku
        sheet.Cell(row, col++).SetValue(delta);
        sheet.Cell(row, col++).SetValue(stock);
        sheet.Cell(row, col).SetValue("بله");
    }

    /// <summary>An unset value stays blank in the workbook rather than being written as zero.</summary>
    private static void SetOptional(IXLCell cell, decimal? value)
    {
        // A null value writes nothing, leaving the cell empty.
        if (value is { } v) cell.SetValue(v);
    }

    /// <summary>
    /// Writes both header rows from the given column array; the column order here defines where
    /// data cells go.
    /// </summary>
    private static void WriteHeader(IXLWorksheet sheet, (string Key, string Label)[] columns)
    {
        for (var i = 0; i < columns.Length; i++)
        {
            sheet.Cell(1, i + 1).SetValue(columns[i].Label);
            sheet.Cell(HeaderRows, i + 1).SetValue(columns[i].Key);
        }

        sheet.Row(1).Style.Font.Bold = true;
        sheet.Row(HeaderRows).Style.Font.FontColor = XLColor.Gray;
        // Freezing both header rows keeps headings and keys visible while scrolling.
        sheet.SheetView.FreezeRows(HeaderRows);
        sheet.RightToLeft = true;
    }

    /// <summary>
    /// For a non-admin, sellerId is the owner of every product written and only that seller's
    /// products may be updated; an admin may update any product and set SellerId from the file.
    /// Returns created, updated and variant counts with the errors and warnings.
    /// </summary>
    public async Task<ProductImportResult> ImportAsync(Stream fileStream, int? sellerId, bool isAdmin = false, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        int created = 0, updated = 0, variantsWritten = 0;

        // The stream is read but not disposed here; the caller owns it.
        using var workbook = new XLWorkbook(fileStream);

        var sheet = workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name, ProductsSheet, StringComparison.OrdinalIgnoreCase))
                    ?? workbook.Worksheets.First();

        // Without a key row or recognised headings nothing is read, and the database is never
        // touched.
        var map = ReadHeaderMap(sheet);
        if (map.Count == 0)
            return new ProductImportResult(0, 0, 0,
                new List<string> { "ردیف دوم فایل باید کلید انگلیسی ستون\u200cها را داشته باشد." }, new List<string>());

        // Loaded once; ResolveCategoryAsync appends each category it creates, so later rows reuse
        // it instead of creating it again.
        var categories = await _db.Categories.AsNoTracking().ToListAsync(ct);
        // Slug to saved product id, handed to the Variants sheet pass.
        var slugToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The product each Id written in the Products sheet was saved as.
        var fileIdToId = new Dictionary<int, int>();
        // Slugs claimed during this import, so two new rows with the same title still get distinct
        // slugs.
        var usedSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Products already written by an earlier row; a second row reaching the same product is
        // rejected.
        var touchedIds = new HashSet<int>();

        // An empty sheet yields HeaderRows, so the loop below does not run.
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? HeaderRows;

        // A slug typed on several rows cannot name one product; those rows take their slug from the title.
        var duplicatedSlugs = CountSlugs(sheet, map, lastRow)
            .Where(p => p.Value > 1).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // productRows and rowsWithId decide whether Variants sheet ProductIds are trusted;
        // slugFallbacks feeds the warning after the loop.
        var productRows = 0;
        var rowsWithId = 0;
        var slugFallbacks = 0;
        // Variant count taken from each product's Variants cell, keyed by the saved product id.
        var reportedVariants = new Dictionary<int, int>();
        // Each row gets its own try, so one failing row is reported and the rest still run.
        for (var i = HeaderRows + 1; i <= lastRow; i++)
        {
            // Checked before reading the row, so the stop message is added at most once.
            if (errors.Count >= MaxErrors)
            {
                errors.Add("تعداد خطاها زیاد است؛ پردازش متوقف شد.");
                break;
            }

            var row = sheet.Row(i);
            var title = Text(row, map, "Title");
            if (string.IsNullOrWhiteSpace(title)) continue; // skip blank tails
            productRows++;

            try
            {
                // A blank or non-numeric Id reads as 0 and takes the new-product path.
                var importId = Int(row, map, "Id") ?? 0;
                var importSlug = Text(row, map, "Slug");
                if (importId > 0) rowsWithId++;
                // Duplicate detection uses the slug as typed, before Slugify.
                var slugDuplicated = importSlug is not null && duplicatedSlugs.Contains(importSlug);
                if (slugDuplicated) slugFallbacks++;

                // A row without an id gets a slug reserved for it; a row with an id keeps the stored one.
                string? requestedSlug = null;
                // Example: two new rows titled alike that both slugify to "mug" reserve "mug" and
                // "mug-2". The set holds only this import's slugs, so a reserved slug equal to a
                // stored product's slug finds that product below and updates it.
                if (importId <= 0)
                {
                    var basis = slugDuplicated || string.IsNullOrWhiteSpace(importSlug) ? title : importSlug;
                    requestedSlug = ReserveKey(ProductAdminService.Slugify(basis), usedSlugs);
                }

                // Lookup by id first; an id not found in the database leaves existing null, and
                // the row is saved as a new product because requestedSlug is null for rows with an
                // id.
                Product? existing = null;
                if (importId > 0)
                {
                    existing = await _db.Products.Include(p => p.Variants).FirstOrDefaultAsync(p => p.Id == importId, ct);
                }
                if (existing is null && !string.IsNullOrWhiteSpace(requestedSlug))
                {
                    // Variants are included so ParseVariants can reuse stored variant ids and
                    // ExistingVariantInputs can keep them.
                    existing = await _db.Products.Include(p => p.Variants).FirstOrDefaultAsync(p => p.Slug == requestedSlug, ct);
                }

                // The id is claimed before saving, so even if this row's save fails a later row
                // naming the same product is rejected.
                if (existing is not null && !touchedIds.Add(existing.Id))
                {
                    errors.Add($"ردیف {i}: این ردیف به محصولی اشاره می\u200cکند که ردیف قبلی نوشته است.");
                    continue;
                }

                // A non-admin may update only products whose SellerId equals their own.
                if (existing is not null && !isAdmin && existing.SellerId != sellerId)
                {
                    errors.Add($"ردیف {i}: این محصول متعلق به فروشندهٔ دیگری است.");
                    continue;
                }

                // Precedence: the reserved slug for new rows, else the typed slug unless it is
                // duplicated in the file, else the stored slug. A row with Id 12 and a duplicated
                // slug therefore keeps product 12's stored slug.
                var storedSlug = requestedSlug ?? (slugDuplicated ? null : importSlug) ?? existing?.Slug;
                // Marking the stored slug as used makes a later new row asking for it reserve
                // "slug-2" instead of landing on this product.
                if (existing is not null && !string.IsNullOrWhiteSpace(existing.Slug)) usedSlugs.Add(existing.Slug);

                // A blank category keeps the stored one (null for a new product); a named one is
                // found or created.
                var categoryName = Text(row, map, "Category");
                int? categoryId = string.IsNullOrWhiteSpace(categoryName)
                    ? existing?.CategoryId
                    : await ResolveCategoryAsync(categoryName, categories, ct);

                // An empty Variants cell keeps the stored variants.
                var parsedVariants = ParseVariants(Text(row, map, "Variants"), existing);
                // ExistingVariantInputs returns an empty list for a new product.
                var variants = parsedVariants ?? ExistingVariantInputs(existing);

                // Blank numeric and flag cells fall back to the stored value, then a default.
                // Texts, DiscountPercent, the discount dates, Gallery and Specs are passed as
                // read, so a blank cell sends null, 0 or an empty list rather than the stored
                // value.
                var input = new ProductInput
                {
                    Id = existing?.Id ?? 0,
                    Title = title,
                    Slug = string.IsNullOrWhiteSpace(storedSlug) ? null : storedSlug,
                    CategoryId = categoryId,
                    Sku = Text(row, map, "Sku"),
                    Brand = Text(row, map, "Brand"),
                    ShortDescription = Text(row, map, "ShortDescription"),
                    Description = Text(row, map, "Description"),
                    MainImageUrl = Text(row, map, "MainImageUrl"),
                    Price = Decimal(row, map, "Price") ?? existing?.Price ?? 0,
                    UnitPriceConsumer = Decimal(row, map, "UnitPriceConsumer") ?? existing?.UnitPriceConsumer,
                    UnitPriceSeller = Decimal(row, map, "UnitPriceSeller") ?? existing?.UnitPriceSeller,
                    UnitPriceDisplay = Display(row, map, "UnitPriceDisplay") ?? existing?.UnitPriceDisplay ?? UnitPriceDisplay.None,
                    DiscountPercent = Int(row, map, "DiscountPercent") ?? 0,
                    DiscountStartUtc = Date(row, map, "DiscountStartUtc"),
                    DiscountEndUtc = Date(row, map, "DiscountEndUtc"),
                    Stock = Int(row, map, "Stock") ?? existing?.Stock ?? 0,
                    ShippingCost = Decimal(row, map, "ShippingCost") ?? existing?.ShippingCost ?? 0,
                    DeliveryDays = Int(row, map, "DeliveryDays") ?? existing?.DeliveryDays ?? 2,
                    IsActive = Bool(row, map, "IsActive") ?? existing?.IsActive ?? true,
                    IsFeatured = Bool(row, map, "IsFeatured") ?? existing?.IsFeatured ?? false,
                    Gallery = SplitList(Text(row, map, "Gallery")),
                    Specs = SplitList(Text(row, map, "Specs"))
                        .Select(part => part.Split('=', 2))
                        .Where(parts => parts.Length == 2)
                        .Select(parts => new ProductSpecInput(parts[0].Trim(), parts[1].Trim()))
                        .ToList(),
                    Variants = variants,
                };

                // An admin may set the seller from the SellerId column; a seller always saves as itself.
                var ownerId = isAdmin
                    ? (Int(row, map, "SellerId") ?? existing?.SellerId)
                    : sellerId;

                // A null product means SaveAsync rejected the input and error holds its message.
                var (saved, error) = await _products.SaveAsync(input, ownerId, isAdmin, ct);

                if (saved is null)
                {
                    errors.Add($"ردیف {i}: {error}");
                    continue;
                }

                // Counted by whether a stored product was matched, not by comparing ids after
                // saving.
                if (existing is null) created++; else updated++;
                // Also covers newly created products, so a later row resolving to one by slug is
                // rejected.
                touchedIds.Add(saved.Id);
                // Only variants from a non-empty Variants cell are counted; kept variants are not.
                if (parsedVariants is not null) reportedVariants[saved.Id] = parsedVariants.Count;
                usedSlugs.Add(saved.Slug);
                // A slug duplicated in the file is left out, so Variants sheet rows cannot resolve
                // through it.
                if (!duplicatedSlugs.Contains(saved.Slug)) slugToId[saved.Slug] = saved.Id;
                if (!slugDuplicated && !string.IsNullOrWhiteSpace(importSlug))
                    slugToId[importSlug] = saved.Id;
                // Usually maps an id to itself; when the id was not found, e.g. file Id 900 saved
                // as new product 57, Variants rows with ProductId 900 go to 57.
                if (importId > 0) fileIdToId[importId] = saved.Id;
            }
            catch (Exception ex)
            {
                // Describe reports the innermost exception's message rather than a wrapper.
                errors.Add($"ردیف {i}: {Describe(ex)}");
                _db.ChangeTracker.Clear(); // a failed save can leave a half-built graph tracked
            }
        }

        // Reported once for all rows whose slug fell back to the title.
        if (slugFallbacks > 0)
            warnings.Add($"نامک در {slugFallbacks} ردیف تکراری بود؛ برای این ردیف\u200cها نامک از روی عنوان ساخته شد.");

        // Optional Variants sheet: one row per variant, keyed by product id or slug.
        var variantSheet = workbook.Worksheets.FirstOrDefault(w => string.Equals(w.Name, VariantsSheet, StringComparison.OrdinalIgnoreCase));
        // A workbook without a sheet of that name skips the variant pass.
        if (variantSheet is not null)
        {
            // False only when the Products sheet had titled rows and none carried an Id: its
            // ProductIds cannot name those new products, so rows resolved only by such an id are
            // skipped as numericUnknown.
            var trustFileProductIds = productRows == 0 || rowsWithId > 0;
            var (written, rewritten) = await ImportVariantsAsync(
                variantSheet, slugToId, fileIdToId, trustFileProductIds, sellerId, isAdmin, errors, warnings, ct);
            variantsWritten += written;
            // A product rewritten by the Variants sheet counts that sheet's rows, so its cell
            // count is dropped to avoid counting it twice.
            foreach (var productId in rewritten) reportedVariants.Remove(productId);
        }

        variantsWritten += reportedVariants.Values.Sum();

        return new ProductImportResult(created, updated, variantsWritten, errors, warnings);
    }

    /// <summary>How often each slug appears on a Products row that has a title.</summary>
    private static Dictionary<string, int> CountSlugs(IXLWorksheet sheet, Dictionary<string, int> map, int lastRow)
    {
        // Case-insensitive, matching how duplicatedSlugs is checked.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var r = HeaderRows + 1; r <= lastRow; r++)
        {
            var row = sheet.Row(r);
            if (string.IsNullOrWhiteSpace(Text(row, map, "Title"))) continue;
            var slug = Text(row, map, "Slug");
            if (string.IsNullOrWhiteSpace(slug)) continue;
            counts[slug] = counts.TryGetValue(slug, out var n) ? n + 1 : 1;
        }

        return counts;
    }

    /// <summary>The basis itself, or the first free "basis-2", "basis-3", …; the result is added to the set.</summary>
    private static string ReserveKey(string basis, HashSet<string> used)
    {
        // Example: with "phone" and "phone-2" already used, the loop returns "phone-3" and adds it
        // to the set.
        var key = basis;
        var suffix = 2;
        while (!used.Add(key))
        {
            key = $"{basis}-{suffix}";
            suffix++;
        }

        return key;
    }

    /// <summary>The message of the innermost exception, which names the real cause.</summary>
    private static string Describe(Exception ex)
    {
        // Walks the whole chain, since database save errors usually carry the cause deepest.
        var inner = ex;
        while (inner.InnerException is not null) inner = inner.InnerException;
        return inner.Message;
    }

    /// <summary>
    /// The Variants sheet carries variants for products the workbook names. A row resolves to a product
    /// by the product its ProductId was saved as in the Products sheet, then by a ProductSlug that names
    /// one product, and, when <paramref name="trustFileProductIds"/> is set, by its own ProductId.
    /// Each resolved product's variants are replaced with the rows found for it.
    /// </summary>
    /// <returns>
    /// The number of variant rows written, and the ids of the products whose variants were saved.
    /// </returns>
    private async Task<(int written, HashSet<int> rewritten)> ImportVariantsAsync(
        IXLWorksheet sheet, Dictionary<string, int> slugToId, Dictionary<int, int> fileIdToId,
        bool trustFileProductIds,
        int? sellerId, bool isAdmin, List<string> errors, List<string> warnings, CancellationToken ct)
    {
        // A sheet without a key row or recognised headings is ignored without a warning.
        var map = ReadHeaderMap(sheet);
        if (map.Count == 0) return (0, new HashSet<int>());

        var written = 0;
        var rewritten = new HashSet<int>();
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? HeaderRows;

        // Resolved product id to its variants, in sheet order; each list replaces that product's
        // variants whole.
        var grouped = new Dictionary<int, List<ProductVariantInput>>();
        var numericUnknown = 0;
        var unresolved = 0;
        // The product ids each slug appears with; a slug seen with several ids cannot name one product.
        var slugHits = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        // First pass: records which ProductIds each slug appears with, on rows that carry both.
        for (var r = HeaderRows + 1; r <= lastRow; r++)
        {
            var row = sheet.Row(r);
            var slug = Text(row, map, "ProductSlug");
            var fileProductId = Int(row, map, "ProductId");
            var importId = fileProductId ?? 0;
            // Rows with only a slug or only an id cannot show a slug-to-id conflict.
            if (string.IsNullOrWhiteSpace(slug) || importId <= 0) continue;
            if (!slugHits.TryGetValue(slug, out var owners)) slugHits[slug] = owners = new HashSet<int>();
            owners.Add(importId);
        }

        // Second pass resolves every row that has an attribute name and value.
        for (var r = HeaderRows + 1; r <= lastRow; r++)
        {
            var row = sheet.Row(r);
            var attr = Text(row, map, "AttributeName");
            var value = Text(row, map, "AttributeValue");
            // Rows missing either are skipped without being counted in any warning.
            if (string.IsNullOrWhiteSpace(attr) || string.IsNullOrWhiteSpace(value)) continue;

            var fileProductId = Int(row, map, "ProductId");
            var importId = fileProductId ?? 0;
            var slug = Text(row, map, "ProductSlug");

            var resolvedId = 0;
            // The product this file id was saved as in the Products sheet takes priority.
            if (importId > 0 && fileIdToId.TryGetValue(importId, out var resolvedById))
                resolvedId = resolvedById;

            // Example: if slug "cap" appears with ProductId 5 on one row and 7 on another, it
            // names two products and is not used.
            var slugUsable =
                resolvedId <= 0
                && !string.IsNullOrWhiteSpace(slug)
                && (
                    !slugHits.TryGetValue(slug, out var owners) || owners.Count == 1
                );

            // slugToId only holds slugs saved by this import, so a slug of an untouched product
            // does not resolve.
            if (slugUsable
                && slugToId.TryGetValue(slug!, out var bySlug)) resolvedId = bySlug;

            // Otherwise, when the file's ids are trusted, the row's own ProductId names the product.
            if (resolvedId <= 0 && importId > 0 && trustFileProductIds) resolvedId = importId;

            // Rows with a number that did not resolve feed the numericUnknown warning; rows with
            // neither feed unresolved.
            if (resolvedId <= 0 && importId > 0) { numericUnknown++; continue; }
            if (resolvedId <= 0) { unresolved++; continue; }

            if (!grouped.TryGetValue(resolvedId, out var variants)) grouped[resolvedId] = variants = new List<ProductVariantInput>();

            // A VariantId is only kept when the row's ProductId is the product it resolved to.
            var ownVariantId = importId == resolvedId ? (Int(row, map, "VariantId") ?? 0) : 0;

            // Blank delta and stock read as 0 and a blank active flag as true.
            variants.Add(new ProductVariantInput(
                ownVariantId,
                attr, value,
                Text(row, map, "Sku"),
                Decimal(row, map, "PriceDelta") ?? 0m,
                Int(row, map, "Stock") ?? 0,
                Bool(row, map, "IsActive") ?? true));
        }

        if (numericUnknown > 0)
            warnings.Add($"شیت تنوع\u200cها: {numericUnknown} ردیف نادیده گرفته شد چون ستون «شناسه محصول» با این فایل هم\u200cخوان " +
                "نیست (شیت محصولات شناسه ندارد). تنوع\u200cها از ستون «تنوع\u200cها»ی شیت محصولات خوانده شد؛ " +
                "برای استفاده از این شیت، ستون «نامک محصول» را با نامک یکتای هر محصول پر کنید.");
        if (unresolved > 0)
            warnings.Add($"شیت تنوع\u200cها: {unresolved} ردیف محصول مشخصی نداشت (ProductId یا ProductSlug لازم است).");

        // Ids missing from the database, gathered into one error after the loop.
        var notFound = new List<int>();
        foreach (var (productId, variants) in grouped)
        {
            // Checked before each product save, so the stop message is added once.
            if (errors.Count >= MaxErrors)
            {
                errors.Add("تعداد خطاها زیاد است؛ پردازش شیت تنوع\u200cها متوقف شد.");
                break;
            }

            // Images and specs are loaded because the input below must repeat every stored field;
            // only Variants comes from the sheet.
            var existing = await _db.Products.Include(p => p.Images).Include(p => p.Specs).Include(p => p.Variants)
                .FirstOrDefaultAsync(p => p.Id == productId, ct);
            if (existing is null) { notFound.Add(productId); continue; } // reported once, after the loop

            // Checked per product, not per sheet row.
            if (!isAdmin && existing.SellerId != sellerId)
            {
                errors.Add($"شیت تنوع\u200cها: محصول {productId} متعلق به فروشندهٔ دیگری است.");
                continue;
            }

            // Every field is copied from the stored product, so this save changes only the
            // variants.
            var input = new ProductInput
            {
                Id = existing.Id,
                Title = existing.Title,
                Slug = existing.Slug,
                CategoryId = existing.CategoryId,
                Sku = existing.Sku,
                Brand = existing.Brand,
                ShortDescription = existing.ShortDescription,
                Description = existing.Description,
                MainImageUrl = existing.MainImageUrl,
                Price = existing.Price,
                UnitPriceConsumer = existing.UnitPriceConsumer,
                UnitPriceSeller = existing.UnitPriceSeller,
                UnitPriceDisplay = existing.UnitPriceDisplay,
                DiscountPercent = existing.DiscountPercent,
                DiscountStartUtc = existing.DiscountStartUtc,
                DiscountEndUtc = existing.DiscountEndUtc,
                Stock = existing.Stock,
                ShippingCost = existing.ShippingCost,
                DeliveryDays = existing.DeliveryDays,
                IsActive = existing.IsActive,
                IsFeatured = existing.IsFeatured,
                Gallery = existing.Images.OrderBy(i => i.SortOrder).Select(i => i.Url).ToList(),
                Specs = existing.Specs.OrderBy(s => s.SortOrder).Select(s => new ProductSpecInput(s.Name, s.Value)).ToList(),
                Variants = variants,
            };

            try
            {
                // Saving under the stored SellerId keeps the product's owner unchanged.
                var (saved, error) = await _products.SaveAsync(input, existing.SellerId, isAdmin, ct);
                if (saved is null) { errors.Add($"شیت تنوع\u200cها: محصول {productId} ذخیره نشد ({error})."); continue; }
                // Counts sheet rows written, not variants stored before.
                written += variants.Count;
                rewritten.Add(productId);
            }
            catch (Exception ex)
            {
                errors.Add($"شیت تنوع\u200cها: محصول {productId} ذخیره نشد ({Describe(ex)}).");
                // Detaches the failed graph so the next product's query and save start clean.
                _db.ChangeTracker.Clear();
            }
        }

        // Lists at most five ids, then an ellipsis when there are more.
        if (notFound.Count > 0)
            errors.Add($"شیت تنوع\u200cها: {notFound.Count} محصول پیدا نشد (شناسه\u200cهای {string.Join('،', notFound.Take(5))}{(notFound.Count > 5 ? " و …" : "")}).");

        return (written, rewritten);
    }

    /// <summary>The id of the category the workbook names, creating it on demand. The list is extended in place.</summary>
    private async Task<int> ResolveCategoryAsync(string categoryName, List<Category> known, CancellationToken ct)
    {
        // Matched by trimmed name, case-insensitively, against categories loaded at the start plus
        // those created during this import.
        var name = categoryName.Trim();
        var existing = known.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;

        // Example: if "books" is taken, the loop tries "books-2", then "books-3", checking both
        // the list and the database.
        var baseSlug = ProductAdminService.Slugify(name);
        var slug = baseSlug;
        var suffix = 2;
        while (known.Any(c => c.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase))
               || await _db.Categories.AnyAsync(c => c.Slug == slug, ct))
        {
            slug = $"{baseSlug}-{suffix}";
            suffix++;
        }

        // SortOrder goes after the current highest, or 0 when no categories exist.
        var created = new Category
        {
            Name = name,
            Slug = slug,
            SortOrder = known.Count == 0 ? 0 : known.Max(c => c.SortOrder) + 1,
            IsActive = true,
            ShowOnHome = true,
        };
        _db.Categories.Add(created);
        // Saved at once so the new Id exists before the product row saves; if that row then fails,
        // the category remains.
        await _db.SaveChangesAsync(ct);
        // Added to the shared list so later rows with the same name find it instead of creating it
        // again.
        known.Add(created);

        return created.Id;
    }

    /// <summary>
    /// Parses the Variants cell. An entry that matches a stored variant by name and value keeps that
    /// variant's id and SKU, so re-importing an export updates the variant instead of adding a duplicate.
    /// </summary>
    private static List<ProductVariantInput>? ParseVariants(string? cell, Product? existing)
    {
        // Null means the cell was empty and stored variants are kept; a cell whose entries are all
        // malformed returns an empty list, which replaces them with none.
        if (string.IsNullOrWhiteSpace(cell)) return null;

        var entries = new List<ProductVariantInput>();
        foreach (var part in SplitList(cell))
        {
            // "نام=مقدار:اختلاف قیمت:موجودی"
            var kv = part.Split('=', 2);
            // Entries without '=' are dropped.
            if (kv.Length != 2) continue;

            var name = kv[0].Trim();
            // Example: "Color=Blue:250000:5" gives name Color, value Blue, delta 250000 and stock
            // 5; missing parts read as 0.
            var rest = kv[1].Split(':');
            var value = rest[0].Trim();
            if (name.Length == 0 || value.Length == 0) continue;

            // An unparsable delta or stock becomes 0 rather than rejecting the entry.
            var delta = rest.Length > 1 && decimal.TryParse(rest[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
            var stock = rest.Length > 2 && int.TryParse(rest[2].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s : 0;

            // Matching by name and value, case-insensitively, carries over the stored id and SKU.
            var match = existing?.Variants.FirstOrDefault(v =>
                v.AttributeName.Equals(name, StringComparison.OrdinalIgnoreCase)
                && v.AttributeValue.Equals(value, StringComparison.OrdinalIgnoreCase));

            // Entries from the cell are always active, since the format has no active flag.
            entries.Add(new ProductVariantInput(
                match?.Id ?? 0,
                name,
                value,
                match?.Sku,
                delta,
                stock,
                true));
        }

        return entries;
    }

    /// <summary>
    /// Copies the stored variants in SortOrder with their ids, so saving keeps them as they are.
    /// </summary>
    private static List<ProductVariantInput> ExistingVariantInputs(Product? product)
        => product?.Variants.OrderBy(v => v.SortOrder)
            .Select(v => new ProductVariantInput(v.Id, v.AttributeName, v.AttributeValue, v.Sku, v.PriceDelta, v.Stock, v.IsActive))
            .ToList() ?? new List<ProductVariantInput>();

    /// <summary>Maps the English keys (row 2) to column numbers; falls back to the Persian headings (row 1).</summary>
    private static Dictionary<string, int> ReadHeaderMap(IXLWorksheet sheet)
    {
        // Keys are case-insensitive, so "sku" in the file matches "Sku".
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A sheet with no used columns yields an empty map.
        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;

        for (var c = 1; c <= lastCol; c++)
        {
            var key = sheet.Cell(HeaderRows, c).GetString().Trim();
            // If a key repeats, the later column wins.
            if (!string.IsNullOrEmpty(key)) map[key] = c;
        }

        // Headings are consulted only when the key row is entirely empty.
        if (map.Count > 0) return map;

        // Fallback: match row 1 against the Persian headings.
        for (var c = 1; c <= lastCol; c++)
        {
            var label = sheet.Cell(1, c).GetString().Trim();
            // Both column arrays are searched, so either sheet can be read by headings; a label
            // must match exactly after trimming.
            var column = ProductColumns.Concat(VariantColumns).FirstOrDefault(entry => entry.Label == label);
            if (column.Key is not null) map[column.Key] = c;
        }

        return map;
    }

    // --- cell readers: empty cell ⇒ "not provided" (null), so an update can leave a field untouched ---

    private static string? Text(IXLRow row, Dictionary<string, int> map, string key)
    {
        // A missing column or empty cell returns null; a cell of spaces returns an empty string,
        // which the other readers treat as absent.
        if (!map.TryGetValue(key, out var col) || row.Cell(col).IsEmpty()) return null;
        return row.Cell(col).GetString().Trim();
    }

    private static int? Int(IXLRow row, Dictionary<string, int> map, string key)
    {
        // NumberStyles.Any accepts thousands separators, so "1,000" reads as 1000; unparsable text
        // returns null.
        var text = NormalizeDigits(Text(row, map, key));
        return int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static decimal? Decimal(IXLRow row, Dictionary<string, int> map, string key)
    {
        // Commas are removed first, so "18,500,000" reads as 18500000.
        var text = NormalizeDigits(Text(row, map, key))?.Replace(",", string.Empty);
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static bool? Bool(IXLRow row, Dictionary<string, int> map, string key)
    {
        var text = NormalizeDigits(Text(row, map, key));
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Lowercased first, so "YES" and "True" also match; any other word returns null and the
        // caller's fallback applies.
        return text.ToLowerInvariant() switch
        {
            "بله" or "بلی" or "yes" or "فعال" or "دارد" or "true" or "1" or "y" => true,
            "خیر" or "نه" or "no" or "غیرفعال" or "ندارد" or "false" or "0" or "n" => false,
            _ => null,
        };
    }

    /// <summary>The unit-price display mode from its Persian label, English name or number; null when absent or unknown.</summary>
    private static UnitPriceDisplay? Display(IXLRow row, Dictionary<string, int> map, string key)
    {
        var text = NormalizeDigits(Text(row, map, key));
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Whitespace and ZWNJ (U+200C) are dropped and Arabic ye/kaf mapped to Persian, so a re-typed
        // label such as "هیچ کدام" still matches.
        var normalized = string.Concat(text.Where(c => !char.IsWhiteSpace(c) && c != '\u200C'))
            .Replace('ي', 'ی').Replace('ك', 'ک').ToLowerInvariant();

        // Any other text returns null, so the caller keeps the stored mode or None.
        return normalized switch
        {
            "هیچکدام" or "هیچ" or "خیر" or "ندارد" or "none" or "0" => UnitPriceDisplay.None,
            "مصرفکننده" or "consumer" or "1" => UnitPriceDisplay.Consumer,
            "فروشنده" or "seller" or "2" => UnitPriceDisplay.Seller,
            "هردو" or "both" or "3" => UnitPriceDisplay.Both,
            _ => null,
        };
    }

    private static DateTime? Date(IXLRow row, Dictionary<string, int> map, string key)
    {
        var text = Text(row, map, key);
        if (string.IsNullOrWhiteSpace(text)) return null;

        // The result is UTC; unparsable text returns null, which clears that discount date.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Entries are trimmed and blanks dropped, so "a| |b" gives two entries.
    /// </summary>
    private static List<string> SplitList(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? new List<string>()
            : value.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Returns an empty string for null so the cell stays blank.
    /// </summary>
    private static string FormatDate(DateTime? value)
        => value is { } d ? d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : string.Empty;

    /// <summary>
    /// Xlsx cells may hold Persian/Arabic digits or LTR/RTL marks around a number; the invariant parser
    /// accepts only ASCII digits, so the row would silently fall back to defaults. Translate digits and
    /// drop stray marks before any parsing.
    /// </summary>
    private static string? NormalizeDigits(string? value)
    {
        // Null and empty strings pass through unchanged.
        if (string.IsNullOrEmpty(value)) return value;

        // Separators and direction marks are removed and digits mapped one by one, so "۱۲٫۵"
        // becomes "12.5".
        return string.Concat(value.Where(c => c != '٬' && c != '،' && c != '\u200E' && c != '\u200F')
            .Select(c => c switch
            {
                >= '۰' and <= '۹' => (char)(c - '۰' + '0'),    // Persian ۰-۹
                >= '٠' and <= '٩' => (char)(c - '٠' + '0'),    // Arabic ٠-٩
                '٫' => '.',                                     // Arabic decimal separator
                _ => c,
            }));
    }
}
