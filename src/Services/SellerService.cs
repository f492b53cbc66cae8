using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

/// <summary>
/// NationalId and Phone are stored as empty strings when null; the other optional fields stay null.
/// MinOrderAmount must be zero or more.
/// </summary>
public record SellerApplication(
    string ShopName, string OwnerName, string NationalId, string Phone,
    string? Province, string? City, string Address, string? PostalCode,
    string? Iban, string? LogoUrl, string? BusinessLicenseUrl, string? Description,
    decimal MinOrderAmount = 0);

/// <summary>
/// Seller (multi-vendor) lifecycle: applying and the approval workflow.
///
/// Security: all seller-side operations are scoped by the caller's
/// <see cref="ShopUser.Id"/>; a seller can never read or change another seller's
/// record. Only admin-side methods accept an arbitrary seller id.
/// </summary>
public class SellerService
{
    private readonly ShopDbContext _db;
    private readonly SettingsService _settings;
    private readonly SyberexMessenger _messenger;

    public SellerService(ShopDbContext db, SettingsService settings, SyberexMessenger messenger)
    {
        _db = db;
        _settings = settings;
        _messenger = messenger;
    }

    /// <summary>
    /// Master switch: the whole seller channel (registration, panel, product
    /// submission, storefront filters) is off unless the admin enables it.
    /// Defaults to true so existing behaviour is unchanged.
    /// </summary>
    public Task<bool> IsEnabledAsync(CancellationToken ct = default)
        => _settings.GetBoolAsync(SettingsService.Keys.AffiliateEnabled, true, ct);

    /// <summary>
    /// Catalog-only mode: hide the seller identity (profile, name, “Seller:” line)
    /// on the storefront. Internally sales are still credited to the seller.
    /// </summary>
    public Task<bool> IsCatalogOnlyAsync(CancellationToken ct = default)
        => _settings.GetBoolAsync(SettingsService.Keys.SellersCatalogOnly, true, ct);

    /// <summary>
    /// Returns the user's record in any status, untracked.
    /// </summary>
    public Task<Seller?> GetByUserAsync(int userId, CancellationToken ct = default)
        => _db.Sellers.AsNoTracking().FirstOrDefaultAsync(s => s.UserId == userId, ct);

    /// <summary>Submit or update a seller application for a user.</summary>
    public async Task<(bool ok, string? error)> ApplyAsync(int userId, SellerApplication application, CancellationToken ct = default)
    {
        // Checked before validation, so a disabled channel rejects every application, however
        // complete.
        if (!await IsEnabledAsync(ct))
            return (false, "امکان همکاری در فروش در حال حاضر غیرفعال است.");

        if (string.IsNullOrWhiteSpace(application.ShopName) || string.IsNullOrWhiteSpace(application.OwnerName))
            return (false, "نام فروشگاه و نام مالک را وارد کنید.");
        if (string.IsNullOrWhiteSpace(application.Address))
            return (false, "نشانی فروشگاه را وارد کنید.");
        if (application.MinOrderAmount < 0)
            return (false, "حداقل مبلغ سبد خرید نمی‌تواند منفی باشد.");

        // Tracked, because the record is updated in place. Each user has at most one seller row.
        var seller = await _db.Sellers.FirstOrDefaultAsync(s => s.UserId == userId, ct);
        // Captured before the row is created below, since seller is never null after that.
        var isNew = seller == null;
        if (seller == null)
        {
            seller = new Seller { UserId = userId };
            _db.Sellers.Add(seller);
        }
        else if (seller.Status == SellerStatus.Suspended)
        {
            // Returns before any field is touched, so a suspended record stays unchanged.
            return (false, "حساب فروشندگی شما مسدود شده است؛ با پشتیبانی تماس بگیرید.");
        }

        seller.ShopName = application.ShopName.Trim();
        seller.OwnerName = application.OwnerName.Trim();
        seller.NationalId = application.NationalId?.Trim() ?? string.Empty;
        seller.Phone = application.Phone?.Trim() ?? string.Empty;
        seller.Province = application.Province?.Trim();
        seller.City = application.City?.Trim();
        seller.Address = application.Address.Trim();
        seller.PostalCode = application.PostalCode?.Trim();
        seller.Iban = application.Iban?.Trim();
        seller.LogoUrl = application.LogoUrl?.Trim();
        seller.BusinessLicenseUrl = application.BusinessLicenseUrl?.Trim();
        seller.Description = application.Description?.Trim();
        // Math.Round defaults to banker's rounding. For example, 2.5 becomes 2 and 3.5 becomes 4.
        seller.MinOrderAmount = Math.Round(application.MinOrderAmount, 0);

        // New applications and resubmissions go back through review (unless auto-approve is on).
        if (isNew || seller.Status == SellerStatus.Rejected)
        {
            // Only new and rejected records change status here. Pending or approved sellers who
            // edit their details keep their current status with no re-review.
            seller.Status = (await _settings.GetBoolAsync(SettingsService.Keys.AutoApproveSellers, false, ct))
                ? SellerStatus.Approved
                : SellerStatus.Pending;
            seller.RejectionReason = null;
            if (seller.Status == SellerStatus.Approved) seller.ApprovedUtc = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
        return (true, null);
    }

    // -------- Admin-side (explicit seller id) --------

    /// <summary>Approve, reject or suspend an application; notifies the applicant.</summary>
    public async Task<(bool ok, string? error)> ReviewAsync(int sellerId, SellerStatus status, string? reason, CancellationToken ct = default)
    {
        // User is included because its phone is the SMS target.
        var seller = await _db.Sellers.Include(s => s.User).FirstOrDefaultAsync(s => s.Id == sellerId, ct);
        if (seller == null) return (false, "فروشنده یافت نشد.");

        // Any transition is accepted. Each approval overwrites ApprovedUtc, and other statuses
        // leave it unchanged.
        seller.Status = status;
        seller.RejectionReason = status == SellerStatus.Rejected ? reason?.Trim() : null;
        if (status == SellerStatus.Approved) seller.ApprovedUtc = DateTime.UtcNow;
        // The save comes before the SMS, so a failed save sends no notice.
        await _db.SaveChangesAsync(ct);

        var siteName = await _settings.GetAsync(SettingsService.Keys.SiteName, "فروشگاه", ct);
        // Pending or any other status maps to null, so no SMS is sent.
        var msg = status switch
        {
            SellerStatus.Approved => $"فروشگاه «{seller.ShopName}» در {siteName} تایید شد ✅\n\nحالا می‌توانید از پنل فروشنده محصول ثبت کنید.",
            SellerStatus.Rejected => $"درخواست همکاری در فروش شما در {siteName} تایید نشد ❌\n\nدلیل: {seller.RejectionReason ?? "نامشخص"}",
            SellerStatus.Suspended => $"فروشگاه «{seller.ShopName}» در {siteName} موقتاً مسدود شد.",
            _ => null
        };
        // Sellers whose user has no phone are updated without a notice.
        if (msg != null && !string.IsNullOrWhiteSpace(seller.User.Phone))
            _messenger.Enqueue(seller.User.Phone, msg);

        return (true, null);
    }

    /// <summary>
    /// Returns null for a pending, rejected or suspended seller.
    /// </summary>
    public Task<Seller?> GetApprovedAsync(int userId, CancellationToken ct = default)
        => _db.Sellers.AsNoTracking().FirstOrDefaultAsync(s => s.UserId == userId && s.Status == SellerStatus.Approved, ct);

    public async Task<List<Seller>> GetAllAsync(SellerStatus? status = null, CancellationToken ct = default)
    {
        IQueryable<Seller> q = _db.Sellers.AsNoTracking().Include(s => s.User);
        if (status.HasValue) q = q.Where(s => s.Status == status);
        // Newest first, capped at 500 rows. A null status lists every status.
        return await q.OrderByDescending(s => s.Id).Take(500).ToListAsync(ct);
    }
}
