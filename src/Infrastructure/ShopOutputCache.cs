/*
 * Decides which storefront pages may be served from the ASP.NET Core output cache and registers
 * two named policies that share a five-minute expiry and one tag. AnonymousPagePolicy gates cache
 * lookup and storage on IsAnonymousShareable and varies entries only by the known query keys.
 * ProductViewCountPolicy, added only to the product policy, counts a view when a cached copy is
 * served, because the controller action does not run on a hit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Infrastructure;

public static class ShopOutputCache
{
    public const string PublicPage = "shop-public-page";
    public const string ProductPage = "shop-product-page";
    /// <summary>
    /// Both policies tag their entries with this value, so every cached storefront page can be
    /// evicted with one call by tag.
    /// </summary>
    public const string PageTag = "shop-pages";
    /// <summary>
    /// HttpContext.Items key set to true when a cache hit has already counted a product view for
    /// the request.
    /// </summary>
    public const string ViewCountedItemKey = "shop-view-counted";

    public static readonly TimeSpan Duration = TimeSpan.FromMinutes(5);

    public static bool IsAnonymousShareable(HttpContext http)
    {
        // Signed-in users may see personalised content, so their requests never read or fill the
        // shared cache.
        if (http.User.Identity?.IsAuthenticated == true)
            return false;

        var request = http.Request;
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            return false;
        if (request.Headers.ContainsKey(HeaderNames.Authorization))
            return false;

        // A single unrecognised query key is enough to refuse caching, so arbitrary parameters
        // cannot create new entries. Tracking keys pass this check but are not part of the cache
        // key.
        foreach (var key in request.Query.Keys)
        {
            if (!AnonymousPagePolicy.IsKnownOrIgnoredQueryKey(key))
                return false;
        }

        // With no Cookie header, neither blocking cookie can be present, so the cookie collection
        // is never parsed.
        if (request.Headers.Cookie.Count == 0)
            return true;

        var cookies = request.Cookies;
        // The site's auth cookie or a TempData cookie marks a response that may carry per-visitor
        // content, so either one rules out sharing.
        return !cookies.ContainsKey("syberex.shop.auth")
               && !cookies.ContainsKey(CookieTempDataProvider.CookieName);
    }

    public static IServiceCollection AddShopOutputCache(this IServiceCollection services)
    {
        return services.AddOutputCache(options =>
        {
            options.AddPolicy(PublicPage, policy =>
                policy.Expire(Duration)
                      .Tag(PageTag)
                      .AddPolicy<AnonymousPagePolicy>());

            options.AddPolicy(ProductPage, policy =>
                policy.Expire(Duration)
                      .Tag(PageTag)
                      .AddPolicy<AnonymousPagePolicy>()
                      .AddPolicy<ProductViewCountPolicy>());
        });
    }
}

internal sealed class ProductViewCountPolicy : IOutputCachePolicy
{
    public ValueTask CacheRequestAsync(OutputCacheContext context, CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    public ValueTask ServeResponseAsync(OutputCacheContext context, CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    /// <summary>
    /// Runs only when a response comes from the cache. If the route id parses as an int, the view
    /// is added to ProductViewCounter and flagged in Items. A missing or non-numeric id counts
    /// nothing.
    /// </summary>
    public ValueTask ServeFromCacheAsync(OutputCacheContext context, CancellationToken cancellationToken)
    {
        var http = context.HttpContext;
        if (http.Request.RouteValues.TryGetValue("id", out var raw) && int.TryParse(raw as string, out var id))
        {
            http.RequestServices.GetRequiredService<ProductViewCounter>().Add(id);
            http.Items[ShopOutputCache.ViewCountedItemKey] = true;
        }
        return ValueTask.CompletedTask;
    }
}

internal sealed class AnonymousPagePolicy : IOutputCachePolicy
{
    internal static readonly string[] KnownQueryKeys =
    {
        "q", "slug", "sort", "minPrice", "maxPrice", "onlyAvailable", "onlyDiscounted", "attr", "page"
    };

    private static readonly HashSet<string> KnownQueryKeySet = new(KnownQueryKeys, StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> IgnoredQueryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "gclid", "fbclid", "msclkid", "yclid", "ref", "utm"
    };

    public ValueTask CacheRequestAsync(OutputCacheContext context, CancellationToken cancellationToken)
    {
        var allow = ShopOutputCache.IsAnonymousShareable(context.HttpContext);
        context.EnableOutputCaching = allow;
        context.AllowCacheLookup = allow;
        context.AllowCacheStorage = allow;
        // Set even when caching is refused. When caching is allowed, ?q=shoes&utm_source=news and
        // ?q=shoes share one entry, because only these keys vary it.
        context.CacheVaryByRules.QueryKeys = KnownQueryKeys;
        if (allow)
        {
            // Browsers may keep a copy but must revalidate it before reuse, and shared proxies
            // must not store it. Vary: Cookie ties any stored copy to the cookies the request
            // sent.
            context.HttpContext.Response.Headers.CacheControl = "private, no-cache";
            context.HttpContext.Response.Headers.Append(HeaderNames.Vary, HeaderNames.Cookie);
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask ServeResponseAsync(OutputCacheContext context, CancellationToken cancellationToken)
    {
        // A concurrent login can turn a request that started anonymous into an
        // authenticated response. Never store that response in the shared cache.
        if (context.HttpContext.User.Identity?.IsAuthenticated == true)
            context.AllowCacheStorage = false;
        return ValueTask.CompletedTask;
    }

    public ValueTask ServeFromCacheAsync(OutputCacheContext context, CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    /// <summary>
    /// Matching ignores case: 'Sort' and 'UTM_Campaign' pass, while 'foo' or 'utmx' fails, which
    /// makes the whole request uncacheable.
    /// </summary>
    internal static bool IsKnownOrIgnoredQueryKey(string key)
        => KnownQueryKeySet.Contains(key)
           || IgnoredQueryKeys.Contains(key)
           // Cover utm_source, utm_medium, utm_campaign, etc. without listing every campaign key.
           || key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase);
}
