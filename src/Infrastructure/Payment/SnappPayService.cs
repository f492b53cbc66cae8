using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

public class SnappPayServiceResult<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Message { get; init; }
}

public class SnappPayEligibleResponse
{
    public bool Eligible { get; set; }
    [JsonPropertyName("title_message")] public string? TitleMessage { get; set; }
    public string Description { get; set; } = "";
}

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
    private const string Name = "اسنپ‌پی";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    private readonly SnappPayOptions _options;
    private readonly ILogger<SnappPayService> _logger;

    public SnappPayService(HttpClient http, IOptions<SnappPayOptions> options, ILogger<SnappPayService> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    public bool IsConfigured => _options.IsConfigured;

    public Task<SnappPayServiceResult<SnappPayEligibleResponse>> GetEligibilityAsync(long amountRial, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayEligibleResponse>(HttpMethod.Get, $"/api/online/offer/v1/eligible?amount={amountRial}", null, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayPaymentTokenResponse>> GetPaymentTokenAsync(SnappPayPaymentTokenRequest request, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayPaymentTokenResponse>(HttpMethod.Post, "/api/online/payment/v1/token", request, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> VerifyAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/verify", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> SettleAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/settle", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> RevertAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/revert", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> CancelAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/cancel", new { paymentToken }, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayStatusResponse>> GetStatusAsync(string paymentToken, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayStatusResponse>(HttpMethod.Get, "/api/online/payment/v1/status?paymentToken=" + Uri.EscapeDataString(paymentToken), null, cancellationToken);

    public Task<SnappPayServiceResult<SnappPayTransactionResponse>> UpdateAsync(SnappPayUpdateRequest request, CancellationToken cancellationToken = default)
        => SendAsync<SnappPayTransactionResponse>(HttpMethod.Post, "/api/online/payment/v1/update", request, cancellationToken);

    private sealed class Envelope<T>
    {
        public bool Successful { get; set; }
        public T? Response { get; set; }
        public ErrorData? ErrorData { get; set; }
    }

    private sealed class ErrorData
    {
        public int ErrorCode { get; set; }
        public string? Message { get; set; }
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    }

    private static SnappPayServiceResult<T> Fail<T>(string? message)
        => new() { Success = false, Message = message ?? $"درخواست {Name} ناموفق بود." };

    private async Task<SnappPayServiceResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        if (!IsConfigured) return Fail<T>($"درگاه {Name} پیکربندی نشده است.");
        var baseUrl = _options.BaseUrl.TrimEnd('/');
        try
        {
            // A fresh access token per call: the token call is cheap and nothing stale is kept.
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/online/v1/oauth/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["scope"] = "online-merchant",
                    ["username"] = _options.UserName,
                    ["password"] = _options.Password
                })
            };
            tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(_options.ClientId + ":" + _options.ClientSecret)));
            using var tokenResponse = await _http.SendAsync(tokenRequest, ct);
            var tokenText = await tokenResponse.Content.ReadAsStringAsync(ct);
            var accessToken = tokenResponse.IsSuccessStatusCode ? TryRead<TokenResponse>(tokenText)?.AccessToken : null;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                _logger.LogWarning("{Provider} token failed: {Status}", nameof(SnappPayService), tokenResponse.StatusCode);
                return Fail<T>($"ورود به {Name} ناموفق بود (کد {(int)tokenResponse.StatusCode}).");
            }

            using var request = new HttpRequestMessage(method, baseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            var envelope = TryRead<Envelope<T>>(text);
            if (envelope is null)
            {
                _logger.LogWarning("{Provider} {Path} answered {Status} with an unreadable body", nameof(SnappPayService), path, response.StatusCode);
                return Fail<T>(response.IsSuccessStatusCode
                    ? $"پاسخ {Name} قابل خواندن نبود."
                    : $"{Name} با کد {(int)response.StatusCode} پاسخ داد.");
            }

            if (!response.IsSuccessStatusCode || !envelope.Successful || envelope.Response is null)
            {
                _logger.LogWarning("{Provider} {Path} failed: {Status} {Code} {Message}", nameof(SnappPayService), path,
                    response.StatusCode, envelope.ErrorData?.ErrorCode, envelope.ErrorData?.Message);
                return Fail<T>(envelope.ErrorData?.Message ?? $"{Name} با کد {(int)response.StatusCode} پاسخ داد.");
            }

            return new SnappPayServiceResult<T> { Success = true, Data = envelope.Response };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("{Provider} {Path} timed out", nameof(SnappPayService), path);
            return Fail<T>($"پاسخ {Name} دیر رسید.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "{Provider} {Path} failed", nameof(SnappPayService), path);
            return Fail<T>($"ارتباط با {Name} برقرار نشد.");
        }
    }

    private static TResult? TryRead<TResult>(string text) where TResult : class
    {
        try { return JsonSerializer.Deserialize<TResult>(text, Json); }
        catch (JsonException) { return null; }
    }
}
