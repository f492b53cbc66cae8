namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// قرارداد اتصال به درگاه پرداخت دیجی‌پی.
/// فرایند: ایجاد بلیت خرید → هدایت کاربر به درگاه → تایید تراکنش.
/// </summary>
public interface IDigiPayService
{
    /// <summary>
    /// The amount parameter names no unit, unlike the amountRial of the other gateway contracts.
    /// </summary>
    Task<DigiPayServiceResult<DigiPayTicketResponse>> CreatePurchaseTicketAsync(
        string cellNumber,
        long amount,
        string providerId,
        string callbackUrl,
        DigiPayBasketDetailsDto? basketDetails = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This takes the same providerId as ticket creation; verifyType may be null.
    /// </summary>
    Task<DigiPayServiceResult<DigiPayVerifyResponse>> VerifyPurchaseAsync(
        string trackingCode,
        string providerId,
        int? verifyType = null,
        CancellationToken cancellationToken = default);
}
