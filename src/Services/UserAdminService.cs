using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

/// <summary>
/// The admin view of ShopUser: listing and searching users, granting or revoking admin rights,
/// activating or deactivating accounts and setting display names.
/// </summary>
public class UserAdminService
{
    private readonly ShopDbContext db;
    private readonly UserStateCache states;

    public UserAdminService(ShopDbContext db, UserStateCache states)
    {
        this.db = db;
        this.states = states;
    }

    public const int PageSize = 40;

    public async Task<UserListViewModel> SearchAsync(
        string? query, UserRoleFilter role = UserRoleFilter.All, int page = 1, CancellationToken ct = default)
    {
        // Zero or negative pages become page 1, so Skip never gets a negative count.
        page = Math.Max(1, page);

        var q = db.Users.AsNoTracking().AsQueryable();

        // Matches anywhere in the phone number or the display name.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Trimmed so surrounding spaces in the search box don't stop a match.
            string term = query.Trim();
            q = q.Where(u => u.Phone.Contains(term)
                          || (u.DisplayName != null && u.DisplayName.Contains(term)));
        }

        q = role switch
        {
            UserRoleFilter.Admins   => q.Where(u => u.IsAdmin),
            UserRoleFilter.Sellers  => q.Where(u => u.Seller != null),
            UserRoleFilter.Inactive => q.Where(u => !u.IsActive),
            _                       => q,
        };

        // Counted after filtering but before paging, so TotalCount covers every page. Page 3, for
        // example, skips 80 rows and takes the next 40.
        int total = await q.CountAsync(ct);

        // Admins first, then newest first.
        // OrderCount leaves cancelled orders out.
        var users = await q
            .OrderByDescending(u => u.IsAdmin)
            .ThenByDescending(u => u.Id)
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .Select(u => new UserRow
            {
                Id           = u.Id,
                Phone        = u.Phone,
                DisplayName  = u.DisplayName,
                AvatarUrl    = u.AvatarUrl,
                IsAdmin      = u.IsAdmin,
                IsActive     = u.IsActive,
                CreatedUtc   = u.CreatedUtc,
                LastLoginUtc = u.LastLoginUtc,
                SellerName   = u.Seller != null ? u.Seller.ShopName : null,
                SellerStatus = u.Seller != null ? u.Seller.Status   : null,
                OrderCount   = db.Orders.Count(o => o.UserId == u.Id && o.Status != OrderStatus.Cancelled),
            })
            .ToListAsync(ct);

        // AdminCount ignores the search and role filters and counts every admin.
        return new UserListViewModel
        {
            Users      = users,
            Query      = query,
            Role       = role,
            Page       = page,
            PageSize   = PageSize,
            TotalCount = total,
            AdminCount = await db.Users.CountAsync(u => u.IsAdmin, ct),
        };
    }

    /// <summary>
    /// Grants or revokes admin rights. An admin can't revoke their own rights, and the last admin stays.
    /// </summary>
    public async Task<(bool ok, string? error)> SetAdminAsync(
        int userId, bool isAdmin, int actingUserId, CancellationToken ct = default)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return (false, "کاربر پیدا نشد.");

        // Nothing to change.
        if (user.IsAdmin == isAdmin) return (true, null);

        // Only revoking is guarded; granting admin rights has no restriction.
        if (!isAdmin)
        {
            if (userId == actingUserId)
                return (false, "نمی‌توانید دسترسی مدیریت خودتان را بردارید.");

            // The target is still an admin here, so a count of 1 means they are the last one.
            // Inactive admins count too.
            if (await db.Users.CountAsync(u => u.IsAdmin, ct) <= 1)
                return (false, "دست‌کم یک مدیر باید باقی بماند.");
        }

        // Invalidated only after the save succeeds; if it throws, the cached state is left alone.
        user.IsAdmin = isAdmin;
        await db.SaveChangesAsync(ct);
        states.Invalidate(userId);
        return (true, null);
    }

    /// <summary>
    /// Activates or deactivates an account. An admin can't deactivate themselves or the last active admin.
    /// </summary>
    public async Task<(bool ok, string? error)> SetActiveAsync(
        int userId, bool isActive, int actingUserId, CancellationToken ct = default)
    {
        // Checked before any database query.
        if (!isActive && userId == actingUserId)
            return (false, "نمی‌توانید حساب خودتان را غیرفعال کنید.");

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null) return (false, "کاربر پیدا نشد.");

        // Unlike SetAdminAsync, only active admins count toward the minimum. Reactivating is never
        // limited.
        if (!isActive && user.IsAdmin && await db.Users.CountAsync(u => u.IsAdmin && u.IsActive, ct) <= 1)
            return (false, "دست‌کم یک مدیر فعال باید باقی بماند.");

        user.IsActive = isActive;
        await db.SaveChangesAsync(ct);
        states.Invalidate(userId);
        return (true, null);
    }

    /// <summary>
    /// Sets the user's display name (blank clears it) with a single update statement; no rows updated
    /// means the user doesn't exist.
    /// </summary>
    public async Task<(bool ok, string? error)> SetDisplayNameAsync(
        int userId, string? displayName, CancellationToken ct = default)
    {
        // Runs straight in the database without the change tracker or SaveChanges, so a tracked
        // copy of this user in db keeps its old name.
        int rows = await db.Users
            .Where(u => u.Id == userId)
            .ExecuteUpdateAsync(s => s.SetProperty(
                u => u.DisplayName, string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim()), ct);
        if (rows == 0) return (false, "کاربر پیدا نشد.");
        // Reached only when a row matched, so unknown ids never touch the cache.
        states.Invalidate(userId);
        return (true, null);
    }

    /// <summary>The user with their seller profile and addresses, untracked; null when not found.</summary>
    public Task<ShopUser?> FindAsync(int userId, CancellationToken ct = default)
        => db.Users.AsNoTracking().Include(u => u.Seller).Include(u => u.Addresses)
            .FirstOrDefaultAsync(u => u.Id == userId, ct);
}
