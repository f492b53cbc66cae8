/*
 * Client for ZarinPal's v4 gateway. RequestAsync registers an amount in IRR with a callback and
 * gets back an authority. StartPayUrl turns that authority into the page the buyer is sent to.
 * VerifyAsync later confirms the same amount for that authority. Both calls go through PostAsync,
 * which returns either the reply's data object or a Persian error, never both. ReadString and
 * ReadInt then pull fields from that object, whether they arrive as strings or as numbers.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>نتیجهٔ درخواست یا تایید پرداخت زرین‌پال.</summary>
public class ZarinPalResult
{
    public bool Success { get; init; }
    public string? Authority { get; init; }
    public string? Message { get; init; }
    public string? RefId { get; init; }
    public string? CardPan { get; init; }

    public static ZarinPalResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// کلاینت زرین‌پال (API نسخهٔ ۴): pg/v4/payment/request.json، pg/StartPay/{authority} و
/// pg/v4/payment/verify.json روی آدرس پایهٔ PaymentGateways:ZarinPal:BaseUrl.
/// </summary>
public class ZarinPalService : IZarinPalService
{
    private readonly HttpClient _http;
    private readonly ZarinPalGatewayOptions _options;
    private readonly ILogger<ZarinPalService> _logger;

    public ZarinPalService(HttpClient http, IOptions<PaymentGatewayOptions> options, ILogger<ZarinPalService> logger)
    {
        _http = http;
        _options = options.Value.ZarinPal;
        _logger = logger;
    }

    /// <summary>
    /// Both the merchant id and the base URL must be non-blank. RequestAsync and VerifyAsync check
    /// this first and fail without a network call.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_options.MerchantId) && !string.IsNullOrWhiteSpace(_options.BaseUrl);

    public bool IsSandbox => _options.IsSandbox;

    private string BaseUrl => _options.BaseUrl.TrimEnd('/');

    public async Task<ZarinPalResult> RequestAsync(long amountRial, string description, string callbackUrl,
        string? mobile, string orderId, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return ZarinPalResult.Fail("درگاه زرین‌پال پیکربندی نشده است.");
        // order_id is always sent and mobile only when it is non-blank.
        var metadata = new Dictionary<string, string> { ["order_id"] = orderId };
        if (!string.IsNullOrWhiteSpace(mobile)) metadata["mobile"] = mobile;
        var (data, error) = await PostAsync(BaseUrl + "/pg/v4/payment/request.json", new
        {
            merchant_id = _options.MerchantId,
            amount = amountRial,
            currency = "IRR",
            description,
            callback_url = callbackUrl,
            metadata
        }, cancellationToken);
        // PostAsync returns an error text whenever data is null, so error! always has a value
        // here.
        if (data is not JsonElement d) return ZarinPalResult.Fail(error!);

        var authority = ReadString(d, "authority");
        // Success needs code 100 and a non-blank authority. A code sent as the string "100" also
        // passes, because ReadInt parses ReadString's text.
        if (ReadInt(d, "code") != 100 || string.IsNullOrWhiteSpace(authority))
            return ZarinPalResult.Fail(ReadString(d, "message") ?? "زرین‌پال درخواست پرداخت را نپذیرفت.");
        return new ZarinPalResult { Success = true, Authority = authority, Message = ReadString(d, "message") };
    }

    /// <summary>
    /// Uses the same base URL as the API calls, so the payment page always matches the configured
    /// host. The authority is escaped into the path.
    /// </summary>
    public string StartPayUrl(string authority) => BaseUrl + "/pg/StartPay/" + Uri.EscapeDataString(authority);

    public async Task<ZarinPalResult> VerifyAsync(long amountRial, string authority,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) return ZarinPalResult.Fail("درگاه زرین‌پال پیکربندی نشده است.");
        var (data, error) = await PostAsync(BaseUrl + "/pg/v4/payment/verify.json", new
        {
            merchant_id = _options.MerchantId,
            amount = amountRial,
            authority
        }, cancellationToken);
        if (data is not JsonElement d) return ZarinPalResult.Fail(error!);

        // 100 = verified now, 101 = verified before.
        var code = ReadInt(d, "code");
        // Any other code fails with the reply's message or a default Persian text, including a
        // missing or non-integer code that ReadInt turns into null.
        if (code is not (100 or 101))
            return ZarinPalResult.Fail(ReadString(d, "message") ?? "پرداخت زرین‌پال تایید نشد.");
        return new ZarinPalResult
        {
            Success = true,
            Authority = authority,
            Message = ReadString(d, "message"),
            RefId = ReadString(d, "ref_id"),
            CardPan = ReadString(d, "card_pan")
        };
    }

    /// <summary>Returns the "data" object, or a Persian error built from "errors", the status or the exception.</summary>
    private async Task<(JsonElement? data, string? error)> PostAsync(string url, object body, CancellationToken ct)
    {
        try
        {
            // The anonymous bodies already use snake_case member names, and the default web
            // camelCase policy leaves them unchanged.
            using var response = await _http.PostAsJsonAsync(url, body, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonElement root;
            // Empty or non-JSON text throws JsonException here and is reported as unreadable,
            // whatever the HTTP status.
            try { root = JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException)
            {
                _logger.LogWarning("ZarinPal {Url} answered {Status} with an unreadable body", url, response.StatusCode);
                return (null, "پاسخ زرین‌پال قابل خواندن نبود.");
            }

            // data is returned only when it is an object and the status is 2xx. A data object that
            // comes with a 4xx status falls through to the error path.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object && response.IsSuccessStatusCode)
                return (data, null);

            int? code = null;
            // When errors is an object, its code chooses a text from ErrorText. Without one, the
            // HTTP status code goes into the message instead.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Object)
            {
                code = ReadInt(errors, "code");
                _logger.LogWarning("ZarinPal {Url} failed: {Status} {Code} {Message}", url, response.StatusCode, code, ReadString(errors, "message"));
            }
            else _logger.LogWarning("ZarinPal {Url} failed: {Status}", url, response.StatusCode);
            return (null, code is null ? $"زرین‌پال با کد {(int)response.StatusCode} پاسخ داد." : ErrorText(code.Value));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("ZarinPal {Url} timed out", url);
            return (null, "پاسخ زرین‌پال دیر رسید.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "ZarinPal {Url} failed", url);
            return (null, "ارتباط با زرین‌پال برقرار نشد.");
        }
    }

    /// <summary>Persian text for ZarinPal's error codes.</summary>
    private static string ErrorText(int code) => code switch
    {
        -9 => "اطلاعات ارسالی به زرین‌پال نامعتبر است.",
        -10 or -11 or -12 => "مرچنت زرین‌پال نامعتبر یا غیرفعال است.",
        -50 => "مبلغ پرداخت با مبلغ تراکنش یکسان نیست.",
        -51 => "پرداخت زرین‌پال انجام نشده است.",
        -54 => "شناسهٔ پرداخت زرین‌پال نامعتبر است.",
        _ => $"زرین‌پال درخواست را نپذیرفت (کد {code})."
    };

    /// <summary>
    /// Numbers come back as their raw JSON text, so a ref_id of 201 becomes "201". Booleans,
    /// objects, null and a missing property all give null.
    /// </summary>
    private static string? ReadString(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null
            }
            : null;

    /// <summary>
    /// Accepts an integer sent either as a number or as a string. 100.5, "abc" or a missing field
    /// give null.
    /// </summary>
    private static int? ReadInt(JsonElement e, string name)
        => int.TryParse(ReadString(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
}
