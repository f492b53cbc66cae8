/*
 * Typed client for TorobPay credit purchases, built like the SnappPay client. Each public method
 * picks a verb, a path under /api/online and a body, and the private SendAsync routes them through
 * OnlinePaymentApi.SendAsync with TorobPay's options. Results come back as TorobPayServiceResult,
 * with Persian messages on failure. Besides IsConfigured, the service exposes the configured
 * minimum and maximum amounts; it reads them from options but never applies them itself.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// When Success is true, Data holds the parsed response and Message is null. On failure, Data is
/// default and Message gives the reason.
/// </summary>
public class TorobPayServiceResult<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Message { get; init; }
}

public class TorobPayEligibleResponse
{
    public bool Eligible { get; set; }
    [JsonPropertyName("title_message")] public string? TitleMessage { get; set; }
    public string Description { get; set; } = "";
}

/// <summary>
/// Id, like CartId below, is a string here, where the SnappPay classes use numbers.
/// </summary>
public class TorobPayCartItem
{
    public string Id { get; set; } = "";
    public long Amount { get; set; }
    public string Category { get; set; } = "";
    public int Count { get; set; }
    public string Name { get; set; } = "";
    public int CommissionType { get; set; }
}

public class TorobPayCart
{
    public string CartId { get; set; } = "";
    public List<TorobPayCartItem> CartItems { get; set; } = [];
    public bool IsShipmentIncluded { get; set; }
    public bool IsTaxIncluded { get; set; }
    public long ShippingAmount { get; set; }
    public long TaxAmount { get; set; }
    public long TotalAmount { get; set; }
}

/// <summary>
/// Beyond the SnappPay fields, this request carries the buyer's address, postal code, full name,
/// city, province and registration phone. These default to empty strings rather than null, so the
/// null-skipping options still write every one of them into the JSON.
/// </summary>
public class TorobPayPaymentTokenRequest
{
    public long Amount { get; set; }
    public List<TorobPayCart> CartList { get; set; } = [];
    public long DiscountAmount { get; set; }
    public long ExternalSourceAmount { get; set; }
    /// <summary>09xxxxxxxxx.</summary>
    public string Mobile { get; set; } = "";
    /// <summary>
    /// The default comes from TorobPayPaymentMethodType.OnlineCredit, the same default
    /// TorobPayUpdateRequest uses.
    /// </summary>
    public string PaymentMethodTypeDto { get; set; } = TorobPayPaymentMethodType.OnlineCredit;
    [JsonPropertyName("returnURL")] public string ReturnUrl { get; set; } = "";
    public string TransactionId { get; set; } = "";
    public string Address { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string CustomerFullName { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string RegistrationPhoneNumber { get; set; } = "";
}

public class TorobPayPaymentTokenResponse
{
    public string? PaymentToken { get; set; }
    public string? PaymentPageUrl { get; set; }
}

public class TorobPayTransactionResponse
{
    public string? TransactionId { get; set; }
}

public class TorobPayStatusResponse
{
    public string? TransactionId { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// Sent to the update path. It names the payment by its token and resends the amounts and cart, but
/// no buyer details.
/// </summary>
public class TorobPayUpdateRequest
{
    public string PaymentToken { get; set; } = "";
    public long Amount { get; set; }
    public List<TorobPayCart> CartList { get; set; } = [];
    public long DiscountAmount { get; set; }
    public long ExternalSourceAmount { get; set; }
    public string PaymentMethodTypeDto { get; set; } = TorobPayPaymentMethodType.OnlineCredit;
}

/// <summary>
/// کلاینت خرید اعتباری ترب‌پی، هم‌شکل اسنپ‌پی: توکن OAuth و سپس APIهای /api/online/... روی آدرس TorobPay:BaseUrl.
/// پاسخ‌ها در پوشش {successful, response, errorData} می‌آیند.
/// </summary>
public class TorobPayService : ITorobPayService
{
    /// <summary>
    /// Tells TorobPay messages and log entries apart from SnappPay ones, since both pass through
    /// the same shared code.
    /// </summary>
    private const string Name = "ترب‌پی";

    private readonly HttpClient _http;
    private readonly TorobPayOptions _options;
    private readonly ILogger<TorobPayService> _logger;

    public TorobPayService(HttpClient http, IOptions<TorobPayOptions> options, ILogger<TorobPayService> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    public bool IsConfigured => _options.IsConfigured;

    /// <summary>
    /// Both limits pass straight through from options. No method here compares an amount with them,
    /// so a caller has to check before asking for eligibility or a token.
    /// </summary>
    public long MinimumAmountRial => _options.MinimumAmountRial;

    public long MaximumAmountRial => _options.MaximumAmountRial;

    /// <summary>
    /// The rial amount becomes a query parameter, so 5000000 gives ?amount=5000000, and no body is
    /// sent.
    /// </summary>
    public Task<TorobPayServiceResult<TorobPayEligibleResponse>> GetEligibilityAsync(long amountRial, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayEligibleResponse>(HttpMethod.Get, $"/api/online/offer/v1/eligible?amount={amountRial}", null, cancellationToken);

    public Task<TorobPayServiceResult<TorobPayPaymentTokenResponse>> GetPaymentTokenAsync(TorobPayPaymentTokenRequest request, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayPaymentTokenResponse>(HttpMethod.Post, "/api/online/payment/v1/token", request, cancellationToken);

    /// <summary>
    /// Verify, settle, revert and cancel each post only { paymentToken } and differ only in their
    /// path.
    /// </summary>
    public Task<TorobPayServiceResult<TorobPayTransactionResponse>> VerifyAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/verify", new { paymentToken }, cancellationToken);

    public Task<TorobPayServiceResult<TorobPayTransactionResponse>> SettleAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/settle", new { paymentToken }, cancellationToken);

    public Task<TorobPayServiceResult<TorobPayTransactionResponse>> RevertAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/revert", new { paymentToken }, cancellationToken);

    public Task<TorobPayServiceResult<TorobPayTransactionResponse>> CancelAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/cancel", new { paymentToken }, cancellationToken);

    /// <summary>
    /// Escaped because the token is placed in the query string.
    /// </summary>
    public Task<TorobPayServiceResult<TorobPayStatusResponse>> GetStatusAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayStatusResponse>(HttpMethod.Get, "/api/online/payment/v1/status?paymentToken=" + Uri.EscapeDataString(paymentToken), null, cancellationToken);

    public Task<TorobPayServiceResult<TorobPayTransactionResponse>> UpdateAsync(TorobPayUpdateRequest request, CancellationToken cancellationToken = default)
        => SendAsync<TorobPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/update", request, cancellationToken);

    /// <summary>
    /// Returns the shared tuple as this client's result type; a cancellation by the caller still
    /// propagates as an exception.
    /// </summary>
    private async Task<TorobPayServiceResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var (success, data, message) = await OnlinePaymentApi.SendAsync<T>(_http, _options, Name, _logger, method, path, body, ct);
        return new TorobPayServiceResult<T> { Success = success, Data = data, Message = message };
    }
}
