// Stand-in for the Syberex ID/SMS API: one-time-code send and verify (/api/id/v1/otp/...), SMS
// notifications (/api/id/v1/sms/notify) and messages (/api/id/v1/messages/send). Every call needs
// the X-API-KEY header. What it was asked to send is logged and kept in SyberexStore for tests.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Providers;

public sealed record SyberexSent(string Kind, string Phone, string? Text,
    IReadOnlyDictionary<string, string>? Parameters, string? Reference, DateTime Utc);

/// <summary>Test hook: what the shop asked Syberex to send, and the codes it handed out.</summary>
public static class SyberexStore
{
    private static readonly ConcurrentQueue<SyberexSent> SentQueue = new();
    internal static readonly ConcurrentDictionary<string, (string Phone, string Code, DateTime ExpiresUtc)> Requests = new();

    public static IReadOnlyList<SyberexSent> Sent => SentQueue.ToArray();

    /// <summary>The code of the newest still-open request for this phone, or null.</summary>
    public static string? LastCodeFor(string phone)
        => Requests.Values.Where(r => r.Phone == phone).OrderBy(r => r.ExpiresUtc).Select(r => r.Code).LastOrDefault();

    internal static void Add(SyberexSent sent) => SentQueue.Enqueue(sent);

    public static void Clear()
    {
        SentQueue.Clear();
        Requests.Clear();
    }
}

public static class SyberexEndpoints
{
    public sealed record SendBody([property: JsonPropertyName("phone_number")] string? PhoneNumber);

    public sealed record VerifyBody(
        [property: JsonPropertyName("phone_number")] string? PhoneNumber,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("request_id")] string? RequestId);

    public sealed record SmsBody(string? Phone, Dictionary<string, string>? Sms, string? Reference);

    public sealed record MessageBody(string? Phone, string? Text);

    /// <summary>With an empty configured key any non-empty X-API-KEY is accepted.</summary>
    public static void Map(IEndpointRouteBuilder app, string? apiKey)
    {
        var api = app.MapGroup("/api/id/v1").AddEndpointFilter(async (context, next) =>
        {
            var key = context.HttpContext.Request.Headers["X-API-KEY"].ToString();
            var ok = string.IsNullOrEmpty(apiKey) ? key.Length > 0 : key == apiKey;
            return ok ? await next(context) : Results.Json(new { message = "کلید API نامعتبر است." }, statusCode: 401);
        });

        api.MapPost("/otp/send", (SendBody body, ILoggerFactory loggers) =>
        {
            var phone = body.PhoneNumber?.Trim() ?? "";
            if (!Regex.IsMatch(phone, "^09\\d{9}$"))
                return Results.Json(new { message = "شماره موبایل معتبر نیست." }, statusCode: 400);
            var code = RandomNumberGenerator.GetInt32(10_000, 1_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var requestId = Guid.NewGuid().ToString("N");
            SyberexStore.Requests[requestId] = (phone, code, DateTime.UtcNow.AddMinutes(5));
            loggers.CreateLogger("Syberex").LogInformation("OTP for {Phone}: {Code} (request {RequestId})", phone, code, requestId);
            return Results.Json(new { request_id = requestId, dev_code = code });
        });

        api.MapPost("/otp/verify", (VerifyBody body) =>
        {
            var phone = body.PhoneNumber?.Trim() ?? "";
            if (body.RequestId is null || !SyberexStore.Requests.TryGetValue(body.RequestId, out var request)
                || request.ExpiresUtc < DateTime.UtcNow || request.Phone != phone)
                return Results.Json(new { message = "درخواست کد منقضی شده است؛ دوباره کد بگیرید." }, statusCode: 400);
            if (request.Code != body.Code?.Trim())
                return Results.Json(new { message = "کد تایید نادرست است." }, statusCode: 400);

            SyberexStore.Requests.TryRemove(body.RequestId, out _);
            return Results.Json(new { user = new { sub = "sx-" + phone, phoneNumber = phone, name = (string?)null } });
        });

        api.MapPost("/sms/notify", (SmsBody body, ILoggerFactory loggers) =>
        {
            if (string.IsNullOrWhiteSpace(body.Phone) || body.Sms is not { Count: > 0 })
                return Results.Json(new { message = "شماره یا متغیرهای پیامک خالی است." }, statusCode: 400);
            SyberexStore.Add(new SyberexSent("sms", body.Phone, null, body.Sms, body.Reference, DateTime.UtcNow));
            loggers.CreateLogger("Syberex").LogInformation("SMS to {Phone} ({Reference}): {Parameters}",
                body.Phone, body.Reference, string.Join(", ", body.Sms.Select(p => p.Key + "=" + p.Value)));
            return Results.Json(new { message = "ok" });
        });

        api.MapPost("/messages/send", (MessageBody body, ILoggerFactory loggers) =>
        {
            if (string.IsNullOrWhiteSpace(body.Phone) || string.IsNullOrWhiteSpace(body.Text))
                return Results.Json(new { message = "شماره یا متن پیام خالی است." }, statusCode: 400);
            SyberexStore.Add(new SyberexSent("message", body.Phone, body.Text, null, null, DateTime.UtcNow));
            loggers.CreateLogger("Syberex").LogInformation("Message to {Phone}: {Text}", body.Phone, body.Text);
            return Results.Json(new { message = "ok" });
        });
    }
}
