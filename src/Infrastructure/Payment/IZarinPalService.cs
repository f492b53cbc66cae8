namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// قرارداد کلاینت زرین‌پال (فقط payment request و verify payment).
/// </summary>
public interface IZarinPalService
{
    /// <summary>آیا پیکربندی (مرچنت و آدرس API) کامل است.</summary>
    bool IsConfigured { get; }

    /// <summary>آیا محیط آزمایشی (Sandbox) فعال است.</summary>
    bool IsSandbox { get; }

    /// <summary>
    /// ثبت تراکنش و دریافت کد Authority.
    /// </summary>
    Task<ZarinPalResult> RequestAsync(long amountRial, string description, string callbackUrl,
        string? mobile, string orderId, CancellationToken cancellationToken = default);

    /// <summary>
    /// تولید URL هدایت کاربر به درگاه پرداخت با داشتن Authority.
    /// </summary>
    string StartPayUrl(string authority);

    /// <summary>
    /// تایید تراکنش. مبلغ با آنچه ثبت شده تطبیق داده می‌شود.
    /// </summary>
    Task<ZarinPalResult> VerifyAsync(long amountRial, string authority,
        CancellationToken cancellationToken = default);
}
