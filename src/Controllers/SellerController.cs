/*
 * Serves the seller panel of the shop: registering as a seller, a dashboard and finance page,
 * settlement requests, listing products taken from the catalog, shipping sub-orders and Excel
 * import and export. Each action first loads the current user's seller record, through
 * SellerService directly or through RequireApprovedAsync, and redirects to Register when there is
 * none. Simple reads run straight on ShopDbContext, while writes go to the domain services, which
 * receive the seller id so they can scope the change. Outcomes reach the next page as Success or
 * Error messages followed by a redirect, so every POST ends in a GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

[Authorize]
public class SellerController : ShopControllerBase
{
    /// <summary>
    /// The context is used only for read queries that are filtered by SellerId here; all writes go
    /// through the services below.
    /// </summary>
    private readonly ShopDbContext _db;
    private readonly SellerService _sellers;
    private readonly ProductAdminService _products;
    private readonly CatalogAdminService _catalog;
    private readonly ProductExcelService _excel;
    private readonly OrderService _orders;
    private readonly FileStorageService _files;
    private readonly SellerFinanceService _finance;
    private readonly CatalogCache _catalogCache;

    public SellerController(
        ShopDbContext db,
        SellerService sellers,
        ProductAdminService products,
        CatalogAdminService catalog,
        ProductExcelService excel,
        OrderService orders,
        FileStorageService files,
        SellerFinanceService finance,
        CatalogCache catalogCache)
    {
        _db = db;
        _sellers = sellers;
        _products = products;
        _catalog = catalog;
        _excel = excel;
        _orders = orders;
        _files = files;
        _finance = finance;
        _catalogCache = catalogCache;
    }

    public async Task<IActionResult> Index(CancellationToken ct)
    {
        // CurrentUserId is dereferenced without a check, so this relies on the class-level
        // [Authorize] to guarantee a signed-in user.
        var seller = await _sellers.GetByUserAsync(CurrentUserId!.Value, ct);
        // The dashboard needs an Approved seller; a pending or rejected applicant is sent to
        // Register, where the view gets the record and can show its status.
        if (seller is null || seller.Status != SellerStatus.Approved)
            return RedirectToAction(nameof(Register));
        var income = await _finance.GetSellerIncomeAsync(seller.Id, ct: ct);
        ViewBag.ProductCount = await _db.Products.CountAsync(p => p.SellerId == seller.Id, ct);
        // A null income falls back to zeros, so the dashboard still renders for a seller with no
        // sales yet.
        ViewBag.OrderCount = income?.OrderCount ?? 0;
        // A shipment counts as pending only when the sub-order is Paid and its parent order also
        // has PaidUtc set.
        ViewBag.PendingShipments = await _db.SellerOrders.CountAsync(
            s => s.SellerId == seller.Id && s.Status == SellerOrderStatus.Paid && s.Order.PaidUtc != null, ct);
        ViewBag.TotalSales = income?.PayoutAmount ?? 0m;
        ViewBag.RequestedAmount = income?.RequestedAmount ?? 0m;
        return View(seller);
    }

    [HttpGet]
    public async Task<IActionResult> Finance(DateTime? from, DateTime? to, int page = 1, CancellationToken ct = default)
    {
        var seller = await _sellers.GetByUserAsync(CurrentUserId!.Value, ct);
        // Unlike Index, this action only requires that a seller record exists, not that it is
        // approved.
        if (seller is null) return RedirectToAction(nameof(Register));
        // The optional from and to days are turned into a UTC range that is shared by the summary
        // query and the order query, so both cover the same window.
        var (utcFrom, utcTo) = SellerFinanceService.DayRangeToUtc(from, to);
        var income = await _finance.GetSellerIncomeAsync(seller.Id, utcFrom, utcTo, ct);
        if (income is null) return RedirectToAction(nameof(Register));
        // The raw page goes to the service with a fixed size of 50, while the view model clamps it
        // with Math.Max. For example, page=0 is shown as page 1.
        var orders = await _finance.GetOrdersAsync(seller.Id, utcFrom, utcTo, page, 50, ct);
        // Settlements are not filtered by the date range, and only their first page is shown.
        var settlements = await _finance.SearchSettlementsAsync(seller.Id, page: 1, ct: ct);
        return View(new SellerFinanceViewModel
        {
            Summary = income,
            Orders = orders.Rows,
            OrderPage = Math.Max(1, page),
            OrderPageSize = 50,
            OrderTotalCount = orders.Total,
            Settlements = settlements.Rows,
            From = from?.Date,
            To = to?.Date
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RequestSettlement(decimal amount, string? note, CancellationToken ct)
    {
        var seller = await _sellers.GetByUserAsync(CurrentUserId!.Value, ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // The service returns either a settlement or an error message, and the null check on the
        // settlement picks the message. The current user id is passed so the request records who
        // made it.
        var (settlement, error) = await _finance.RequestAsync(seller.Id, amount, note, CurrentUserId!.Value, ct: ct);
        if (settlement is not null) Success($"درخواست تسویهٔ {amount:N0} تومانی ثبت شد و پس از واریز، کد پیگیری بانکی همین‌جا نمایش داده می‌شود.");
        else Error(error!);
        return RedirectToAction(nameof(Finance));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelSettlement(long id, CancellationToken ct)
    {
        var seller = await _sellers.GetByUserAsync(CurrentUserId!.Value, ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // The seller id is passed with the settlement id so the service can tie the cancellation
        // to this seller's own request.
        var (ok, error) = await _finance.CancelAsync(id, seller.Id, CurrentUserId!.Value, ct);
        if (ok) Success("درخواست تسویه لغو شد و مبلغ به موجودی قابل تسویه برگشت.");
        else Error(error!);
        return RedirectToAction(nameof(Finance));
    }

    [HttpGet]
    public async Task<IActionResult> Register(CancellationToken ct)
    {
        // When seller sign-up is switched off, both the form and an existing applicant's status
        // page are closed, and the user goes to the home page.
        if (!await _sellers.IsEnabledAsync(ct))
        {
            Error("امکان همکاری در فروش در حال حاضر غیرفعال است.");
            return RedirectToAction("Index", "Home");
        }

        // This is null for a new applicant; otherwise the view gets the existing record, whatever
        // its status.
        ViewBag.Seller = await _sellers.GetByUserAsync(CurrentUserId!.Value, ct);
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Register(SellerApplication application, IFormFile? logo, IFormFile? license, CancellationToken ct)
    {
        // A newly uploaded file wins over the URL typed in the form. If there is no upload, the
        // submitted URL is kept as it is.
        var logoUrl = application.LogoUrl;
        if (logo is not null)
        {
            var saved = await _files.SaveImageAsync(logo, "sellers", ct);
            // An upload failure stops before ApplyAsync, so no application is saved.
            if (!saved.ok) { Error(saved.error!); return RedirectToAction(nameof(Register)); }
            logoUrl = saved.url;
        }

        var licenseUrl = application.BusinessLicenseUrl;
        if (license is not null)
        {
            var saved = await _files.SaveImageAsync(license, "sellers", ct);
            if (!saved.ok) { Error(saved.error!); return RedirectToAction(nameof(Register)); }
            licenseUrl = saved.url;
        }

        // The with expression copies the application record with only the two URL properties
        // replaced.
        var (ok, error) = await _sellers.ApplyAsync(CurrentUserId!.Value,
            application with { LogoUrl = logoUrl, BusinessLicenseUrl = licenseUrl }, ct);
        if (!ok) { Error(error!); return RedirectToAction(nameof(Register)); }
        // The catalog cache is invalidated only after a successful application, because seller
        // data may appear in cached catalog output.
        await _catalogCache.InvalidateAsync(ct);
        Success("اطلاعات فروشگاه ثبت شد و پس از بررسی ادمین فعال می‌شود.");
        return RedirectToAction(nameof(Register));
    }

    public async Task<IActionResult> Products(CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));

        // Variants and Category are loaded for the list view; the query is untracked because
        // nothing is saved.
        var products = await _db.Products.AsNoTracking().Where(p => p.SellerId == seller.Id)
            .Include(p => p.Category).Include(p => p.Variants).OrderByDescending(p => p.Id).ToListAsync(ct);
        return View(products);
    }

    /// <summary>
    /// فهرست کاتالوگ برای همکار:
    /// کالاهایی که قبلاً ثبت کرده را نهان نمی‌کند؛ آن‌ها را جدا نشان می‌دهد تا همان ویرایش شوند.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> AddProduct(string? q, int? categoryId, int page = 1, CancellationToken ct = default)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));

        // Page numbers below 1 are clamped to 1 here, before both the search and the view model
        // use them.
        if (page < 1) page = 1;
        var result = await _catalog.SearchAsync(q, categoryId, onlyActive: true, page, 24, ct);

        // کالاهای قبلاً ثبت‌شده در لیست می‌مانند با نشانِ «در فروشگاه شما هست».
        var catalogIds = result.Items.Select(c => c.Id).ToList();
        // The lookup covers only the 24 catalog items on the current page and maps each catalog id
        // to this seller's listing id. ToDictionaryAsync throws on a repeated key, so it depends
        // on the one-listing-per-catalog-item rule enforced in EditProduct.
        var myListings = await _db.Products.AsNoTracking()
            .Where(p => p.SellerId == seller.Id && p.CatalogProductId != null && catalogIds.Contains(p.CatalogProductId!.Value))
            .Select(p => new { CatalogId = p.CatalogProductId!.Value, p.Id })
            .ToDictionaryAsync(x => x.CatalogId, x => x.Id, ct);

        // The view uses this flag to decide whether free, non-catalog products may be offered.
        ViewBag.CatalogOnly = await _sellers.IsCatalogOnlyAsync(ct);
        var vm = new CatalogListViewModel
        {
            Items = result.Items,
            ListingCounts = await _catalog.CountListingsAsync(catalogIds, ct),
            MyListingIds = myListings,
            Categories = await _db.Categories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync(ct)
        };
        vm.Query = q;
        vm.CategoryId = categoryId;
        vm.Page = page;
        vm.PageSize = 24;
        vm.TotalCount = result.Total;
        return View(vm);
    }

    /// <summary>
    /// برای آگهی تازه از کاتالوگ، مشخصات و قیمت پیش‌فرض از کاتالوگ می‌آید (<see cref="CatalogAdminService"/>).
    /// اگر این فروشگاه همین کالا را قبلاً ثبت کرده باشد، به فرم افزودن نمی‌رود و همان آگهی باز می‌شود.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> EditProduct(int id, int catalogId, CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));

        // An id of 0 or less means a new listing; a positive id that is not owned by this seller
        // yields NotFound.
        var product = id > 0
            // مالکیت اینجا تضمین می‌شود.
            ? await _db.Products.Include(p => p.Images).Include(p => p.Specs).Include(p => p.Variants)
                .FirstOrDefaultAsync(p => p.Id == id && p.SellerId == seller.Id, ct)
            : new Product();
        if (product is null) return NotFound();

        // برای آگهی موجود، کالای کاتالوگ از خود آگهی خوانده می‌شود، نه از URL.
        var boundId = product.Id > 0 ? (product.CatalogProductId ?? 0) : catalogId;

        // کاتالوگِ فقط‌لاینک: آگهیِ آزاد نساز، کالا را باید از کاتالوگ انتخاب کرد.
        var lockedToCatalog = product.Id == 0 && boundId == 0 && await _sellers.IsCatalogOnlyAsync(ct);
        if (lockedToCatalog)
        {
            Error("محصول را باید از فهرست کاتالوگ انتخاب کنید.");
            return RedirectToAction(nameof(AddProduct));
        }

        if (boundId > 0)
        {
            var bound = await _catalog.FindReadOnlyAsync(boundId, ct);
            if (bound is null)
            {
                Error("کالای انتخاب‌شده در کاتالوگ پیدا نشد.");
                return RedirectToAction(nameof(AddProduct));
            }

            // ↓ این بررسی همان تضمین «یک کالای کاتالوگ ↔ یک آگهی برای هر فروشگاه» است.
            if (product.Id == 0)
            {
                // فقط کالای فعال کاتالوگ برای آگهی جدید قابل انتخاب است.
                if (!bound.IsActive)
                {
                    Error("این کالا در کاتالوگ غیرفعال است و فعلاً قابل ثبت نیست.");
                    return RedirectToAction(nameof(AddProduct));
                }

                // FirstOrDefaultAsync on an int id yields 0 when no listing exists, so the check
                // below is greater than 0.
                var existingId = await _db.Products
                    .Where(p => p.SellerId == seller.Id && p.CatalogProductId == boundId)
                    .Select(p => p.Id).FirstOrDefaultAsync(ct);
                if (existingId > 0)
                {
                    Success("برای این کالا قبلاً آگهی ثبت کرده‌اید؛ همان باز شد.");
                    // The redirect carries only the id, so the GET reloads the existing listing
                    // and its own catalog binding.
                    return RedirectToAction(nameof(EditProduct), new { id = existingId });
                }

                // فیلدهای کالا و قیمت پیش‌فرض از کاتالوگ، فقط برای همین آگهیِ تازه.
                CatalogAdminService.CopyCatalogFields(product, bound);
                // Catalog fields are copied before the price defaults are applied. Both run only
                // for an unsaved product, so edits to an existing listing are never overwritten
                // from the catalog.
                CatalogAdminService.ApplyPriceDefaults(product, bound);
            }

            ViewBag.Catalog = bound;
        }

        ViewBag.Categories = await _db.Categories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync(ct);
        return View(product);
    }

    /// <summary>
    /// The limit is 64 MiB, which is 67,108,864 bytes, for the whole multipart request including
    /// all images.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(64L * 1024 * 1024)]
    public async Task<IActionResult> EditProduct(ProductFormModel form, List<IFormFile>? images, CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // در حالت فقط‌کاتالوگ، آگهی آزاد ساخته نمی‌شود — کالا باید از کاتالوگ فرستاده شده باشد.
        if (form.Id == 0 && form.CatalogProductId is not > 0 && await _sellers.IsCatalogOnlyAsync(ct))
        {
            Error("محصول را باید از فهرست کاتالوگ انتخاب کنید.");
            return RedirectToAction(nameof(AddProduct));
        }

        // The form is converted to service input, which receives the file service and the uploaded
        // images.
        var input = await form.ToInputAsync(_files, images, ct);
        // Passing sellerId lets SaveAsync scope the save to this seller.
        var (product, error) = await _products.SaveAsync(input, sellerId: seller.Id, ct: ct);
        // On failure, a new listing returns with its catalogId so the catalog defaults reload. An
        // existing one gets catalogId 0, because the GET reads the binding from the listing
        // itself.
        if (product is null) { Error(error!); return RedirectToAction(nameof(EditProduct), new { id = form.Id, catalogId = form.Id == 0 ? form.CatalogProductId ?? 0 : 0 }); }
        Success("محصول ذخیره شد.");
        return RedirectToAction(nameof(Products));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteProduct(int id, CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // کالای همکار فقط با مالکیت خودش حذف می‌شود.
        await _products.DeleteAsync(id, sellerId: seller.Id, ct: ct);
        Success("محصول حذف شد.");
        return RedirectToAction(nameof(Products));
    }

    public async Task<IActionResult> Orders(CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));

        // Only the newest 200 sub-orders by id are loaded, together with their items and the
        // parent order.
        var orders = await _db.SellerOrders.AsNoTracking().Where(s => s.SellerId == seller.Id)
            .Include(s => s.Items).Include(s => s.Order)
            .OrderByDescending(s => s.Id).Take(200).ToListAsync(ct);
        return View(orders);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetTracking(long id, string? trackingCode, string? carrier, CancellationToken ct)
    {
        // Only the current user id and the sub-order id are passed, so the service resolves the
        // seller and owner itself.
        var (ok, error) = await _orders.SetTrackingCodeAsync(CurrentUserId!.Value, id, trackingCode, carrier, ct);
        if (ok) Success("کد رهگیری ثبت شد و برای خریدار در valvatra ارسال شد.");
        else Error(error!);
        return RedirectToAction(nameof(Orders));
    }

    public async Task<IActionResult> ExportExcel(CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // The export is scoped to this seller's products only.
        var bytes = await _excel.ExportAsync(sellerId: seller.Id, ct: ct);
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"products-{DateTime.Now:yyyyMMdd}.xlsx");
    }

    /// <summary>
    /// The sample file needs no seller and no database, so it is built synchronously without the
    /// approval check.
    /// </summary>
    public IActionResult SampleExcel()
        => File(_excel.BuildSampleFile(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "products-sample.xlsx");

    /// <summary>
    /// The limit is 32 MiB, which is 33,554,432 bytes.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(32L * 1024 * 1024)]
    public async Task<IActionResult> ImportExcel(IFormFile file, CancellationToken ct)
    {
        var seller = await RequireApprovedAsync(ct);
        if (seller is null) return RedirectToAction(nameof(Register));
        // A missing or zero-length upload is rejected before any stream is opened.
        if (file is null || file.Length == 0) { Error("فایل اکسل را انتخاب کنید."); return RedirectToAction(nameof(Products)); }

        await using var stream = file.OpenReadStream();
        var result = await _excel.ImportAsync(stream, sellerId: seller.Id, ct: ct);
        var message = $"{result.Created} محصول جدید، {result.Updated} محصول به‌روزرسانی و {result.VariantsWritten} تنوع ثبت شد.";
        // All warnings are added to the success message, while at most the first 10 errors are
        // shown as a separate error.
        if (result.Warnings.Count > 0) message += " — " + string.Join(" • ", result.Warnings);
        Success(message);
        if (result.HasErrors) Error(string.Join(" • ", result.Errors.Take(10)));
        return RedirectToAction(nameof(Products));
    }

    /// <summary>
    /// Gives a null result that every caller turns into a redirect to Register, and it needs a
    /// signed-in user like the other actions.
    /// </summary>
    private async Task<Seller?> RequireApprovedAsync(CancellationToken ct)
        => await _sellers.GetApprovedAsync(CurrentUserId!.Value, ct);
}
