using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using WebApplication6.Shop.Data;

namespace WebApplication6.Shop.Services;

/// <summary>
/// What the auth cookie check needs to know about a user. DisplayName is empty when unset.
/// </summary>
public sealed record UserState(int Id, string DisplayName, string Phone, bool IsAdmin, bool IsActive);

/// <summary>
/// Caches UserState per user so the cookie check does not query the database on every request.
/// Changes to a user call Invalidate; the expiry is only a backstop.
/// </summary>
public class UserStateCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
    private readonly IMemoryCache _cache;

    public UserStateCache(IMemoryCache cache)
    {
        _cache = cache;
    }

    private static string Key(int userId) => $"user-state:{userId}";

    /// <summary>
    /// Null when the user does not exist; a missing user is not cached.
    /// </summary>
    public async Task<UserState?> GetAsync(ShopDbContext db, int userId, CancellationToken ct = default)
    {
        if (_cache.TryGetValue(Key(userId), out UserState? cached) && cached != null)
            return cached;

        var state = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new UserState(u.Id, u.DisplayName ?? "", u.Phone, u.IsAdmin, u.IsActive))
            .FirstOrDefaultAsync(ct);
        if (state != null)
            _cache.Set(Key(userId), state, Ttl);
        return state;
    }

    public void Invalidate(int userId) => _cache.Remove(Key(userId));
}
