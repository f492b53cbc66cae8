/*
 * Serves the public home page from catalog data under a named output-cache policy, plus an error
 * page that is never cached.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

public class HomeController : ShopControllerBase
{
    private readonly CatalogService catalog;

    public HomeController(CatalogService catalog) => this.catalog = catalog;

    /// <summary>
    /// Output is cached under the "shop-public-page" policy, so repeated requests can skip
    /// GetHomeAsync.
    /// </summary>
    [OutputCache(PolicyName = "shop-public-page")]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var vm = await catalog.GetHomeAsync(ct);
        return View(vm);
    }

    /// <summary>
    /// The error page is sent with no-store headers, so browsers and proxies keep no copy of it.
    /// </summary>
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error() => View();
}
