using System.Collections.Concurrent;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Process-local memo cache (no external provider) for the hot, read-only
/// storefront payloads — the landing page, the menu, categories, product details
/// and search results. These are identical for every visitor, so a short TTL in
/// memory removes repeated DB hits under load.
/// </summary>
public class CatalogCache
{
    // Per-key in-flight guard so only the first concurrent request actually runs
    // the factory; the rest await the same task. On a miss storm this collapses
    // N heavy DB queries into one.
    private readonly ConcurrentDictionary<string, Lazy<Task<object>>> _inflight = new();

    // Every cached entry carries an expiration token taken from this source.
    // Invalidation swaps in a fresh source and cancels the old one, which expires
    // all entries linked to it.
    private CancellationTokenSource _reset = new();

    public CatalogCache(IMemoryCache cache, IOutputCacheStore outputCache)
    {
        this.cache = cache;
        this.outputCache = outputCache;
    }

    public const string HomeKey = "catalog-home";
    public const string MenuKey = "catalog-menu";
    public const string CategoriesKey = "catalog-categories";
    public const string CategoryTreeKey = "catalog-category-tree";
    public const string FooterWidgetsKey = "footer-widgets";
    public const string ContentPageLinksKey = "content-page-links";

    // Short TTL: entries are also explicitly evicted via InvalidateAsync,
    // so the TTL is only the backstop.
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    /// <summary>Cache key for the product details payload.</summary>
    public static string DetailsKey(int productId) => $"catalog-details:{productId}";

    /// <summary>
    /// Cache key for a fully resolved search response. It covers every input that can
    /// change the result: page/pageSize/sort, every filter (query, category, price bounds,
    /// in-stock, discounted, attributes), and the owning <paramref name="shopId"/>.
    /// </summary>
    public static string SearchKey(int? shopId, string? query, string? categorySlug,
        ProductSort sort, decimal? minPrice, decimal? maxPrice, bool onlyAvailable,
        bool onlyDiscounted, IReadOnlyList<string>? attributes,
        int page, int pageSize)
    {
        // The key treats attributes as an unordered set: ?attributes=a&attributes=b
        // must share an entry with the reversed order. StringComparer.Ordinal keeps
        // the sort culture-free.
        var attrKey = attributes is { Count: > 0 }
            ? string.Join('\x1f', attributes.OrderBy(a => a, StringComparer.Ordinal))
            : "";
        // Example: shopId null, query "tea", sort value 2, minPrice 5, onlyAvailable true,
        // attributes ["b","a"], page 1, pageSize 20 gives
        // "catalog-search:-:tea::2:5::10:a\x1fb:1:20".
        return "catalog-search:"
            + (shopId?.ToString() ?? "-") + ":"
            + (query ?? "") + ":"
            + (categorySlug ?? "") + ":"
            + ((int)sort).ToString() + ":"
            + (minPrice?.ToString() ?? "") + ":"
            + (maxPrice?.ToString() ?? "") + ":"
            + (onlyAvailable ? "1" : "0") + (onlyDiscounted ? "1" : "0") + ":"
            + attrKey + ":"
            + page + ":" + pageSize;
    }

    public async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory)
        where T : class
    {
        // Fast path: already cached. TTL-aged entries return their stored
        // value immediately but kick a background refresh (stale-while-
        // revalidate) so the next request gets fresh data.
        if (cache.TryGetValue(key, out CacheEntry? hit) && hit != null)
        {
            if (DateTimeOffset.UtcNow - hit.Created < Ttl)
                return (T)hit.Value;

            // Shares the in-flight slot with the miss path, so many requests hitting the same
            // stale entry start at most one rebuild.
            var lazyBackground = _inflight.GetOrAdd(key,
                k => new Lazy<Task<object>>(() => BuildAsync(k, factory)));

            // Fire-and-forget: the caller gets the stale value without waiting, and a failed
            // refresh leaves that value in place.
            _ = Task.Run(async () =>
            {
                try { await lazyBackground.Value.ConfigureAwait(false); }
                catch { /* tolerate — stale value is already being served */ }
                finally { _inflight.TryRemove(key, out _); }
            });

            return (T)hit.Value;
        }

        // Concurrent miss: only the first caller runs the factory. Others
        // await the same Lazy<Task>.
        var lazy = _inflight.GetOrAdd(key,
            k => new Lazy<Task<object>>(() => BuildAsync(k, factory)));

        // The slot is removed even when the factory throws. Every caller awaiting it sees the
        // exception, and the next miss retries instead of reusing a faulted task.
        try { return (T)await lazy.Value; }
        finally { _inflight.TryRemove(key, out _); }
    }

    private async Task<object> BuildAsync<T>(string key, Func<Task<T>> factory)
        where T : class
    {
        if (cache.TryGetValue(key, out CacheEntry? existing) && existing != null)
            return existing.Value;

        // The token is read before the factory runs. If InvalidateAsync fires while the factory is
        // running, the entry is linked to the already-cancelled token and expires at once, so data
        // read before the invalidation is never kept.
        var token = Volatile.Read(ref _reset).Token;
        var value = await factory();
        // The value is wrapped so GetOrCreateAsync can compare its creation time against Ttl.
        cache.Set(key, new CacheEntry(value), new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(Ttl)
            .AddExpirationToken(new CancellationChangeToken(token)));
        return value!;
    }

    /// <summary>
    /// Drops every cached catalog payload (the memo cache above and the
    /// output-cache pages tagged "shop-pages") so the next request rebuilds a fresh one.
    /// </summary>
    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        // Fresh token for the next caller; the displaced token is cancelled so every
        // IMemoryCache entry linked to the old token expires.
        Interlocked.Exchange(ref _reset, new CancellationTokenSource()).Cancel();

        // Cached HTTP responses are not linked to the token, so they must be evicted separately.
        await outputCache.EvictByTagAsync("shop-pages", ct);
    }
    private readonly IMemoryCache cache;
    private readonly IOutputCacheStore outputCache;
    private sealed class CacheEntry
    {
        public object Value { get; }
        public DateTimeOffset Created { get; }
        public CacheEntry(object value) { Value = value; Created = DateTimeOffset.UtcNow; }
    }
}
