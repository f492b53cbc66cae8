/*
 * Shared HTTP plumbing for the installment clients. RequestTokenAsync gets a password-grant token.
 * SendAsync wraps that token call, the authenticated request and the envelope check, and returns a
 * (Success, Data, Message) tuple that each service copies into its own result type. TryRead parses
 * replies with the shared Json options. RequestTokenAsync has no catch of its own, so its callers
 * wrap it in try blocks, as SendAsync does.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// The HTTP side that SnappPay and TorobPay share: an OAuth password-grant token, then the
/// /api/online/... call, whose answer comes in the envelope {successful, response, errorData}.
/// Never throws for a configuration gap, HTTP error, timeout or unreadable body. DigiPay uses
/// its token request and JSON reading too.
/// </summary>
internal static class OnlinePaymentApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Skipping null properties
    /// keeps optional fields such as ForcedPaymentMethodTypes out of request bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task<(bool Success, T? Data, string? Message)> SendAsync<T>(HttpClient http,
        ProviderClientOptions options, string name, ILogger logger, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // name is used only in log entries and in the Persian messages.
        if (!options.IsConfigured) return Fail<T>($"درگاه {name} پیکربندی نشده است.");
        var baseUrl = options.BaseUrl.TrimEnd('/');
        try
        {
            // A fresh access token per call: the token call is cheap and nothing stale is kept.
            var (accessToken, tokenStatus) = await RequestTokenAsync(http, options, baseUrl + "/api/online/v1/oauth/token", "online-merchant", ct);
            if (accessToken is null)
            {
                logger.LogWarning("{Provider} token failed: {Status}", name, tokenStatus);
                return Fail<T>($"ورود به {name} ناموفق بود (کد {(int)tokenStatus}).");
            }

            using var request = new HttpRequestMessage(method, baseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // GET calls pass a null body, so they send no content at all.
            if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            using var response = await http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // An empty or non-JSON body makes TryRead return null. It is reported as unreadable,
            // or by its HTTP code when the status was not a success.
            var envelope = TryRead<Envelope<T>>(text);
            if (envelope is null)
            {
                logger.LogWarning("{Provider} {Path} answered {Status} with an unreadable body", name, path, response.StatusCode);
                return Fail<T>(response.IsSuccessStatusCode
                    ? $"پاسخ {name} قابل خواندن نبود."
                    : $"{name} با کد {(int)response.StatusCode} پاسخ داد.");
            }

            // Success needs all three: a 2xx status, successful true and a non-null response. A
            // 200 with successful false fails, using errorData.message when present.
            if (!response.IsSuccessStatusCode || !envelope.Successful || envelope.Response is null)
            {
                logger.LogWarning("{Provider} {Path} failed: {Status} {Code} {Message}", name, path,
                    response.StatusCode, envelope.ErrorData?.ErrorCode, envelope.ErrorData?.Message);
                return Fail<T>(envelope.ErrorData?.Message ?? $"{name} با کد {(int)response.StatusCode} پاسخ داد.");
            }

            return (true, envelope.Response, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("{Provider} {Path} timed out", name, path);
            return Fail<T>($"پاسخ {name} دیر رسید.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "{Provider} {Path} failed", name, path);
            return Fail<T>($"ارتباط با {name} برقرار نشد.");
        }
    }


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

    /// <summary>
    /// OAuth password grant with the client id and secret as Basic credentials; also DigiPay's.
    /// The token is null when the call failed or its body has none.
    /// </summary>
    public static async Task<(string? AccessToken, HttpStatusCode Status)> RequestTokenAsync(HttpClient http,
        ProviderClientOptions options, string tokenUrl, string? scope, CancellationToken ct)
    {
        // The configured user name and password go in the form fields; the client id and secret go
        // in the Basic header built below.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = options.UserName,
            ["password"] = options.Password
        };
        // SendAsync passes online-merchant as the scope; DigiPay passes null, so no scope field is
        // sent.
        if (scope is not null) form["scope"] = scope;
        using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, tokenUrl) { Content = new FormUrlEncodedContent(form) };
        // The header holds base64 of the UTF-8 text "id:secret". For example, id a and secret b
        // give YTpi.
        tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(options.ClientId + ":" + options.ClientSecret)));
        using var tokenResponse = await http.SendAsync(tokenRequest, ct);
        var tokenText = await tokenResponse.Content.ReadAsStringAsync(ct);
        // A token in a non-2xx body is ignored, and a blank token becomes null, so callers test
        // only for null. The status is returned either way for their messages.
        var accessToken = tokenResponse.IsSuccessStatusCode ? TryRead<TokenResponse>(tokenText)?.AccessToken : null;
        return (string.IsNullOrWhiteSpace(accessToken) ? null : accessToken, tokenResponse.StatusCode);
    }

    private static (bool Success, T? Data, string? Message) Fail<T>(string message) => (false, default, message);

    /// <summary>
    /// Returns null for malformed or empty text and for the JSON literal null; only JsonException
    /// is caught.
    /// </summary>
    public static TResult? TryRead<TResult>(string text) where TResult : class
    {
        try { return JsonSerializer.Deserialize<TResult>(text, Json); }
        catch (JsonException) { return null; }
    }
}
