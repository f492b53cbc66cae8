/*
 * Typed client for SnappPay installment payments. Each public method names an HTTP verb, a path
 * under /api/online and an optional body. The private SendAsync hands these to
 * OnlinePaymentApi.SendAsync with this service's options and display name. The tuple that comes
 * back is copied into a SnappPayServiceResult, so callers see Success, Data and Message, and no
 * exception except their own cancellation. The request and response classes mirror the provider's
 * JSON, which the shared options write in camelCase.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// Data is set only when Success is true. Message is null on success and holds a Persian text on
/// failure.
/// </summary>
public class SnappPayServiceResult<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// title_message needs the attribute because the underscore keeps case-insensitive camelCase
/// matching from finding TitleMessage.
/// </summary>
public class SnappPayEligibleResponse
{
    public bool Eligible { get; set; }
    [JsonPropertyName("title_message")] public string? TitleMessage { get; set; }
    public string Description { get; set; } = "";
}

/// <summary>
/// Id here, like CartId, is a number, while the TorobPay classes use strings, so carts cannot be
/// shared between the two clients.
/// </summary>
public class SnappPayCartItem
{
    public long Id { get; set; }
    public long Amount { get; set; }
    public string Category { get; set; } = "";
    public int Count { get; set; }
    public string Name { get; set; } = "";
    public int CommissionType { get; set; }
}

public class SnappPayCart
{
    public long CartId { get; set; }
    public List<SnappPayCartItem> CartItems { get; set; } = [];
    public bool IsShipmentIncluded { get; set; }
    public bool IsTaxIncluded { get; set; }
    public long ShippingAmount { get; set; }
    public long TaxAmount { get; set; }
    public long TotalAmount { get; set; }
}

/// <summary>
/// PaymentMethodTypeDto defaults to INSTALLMENT. ForcedPaymentMethodTypes is left out of the JSON
/// when null. The attribute keeps returnURL in its exact spelling.
/// </summary>
public class SnappPayPaymentTokenRequest
{
    public long Amount { get; set; }
    public List<SnappPayCart> CartList { get; set; } = [];
    public long DiscountAmount { get; set; }
    public long ExternalSourceAmount { get; set; }
    /// <summary>E.164, e.g. +989121234567.</summary>
    public string Mobile { get; set; } = "";
    public string PaymentMethodTypeDto { get; set; } = "INSTALLMENT";
    public string[]? ForcedPaymentMethodTypes { get; set; }
    [JsonPropertyName("returnURL")] public string ReturnUrl { get; set; } = "";
    public string TransactionId { get; set; } = "";
}

public class SnappPayPaymentTokenResponse
{
    public string? PaymentToken { get; set; }
    public string? PaymentPageUrl { get; set; }
}

public class SnappPayTransactionResponse
{
    public string? TransactionId { get; set; }
}

public class SnappPayStatusResponse
{
    public string? TransactionId { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// Names the payment by its token and resends the amounts and cart; it has no mobile, return URL or
/// transaction id.
/// </summary>
public class SnappPayUpdateRequest
{
    public string PaymentToken { get; set; } = "";
    public long Amount { get; set; }
    public List<SnappPayCart> CartList { get; set; } = [];
    public long DiscountAmount { get; set; }
    public long ExternalSourceAmount { get; set; }
    public string PaymentMethodTypeDto { get; set; } = "INSTALLMENT";
}

/// <summary>
/// کلاینت پرداخت اقساطی اسنپ‌پی: توکن OAuth و سپس APIهای /api/online/... روی آدرس SnappPay:BaseUrl.
/// پاسخ‌ها در پوشش {successful, response, errorData} می‌آیند.
/// </summary>
public class SnappPayService : ISnappPayService
{
    /// <summary>
    /// Appears in the Persian messages and as the Provider value in log entries.
    /// </summary>
    private const string Name = "اسنپ‌پی";

    private readonly HttpClient _http;
    private readonly SnappPayOptions _options;
    private readonly ILogger<SnappPayService> _logger;

    public SnappPayService(HttpClient http, IOptions<SnappPayOptions> options, ILogger<SnappPayService> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Only reflects the options. Methods called while unconfigured fail inside OnlinePaymentApi
    /// without any network call.
    /// </summary>
    public bool IsConfigured => _options.IsConfigured;

    /// <summary>
    /// The amount goes into the query string as a plain integer, so 25000000 gives
    /// ?amount=25000000, and the GET carries no body.
    /// </summary>
    public Task<SnappPayServiceResult<SnappPayEligibleResponse>> GetEligibilityAsync(long amountRial, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayEligibleResponse>(HttpMethod.Get, $"/api/online/offer/v1/eligible?amount={amountRial}", null, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayPaymentTokenResponse>> GetPaymentTokenAsync(SnappPayPaymentTokenRequest request, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayPaymentTokenResponse>(HttpMethod.Post, "/api/online/payment/v1/token", request, cancellationToken);

    /// <summary>
    /// Verify, settle, revert and cancel all post the single field paymentToken and differ only in
    /// path.
    /// </summary>
    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> VerifyAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/verify", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> SettleAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/settle", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> RevertAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/revert", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> CancelAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/cancel", new { paymentToken }, cancellationToken);

    /// <summary>
    /// The token is escaped because it travels in the query string rather than in a body.
    /// </summary>
    public Task<SnappPayServiceResult<SnappPayStatusResponse>> GetStatusAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayStatusResponse>(HttpMethod.Get, "/api/online/payment/v1/status?paymentToken=" + Uri.EscapeDataString(paymentToken), null, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> UpdateAsync(SnappPayUpdateRequest request, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/update", request, cancellationToken);

    /// <summary>
    /// Awaiting the shared call and copying its tuple keeps HTTP and JSON handling out of this
    /// class.
    /// </summary>
    private async Task<SnappPayServiceResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var (success, data, message) = await OnlinePaymentApi.SendAsync<T>(_http, _options, Name, _logger, method, path, body, ct);
        return new SnappPayServiceResult<T> { Success = success, Data = data, Message = message };
    }
}
