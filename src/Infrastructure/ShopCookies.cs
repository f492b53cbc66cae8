using Microsoft.AspNetCore.Http;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// نام کوکی‌های برنامه و تشخیص مسیرهایی که واقعاً به نشست نیاز دارند،
/// تا بقیهٔ سایت هزینهٔ نشست را نپردازد.
/// </summary>
public static class ShopCookies
{
    public const string Auth = "syberex.shop.auth";
    public const string Session = "syberex.shop.session";

    public static bool NeedsSession(PathString path)
    {
        var value = path.Value;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        // This check must come first because "/Cart/Count" also starts with "/Cart". The count
        // endpoint runs without a session.
        if (value.StartsWith("/Cart/Count", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "/VirtualGateway" must match GatewayPath in ParbadConfiguration.
        return value.StartsWith("/Cart", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("/Checkout", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("/VirtualGateway", StringComparison.OrdinalIgnoreCase);
    }
}
