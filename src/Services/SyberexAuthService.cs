/*
 * Signs shop users in with a one-time phone code from an external identity service. SendCodeAsync
 * posts the phone number and returns the service's request id. VerifyCodeAsync posts the code with
 * that id, creates or updates the matching user, and issues a cookie sign-in. Both methods check
 * configuration first and return failures as result records. Only cancellation escapes as an
 * exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WebApplication6.Shop.Services
{
    /// <summary>
    /// RequestId must be passed back to VerifyCodeAsync. DevCode is whatever "dev_code" string the
    /// service returns, and null when absent.
    /// </summary>
    public record SyberexSendResult(bool Success, string? RequestId, string? DevCode, string? Error);

    /// <summary>
    /// User is set only on success. Error carries a user-facing message otherwise.
    /// </summary>
    public record SyberexVerifyResult(bool Success, Domain.ShopUser? User, string? Error);

    public class SyberexAuthService
    {
        private System.Net.Http.IHttpClientFactory _httpClientFactory;
        private Data.ShopDbContext _db;
        private Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        private Microsoft.Extensions.Logging.ILogger<SyberexAuthService> _logger;
        public SyberexAuthService(System.Net.Http.IHttpClientFactory httpClientFactory, Data.ShopDbContext db, Microsoft.Extensions.Options.IOptions<Options.SyberexOptions> syberexOptions, Microsoft.Extensions.Options.IOptions<Options.ShopOptions> shopOptions, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor, Microsoft.Extensions.Logging.ILogger<SyberexAuthService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _db = db;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _syberex = syberexOptions.Value;
            _shop = shopOptions.Value;
        }

        private readonly Options.SyberexOptions _syberex;
        private readonly Options.ShopOptions _shop;
        /// <summary>
        /// Checked before any request, so an unconfigured service fails without network traffic.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return _syberex.IsConfigured;
            }
        }

        public async Task<SyberexSendResult> SendCodeAsync(string phone, CancellationToken ct = default)
        {
            phone = (phone ?? "").Trim();
            if (!IsConfigured)
            {
                return new SyberexSendResult(false, null, null, "ورود با الوکادو هنوز پیکربندی نشده است.");
            }

            // Requires exactly 11 digits starting with 09, e.g. "09121234567". "+989121234567" or
            // "9121234567" are rejected.
            if (!System.Text.RegularExpressions.Regex.IsMatch(phone, "^09\\d{9}$"))
            {
                return new SyberexSendResult(false, null, null, "شماره موبایل معتبر نیست (مثال: 09121234567).");
            }

            try
            {
                using var response = await CreateClient().PostAsJsonAsync(_syberex.BaseUrl.TrimEnd('/') + "/api/id/v1/otp/send", new { phone_number = phone }, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Syberex OTP send failed: {Status} {Body}", response.StatusCode, Truncate(body));
                    // Prefers the service's own "message" text and falls back to a fixed message
                    // when the body has none or is not a JSON object.
                    return new SyberexSendResult(false, null, null, ReadMessage(body) ?? "ارسال کد ناموفق بود.");
                }

                // A success body that is not valid JSON throws here and is reported by the catch
                // below as a connection failure.
                using var json = System.Text.Json.JsonDocument.Parse(body);
                var root = json.RootElement;
                return new SyberexSendResult(true, ReadString(root, "request_id"), ReadString(root, "dev_code"), null);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                _logger.LogError(ex, "Syberex OTP send failed");
                return new SyberexSendResult(false, null, null, "ارتباط با الوکادو برقرار نشد.");
            }
        }

        public async Task<SyberexVerifyResult> VerifyCodeAsync(string phone, string code, string requestId, CancellationToken ct = default)
        {
            // Unlike SendCodeAsync, the phone format is not checked here. The code is trimmed, but
            // requestId is sent as given.
            phone = (phone ?? "").Trim();
            if (!IsConfigured)
            {
                return new SyberexVerifyResult(false, null, "ورود با الوکادو هنوز پیکربندی نشده است.");
            }

            try
            {
                using var response = await CreateClient().PostAsJsonAsync(_syberex.BaseUrl.TrimEnd('/') + "/api/id/v1/otp/verify", new
                {
                    phone_number = phone,
                    code = (code ?? "").Trim(),
                    request_id = requestId,
                    scope = "profile phone avatar"
                }, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Syberex OTP verify failed: {Status} {Body}", response.StatusCode, Truncate(body));
                    return new SyberexVerifyResult(false, null, ReadMessage(body) ?? "کد تایید نامعتبر است.");
                }

                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A success status without a "user" object still counts as a failed verification.
                if (!root.TryGetProperty("user", out var user))
                {
                    return new SyberexVerifyResult(false, null, ReadString(root, "message") ?? "کد تایید نامعتبر است.");
                }

                var subject = ReadString(user, "sub");
                if (string.IsNullOrWhiteSpace(subject))
                {
                    return new SyberexVerifyResult(false, null, "پاسخ الوکادو ناقص بود.");
                }

                // The phone number reported by the service takes precedence over the one the
                // caller typed.
                var domainUser = await UpsertUserAsync(subject, ReadString(user, "phoneNumber") ?? phone, ReadString(user, "name"), ReadString(user, "avatarUrl"), ct);
                // The user has already been saved with a new login time at this point. An inactive
                // account is rejected only after that, and no cookie is issued.
                if (!domainUser.IsActive)
                {
                    return new SyberexVerifyResult(false, null, "حساب شما غیرفعال شده است.");
                }

                await SignInAsync(domainUser);
                return new SyberexVerifyResult(true, domainUser, null);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                _logger.LogError(ex, "Syberex OTP verify failed");
                return new SyberexVerifyResult(false, null, "ارتباط با الوکادو برقرار نشد.");
            }
        }

        /// <summary>
        /// Looks up the user by service subject first and by phone second, so an existing
        /// phone-only account gets linked to the subject on its first service login.
        /// </summary>
        private async System.Threading.Tasks.Task<Domain.ShopUser> UpsertUserAsync(string subject, string phone, string? name, string? avatarUrl, System.Threading.CancellationToken ct)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.SyberexSubject == subject, ct)
                ?? await _db.Users.FirstOrDefaultAsync(u => u.Phone == phone, ct);
            if (user is null)
            {
                user = new Domain.ShopUser
                {
                    Phone = phone
                };
                _db.Users.Add(user);
                // Admin status is granted only when the account is created. Existing users are
                // never promoted here.
                if (_shop.AdminPhones.Contains(phone))
                {
                    user.IsAdmin = true;
                }
            }

            user.SyberexSubject = subject;
            // Overwritten even when the service returns no avatar, which clears a previous value.
            user.AvatarUrl = avatarUrl;
            user.LastLoginUtc = System.DateTime.UtcNow;
            // Moves the user to the new phone only if no other user already holds it. Otherwise
            // the old phone is kept, avoiding two accounts with one number.
            if (user.Phone != phone && !await _db.Users.AnyAsync(u => u.Phone == phone && u.Id != user.Id, ct))
            {
                user.Phone = phone;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                user.DisplayName = name;
            }

            // All changes, including a newly added user, are written in this single save.
            await _db.SaveChangesAsync(ct);
            return user;
        }

        private async System.Threading.Tasks.Task SignInAsync(Domain.ShopUser user)
        {
            // Without an HTTP context the sign-in is skipped silently, and VerifyCodeAsync still
            // reports success.
            var context = _httpContextAccessor.HttpContext;
            if (context is null)
            {
                return;
            }

            // Issues a persistent cookie under the "Cookies" scheme that expires 30 days from now.
            await context.SignInAsync("Cookies", Infrastructure.ShopClaims.Build(user), new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = System.DateTimeOffset.UtcNow.AddDays(30)
            });
        }

        private System.Net.Http.HttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient("syberex");
            // Removing before adding leaves exactly one API key value, even if the named client's
            // configuration already sets the header.
            client.DefaultRequestHeaders.Remove("X-API-KEY");
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-API-KEY", _syberex.ApiKey);
            return client;
        }

        /// <summary>
        /// Returns null for invalid or empty JSON and for non-object roots such as arrays. This
        /// keeps the callers' fallback messages in use.
        /// </summary>
        private static string? ReadMessage(string body)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object ? ReadString(doc.RootElement, "message") : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private static string Truncate(string value)
        {
            // Limits logged response bodies to their first 300 characters. A 1000-character error
            // body is logged as 300.
            return value.Length > 300 ? value[..300] : value;
        }

        private static string? ReadString(System.Text.Json.JsonElement element, string property)
        {
            // A missing property, or one that is not a JSON string, yields null. For example,
            // "request_id": 42 reads as null.
            return element.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
        }
    }
}
