using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// کوکی TempData را فقط زمانی می‌نویسد که پیام واقعی دارد یا کوکی قبلی باید پاک شود؛
/// اگر نه پیامی هست و نه کوکی قبلی روی کلاینت، کاری انجام نمی‌دهد.
/// این باعث حذف Set-Cookie غیر ضروری در هر نمایش عادی صفحه می‌شود.
/// </summary>
public class QuietTempDataProvider : ITempDataProvider
{
    private readonly CookieTempDataProvider _inner;

    /// <summary>
    /// This takes the concrete CookieTempDataProvider, which therefore has to be registered as
    /// itself.
    /// </summary>
    public QuietTempDataProvider(CookieTempDataProvider inner) =>
        _inner = inner;

    public IDictionary<string, object> LoadTempData(HttpContext context) =>
        _inner.LoadTempData(context);

    public void SaveTempData(HttpContext context, IDictionary<string, object> values)
    {
        var hasValues = values is { Count: > 0 };
        var hasCookie = context.Request.Cookies.ContainsKey(CookieTempDataProvider.CookieName);

        // مسیر بحرانی بدون پیام و بدون کوکی قبلی: بدون هزینه بگذرد.
        if (!hasValues && !hasCookie)
        {
            return;
        }

        // With a cookie but no values, the inner provider is still called so it can delete the
        // cookie; otherwise stale messages would remain.
        _inner.SaveTempData(context, values);
    }
}
