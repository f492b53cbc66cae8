/*
 * Builds canonical storefront paths, percent-escaping every slug segment and leaving the slug
 * segment out when it would be blank or empty.
 */
using System;
using System.Text.RegularExpressions;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>Canonical storefront URLs.</summary>
public static class ShopUrls
{
    public const int OfficialShopId = 0;

    public static string Product(int id, string? slug)
        => string.IsNullOrWhiteSpace(slug) ? $"/p/{id}" : $"/p/{id}/{Encode(slug)}";

    public static string Category(string slug) => $"/c/{Encode(slug)}";

    public static string Page(string slug) => slug switch
    {
        "about" => "/about",
        "contact" => "/contact",
        "terms" => "/terms",
        _ => $"/page/{Encode(slug)}"
    };

    /// <summary>
    /// A null seller maps to OfficialShopId, so Shop(null, "") gives "/s/0".
    /// </summary>
    public static string Shop(int? sellerId, string? shopName)
    {
        var id = sellerId ?? OfficialShopId;
        var slug = ShopSlug(shopName);
        return string.IsNullOrEmpty(slug) ? $"/s/{id}" : $"/s/{id}/{Encode(slug)}";
    }

    /// <summary>
    /// Trace: " Café &amp; Co! " is trimmed and lower-cased, each run of non-letters and non-digits
    /// becomes one dash giving "café-co-", and the edge dashes are trimmed to give "café-co". A
    /// result longer than 80 characters is cut and trimmed again.
    /// </summary>
    public static string ShopSlug(string? shopName)
    {
        var value = (shopName ?? "")
            .Trim()
            .ToLowerInvariant();
        value = Regex.Replace(value, @"[^\p{L}\p{Nd}]+", "-");
        value = value.Trim('-');
        return value.Length <= 80 ? value : value[..80].Trim('-');
    }

    private static string Encode(string slug) => Uri.EscapeDataString(slug);
}
