/*
 * HTTP client for DigiPay. CreatePurchaseTicketAsync and VerifyPurchaseAsync build a path and an
 * anonymous body. SendAsync gets a fresh OAuth token through OnlinePaymentApi.RequestTokenAsync,
 * posts the body with that bearer token, and reads the reply twice: once as the payload type and
 * once for its result block. Every failure, from missing configuration to a timeout, comes back as
 * a DigiPayServiceResult with Success false and a Persian message; only cancellation through the
 * caller's token escapes as an exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// Success is true only when both the HTTP status and result.status succeeded; Data is then the
/// parsed payload, and Message is DigiPay's own text, which may be null.
/// </summary>
public class DigiPayServiceResult<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Message { get; init; }
}

public class DigiPayTicketResponse
{
    public string? Ticket { get; set; }
    public string? RedirectUrl { get; set; }
}

public class DigiPayVerifyResponse
{
    public string? TrackingCode { get; set; }
    public string? ProviderId { get; set; }
    public long Amount { get; set; }
}

public class DigiPayBasketDetailsDto
{
    public string? BasketId { get; set; }
    public List<DigiPayBasketItemDto> Items { get; set; } = [];
}

public class DigiPayBasketItemDto
{
    public string? ProductCode { get; set; }
    public string? Title { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// کلاینت دیجی‌پی: توکن OAuth، ساخت بلیت خرید (tickets/business) و تایید خرید (purchases/verify)
/// روی آدرس DigiPay:BaseUrl. هر پاسخ یک result با status دارد که صفر یعنی موفق.
/// </summary>
public class DigiPayService : IDigiPayService
{
    private readonly HttpClient _http;
    private readonly DigiPayOptions _options;
    private readonly ILogger<DigiPayService> _logger;

    public DigiPayService(HttpClient http, IOptions<DigiPayOptions> options, ILogger<DigiPayService> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// The ticket type comes from options into the query string. The shared options write the
    /// anonymous body in camelCase and leave out a null basket instead of sending it as null.
    /// </summary>
    public Task<DigiPayServiceResult<DigiPayTicketResponse>> CreatePurchaseTicketAsync(string cellNumber, long amount,
        string providerId, string callbackUrl, DigiPayBasketDetailsDto? basketDetails = null,
        CancellationToken cancellationToken = default)
        => SendAsync<DigiPayTicketResponse>($"/digipay/api/tickets/business?type={_options.TicketType}", new
        {
            amount,
            cellNumber,
            providerId,
            callbackUrl,
            basketDetailsDto = basketDetails
        }, cancellationToken);

    /// <summary>
    /// A blank tracking code fails at once, with no HTTP call. Otherwise the code is escaped into
    /// the path, and a given verifyType replaces the configured type: verifyType 5 gives ?type=5.
    /// </summary>
    public Task<DigiPayServiceResult<DigiPayVerifyResponse>> VerifyPurchaseAsync(string trackingCode, string providerId,
        int? verifyType = null, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(trackingCode)
            ? Task.FromResult(Fail<DigiPayVerifyResponse>("کد پیگیری دیجی‌پی دریافت نشد."))
            : SendAsync<DigiPayVerifyResponse>(
                $"/digipay/api/purchases/verify/{Uri.EscapeDataString(trackingCode)}?type={verifyType ?? _options.TicketType}",
                new { providerId }, cancellationToken);

    private sealed class ResultInfo
    {
        public int Status { get; set; }
        public string? Message { get; set; }
    }

    private static DigiPayServiceResult<T> Fail<T>(string? message)
        => new() { Success = false, Message = message ?? "درخواست دیجی‌پی ناموفق بود." };

    private async Task<DigiPayServiceResult<T>> SendAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        if (!_options.IsConfigured) return Fail<T>("درگاه دیجی‌پی پیکربندی نشده است.");
        var baseUrl = _options.BaseUrl.TrimEnd('/');
        try
        {
            // Exceptions from the token request are not caught there; they fall to the catch
            // blocks below. No scope field is sent, since scope is null.
            var (accessToken, tokenStatus) = await OnlinePaymentApi.RequestTokenAsync(_http, _options, baseUrl + "/digipay/api/oauth/token", null, ct);
            if (accessToken is null)
            {
                _logger.LogWarning("DigiPay token failed: {Status}", tokenStatus);
                return Fail<T>($"ورود به دیجی‌پی ناموفق بود (کد {(int)tokenStatus}).");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + path)
            {
                Content = JsonContent.Create(body, body.GetType(), options: OnlinePaymentApi.Json)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // The payload fields sit at the top level of the body beside result, so the same text
            // is read once as T and once as Wrapper. Either read gives null for empty or invalid
            // JSON.
            var data = OnlinePaymentApi.TryRead<T>(text);
            var result = OnlinePaymentApi.TryRead<Wrapper>(text)?.Result;
            // A body without a readable result counts as a failure even on HTTP 200, so a success
            // always carries a status from DigiPay.
            if (data is null || result is null)
            {
                _logger.LogWarning("DigiPay {Path} answered {Status} with an unreadable body", path, response.StatusCode);
                return Fail<T>(response.IsSuccessStatusCode
                    ? "پاسخ دیجی‌پی قابل خواندن نبود."
                    : $"دیجی‌پی با کد {(int)response.StatusCode} پاسخ داد.");
            }

            // Both checks must pass: a 200 with status 1 fails, and so does a 4xx with status 0.
            if (!response.IsSuccessStatusCode || result.Status != 0)
            {
                _logger.LogWarning("DigiPay {Path} failed: {Status} {Code} {Message}", path, response.StatusCode, result.Status, result.Message);
                return Fail<T>(result.Message ?? $"دیجی‌پی با کد {(int)response.StatusCode} پاسخ داد.");
            }

            return new DigiPayServiceResult<T> { Success = true, Data = data, Message = result.Message };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("DigiPay {Path} timed out", path);
            return Fail<T>("پاسخ دیجی‌پی دیر رسید.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "DigiPay {Path} failed", path);
            return Fail<T>("ارتباط با دیجی‌پی برقرار نشد.");
        }
    }

    private sealed class Wrapper
    {
        public ResultInfo? Result { get; set; }
    }
}
