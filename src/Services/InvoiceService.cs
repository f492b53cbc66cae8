/*
 * Assembles the view model for an order's invoice page from site settings read through
 * SettingsService, falling back to the configured shop name. For a download, a root-relative logo
 * is made absolute with the request base URL and both web fonts are inlined as base64 data URIs,
 * so the saved HTML can render away from the site. Otherwise the font fields stay null. Font data
 * is read from the web root and kept in static fields shared by every instance.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using System.IO;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

public class InvoiceService
{
    private readonly SettingsService _settings;
    private readonly IOptions<ShopOptions> _shopOptions;
    private readonly IWebHostEnvironment _env;
    /// <summary>
    /// A missing font file yields null, which ??= does not keep, so later downloads try the read
    /// again.
    /// </summary>
    private static string? _regularFont;
    private static string? _boldFont;

    public InvoiceService(SettingsService settings, IOptions<ShopOptions> shopOptions, IWebHostEnvironment env)
    {
        _settings = settings;
        _shopOptions = shopOptions;
        _env = env;
    }

    /// <summary>
    /// Any status other than AwaitingPayment counts as invoiceable.
    /// </summary>
    public static bool HasInvoice(Order order) => order.Status != OrderStatus.AwaitingPayment;

    public static string FileName(Order order) => "invoice-" + order.OrderNumber + ".html";

    public async Task<InvoiceViewModel> BuildAsync(
        Order order, bool download, string requestBaseUrl, string? backUrl, string? downloadUrl, CancellationToken ct = default)
    {
        var logo = await _settings.GetAsync("Site:Logo", ct);
        // Only root-relative paths are prefixed; protocol-relative values starting with "//" and
        // absolute URLs stay as they are, so "/img/logo.png" with base B becomes B +
        // "/img/logo.png".
        if (download && !string.IsNullOrWhiteSpace(logo) && logo.StartsWith('/') && !logo.StartsWith("//"))
        {
            logo = requestBaseUrl + logo;
        }

        return new InvoiceViewModel
        {
            Order = order,
            SiteName = await _settings.GetAsync("Site:Name", _shopOptions.Value.SiteName, ct),
            LogoUrl = string.IsNullOrWhiteSpace(logo) ? null : logo,
            SupportPhone = await _settings.GetAsync("Site:SupportPhone", ct),
            SupportEmail = await _settings.GetAsync("Site:SupportEmail", ct),
            Address = await _settings.GetAsync("Site:Address", ct),
            IsDownload = download,
            BackUrl = backUrl,
            DownloadUrl = downloadUrl,
            RegularFontDataUri = download ? _regularFont ??= ReadFont("Vazirmatn-Regular.woff2") : null,
            BoldFontDataUri = download ? _boldFont ??= ReadFont("Vazirmatn-Bold.woff2") : null,
        };
    }

    private string? ReadFont(string fileName)
    {
        var file = _env.WebRootFileProvider.GetFileInfo("fonts/vazirmatn/" + fileName);
        if (!file.Exists)
        {
            return null;
        }

        using var stream = file.CreateReadStream();
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return "data:font/woff2;base64," + Convert.ToBase64String(mem.ToArray());
    }
}
