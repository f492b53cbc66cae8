/*
 * Manages content pages: admin listing and lookup, validated create and update with slug rules and
 * HTML sanitization, deletion, and a cached list of footer links for published pages. Three slugs
 * are reserved for system pages, which keep their slug on save and cannot be deleted;
 * SystemPageDefaults supplies their starting content. Read methods use AsNoTracking, while
 * SaveAsync and DeleteAsync load tracked entities so their changes persist. Each successful save
 * or delete is followed by _cache.InvalidateAsync, the same cache GetFooterLinksAsync reads from.
 */
using System.Text.RegularExpressions;
using Ganss.Xss;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

public partial class ContentPageService
{
    /// <summary>
    /// IsSystemSlug compares against these three, and SaveAsync refuses them for any non-system
    /// page.
    /// </summary>
    public const string AboutSlug = "about";
    public const string ContactSlug = "contact";
    public const string TermsSlug = "terms";
    /// <summary>
    /// Checked against the trimmed body before it is sanitized.
    /// </summary>
    public const int MaxBodyLength = 200_000;

    /// <summary>
    /// One instance is built once and shared by every SaveAsync call.
    /// </summary>
    private static readonly HtmlSanitizer Sanitizer = CreateSanitizer();

    private readonly ShopDbContext _db;
    private readonly CatalogCache _cache;

    public ContentPageService(ShopDbContext db, CatalogCache cache)
    {
        _db = db;
        _cache = cache;
    }

    // Page bodies are sanitized before they're stored. On top of the default allow-list,
    // embedded iframes and their common attributes are permitted.
    private static HtmlSanitizer CreateSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        sanitizer.AllowedTags.Add("iframe");
        sanitizer.AllowedAttributes.Add("allowfullscreen");
        sanitizer.AllowedAttributes.Add("frameborder");
        sanitizer.AllowedAttributes.Add("loading");
        sanitizer.AllowedAttributes.Add("referrerpolicy");
        return sanitizer;
    }

    /// <summary>
    /// Hyphen-joined groups of lowercase ASCII letters and digits: "summer-sale-2" matches, while
    /// "-sale", "sale-" and "sale--2" do not.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex SlugPattern();

    public static bool IsSystemSlug(string slug) =>
        slug is AboutSlug or ContactSlug or TermsSlug;

    // Every published page flagged for the footer, by sort order then Id.
    public async Task<IReadOnlyList<ContentPageLink>> GetFooterLinksAsync(CancellationToken ct = default) =>
        await _cache.GetOrCreateAsync<IReadOnlyList<ContentPageLink>>("content-page-links", async () =>
            await _db.ContentPages.AsNoTracking()
                .Where(p => p.IsPublished && p.ShowInFooter)
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Id)
                .Select(p => new ContentPageLink(p.Slug, p.Title))
                .ToListAsync(ct));

    /// <summary>
    /// Returns null both for an unknown slug and for an unpublished page.
    /// </summary>
    public Task<ContentPage?> GetPublishedAsync(string slug, CancellationToken ct = default) =>
        _db.ContentPages.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Slug == slug && p.IsPublished, ct);

    /// <summary>
    /// Includes unpublished pages, in the same SortOrder-then-Id order as the footer links.
    /// </summary>
    public Task<List<ContentPage>> GetAllAsync(CancellationToken ct = default) =>
        _db.ContentPages.AsNoTracking().OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToListAsync(ct);

    public Task<ContentPage?> FindAsync(int id, CancellationToken ct = default) =>
        _db.ContentPages.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Id &gt; 0 updates an existing page, otherwise a new one is created. On failure the input Id
    /// is echoed back; on success the saved page's Id is returned, which for an insert is the key
    /// EF Core fills in after SaveChangesAsync.
    /// </summary>
    public async Task<(bool Success, string? Error, int EntityId)> SaveAsync(ContentPageFormModel input, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(input.Title))
        {
            return (false, "عنوان صفحه الزامی است.", input.Id);
        }

        var body = input.Body?.Trim() ?? string.Empty;
        if (body.Length > MaxBodyLength)
        {
            return (false, $"متن صفحه نباید بیش از {MaxBodyLength:N0} کاراکتر باشد.", input.Id);
        }

        // A positive Id with no matching row returns not-found instead of creating a new page.
        var page = input.Id > 0
            ? await _db.ContentPages.FirstOrDefaultAsync(p => p.Id == input.Id, ct)
            : new ContentPage();
        if (page is null)
        {
            return (false, "صفحه یافت نشد.", input.Id);
        }

        // System pages keep their slug; input.Slug is ignored for them.
        if (!page.IsSystem)
        {
            // Input is trimmed and lowercased before validation, so " About-Us " becomes
            // "about-us" and must be 1 to 100 characters.
            var slug = input.Slug?.Trim().ToLowerInvariant() ?? string.Empty;
            if (slug.Length == 0 || slug.Length > 100 || !SlugPattern().IsMatch(slug))
            {
                return (false, "نامک فقط می‌تواند حروف کوچک انگلیسی، عدد و خط تیره باشد.", input.Id);
            }

            if (IsSystemSlug(slug))
            {
                return (false, "این نامک برای صفحه‌های سیستمی رزرو شده است.", input.Id);
            }

            // The page's own row is excluded; for a new page Id is still 0, so every existing row
            // is compared.
            var slugTaken = await _db.ContentPages.AnyAsync(p => p.Slug == slug && p.Id != page.Id, ct);
            if (slugTaken)
            {
                return (false, "صفحهٔ دیگری با همین نامک وجود دارد.", input.Id);
            }

            page.Slug = slug;
        }

        // The entity is added only after all slug checks pass, so a rejected input never leaves a
        // pending insert in the context.
        if (page.Id == 0)
        {
            _db.ContentPages.Add(page);
        }

        page.Title = input.Title.Trim();
        // An empty body is stored as empty without calling the sanitizer; any other body is stored
        // in sanitized form, not as raw input.
        page.Body = body.Length == 0 ? string.Empty : Sanitizer.Sanitize(body);
        var metaDescription = input.MetaDescription?.Trim();
        // Empty becomes null, and anything longer than 300 characters is cut to its first 300
        // rather than rejected.
        page.MetaDescription = string.IsNullOrEmpty(metaDescription) ? null
            : metaDescription.Length > 300
                ? metaDescription[..300]
                : metaDescription;
        page.IsPublished = input.IsPublished;
        page.ShowInFooter = input.ShowInFooter;
        page.SortOrder = input.SortOrder;
        page.UpdatedUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        // Runs only after the save succeeds; if SaveChangesAsync throws, the cache is not
        // invalidated.
        await _cache.InvalidateAsync(ct);
        return (true, null, page.Id);
    }

    public async Task<(bool Success, string? Error)> DeleteAsync(int id, CancellationToken ct = default)
    {
        var page = await _db.ContentPages.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (page is null)
        {
            return (false, "صفحه یافت نشد.");
        }

        // System pages are refused with an error message; only non-system pages are removed.
        if (page.IsSystem)
        {
            return (false, "صفحه‌های سیستمی حذف نمی‌شوند؛ اگر نمی‌خواهید دیده شوند، منتشرنشده‌شان کنید.");
        }

        _db.ContentPages.Remove(page);
        await _db.SaveChangesAsync(ct);
        await _cache.InvalidateAsync(ct);
        return (true, null);
    }

    // Default copy and slugs for the built-in system pages.
    public static IReadOnlyList<ContentPage> SystemPageDefaults() =>
    [
        new ContentPage
        {
            // Each call builds fresh unsaved entities flagged IsSystem, with SortOrder 1 to 3
            // setting their footer and list order. Their Body markup is fixed here and does not
            // pass through Sanitizer.
            Slug = AboutSlug,
            Title = "درباره ما",
            SortOrder = 1,
            IsSystem = true,
            MetaDescription = "آشنایی با فروشگاه، ارزش‌ها و تعهدهای ما به مشتریان.",
            Body = """
                   <p>ما فروشگاهی آنلاین هستیم که تلاش می‌کنیم کالای اصل را با قیمت منصفانه، بسته‌بندی مطمئن و ارسال سریع به دستتان برسانیم.</p>
                   <h2>تعهد ما</h2>
                   <ul>
                       <li>ضمانت اصالت همهٔ کالاها</li>
                       <li>پرداخت امن از طریق درگاه‌های بانکی معتبر</li>
                       <li>پشتیبانی پاسخ‌گو پیش و پس از خرید</li>
                       <li>امکان مرجوع‌کردن کالا طبق قوانین فروشگاه</li>
                   </ul>
                   <p>اگر پرسش یا پیشنهادی دارید، از صفحهٔ <a href="/contact">تماس با ما</a> با ما در ارتباط باشید.</p>
                   """
        },
        new ContentPage
        {
            Slug = ContactSlug,
            Title = "تماس با ما",
            SortOrder = 2,
            IsSystem = true,
            MetaDescription = "راه‌های ارتباط با پشتیبانی فروشگاه و فرم ارسال پیام.",
            Body = "<p>برای پیگیری سفارش، پرسش دربارهٔ کالا یا ثبت پیشنهاد و انتقاد می‌توانید از فرم زیر استفاده کنید. پیام شما در کوتاه‌ترین زمان بررسی و پاسخ داده می‌شود.</p>"
        },
        new ContentPage
        {
            Slug = TermsSlug,
            Title = "قوانین و مقررات",
            SortOrder = 3,
            IsSystem = true,
            MetaDescription = "قوانین خرید، ارسال، مرجوعی و حریم خصوصی کاربران فروشگاه.",
            Body = """
                   <p>استفاده از خدمات این فروشگاه به معنای پذیرش قوانین زیر است. این قوانین بر پایهٔ قوانین تجارت الکترونیک جمهوری اسلامی ایران تنظیم شده‌اند.</p>
                   <h2>۱. ثبت سفارش</h2>
                   <ul>
                       <li>مسئولیت درستی اطلاعات واردشده (نام، نشانی، شمارهٔ تماس) با خریدار است.</li>
                       <li>سفارش پس از پرداخت موفق ثبت نهایی می‌شود.</li>
                       <li>قیمت کالاها به تومان است و قیمت نهایی در صفحهٔ پرداخت نمایش داده می‌شود.</li>
                   </ul>
                   <h2>۲. ارسال کالا</h2>
                   <ul>
                       <li>کالا در بازهٔ زمانی انتخاب‌شده هنگام تسویه حساب ارسال می‌شود.</li>
                       <li>در صورت بروز تأخیر، موضوع از طریق پیامک یا تماس به اطلاع خریدار می‌رسد.</li>
                   </ul>
                   <h2>۳. مرجوع‌کردن کالا</h2>
                   <ul>
                       <li>خریدار تا ۷ روز پس از دریافت کالا می‌تواند درخواست مرجوعی ثبت کند.</li>
                       <li>کالای مرجوعی باید سالم، بدون استفاده و در بسته‌بندی اصلی باشد.</li>
                       <li>مبلغ کالای مرجوعی پس از بررسی و تأیید، به حساب خریدار بازگردانده می‌شود.</li>
                   </ul>
                   <h2>۴. حریم خصوصی</h2>
                   <p>اطلاعات شخصی کاربران فقط برای پردازش سفارش و ارتباط با خریدار استفاده می‌شود و در اختیار شخص یا سازمان دیگری قرار نمی‌گیرد، مگر به حکم مراجع قانونی.</p>
                   <h2>۵. تغییر قوانین</h2>
                   <p>فروشگاه ممکن است این قوانین را به‌روز کند؛ نسخهٔ جاری همیشه در همین صفحه در دسترس است.</p>
                   """
        }
    ];
}
