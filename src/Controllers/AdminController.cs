/*
 * Serves the shop's admin panel. Each action either queries the ShopDbContext directly or
 * delegates to a dedicated service, then renders a view or redirects. Posting actions check the
 * anti-forgery token and report the outcome through the base class's Success or Error helpers.
 * Most of them then return to a local returnUrl when one is posted, and otherwise to a fixed
 * listing action. Many saves that touch storefront data (settings, templates, categories, sliders,
 * seller reviews, catalog items and products) call CatalogCache.InvalidateAsync after the database
 * write has finished.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Parbad;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Infrastructure.Templating;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

/// <summary>
/// The Admin policy on the class applies to every action below, so no action repeats its own
/// authorization attribute.
/// </summary>
[Authorize(Policy = "Admin")]
public class AdminController : ShopControllerBase
{
    /// <summary>
    /// The context is used directly for simple lists, counts and single-entity edits. Screens with
    /// their own rules go through the services held in the other fields.
    /// </summary>
    private readonly ShopDbContext _db;
    private readonly SettingsService _settings;
    private readonly SellerService _sellers;
    private readonly ProductAdminService _products;
    private readonly CatalogAdminService _catalog;
    private readonly ProductExcelService _excel;
    private readonly TemplateManager _templates;
    private readonly RazorViewWarmup _razorWarmup;
    private readonly LicenseService _license;
    private readonly LicenseKeyFactory _keyFactory;
    private readonly LicenseSalesService _licenseSales;
    private readonly UserAdminService _users;
    private readonly ReviewService _reviews;
    private readonly PaymentLogService _paymentLog;
    private readonly CatalogCache _catalogCache;
    private readonly FooterWidgetService _footerWidgets;
    private readonly ContentPageService _contentPages;
    private readonly ContactMessageService _contactMessages;
    private readonly ForceWwwPolicy _forceWww;
    private readonly FileStorageService _files;
    private readonly IMetricsService _metrics;
    private readonly ProcessLifecycleLog _lifecycle;
    private readonly OrderService _orders;
    private readonly InvoiceService _invoices;
    private readonly SellerFinanceService _finance;

    /// <summary>
    /// Each argument is stored unchanged in the readonly field of the same name; nothing is
    /// validated or called here.
    /// </summary>
    public AdminController(ShopDbContext db, SettingsService settings, SellerService sellers,
        ProductAdminService products, CatalogAdminService catalog, ProductExcelService excel,
        TemplateManager templates, RazorViewWarmup razorWarmup,
        LicenseService license, LicenseKeyFactory keyFactory, LicenseSalesService licenseSales,
        UserAdminService users, ReviewService reviews, PaymentLogService paymentLog, CatalogCache catalogCache,
        FooterWidgetService footerWidgets, ContentPageService contentPages, ContactMessageService contactMessages,
        ForceWwwPolicy forceWww, FileStorageService files, IMetricsService metrics,
        ProcessLifecycleLog lifecycle, OrderService orders,
        InvoiceService invoices, SellerFinanceService finance)
    {
        _db = db;
        _settings = settings;
        _sellers = sellers;
        _products = products;
        _catalog = catalog;
        _excel = excel;
        _templates = templates;
        _razorWarmup = razorWarmup;
        _license = license;
        _keyFactory = keyFactory;
        _licenseSales = licenseSales;
        _users = users;
        _reviews = reviews;
        _paymentLog = paymentLog;
        _catalogCache = catalogCache;
        _footerWidgets = footerWidgets;
        _contentPages = contentPages;
        _contactMessages = contactMessages;
        _forceWww = forceWww;
        _files = files;
        _metrics = metrics;
        _lifecycle = lifecycle;
        _orders = orders;
        _invoices = invoices;
        _finance = finance;
    }

    /// <summary>
    /// Builds the dashboard by filling ViewBag with one awaited query or service call after
    /// another, so the page costs about a dozen round trips in sequence.
    /// </summary>
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        // گزارش ماهانه بر پایهٔ تاریخ پرداخت (نه ایجاد سفارش) است.
        var monthAgo = DateTime.UtcNow.AddDays(-30);
        // Product, user and pending-seller counts cover the whole tables with no date limit.
        ViewBag.ProductCount = await _db.Products.CountAsync(ct);
        // Orders still awaiting payment are left out of this count and out of the recent list
        // below, so abandoned checkouts do not appear on the dashboard.
        ViewBag.OrderCount = await _db.Orders.CountAsync(o => o.Status != OrderStatus.AwaitingPayment, ct);
        ViewBag.UserCount = await _db.Users.CountAsync(ct);
        ViewBag.PendingSellers = await _db.Sellers.CountAsync(s => s.Status == SellerStatus.Pending, ct);
        // The cast to decimal? makes SumAsync return null when no order matches instead of
        // throwing, and the ?? then turns that into 0. For example, two orders paid in the last 30
        // days for 100 and 250 give 350, and none give 0.
        ViewBag.MonthlyRevenue = await _db.Orders.Where(o => o.PaidUtc >= monthAgo).SumAsync(o => (decimal?)o.TotalAmount, ct) ?? 0;
        // The latest ten non-pending orders are chosen by descending Id, not by date. They are
        // read without tracking because the view only displays them.
        ViewBag.RecentOrders = await _db.Orders.AsNoTracking().Where(o => o.Status != OrderStatus.AwaitingPayment)
            .OrderByDescending(o => o.Id).Take(10).ToListAsync(ct);
        // The license state is asked for the host name of the current request, so the same install
        // can report differently under different host names.
        ViewBag.License = await _license.GetStateAsync(Request.Host.Host, ct);
        ViewBag.PendingReviews = await _reviews.GetPendingCountAsync(ct);
        ViewBag.UnreadMessages = await _contactMessages.GetUnreadCountAsync(ct);
        ViewBag.PendingSettlements = await _finance.GetRequestedCountAsync(ct);
        return View();
    }

    /// <summary>
    /// نمای زنده سلامت پردازش همراه با رویدادهای اخیر چرخهٔ عمر پردازش.
    /// </summary>
    [HttpGet]
    public IActionResult Monitoring()
    {
        // The metrics snapshot becomes the view model, while the lifecycle log itself and its
        // recent entries (requested with a limit of 60) go through ViewBag.
        var snap = _metrics.GetSnapshot();
        ViewBag.Lifecycle = _lifecycle;
        ViewBag.LifecycleEntries = _lifecycle.ReadRecent(60);
        return View(snap);
    }

    // ---------------- کاربران ----------------

    [HttpGet]
    public async Task<IActionResult> Users(string? q, UserRoleFilter role = UserRoleFilter.All, int page = 1, CancellationToken ct = default)
    {
        // Search text, role filter and page number are all passed through unchanged; paging and
        // filtering happen inside the user service.
        var vm = await _users.SearchAsync(q, role, page, ct);
        return View(vm);
    }

    [HttpGet]
    public async Task<IActionResult> UserDetails(int id, CancellationToken ct)
    {
        // A missing user gives 404 before any order query runs.
        var user = await _users.FindAsync(id, ct);
        if (user == null)
        {
            return NotFound();
        }

        // Only the user's 20 newest orders by Id are shown, read without tracking.
        ViewBag.Orders = await _db.Orders.AsNoTracking().Where(o => o.UserId == id)
            .OrderByDescending(o => o.Id).Take(20).ToListAsync(ct);
        return View(user);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetUserAdmin(int id, bool isAdmin, string? returnUrl, CancellationToken ct)
    {
        // The acting admin's id is passed as well, so the service can judge the change against the
        // person making it. CurrentUserId!.Value throws if the base class has no current user id.
        var (ok, message) = await _users.SetAdminAsync(id, isAdmin, CurrentUserId!.Value, ct);
        if (ok)
        {
            Success(isAdmin ? "کاربر به مدیران اضافه شد." : "دسترسی مدیریت کاربر برداشته شد.");
        }
        else
        {
            Error(message);
        }

        // Goes back to the page the form came from when it is local, otherwise to the user list.
        return RedirectBack(returnUrl, nameof(Users));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetUserActive(int id, bool isActive, string? returnUrl, CancellationToken ct)
    {
        // This follows the same pattern as SetUserAdmin, and the service's message is shown only
        // when it refuses the change.
        var (ok, message) = await _users.SetActiveAsync(id, isActive, CurrentUserId!.Value, ct);
        if (ok)
        {
            Success(isActive ? "حساب کاربر فعال شد." : "حساب کاربر غیرفعال شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectBack(returnUrl, nameof(Users));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetUserName(int id, string displayName, string? returnUrl, CancellationToken ct)
    {
        // Validation of the display name is left to the service, which returns the error text
        // shown on failure.
        var (ok, message) = await _users.SetDisplayNameAsync(id, displayName, ct);
        if (ok)
        {
            Success("نام کاربر ذخیره شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectBack(returnUrl, nameof(Users));
    }

    // ---------------- نظرات ----------------

    [HttpGet]
    public async Task<IActionResult> Reviews(ReviewStatus? status, string? q, int page = 1, CancellationToken ct = default)
    {
        // A null status means no status filter is passed to the service.
        var vm = await _reviews.GetForAdminAsync(status, q, page, ct);
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetReviewStatus(long id, ReviewStatus status, string? reason, string? returnUrl, CancellationToken ct)
    {
        // The acting admin's id and the optional reason go to the service together with the new
        // status.
        var (ok, message) = await _reviews.SetStatusAsync(id, status, reason, CurrentUserId!.Value, ct);
        if (!ok)
        {
            Error(message);
        }
        else
        {
            // Any status other than Approved or Rejected falls to the default arm, so it is
            // reported as a return to pending.
            Success(status switch
            {
                ReviewStatus.Approved => "نظر تایید و در سایت منتشر شد.",
                ReviewStatus.Rejected => "نظر رد شد.",
                _ => "نظر به حالت در انتظار بازگشت.",
            });
        }

        return RedirectBack(returnUrl, nameof(Reviews));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ReplyReview(long id, int productId, string comment, string? returnUrl, CancellationToken ct)
    {
        // An admin reply is submitted as a new review whose parent is the reviewed item, with no
        // rating and isAdmin set. The productId comes from the form, and the new item's id is
        // discarded.
        var (ok, _, message) = await _reviews.SubmitAsync(CurrentUserId!.Value, productId,
            parentId: id, rating: null, comment: comment, isAdmin: true, ct);
        if (ok)
        {
            Success("پاسخ شما منتشر شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectBack(returnUrl, nameof(Reviews));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteReview(long id, string? returnUrl, CancellationToken ct)
    {
        // The service decides whether the review can be deleted and returns the reason when it
        // cannot.
        var (ok, message) = await _reviews.DeleteAsync(id, ct);
        if (ok)
        {
            Success("نظر حذف شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectBack(returnUrl, nameof(Reviews));
    }

    /// <summary>
    /// Url.IsLocalUrl is false for null, empty or absolute URLs to another host. For example, a
    /// returnUrl of /Admin/Reviews?page=3 is followed, and anything else lands on fallbackAction.
    /// </summary>
    private IActionResult RedirectBack(string? returnUrl, string fallbackAction)
    {
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl!) : RedirectToAction(fallbackAction);
    }

    [HttpGet]
    public async Task<IActionResult> Settings(CancellationToken ct)
    {
        // Every stored setting is handed to the view, including keys that the save action below
        // refuses to change.
        ViewBag.Settings = await _settings.AllAsync(ct);
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Settings(Dictionary<string, string> values, CancellationToken ct)
    {
        // Only these keys can be written from the settings form. Any other posted key, such as
        // Site:Template, is silently dropped, so the template can only change through
        // ActivateTemplate.
        var allowed = new[] { "Site:Name", "Site:Slogan", "Site:Logo", "Site:SupportPhone", "Site:FooterText", "Site:SupportEmail", "Site:Address", "Site:WorkingHours", "Site:ForceWww", "Sellers:Enabled",
            "Sellers:AutoApprove", "Sellers:CatalogOnly", "Sellers:CommissionPercent",
            "Shipping:FreeThreshold", "Shipping:DefaultCost", "Shipping:DeliveryDaysAhead", "Orders:OfficialMinOrderAmount",
            "Payment:InstallmentSurchargePercent",
            "Reviews:Enabled", "Reviews:BuyersOnly",
            "Notify:OrderSms", "Notify:OrderSmsBuyer", "Notify:OrderSmsSeller", "Notify:OrderSmsAdmin",
            "Notify:OrderSmsAdminPhones", "Notify:OrderSmsSiteTitle" };
        // The posted values are already a dictionary with unique keys, so ToDictionary cannot meet
        // a duplicate. Values are saved as posted, including empty strings.
        await _settings.SetManyAsync(values.Where(v => allowed.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value), ct);
        // سیاست www پس از ذخیرهٔ تنظیمات تازه می‌شود.
        await _forceWww.RefreshAsync(_settings, ct);
        // The cache is cleared only after both the save and the www refresh have finished, so the
        // next read rebuilds from the new values.
        await _catalogCache.InvalidateAsync(ct);
        Success("تنظیمات ذخیره شد.");
        return RedirectToAction(nameof(Settings));
    }

    /// <summary>ارسال پیامک آزمایشی به یک شماره (برای بررسی اتصال و متن پیامک قبل از پرداخت واقعی).</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> TestOrderSms(string? phone, [FromServices] SyberexMessenger messenger, CancellationToken ct)
    {
        // NormalizeMobile returns null for a number it cannot accept, and the action stops there
        // without sending anything.
        var mobile = SyberexMessenger.NormalizeMobile(phone);
        if (mobile == null)
        {
            Error("شمارهٔ موبایل معتبر (۰۹...) وارد کنید.");
            return RedirectToAction(nameof(Settings));
        }

        // The title falls back in two steps: Notify:OrderSmsSiteTitle if set, else Site:Name, else
        // the literal default passed here.
        var siteName = await _settings.GetAsync("Site:Name", "فروشگاه", ct);
        var siteTitle = await _settings.GetAsync("Notify:OrderSmsSiteTitle", siteName, ct);
        // A fixed reference and a sample amount of 1,250,000 fill the order parameters, and the
        // same reference goes as the third argument, so a test message never points to a real
        // order.
        var (ok, message) = await messenger.SendSmsAsync(mobile,
            SyberexMessenger.BuildOrderSmsParameters("پیامک آزمایشی خرید", siteTitle, "TEST-0001", 1_250_000m),
            "TEST-0001", ct);
        if (ok)
        {
            Success($"پیامک آزمایشی برای {mobile} ارسال شد.");
        }
        else
        {
            Error($"ارسال پیامک آزمایشی ناموفق بود: {message}");
        }

        return RedirectToAction(nameof(Settings));
    }

    // ---------------- قالب ----------------

    [HttpGet]
    public IActionResult Templates()
    {
        // The active id is passed separately so the view can mark which of the listed templates is
        // in use.
        ViewBag.Active = _templates.ActiveId;
        return View(_templates.All());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ActivateTemplate(string id, CancellationToken ct)
    {
        // An unknown id is rejected before any setting is written.
        if (!_templates.Exists(id))
        {
            Error("قالب انتخابی پیدا نشد.");
            return RedirectToAction(nameof(Templates));
        }

        // The normalized id is persisted before the in-memory switch. If the save throws,
        // SetActive is never reached and the running template stays as it was.
        await _settings.SetAsync("Site:Template", TemplateManager.Normalize(id), ct);
        _templates.SetActive(id);
        // After the switch, the new template's Razor views are warmed up, and the catalog cache is
        // cleared next so cached pages are rebuilt.
        await _razorWarmup.WarmupAsync(id, ct);
        await _catalogCache.InvalidateAsync(ct);
        Success("قالب سایت تغییر کرد.");
        return RedirectToAction(nameof(Templates));
    }

    /// <summary>
    /// نصب قالب از فایل zip. اگر شناسه داده نشود، نام فایل به‌عنوان شناسه به کار می‌رود.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(64L * 1024 * 1024)]
    public async Task<IActionResult> UploadTemplate(IFormFile? file, string? id, CancellationToken ct)
    {
        // A missing file and an empty file are rejected the same way.
        if (file == null || file.Length == 0)
        {
            Error("فایل zip قالب را انتخاب کنید.");
            return RedirectToAction(nameof(Templates));
        }

        // With no id posted, the file name without its extension becomes the requested id. For
        // example, dark-theme.zip asks for dark-theme.
        var requestedId = string.IsNullOrWhiteSpace(id) ? Path.GetFileNameWithoutExtension(file.FileName) : id;
        // The upload stream is disposed when the action returns, after the install has read it.
        await using var zip = file.OpenReadStream();
        // The installer reports the id it actually used, which may differ from the requested one.
        // That id, not requestedId, is used for the warmup and the message.
        var (ok, installedId, message) = await _templates.InstallFromZipAsync(zip, requestedId, ct);
        if (!ok)
        {
            Error(message);
        }
        else
        {
            // A successful install only warms up the template; it does not activate it.
            await _razorWarmup.WarmupAsync(installedId, ct);
            Success($"قالب «{installedId}» نصب شد.");
        }

        return RedirectToAction(nameof(Templates));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult DeleteTemplate(string id)
    {
        // Delete reports only true or false, so every refusal shows the same message.
        if (!_templates.Delete(id))
        {
            Error("قالب فعال یا پیش‌فرض قابل حذف نیست.");
        }
        else
        {
            Success("قالب حذف شد.");
        }

        return RedirectToAction(nameof(Templates));
    }

    // ---------------- دسته‌بندی ----------------

    [HttpGet]
    public async Task<IActionResult> Categories(CancellationToken ct)
    {
        // Categories are ordered by SortOrder and then by name, so equal sort values fall back to
        // alphabetical order.
        var items = await _db.Categories.AsNoTracking().OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveCategory(int id, string name, string? slug, int? parentId, string? iconEmoji,
        int sortOrder, bool isActive, bool showOnHome, IFormFile? image, bool removeImage, CancellationToken ct)
    {
        // A blank name stops the save before any query.
        if (string.IsNullOrWhiteSpace(name))
        {
            Error("نام دسته را وارد کنید.");
            return RedirectToAction(nameof(Categories));
        }

        // An id of 0 or less starts a new category. A positive id that does not exist gives 404
        // rather than creating one.
        var category = id > 0 ? await _db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct) : new Category();
        if (category == null)
        {
            return NotFound();
        }

        // A new entity is added to the context first, so the field values set below are inserted
        // by the single SaveChangesAsync.
        if (category.Id == 0)
        {
            _db.Categories.Add(category);
        }

        category.Name = name.Trim();
        // The slug comes from the posted slug or, if blank, the name. The category's own id is
        // excluded from the uniqueness check, so re-saving keeps its slug.
        category.Slug = await EnsureCategorySlugAsync(string.IsNullOrWhiteSpace(slug) ? name : slug, category.Id, ct);
        // A category cannot be its own parent or sit under one of its own subcategories (the
        // breadcrumb would walk that loop for ever); that value is cleared to null. On a new
        // category Id is still 0, so a posted parentId of 0 also becomes null.
        var subtree = CategoryTree.SubtreeOf(category.Id,
            CategoryTree.ChildrenOf(await _db.Categories.AsNoTracking().ToListAsync(ct)));
        // Take category 1 with child 2 and grandchild 3. Editing 1 with parentId 2 or 3 stores
        // null, while a parentId from outside that subtree is kept as posted.
        category.ParentId = parentId.HasValue && subtree.Contains(parentId.Value) ? null : parentId;
        // A null icon stays null; otherwise surrounding spaces are removed.
        category.IconEmoji = iconEmoji?.Trim();
        category.SortOrder = sortOrder;
        category.IsActive = isActive;
        category.ShowOnHome = showOnHome;

        // An image failure does not stop the save. The error is kept here and reported after the
        // other fields have been stored.
        string? imageError = null;
        if (image != null)
        {
            // An uploaded file takes priority over the remove checkbox; removeImage is looked at
            // only when no file was sent.
            var (imgOk, imgPath, imgError) = await _files.SaveImageAsync(image, "categories", ct);
            if (imgOk)
            {
                category.ImageUrl = imgPath;
            }
            else
            {
                // When the storage service gives no error text, a generic message is used.
                imageError = imgError ?? "بارگذاری تصویر ناموفق بود.";
            }
        }
        else if (removeImage)
        {
            category.ImageUrl = null;
        }

        // Everything is saved in one call, and the cache is cleared only after it succeeds.
        await _db.SaveChangesAsync(ct);
        await _catalogCache.InvalidateAsync(ct);
        // A partial success is reported as an error that names the image problem, even though the
        // category itself was saved.
        if (imageError != null)
        {
            Error("دسته‌بندی ذخیره شد، اما تصویر تغییر نکرد: " + imageError);
        }
        else
        {
            Success("دسته‌بندی ذخیره شد.");
        }

        return RedirectToAction(nameof(Categories));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteCategory(int id, CancellationToken ct)
    {
        // Deletion is refused while any category has this one as its parent.
        var hasChildren = await _db.Categories.AnyAsync(c => c.ParentId == id, ct);
        if (hasChildren)
        {
            Error("ابتدا زیردسته‌ها را حذف یا جابه‌جا کنید.");
            return RedirectToAction(nameof(Categories));
        }

        // Nor while products or catalog items still use it, whose foreign keys refuse the delete.
        if (await _db.Products.AnyAsync(p => p.CategoryId == id, ct)
            || await _db.CatalogProducts.AnyAsync(p => p.CategoryId == id, ct))
        {
            Error("ابتدا محصولات این دسته را به دستهٔ دیگری ببرید.");
            return RedirectToAction(nameof(Categories));
        }

        // ExecuteDeleteAsync deletes directly in the database without loading the row. An id that
        // matches nothing deletes nothing, and success is still reported.
        await _db.Categories.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
        await _catalogCache.InvalidateAsync(ct);
        Success("دسته‌بندی حذف شد.");
        return RedirectToAction(nameof(Categories));
    }

    /// <summary>
    /// اسلاگ یکتای دسته را می‌سازد؛ در صورت تکرار، پسوند عددی افزوده می‌شود.
    /// </summary>
    private async Task<string> EnsureCategorySlugAsync(string? source, int currentId, CancellationToken ct)
    {
        // The base slug is tried first, then numbered forms. For example, if shoes is taken, the
        // loop checks shoes-2, then shoes-3, and stops at the first free one, with one query per
        // try.
        var baseSlug = ProductAdminService.Slugify(source);
        var slug = baseSlug;
        var i = 2;
        while (await _db.Categories.AnyAsync(c => c.Slug == slug && c.Id != currentId, ct))
        {
            slug = $"{baseSlug}-{i}";
            i++;
        }

        return slug;
    }

    // ---------------- اسلایدر و کد فوتر ----------------

    [HttpGet]
    public async Task<IActionResult> Sliders(CancellationToken ct)
    {
        // Sliders are listed by SortOrder only, read without tracking.
        var items = await _db.Sliders.AsNoTracking().OrderBy(s => s.SortOrder).ToListAsync(ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveSlider(int id, string? title, string? subtitle, string? linkUrl,
        string? imageUrl, int sortOrder, bool isActive, IFormFile? image, CancellationToken ct)
    {
        // An id of 0 or less builds a new slider; a positive id that is not found gives 404.
        var slider = id > 0 ? await _db.Sliders.FirstOrDefaultAsync(s => s.Id == id, ct) : new Slider();
        if (slider == null)
        {
            return NotFound();
        }

        // When id is 0, the new slider is added to the context so the save below inserts it.
        if (id == 0)
        {
            _db.Sliders.Add(slider);
        }

        // Text fields are trimmed, and null stays null.
        slider.Title = title?.Trim();
        slider.Subtitle = subtitle?.Trim();
        slider.LinkUrl = linkUrl?.Trim();
        slider.SortOrder = sortOrder;
        slider.IsActive = isActive;

        // Image sources are tried in order: an uploaded file, then a typed imageUrl, and otherwise
        // the slider keeps its current image.
        if (image != null)
        {
            var (imgOk, imgPath, imgError) = await _files.SaveImageAsync(image, "sliders", ct);
            // On upload failure the action returns before SaveChangesAsync, so the edits above are
            // not saved by this request.
            if (!imgOk)
            {
                Error(imgError!);
                return RedirectToAction(nameof(Sliders));
            }

            slider.ImageUrl = imgPath;
        }
        else if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            slider.ImageUrl = imageUrl.Trim();
        }

        // An image is required after those choices. For example, a new slider with no file and a
        // blank imageUrl is refused and nothing is saved.
        if (string.IsNullOrWhiteSpace(slider.ImageUrl))
        {
            Error("تصویر اسلاید الزامی است.");
            return RedirectToAction(nameof(Sliders));
        }

        // The save runs first, then the cache is cleared so the storefront shows the change.
        await _db.SaveChangesAsync(ct);
        await _catalogCache.InvalidateAsync(ct);
        Success("اسلاید ذخیره شد.");
        return RedirectToAction(nameof(Sliders));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteSlider(int id, CancellationToken ct)
    {
        // The row is deleted in the database by id; a missing id deletes nothing.
        await _db.Sliders.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
        await _catalogCache.InvalidateAsync(ct);
        return RedirectToAction(nameof(Sliders));
    }

    [HttpGet]
    public async Task<IActionResult> FooterCodes(CancellationToken ct)
    {
        // All footer widgets come from the service, without any filter applied here.
        var items = await _footerWidgets.GetAllAsync(ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveFooterCode(int id, string? title, string? htmlCode, int sortOrder, bool isActive, CancellationToken ct)
    {
        // Creating, updating and validating footer code all happen inside the service, which
        // returns the refusal message.
        var (ok, message) = await _footerWidgets.SaveAsync(id, title, htmlCode, sortOrder, isActive, ct);
        if (ok)
        {
            Success("کد فوتر ذخیره شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(FooterCodes));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteFooterCode(int id, CancellationToken ct)
    {
        // The service call returns nothing here, so the success message follows whenever it
        // completes without throwing.
        await _footerWidgets.DeleteAsync(id, ct);
        Success("کد فوتر حذف شد.");
        return RedirectToAction(nameof(FooterCodes));
    }

    // ---------------- صفحات متنی ----------------

    /// <summary>
    /// مدیریت صفحات متنی سایت.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Pages(CancellationToken ct)
    {
        // The page list comes from the content page service.
        var items = await _contentPages.GetAllAsync(ct);
        return View(items);
    }

    [HttpGet]
    public async Task<IActionResult> EditPage(int id, CancellationToken ct)
    {
        // An id of 0 opens a blank form with default values: sort order 10, published, and shown
        // in the footer.
        if (id == 0)
        {
            return View(new ContentPageFormModel { SortOrder = 10, IsPublished = true, ShowInFooter = true });
        }

        var page = await _contentPages.FindAsync(id, ct);
        // An existing page is copied into the form model; an unknown id gives 404.
        return page == null ? NotFound() : View(ContentPageFormModel.From(page));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditPage(ContentPageFormModel form, CancellationToken ct)
    {
        // The service returns the saved page's id, which is used for the redirect, so a newly
        // created page opens in its own edit URL.
        var (ok, message, targetId) = await _contentPages.SaveAsync(form, ct);
        if (!ok)
        {
            Error(message);
            // On failure the form is shown again. IsSystem is taken from the stored page instead
            // of the post, and a system page also keeps its stored slug. original! cannot be null
            // there, because IsSystem is true only when original was found.
            var original = form.Id > 0 ? await _contentPages.FindAsync(form.Id, ct) : null;
            form.IsSystem = original?.IsSystem ?? false;
            if (form.IsSystem)
            {
                form.Slug = original!.Slug;
            }

            return View(form);
        }

        Success("صفحه ذخیره شد.");
        return RedirectToAction(nameof(EditPage), new { id = targetId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeletePage(int id, CancellationToken ct)
    {
        // The service decides whether the page can be deleted and supplies the reason when it
        // cannot.
        var (ok, message) = await _contentPages.DeleteAsync(id, ct);
        if (ok)
        {
            Success("صفحه حذف شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(Pages));
    }

    // ---------------- پیام‌های تماس با ما ----------------

    [HttpGet]
    public async Task<IActionResult> Messages(bool unread = false, int page = 1, CancellationToken ct = default)
    {
        // With unread set, only unread messages are requested; page goes to the service unchanged.
        var vm = await _contactMessages.GetForAdminAsync(unread, page, ct);
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetMessageRead(long id, bool isRead, string? returnUrl, CancellationToken ct)
    {
        // Marks the message read or unread and returns without a status message.
        await _contactMessages.SetReadAsync(id, isRead, ct);
        return RedirectBack(returnUrl, nameof(Messages));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteMessage(long id, string? returnUrl, CancellationToken ct)
    {
        // The message is deleted through the service and success is reported without checking the
        // result.
        await _contactMessages.DeleteAsync(id, ct);
        Success("پیام حذف شد.");
        return RedirectBack(returnUrl, nameof(Messages));
    }

    // ---------------- کد تخفیف ----------------

    [HttpGet]
    public async Task<IActionResult> Coupons(CancellationToken ct)
    {
        // Coupons are listed newest first by Id.
        var items = await _db.Coupons.AsNoTracking().OrderByDescending(c => c.Id).ToListAsync(ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveCoupon(Coupon input, DateTime? startLocal, DateTime? expiresLocal, CancellationToken ct)
    {
        // A blank code is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(input.Code))
        {
            Error("کد تخفیف را وارد کنید.");
            return RedirectToAction(nameof(Coupons));
        }

        // Codes are trimmed and upper-cased before the duplicate check and the save, so " summer10
        // " and "SUMMER10" count as the same code. The duplicate check skips only the coupon being
        // edited.
        var code = input.Code.Trim().ToUpperInvariant();
        // A positive Id loads the stored coupon and a missing one gives 404. Otherwise a new
        // coupon with Id 0 is built.
        var coupon = input.Id > 0 ? await _db.Coupons.FirstOrDefaultAsync(c => c.Id == input.Id, ct) : new Coupon();
        if (coupon == null)
        {
            return NotFound();
        }

        // For a new coupon, Id is 0, so every stored coupon counts in the duplicate check.
        var dup = await _db.Coupons.AnyAsync(c => c.Code == code && c.Id != coupon.Id, ct);
        if (dup)
        {
            Error("این کد قبلاً ثبت شده است.");
            return RedirectToAction(nameof(Coupons));
        }

        // A new coupon is added only after the duplicate check passes, so a refused code leaves
        // nothing pending in the context.
        if (coupon.Id == 0)
        {
            _db.Coupons.Add(coupon);
        }

        coupon.Code = code;
        coupon.Title = input.Title?.Trim();
        // Percent is forced into 0–100; for example, 150 is stored as 100 and -5 as 0.
        coupon.Percent = Math.Clamp(input.Percent, 0, 100);
        // Negative amounts become 0 for the cap, the fixed discount and the order minimum.
        coupon.MaxDiscount = Math.Max(0, input.MaxDiscount);
        coupon.FixedAmount = Math.Max(0, input.FixedAmount);
        coupon.MinOrderAmount = Math.Max(0, input.MinOrderAmount);
        // تاریخ‌های فرم به وقت محلی وارد می‌شوند و به UTC تبدیل می‌شوند.
        coupon.StartUtc = LocalDateTimeHelper.ToUtc(startLocal);
        coupon.ExpiresUtc = LocalDateTimeHelper.ToUtc(expiresLocal);
        // Negative usage limits are stored as 0; no other range is applied here.
        coupon.UsageLimit = Math.Max(0, input.UsageLimit);
        coupon.PerUserLimit = Math.Max(0, input.PerUserLimit);
        coupon.IsActive = input.IsActive;

        await _db.SaveChangesAsync(ct);
        Success("کد تخفیف ذخیره شد.");
        return RedirectToAction(nameof(Coupons));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteCoupon(int id, CancellationToken ct)
    {
        // Deletes by id in the database; a missing id changes nothing.
        await _db.Coupons.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
        return RedirectToAction(nameof(Coupons));
    }

    // ---------------- بازهٔ زمانی ارسال ----------------

    [HttpGet]
    public async Task<IActionResult> DeliveryWindows(CancellationToken ct)
    {
        // Windows are listed by SortOrder.
        var items = await _db.DeliveryWindows.AsNoTracking().OrderBy(w => w.SortOrder).ToListAsync(ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveDeliveryWindow(DeliveryWindow input, CancellationToken ct)
    {
        // A positive Id loads the stored window, and a missing one gives 404. Otherwise a new
        // window is built and added below.
        var window = input.Id > 0
            ? await _db.DeliveryWindows.FirstOrDefaultAsync(w => w.Id == input.Id, ct)
            : new DeliveryWindow();
        if (window == null)
        {
            return NotFound();
        }

        if (window.Id == 0)
        {
            _db.DeliveryWindows.Add(window);
        }

        // A null title is stored as an empty string.
        window.Title = input.Title?.Trim() ?? string.Empty;
        // Both hours are clamped to 0–23 on their own. For example, 25 becomes 23 and -1 becomes
        // 0; the end hour is not compared with the start hour.
        window.StartHour = Math.Clamp(input.StartHour, 0, 23);
        window.EndHour = Math.Clamp(input.EndHour, 0, 23);
        // A negative extra cost is stored as 0.
        window.ExtraCost = Math.Max(0, input.ExtraCost);
        window.IsActive = input.IsActive;
        window.SortOrder = input.SortOrder;

        await _db.SaveChangesAsync(ct);
        Success("بازهٔ ارسال ذخیره شد.");
        return RedirectToAction(nameof(DeliveryWindows));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteDeliveryWindow(int id, CancellationToken ct)
    {
        await _db.DeliveryWindows.Where(w => w.Id == id).ExecuteDeleteAsync(ct);
        return RedirectToAction(nameof(DeliveryWindows));
    }

    // ---------------- فروشندگان ----------------

    [HttpGet]
    public async Task<IActionResult> Sellers(SellerStatus? status, CancellationToken ct)
    {
        // The chosen status filter is echoed to the view through ViewBag; null lists every seller.
        ViewBag.Status = status;
        var items = await _sellers.GetAllAsync(status, ct);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ReviewSeller(int id, SellerStatus status, string? reason, CancellationToken ct)
    {
        // The cache is cleared only when the service accepts the review of the seller.
        var (ok, message) = await _sellers.ReviewAsync(id, status, reason, ct);
        if (ok)
        {
            await _catalogCache.InvalidateAsync(ct);
            Success("وضعیت فروشنده به‌روزرسانی شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(Sellers));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetSellerCommission(int id, decimal? commissionPercent, CancellationToken ct)
    {
        // The commission is written straight to the database with ExecuteUpdateAsync. A blank
        // field binds to null, which is stored as null.
        await _db.Sellers.Where(s => s.Id == id).ExecuteUpdateAsync(s => s
            .SetProperty(x => x.CommissionPercent, commissionPercent), ct);
        Success("کمیسیون فروشنده ذخیره شد.");
        return RedirectToAction(nameof(Sellers));
    }

    // ---------------- گزارش درآمد و تسویهٔ فروشندگان ----------------

    /// <summary>
    /// گزارش درآمد و تسویهٔ یک فروشنده برای مدیر: خلاصهٔ حساب، سفارش‌های فروشنده در بازهٔ تاریخ
    /// و درخواست‌های تسویهٔ همین فروشنده.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> SellerFinance(int id, DateTime? from, DateTime? to, int page = 1, CancellationToken ct = default)
    {
        // The optional local from and to days are turned into a UTC range once. That range is used
        // for both the summary and the order list.
        var (fromUtc, toUtc) = SellerFinanceService.DayRangeToUtc(from, to);
        var summary = await _finance.GetSellerIncomeAsync(id, fromUtc, toUtc, ct);
        // The summary is fetched first; a null result gives 404 before the other queries run.
        if (summary == null)
        {
            return NotFound();
        }

        // Orders are paged at 50 per page, and settlements are loaded as the first 200 without a
        // status filter.
        var (orderRows, orderTotal) = await _finance.GetOrdersAsync(id, fromUtc, toUtc, page, 50, ct);
        var (settlements, _, _) = await _finance.SearchSettlementsAsync(id, null, 1, 200, ct);

        // The page shown is at least 1, and only the date part of from and to goes back to the
        // view.
        return View(new SellerFinanceViewModel
        {
            Summary = summary,
            Orders = orderRows,
            OrderPage = Math.Max(1, page),
            OrderPageSize = 50,
            OrderTotalCount = orderTotal,
            Settlements = settlements,
            From = from?.Date,
            To = to?.Date,
            IsAdminView = true,
        });
    }

    [HttpGet]
    public async Task<IActionResult> SellerIncome(DateTime? from, DateTime? to, bool all = false, CancellationToken ct = default)
    {
        // Income rows for every seller are fetched for the same UTC range conversion used in
        // SellerFinance.
        var (fromUtc, toUtc) = SellerFinanceService.DayRangeToUtc(from, to);
        var rows = await _finance.GetIncomeAsync(fromUtc, toUtc, ct: ct);

        // Unless all is set, only rows marked HasActivity are shown, so sellers with nothing in
        // the range are hidden.
        return View(new SellerIncomeReport { From = from?.Date, To = to?.Date, Rows = all ? rows : rows.Where(r => r.HasActivity).ToList(), ShowAll = all });
    }

    /// <summary>
    /// صف تسویه‌های فروشندگان برای مدیر. پیش‌فرض همهٔ فروشندگان است؛ با فیلتر، یک فروشندهٔ خاص.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Settlements(SettlementStatus? status = SettlementStatus.Requested, int? sellerId = null,
        bool all = false, int page = 1, CancellationToken ct = default)
    {
        // By default only Requested settlements are listed; all=true clears the status, so every
        // status is shown.
        if (all)
        {
            status = null;
        }

        // The service returns the page of rows together with the total count and total amount
        // across all matching settlements.
        var (rows, totalCount, totalAmount) = await _finance.SearchSettlementsAsync(sellerId, status, page, 50, ct);
        // The shop name is looked up only when a seller filter is given, and an unknown id leaves
        // it null.
        var vm = new SettlementListViewModel
        {
            Settlements = rows,
            Status = status,
            SellerId = sellerId,
            SellerName = sellerId.HasValue
                ? await _db.Sellers.AsNoTracking().Where(s => s.Id == sellerId).Select(s => s.ShopName).FirstOrDefaultAsync(ct)
                : null,
            Page = Math.Max(1, page),
            PageSize = 50,
            TotalCount = totalCount,
            TotalAmount = totalAmount,
        };
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RequestSettlement(int sellerId, decimal amount, string? note, string? returnUrl, CancellationToken ct)
    {
        // A null item means the request was refused. The admin's id is recorded, and byAdmin marks
        // the request as made from the admin panel.
        var (item, message) = await _finance.RequestAsync(sellerId, amount, note, CurrentUserId!.Value, byAdmin: true, ct);
        if (item != null)
        {
            Success($"درخواست تسویهٔ {amount:N0} تومانی ثبت شد و از موجودی قابل تسویه کسر شد.");
        }
        else
        {
            Error(message);
        }

        // Without a local returnUrl, the action goes back to this seller's finance page with the
        // seller id as a route value.
        return BackTo(returnUrl, nameof(SellerFinance), new { id = sellerId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SettleSettlement(long id, string? bankTrackingCode, DateTime? settledDate, string? note, string? returnUrl, CancellationToken ct)
    {
        // The bank tracking code, settlement date and note are passed unchanged to the service,
        // which decides whether the settlement can be closed.
        var (ok, message) = await _finance.SettleAsync(id, bankTrackingCode, settledDate, note, CurrentUserId!.Value, ct);
        if (ok)
        {
            Success("تسویه ثبت شد و به فروشنده اطلاع داده شد.");
        }
        else
        {
            Error(message);
        }

        return BackTo(returnUrl, nameof(Settlements));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RejectSettlement(long id, string? reason, string? returnUrl, CancellationToken ct)
    {
        // Rejection is delegated to the service with the reason and the acting admin's id.
        var (ok, message) = await _finance.RejectAsync(id, reason, CurrentUserId!.Value, ct);
        if (ok)
        {
            Success("درخواست رد شد و مبلغ به موجودی قابل تسویهٔ فروشنده برگشت.");
        }
        else
        {
            Error(message);
        }

        return BackTo(returnUrl, nameof(Settlements));
    }

    /// <summary>
    /// Works like RedirectBack but can carry route values. For example, a fallback of SellerFinance
    /// with id 5 leads to that seller's page.
    /// </summary>
    private IActionResult BackTo(string? returnUrl, string action, object? routeValues = null)
    {
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl!) : RedirectToAction(action, routeValues);
    }

    // ---------------- کالای مرجع ----------------

    /// <summary>
    /// فهرست صفحه‌بندی‌شدهٔ کالاهای مرجع کاتالوگ با جستجو و فیلتر دسته.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Catalog(string? q, int? categoryId, int page = 1, CancellationToken ct = default)
    {
        // A page below 1 is raised to 1 before the search.
        if (page < 1)
        {
            page = 1;
        }

        // Only active catalog items are listed, 24 per page. Listing counts are fetched only for
        // the ids on this page.
        var (items, total) = await _catalog.SearchAsync(q, categoryId, onlyActive: true, page, 24, ct);
        var vm = new CatalogListViewModel
        {
            Items = items,
            ListingCounts = await _catalog.CountListingsAsync(items.Select(c => c.Id), ct),
        };
        // Categories for the filter come from the whole table, ordered by name.
        vm.Categories = await _db.Categories.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
        vm.Query = q;
        vm.CategoryId = categoryId;
        vm.Page = page;
        vm.PageSize = 24;
        vm.TotalCount = total;
        return View(vm);
    }

    [HttpGet]
    public async Task<IActionResult> EditCatalogProduct(int id, CancellationToken ct)
    {
        // An id of 0 opens an empty item for creating; a positive id that is not found gives 404.
        var item = id > 0
            ? await _catalog.FindReadOnlyAsync(id, ct)
            : new CatalogProduct();
        if (item == null)
        {
            return NotFound();
        }

        ViewBag.Categories = await _db.Categories.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
        // The number of seller products linked to this catalog item is counted directly; a new
        // item shows 0.
        ViewBag.ListingCount = id > 0 ? await _db.Products.CountAsync(p => p.CatalogProductId == id, ct) : 0;
        return View(item);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(64L * 1024 * 1024)]
    public async Task<IActionResult> EditCatalogProduct(CatalogProductFormModel form, List<IFormFile>? images, CancellationToken ct)
    {
        // The form and its uploaded images are turned into service input with help from the file
        // storage service, before the catalog service validates and saves it.
        var input = await form.ToInputAsync(_files, images, ct);
        var (saved, message) = await _catalog.SaveAsync(input, ct);
        // On failure the admin goes back to the edit page with the posted id. For a new item that
        // id is 0, so the form opens empty again.
        if (saved == null)
        {
            Error(message);
            return RedirectToAction(nameof(EditCatalogProduct), new { id = form.Id });
        }

        // The cache is cleared only after a successful save.
        await _catalogCache.InvalidateAsync(ct);
        Success("کالای مرجع ذخیره شد.");
        return RedirectToAction(nameof(Catalog));
    }

    /// <summary>فعال/غیرفعال‌کردن کالای مرجع بدون حذف آن.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetCatalogActive(int id, bool isActive, string? returnUrl, CancellationToken ct)
    {
        // Switching the active flag is delegated to the catalog service, and its message is shown
        // if it refuses.
        var (ok, message) = await _catalog.SetActiveAsync(id, isActive, ct);
        if (ok)
        {
            Success(isActive ? "کالای مرجع فعال شد." : "کالای مرجع غیرفعال شد و دیگر در فهرست فروشندگان نمی‌آید.");
        }
        else
        {
            Error(message);
        }

        return RedirectBack(returnUrl, nameof(Catalog));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteCatalogProduct(int id, CancellationToken ct)
    {
        // The catalog service decides whether the item can be deleted and returns the reason when
        // it cannot.
        var (ok, message) = await _catalog.DeleteAsync(id, ct);
        if (ok)
        {
            Success("کالای مرجع حذف شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(Catalog));
    }

    // ---------------- محصولات ----------------

    /// <summary>صفحه‌بندی در پایگاه داده: همهٔ محصولات فروشندگان با Skip/Take، نه بارگذاری کل آن‌ها در حافظه.</summary>
    [HttpGet]
    public async Task<IActionResult> Products(string? q, int page = 1, CancellationToken ct = default)
    {
        // A page below 1 is raised to 1, so Skip below never gets a negative count.
        if (page < 1)
        {
            page = 1;
        }

        const int pageSize = 24;
        // Category, seller and images are loaded with each product for the list, without tracking.
        var query = _db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Seller).Include(p => p.Images).AsQueryable();
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Matches the text in the title or the SKU. Products with no SKU are matched by title
            // only.
            query = query.Where(p => p.Title.Contains(q) || (p.Sku != null && p.Sku.Contains(q)));
        }

        // The total is counted on the filtered query before paging, so it covers every match.
        var total = await query.CountAsync(ct);
        var vm = new AdminProductListViewModel();
        // Newest first by Id. For example, page 3 skips 48 products and takes the next 24.
        vm.Products = await query.OrderByDescending(p => p.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        vm.Query = q;
        vm.Page = page;
        vm.PageSize = pageSize;
        vm.TotalCount = total;
        // The number of products with no catalog item is fetched for the view.
        vm.UnlinkedCount = await _catalog.CountUnlinkedAsync(ct);
        return View(vm);
    }

    /// <summary>به‌روزرسانی سریع موجودی و فعال/غیرفعال بدون ورود به صفحهٔ ویرایش.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetProductInline(int id, int stock, bool isActive, string? returnUrl, CancellationToken ct)
    {
        // A negative stock is stored as 0.
        if (stock < 0)
        {
            stock = 0;
        }

        // All three columns are updated in one database statement. The return value is the number
        // of rows changed, so 0 means no product has this id.
        var updated = await _db.Products.Where(p => p.Id == id)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(p => p.Stock, stock)
                .SetProperty(p => p.IsActive, isActive)
                .SetProperty(p => p.UpdatedUtc, DateTime.UtcNow), ct);

        // The cache is cleared only when a row actually changed.
        if (updated > 0)
        {
            await _catalogCache.InvalidateAsync(ct);
        }

        // A request sent with the XMLHttpRequest header gets JSON (200 with the stored values, or
        // 404), and a normal form post gets a message and a redirect.
        var isAjax = Request.Headers.XRequestedWith == "XMLHttpRequest";
        if (isAjax)
        {
            return updated > 0
                ? Ok(new { ok = true, stock, isActive })
                : NotFound(new { ok = false, message = "محصول پیدا نشد." });
        }

        if (updated > 0)
        {
            Success("محصول به‌روزرسانی شد.");
        }
        else
        {
            Error("محصول پیدا نشد.");
        }

        // Goes back to a local returnUrl, else to the product list.
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl!) : RedirectToAction(nameof(Products));
    }

    /// <summary>افزودن محصول به کاتالوگ مشترک تا در فهرست فروشندگان دیگر هم دیده شود.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PromoteToCatalog(int id, string? returnUrl, CancellationToken ct)
    {
        // A null result means the product could not be promoted, and the message gives the reason.
        var (promoted, message) = await _catalog.PromoteToCatalogAsync(id, ct);
        if (promoted == null)
        {
            Error(message);
            return RedirectBack(returnUrl, nameof(Products));
        }

        await _catalogCache.InvalidateAsync(ct);
        Success($"«{promoted.Title}» به کاتالوگ اضافه شد و حالا در فهرست فروشندگان دیده می‌شود.");
        return RedirectBack(returnUrl, nameof(Products));
    }

    /// <summary>همهٔ محصولات بدون کالای مرجع را یک‌جا به کاتالوگ مشترک منتقل می‌کند.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PromoteAllToCatalog(string? returnUrl, CancellationToken ct)
    {
        // The service returns how many products it promoted and how many failed.
        var (promoted, failed) = await _catalog.PromoteAllToCatalogAsync(ct);
        // Both messages can appear together. For example, 3 promoted and 1 failed show success and
        // an error. 0 and 0 shows that everything is already linked, and 0 promoted with 2 failed
        // shows only the error.
        if (promoted > 0)
        {
            await _catalogCache.InvalidateAsync(ct);
            Success($"{promoted} محصول به کاتالوگ منتقل شد و در فهرست فروشندگان قرار گرفت.");
        }

        if (failed > 0)
        {
            Error($"{failed} محصول منتقل نشد؛ آن‌ها را تک‌تک بررسی کنید.");
        }
        else if (promoted == 0)
        {
            Success("همهٔ محصولات از قبل کالای مرجع دارند.");
        }

        return RedirectBack(returnUrl, nameof(Products));
    }

    [HttpGet]
    public async Task<IActionResult> EditProduct(int id, int catalogId, CancellationToken ct)
    {
        // An existing product is loaded with images, specs and variants for editing; an id of 0
        // builds a new product.
        var product = id > 0
            ? await _db.Products.Include(p => p.Images).Include(p => p.Specs).Include(p => p.Variants).FirstOrDefaultAsync(p => p.Id == id, ct)
            : new Product();
        if (product == null)
        {
            return NotFound();
        }

        // An existing product uses its own catalog link, or 0 if it has none, and ignores the
        // catalogId in the query. A new product uses the query's catalogId. For example, id=0 with
        // catalogId=12 starts from catalog item 12.
        var catalogIdForForm = product.Id > 0 ? product.CatalogProductId ?? 0 : catalogId;
        if (catalogIdForForm > 0)
        {
            var catalog = await _catalog.FindReadOnlyAsync(catalogIdForForm, ct);
            // A catalog id that no longer resolves sends the admin back to the catalog list.
            if (catalog == null)
            {
                Error("کالای انتخاب‌شده در کاتالوگ پیدا نشد.");
                return RedirectToAction(nameof(Catalog));
            }

            // Catalog fields and price defaults are copied only into a new product, so an existing
            // product's saved values are never overwritten on display.
            if (product.Id == 0)
            {
                CatalogAdminService.CopyCatalogFields(product, catalog);
                CatalogAdminService.ApplyPriceDefaults(product, catalog);
            }

            ViewBag.Catalog = catalog;
        }

        ViewBag.Categories = await _db.Categories.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
        // Only approved sellers are offered as owners, ordered by shop name.
        ViewBag.Sellers = await _db.Sellers.AsNoTracking().Where(s => s.Status == SellerStatus.Approved).OrderBy(s => s.ShopName).ToListAsync(ct);
        return View(product);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(64L * 1024 * 1024)]
    public async Task<IActionResult> EditProduct(ProductFormModel form, List<IFormFile>? images, CancellationToken ct)
    {
        var input = await form.ToInputAsync(_files, images, ct);
        // The seller comes from the form, and the product service validates and saves it.
        var (product, message) = await _products.SaveAsync(input, form.SellerId, true, ct);
        if (product == null)
        {
            Error(message);
            // On failure, the catalogId is carried back only for a new product, so the retry
            // starts from the same catalog item.
            return RedirectToAction(nameof(EditProduct), new { id = form.Id, catalogId = form.Id == 0 ? form.CatalogProductId ?? 0 : 0 });
        }

        // اگر افزودن به کاتالوگ خواسته شده و محصول هنوز کالای مرجع ندارد، به کاتالوگ منتقل می‌شود.
        if (form.AddToCatalog && !product.CatalogProductId.HasValue)
        {
            // Promotion runs only when it was asked for and the saved product has no catalog item
            // yet.
            var (promoted, promoteMessage) = await _catalog.PromoteToCatalogAsync(product.Id, ct);
            if (promoted == null)
            {
                // The product is already saved at this point; only the promotion failed, and both
                // facts are reported.
                Error("محصول ذخیره شد ولی به کاتالوگ اضافه نشد: " + promoteMessage);
                return RedirectToAction(nameof(Products));
            }

            await _catalogCache.InvalidateAsync(ct);
            Success("محصول ذخیره شد و به کاتالوگ اضافه شد؛ حالا فروشنده‌های دیگر هم می‌توانند آن را بفروشند.");
            return RedirectToAction(nameof(Products));
        }

        Success("محصول ذخیره شد.");
        return RedirectToAction(nameof(Products));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteProduct(int id, CancellationToken ct)
    {
        // The outcome is not checked, so success is reported whenever the call completes without
        // throwing.
        await _products.DeleteAsync(id, null, true, ct);
        Success("محصول حذف شد.");
        return RedirectToAction(nameof(Products));
    }

    // ---------------- برون‌بری و درون‌بری اکسل ----------------

    /// <summary>دریافت فایل اکسل شامل همهٔ محصولات.</summary>
    public async Task<IActionResult> ExportProducts(CancellationToken ct)
    {
        // The file name uses the server's local date in yyyyMMdd form, and the bytes are sent with
        // the xlsx content type.
        var bytes = await _excel.ExportAsync(ct: ct);
        return File(bytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"products-{DateTime.Now:yyyyMMdd}.xlsx");
    }

    /// <summary>دریافت فایل اکسل نمونه.</summary>
    public IActionResult SampleProducts()
    {
        // The sample workbook is built on each request and sent with a fixed file name.
        return File(_excel.BuildSampleFile(),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "products-sample.xlsx");
    }

    /// <summary>درون‌ریزی محصولات از فایل اکسل.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(32L * 1024 * 1024)]
    public async Task<IActionResult> ImportProducts(IFormFile? file, CancellationToken ct)
    {
        // A missing or empty upload is refused before anything is read.
        if (file == null || file.Length == 0)
        {
            Error("فایل اکسل را انتخاب کنید.");
            return RedirectToAction(nameof(Products));
        }

        await using var stream = file.OpenReadStream();
        // The stream is read by the importer and disposed when the action returns.
        var result = await _excel.ImportAsync(stream, null, true, ct);

        // The success text gives the created, updated and variant counts. All warnings are
        // appended, separated by bullets.
        var message = $"{result.Created} محصول جدید، {result.Updated} محصول به‌روزرسانی و {result.VariantsWritten} تنوع ثبت شد.";
        if (result.Warnings.Count > 0)
        {
            message += " — " + string.Join(" • ", result.Warnings);
        }

        // The counts are shown even when some rows failed. If there were errors, only the first 10
        // are listed.
        Success(message);

        if (result.HasErrors)
        {
            Error(string.Join(" • ", result.Errors.Take(10)));
        }

        return RedirectToAction(nameof(Products));
    }

    // ---------------- سفارش‌ها ----------------

    [HttpGet]
    public async Task<IActionResult> Orders(OrderStatus? status, int page = 1, CancellationToken ct = default)
    {
        // The status and page are echoed to the view; a null status lists every order.
        ViewBag.Status = status;
        ViewBag.Page = page;
        // Seller orders are loaded with each order for the list.
        var query = _db.Orders.AsNoTracking().Include(o => o.SellerOrders).AsQueryable();
        if (status.HasValue)
        {
            query = query.Where(o => o.Status == status.Value);
        }

        // The total is counted on the filtered query before paging.
        ViewBag.Total = await query.CountAsync(ct);
        // Pages are 50 orders, newest first by Id. For example, page 2 skips 50 and takes 50.
        var items = await query.OrderByDescending(o => o.Id).Skip((page - 1) * 50).Take(50).ToListAsync(ct);
        return View(items);
    }

    [HttpGet]
    public async Task<IActionResult> OrderDetails(long id, CancellationToken ct)
    {
        // The user and each seller order with its items are loaded for display, without tracking.
        var order = await _db.Orders.AsNoTracking().Include(o => o.User)
            .Include(o => o.SellerOrders).ThenInclude(s => s.Items).FirstOrDefaultAsync(o => o.Id == id, ct);
        return order == null ? NotFound() : View(order);
    }

    [HttpGet]
    public async Task<IActionResult> OrderInvoice(long id, bool download = false, CancellationToken ct = default)
    {
        // The same graph is loaded as for OrderDetails, and an order for which HasInvoice is false
        // gives 404.
        var order = await _db.Orders.AsNoTracking().Include(o => o.User)
            .Include(o => o.SellerOrders).ThenInclude(s => s.Items).FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order == null || !InvoiceService.HasInvoice(order))
        {
            return NotFound();
        }

        // The invoice is built with the site's base URL and two links: one back to the order
        // details and one to the download form of this invoice.
        var invoice = await _invoices.BuildAsync(order, download, RequestBaseUrl,
            Url.Action(nameof(OrderDetails), new { id })!, Url.Action(nameof(OrderInvoice), new { id, download = true })!, ct);
        // Rendering is left to the base class's InvoiceView.
        return InvoiceView(invoice);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelOrder(long id, string? returnUrl, CancellationToken ct)
    {
        // The order service decides whether the order can be cancelled by an admin.
        var (ok, message) = await _orders.CancelByAdminAsync(id, ct);
        if (ok)
        {
            Success("سفارش لغو شد.");
        }
        else
        {
            Error(message);
        }

        // With no local returnUrl, the admin returns to this order's details page.
        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl!) : RedirectToAction(nameof(OrderDetails), new { id });
    }

    /// <summary>
    /// بازبینی پرداخت‌های ثبت‌شده در درگاه با جستجو و فیلتر وضعیت و درگاه.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Payments(string? q, PaymentLogStatusFilter status = PaymentLogStatusFilter.All,
        PaymentGateway? gateway = null, int page = 1, CancellationToken ct = default)
    {
        // Search text, status filter, gateway and page are passed straight to the payment log
        // service.
        return View(await _paymentLog.SearchAsync(q, status, gateway, page, ct));
    }

    // ---------------- مدیریت لایسنس ----------------

    [HttpGet]
    public async Task<IActionResult> License(CancellationToken ct)
    {
        // The license state for the current host and the server settings are gathered for the
        // view.
        ViewBag.State = await _license.GetStateAsync(Request.Host.Host, ct);
        ViewBag.IsLicenseServer = _license.IsLicenseServer;
        ViewBag.ServerUrl = _license.ServerUrl;
        ViewBag.PlansUrl = _license.GetPlansUrl(RequestBaseUrl);
        // The public key, issued keys and license orders are loaded only when this install is the
        // license server; otherwise the view gets null and empty lists. Plans are loaded in both
        // cases.
        ViewBag.PublicKey = _license.IsLicenseServer ? _keyFactory.PublicKeyBase64 : null;
        ViewBag.Issued = _license.IsLicenseServer ? await _licenseSales.GetIssuedAsync(ct) : new List<IssuedLicense>();
        ViewBag.LicenseOrders = _license.IsLicenseServer ? await _licenseSales.GetOrdersAsync(ct) : new List<LicenseOrder>();
        ViewBag.Plans = await _licenseSales.GetPlansAsync(ct);
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ActivateLicense(string? key, CancellationToken ct)
    {
        // A null key is passed as an empty string, together with the settings service and the
        // request host.
        var (ok, message) = await _license.ActivateAsync(_settings, key ?? string.Empty, Request.Host.Host, ct);
        if (ok)
        {
            Success("لایسنس با موفقیت فعال شد.");
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(License));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> IssueLicense(string? domain, int days, string? owner, string? phone, string? note, CancellationToken ct)
    {
        // Validation of domain, days and owner details is left to the licence sales service.
        var (ok, key, message) = await _licenseSales.IssueManuallyAsync(domain, days, owner, phone, note, ct);
        if (ok)
        {
            Success("کلید صادر شد.");
            // The new key is kept in TempData so it survives the redirect and can be shown once on
            // the License page.
            TempData["IssuedKey"] = key;
        }
        else
        {
            Error(message);
        }

        return RedirectToAction(nameof(License));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RevokeLicense(long id, CancellationToken ct)
    {
        // The revocation result is not checked before the success message.
        await _licenseSales.RevokeAsync(id, ct);
        Success("کلید باطل شد (نسخه‌های آفلاین تا زمان انقضا کار می‌کنند).");
        return RedirectToAction(nameof(License));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveLicensePlan(LicensePlan input, CancellationToken ct)
    {
        // A positive Id loads the stored plan and a missing one gives 404. Otherwise a new plan is
        // built.
        var plan = input.Id > 0 ? await _db.LicensePlans.FirstOrDefaultAsync(p => p.Id == input.Id, ct) : new LicensePlan();
        if (plan == null)
        {
            return NotFound();
        }

        // When input.Id is 0, the new plan is added to the context so the save inserts it.
        if (input.Id == 0)
        {
            _db.LicensePlans.Add(plan);
        }

        plan.Title = input.Title?.Trim() ?? string.Empty;
        // A plan lasts at least one day, so 0 or a negative value is stored as 1. A negative price
        // is stored as 0.
        plan.Days = Math.Max(1, input.Days);
        plan.PriceToman = Math.Max(0, input.PriceToman);
        plan.IsActive = input.IsActive;
        plan.SortOrder = input.SortOrder;
        await _db.SaveChangesAsync(ct);
        Success("پلن لایسنس ذخیره شد.");
        return RedirectToAction(nameof(License));
    }
}
