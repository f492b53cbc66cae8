using System.Linq.Expressions;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

/// <summary>
/// The single definition of "visible in the storefront": a product is shown when it is active
/// and either has no seller (owner-owned) or its seller is approved.
///
/// Kept as an expression so it is translated to SQL rather than evaluated in C#.
/// </summary>
public static class StorefrontQuery
{
    /// <summary>
    /// Seller! only silences the nullable warning; the SellerId check guards it, and the whole
    /// expression runs as SQL.
    /// </summary>
    public static readonly Expression<Func<Product, bool>> IsVisible = p =>
        p.IsActive && (p.SellerId == null || p.Seller!.Status == SellerStatus.Approved);

    public static IQueryable<Product> Visible(this IQueryable<Product> products)
        => products.Where(IsVisible);
}
