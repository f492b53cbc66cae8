/*
 * Stores site settings as string key/value rows and serves every read from one cached dictionary.
 * AllAsync loads all rows into a case-insensitive dictionary and caches it for ten minutes. The
 * typed getters parse a value from that dictionary and return a default when the key is missing or
 * the value won't parse. SetAsync and SetManyAsync save to the database and then remove the cache
 * entry, so the next read reloads all rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Key/value site settings with a short-lived cache. Keys use a namespaced
/// convention (e.g. "Site:Name", "Site:Logo", "License:Key",
/// "Orders:OfficialMinOrderAmount", "Shipping:FreeThreshold", "Sellers:Enabled").
/// </summary>
public class SettingsService
{
    private readonly ShopDbContext _db;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// One cache entry holds the whole dictionary, so removing this key after a write is enough to
    /// refresh every setting.
    /// </summary>
    private const string CacheKey = "shop-settings";

    public SettingsService(ShopDbContext db, IMemoryCache cache)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>All settings keyed by Key (cached for 10 minutes).</summary>
    public async Task<Dictionary<string, string>> AllAsync(CancellationToken ct = default)
    {
        // A hit returns without querying the database; a null cached value falls through to a
        // reload.
        if (_cache.TryGetValue(CacheKey, out Dictionary<string, string>? cached) && cached != null)
            return cached;

        // OrdinalIgnoreCase lets "site:name" find "Site:Name"; if two rows differ only by case,
        // ToDictionaryAsync throws on the duplicate key.
        var dict = await _db.SiteSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.Key, s => s.Value, StringComparer.OrdinalIgnoreCase, ct);

        // The expiry is absolute, so rows changed by anything other than SetAsync or SetManyAsync
        // may stay unseen for up to ten minutes.
        _cache.Set(CacheKey, dict, TimeSpan.FromMinutes(10));
        return dict;
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        var all = await AllAsync(ct);
        return all.GetValueOrDefault(key);
    }

    public async Task<string> GetAsync(string key, string fallback, CancellationToken ct = default)
    {
        var v = await GetAsync(key, ct);
        // Empty or whitespace-only values count as unset, so a value of "  " returns the fallback.
        return string.IsNullOrWhiteSpace(v) ? fallback : v;
    }

    /// <summary>Default storefront name when none has been configured yet.</summary>
    public const string DefaultSiteName = "فروشگاه نمونه";

    /// <summary>
    /// Configured storefront name, or <see cref="DefaultSiteName"/> when unset.
    /// </summary>
    public Task<string> GetSiteNameAsync(CancellationToken ct = default)
        => GetAsync(Keys.SiteName, DefaultSiteName, ct);

    public async Task<bool> GetBoolAsync(string key, bool defaultValue = false, CancellationToken ct = default)
    {
        var v = await GetAsync(key, ct);
        // bool.TryParse accepts "true" or "False" in any case but not "1" or "yes", which return
        // defaultValue, as does a missing key.
        return bool.TryParse(v, out var b) ? b : defaultValue;
    }

    public async Task<decimal> GetDecimalAsync(string key, decimal fallback = 0, CancellationToken ct = default)
    {
        var v = await GetAsync(key, ct);
        // This overload parses with the current culture, so the decimal separator in a stored
        // value must match that culture or the fallback is returned.
        return decimal.TryParse(v, out var d) ? d : fallback;
    }

    public async Task<int> GetIntAsync(string key, int fallback = 0, CancellationToken ct = default)
    {
        var v = await GetAsync(key, ct);
        return int.TryParse(v, out var i) ? i : fallback;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        // The key is matched by the database's string comparison here, not by the case-insensitive
        // dictionary used for reads.
        var existing = await _db.SiteSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (existing == null)
            _db.SiteSettings.Add(new SiteSetting { Key = key, Value = value });
        else
        {
            existing.Value = value;
            // UpdatedUtc is set only when an existing row is changed; new rows are added without
            // setting it.
            existing.UpdatedUtc = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
        // The cache is removed only after the save succeeds; if SaveChangesAsync throws, the old
        // cached values stay.
        _cache.Remove(CacheKey);
    }

    /// <summary>Upsert a set of settings in one save.</summary>
    public async Task SetManyAsync(IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        var keys = values.Keys.ToList();
        // One query fetches every existing row for the given keys, rather than one query per key.
        var existing = await _db.SiteSettings.Where(s => keys.Contains(s.Key)).ToListAsync(ct);
        foreach (var (key, value) in values)
        {
            // This in-memory match uses exact string equality, so a loaded row whose key differs
            // only by case is not matched and a new row is added.
            var e = existing.FirstOrDefault(s => s.Key == key);
            if (e == null)
                _db.SiteSettings.Add(new SiteSetting { Key = key, Value = value });
            else
            {
                e.Value = value;
                e.UpdatedUtc = DateTime.UtcNow;
            }
        }
        // All inserts and updates are written in a single SaveChangesAsync.
        await _db.SaveChangesAsync(ct);
        _cache.Remove(CacheKey);
    }

    /// <summary>Known setting keys (for the admin UI).</summary>
    public static class Keys
    {
        /// <summary>
        /// SellerService.ReviewAsync reads this key with its own fallback rather than
        /// DefaultSiteName.
        /// </summary>
        public const string SiteName = "Site:Name";
        /// <summary>A short tagline (optional).</summary>
        public const string SiteSlogan = "Site:Slogan";
        public const string LogoUrl = "Site:Logo";
        public const string SupportPhone = "Site:SupportPhone";
        public const string FooterText = "Site:FooterText";
        public const string SupportEmail = "Site:SupportEmail";
        public const string Address = "Site:Address";
        public const string WorkingHours = "Site:WorkingHours";
        public const string Template = "Site:Template";
        public const string ForceWww = "Site:ForceWww";
        /// <summary>
        /// SellerService.IsEnabledAsync reads this as the master switch for the seller channel and
        /// treats it as true when unset.
        /// </summary>
        public const string AffiliateEnabled = "Sellers:Enabled";
        /// <summary>
        /// ApplyAsync reads this with a default of false; when it is true, new or rejected
        /// applications become Approved at once.
        /// </summary>
        public const string AutoApproveSellers = "Sellers:AutoApprove";
        public const string CommissionPercent = "Sellers:CommissionPercent";
        /// <summary>
        /// SellerService.IsCatalogOnlyAsync also treats this as true when unset.
        /// </summary>
        public const string SellersCatalogOnly = "Sellers:CatalogOnly";
        public const string OfficialMinOrderAmount = "Orders:OfficialMinOrderAmount";
        public const string FreeShippingThreshold = "Shipping:FreeThreshold";
        public const string DefaultShippingCost = "Shipping:DefaultCost";
        public const string DeliveryDaysAhead = "Shipping:DeliveryDaysAhead";
        public const string LicenseKey = "License:Key";
        public const string EnabledGateways = "Payment:EnabledGateways";
        /// <summary>Extra charge, in percent, when a payment is made with installments (e.g. 2 = 2%).</summary>
        public const string InstallmentSurchargePercent = "Payment:InstallmentSurchargePercent";

        // Order SMS notifications: a master switch plus a toggle per party.
        public const string OrderSmsEnabled = "Notify:OrderSms";
        public const string OrderSmsBuyer = "Notify:OrderSmsBuyer";
        public const string OrderSmsSeller = "Notify:OrderSmsSeller";
        public const string OrderSmsAdmin = "Notify:OrderSmsAdmin";
        /// <summary>Admin mobile numbers for order SMS.</summary>
        public const string OrderSmsAdminPhones = "Notify:OrderSmsAdminPhones";
        /// <summary>Custom first line for store order SMS.</summary>
        public const string OrderSmsSiteTitle = "Notify:OrderSmsSiteTitle";

        // Product comment & rating moderation.
        public const string ReviewsEnabled = "Reviews:Enabled";
        public const string ReviewsBuyersOnly = "Reviews:BuyersOnly";
    }
}
