/*
 * Sends text messages and templated SMS through an HTTP API, authenticating each request with an
 * API key header and bounding each request with a ten-second timeout. Callers either await
 * SendAsync or SendSmsAsync directly, or call Enqueue or EnqueueSms, which write items to a
 * bounded in-memory channel in SyberexOutbox. SyberexOutboxSender is the channel's single reader.
 * It takes items in the order they were written and sends them one at a time, each through a
 * messenger resolved from a new scope. Static builders produce the Persian message bodies, SMS
 * parameter maps and normalized mobile numbers that callers pass in.
 */
using System.Text.Json;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

// Thin HTTP client for the Syberex wapi.
// All sends are wrapped in try/catch so a failed or unreachable endpoint never breaks the calling flow.
public class SyberexMessenger
{
    /// <summary>
    /// Applies to both send paths. It is linked with the caller's token, so a timeout can be told
    /// apart from the caller cancelling.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly IHttpClientFactory _httpFactory;
    private readonly SyberexOutbox _outbox;
    private readonly ILogger<SyberexMessenger> _logger;
    private readonly SyberexOptions _syberex;

    public SyberexMessenger(IHttpClientFactory httpClientFactory,
        IOptions<SyberexOptions> syberexOptions,
        SyberexOutbox outbox,
        ILogger<SyberexMessenger> logger)
    {
        _httpFactory = httpClientFactory;
        _outbox = outbox;
        _logger = logger;
        // Options are read once, when the messenger is constructed.
        _syberex = syberexOptions.Value;
    }

    public bool IsConfigured => _syberex.IsConfigured;

    // Fire-and-forget path: send as soon as possible, but never
    // wait for the provider before returning to the caller.
    public void Enqueue(string phone, string text)
    {
        // When the messenger is not configured, the message is dropped silently. The outbox is
        // never touched, so nothing piles up in the channel.
        if (!IsConfigured) return;
        _outbox.Enqueue(phone, text);
    }

    public void EnqueueSms(string phone, IReadOnlyDictionary<string, string> parameters, string reference)
    {
        if (!IsConfigured) return;
        _outbox.EnqueueSms(phone, parameters, reference);
    }

    public async Task<(bool Success, string? Message)> SendSmsAsync(string phone,
        IReadOnlyDictionary<string, string> parameters, string reference,
        CancellationToken ct = default)
    {
        // The returned message is a user-facing Persian string, or the provider's own text taken
        // from ReadMessage. It is null only on success.
        if (!IsConfigured)
            return (false, "اتصال به الوکادو (کلید API) پیکربندی نشده است.");
        if (string.IsNullOrWhiteSpace(phone) || parameters.Count == 0)
            return (false, "شماره یا متغیرهای پیامک خالی است.");

        // If either the caller's token or the ten-second timer fires, the linked token cancels the
        // POST and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SendTimeout);
        try
        {
            var http = _httpFactory.CreateClient("syberex");
            // The header is removed before it is added, so it ends up with one value, the
            // configured key, even if the client already carried one.
            http.DefaultRequestHeaders.Remove("X-API-KEY");
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-API-KEY", _syberex.ApiKey);
            // Trimming the trailing slash avoids a double slash. For example, a base of "host/"
            // becomes "host/api/id/v1/sms/notify".
            using var resp = await http.PostAsJsonAsync(
                _syberex.BaseUrl.TrimEnd('/') + "/api/id/v1/sms/notify",
                new { phone = phone.Trim(), sms = parameters, reference }, timeout.Token);
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = await resp.Content.ReadAsStringAsync(timeout.Token);
            _logger.LogWarning("Syberex SMS to {Phone} failed: {Status} {Body}", phone, resp.StatusCode, Truncate(body));
            // If the body has no string "message" field, the fallback text embeds the numeric
            // status, such as 422.
            return (false, ReadMessage(body) ?? $"الوکادو با کد {(int)resp.StatusCode} پاسخ داد.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This branch is reached only when the timer fired and the caller's token did not.
            // Caller cancellation is not caught here and propagates.
            _logger.LogWarning("Syberex SMS to {Phone} timed out after {Seconds}s", phone, SendTimeout.TotalSeconds);
            return (false, "پاسخ الوکادو دیر رسید.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // All other failures, such as network or DNS errors, are logged and turned into a
            // failure result instead of being thrown.
            _logger.LogError(ex, "Syberex SMS to {Phone} failed", phone);
            return (false, "ارتباط با الوکادو برقرار نشد.");
        }
    }

    private static string? ReadMessage(string body)
    {
        try
        {
            // Empty or non-JSON bodies make Parse throw JsonException, which yields null.
            using var doc = JsonDocument.Parse(body);
            // Returns the text only when the root is an object whose "message" property is a
            // string. Arrays, numbers and null values all yield null.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("message", out var m) &&
                   m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the variable map for the SMS template. MYTITLE is cut to its first 60 characters.
    /// AMOUNT uses invariant N0, so 1234567.8 becomes "1,234,568".
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildOrderSmsParameters(
        string title,
        string siteTitle,
        string orderNumber,
        decimal amount) => new Dictionary<string, string>
        {
            ["TITLE"] = title,
            ["MYTITLE"] = siteTitle.Length > 60 ? siteTitle[..60] : siteTitle,
            ["ORDER"] = orderNumber,
            ["AMOUNT"] = amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Same request pattern as SendSmsAsync, against the messages endpoint, but it reports only
    /// success or failure. Failure details go to the log.
    /// </summary>
    public async Task<bool> SendAsync(string phone, string text, CancellationToken ct = default)
    {
        if (!IsConfigured || string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(text))
            return false;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SendTimeout);

        try
        {
            var http = _httpFactory.CreateClient("syberex");
            http.DefaultRequestHeaders.Remove("X-API-KEY");
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-API-KEY", _syberex.ApiKey);

            using var resp = await http.PostAsJsonAsync(
                _syberex.BaseUrl.TrimEnd('/') + "/api/id/v1/messages/send",
                new { phone = phone.Trim(), text },
                timeout.Token);

            if (resp.IsSuccessStatusCode) return true;

            var body = await resp.Content.ReadAsStringAsync(timeout.Token);
            _logger.LogWarning("Syberex message to {Phone} failed: {Status} {Body}",
                phone, resp.StatusCode, Truncate(body));
            return false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("Syberex message to {Phone} timed out after {Seconds}s",
                phone, SendTimeout.TotalSeconds);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Syberex message to {Phone} failed", phone);
            return false;
        }
    }

    /// <summary>
    /// Keeps logged provider bodies to at most 300 characters.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 300 ? value : value[..300];

    /// <summary>
    /// Unlike AMOUNT in the SMS parameters, the N0 amounts in these builders are formatted with the
    /// current culture.
    /// </summary>
    public static string BuildBuyerMessage(string siteName, string orderNumber, decimal total, string trackUrl) =>
        $"سفارش شما در «{siteName}» ثبت شد ✅\r\n\r\n" +
        $"شمارهٔ سفارش: {orderNumber}\r\n" +
        $"مبلغ پرداخت‌شده: {total:N0} تومان\r\n\r\n" +
        $"پیگیری سفارش:\r\n{trackUrl}";

    public static string BuildSellerMessage(string siteName, string orderNumber, string buyerName,
        decimal amount, int itemCount, string panelUrl) =>
        $"سفارش جدید در «{siteName}» 🛒\r\n\r\n" +
        $"شمارهٔ سفارش: {orderNumber}\r\n" +
        $"خریدار: {buyerName}\r\n" +
        $"تعداد اقلام: {itemCount}\r\n" +
        $"مبلغ سهم شما: {amount:N0} تومان\r\n\r\n" +
        $"برای ثبت کد رهگیری پستی وارد پنل فروشنده شوید:\r\n{panelUrl}";

    // Normalizes a phone number to Syberex's required format: exactly 11 digits
    // starting with 09. Persian/Arabic digits are converted, spaces and dashes
    // removed. Returns null when the input cannot be turned into a valid mobile
    // number, so the caller can report it instead of sending a request we know
    // Syberex will reject.
    public static string? NormalizeMobile(string phone)
    {
        // Persian and Arabic-Indic digits are mapped to ASCII digits by offset from their zero,
        // and every other non-digit is discarded. A null input behaves like an empty string and
        // ends as null.
        var digits = new string((phone ?? "")
            .Select(c => c switch
            {
                >= '۰' and <= '۹' => (char)(c - '۰' + '0'),
                >= '٠' and <= '٩' => (char)(c - '٠' + '0'),
                _ => c
            })
            .Where(char.IsAsciiDigit)
            .ToArray());

        // The "0098" branch does not check length; the final check handles that. For example,
        // "0098 912 345 6789" gives "00989123456789", which becomes "09123456789". For "+98 912
        // 345 6789", the 12 digits "989123456789" also become "09123456789".
        if (digits.StartsWith("0098", StringComparison.Ordinal))
            digits = "0" + digits[4..];
        else if (digits.StartsWith("98", StringComparison.Ordinal) && digits.Length == 12)
            digits = "0" + digits[2..];
        else if (digits.StartsWith('9') && digits.Length == 10)
            // A bare 10-digit number (9xxxxxxxxx) means the user dropped the leading 0.
            digits = "0" + digits;

        // Anything else, such as "0912345678" with only 10 digits, returns null.
        return digits.Length == 11 && digits.StartsWith("09", StringComparison.Ordinal) ? digits : null;
    }

    public static string BuildShippedMessage(string siteName, string orderNumber, string trackingCode) =>
        $"سفارش {orderNumber} در «{siteName}» ارسال شد 📦\r\n\r\n" +
        $"کد رهگیری پستی: {trackingCode}\r\n\r\n" +
        $"پس از دریافت کالا، لطفاً در پنل خرید‌های خود دکمهٔ «تایید دریافت» را بزنید.";

    public static string BuildLicenseMessage(string siteName, string domain, int days, string key) =>
        $"لایسنس «{siteName}» برای دامنهٔ {domain} صادر شد 🔑\r\n\r\n" +
        $"مدت اعتبار: {days} روز\r\n\r\n" +
        $"کلید لایسنس:\r\n{key}\r\n\r\n" +
        $"این کلید را در پنل مدیریت فروشگاه، بخش «لایسنس» ثبت کنید.";

    public static string BuildSupportMessage(string siteName, string orderNumber, string buyerName,
        string buyerPhone, decimal total, int itemCount, string adminUrl) =>
        $"سفارش جدید در «{siteName}» ثبت شد 🔔\r\n\r\n" +
        $"شمارهٔ سفارش: {orderNumber}\r\n" +
        $"خریدار: {buyerName}{(string.IsNullOrWhiteSpace(buyerPhone) ? "" : " (" + buyerPhone + ")")}\r\n" +
        $"تعداد اقلام: {itemCount}\r\n" +
        $"مبلغ کل: {total:N0} تومان\r\n\r\n" +
        $"جزئیات سفارش در پنل مدیریت:\r\n{adminUrl}";
}

public record SyberexOutboxItem(
    string Phone,
    string Text,
    IReadOnlyDictionary<string, string>? SmsParameters = null,
    string? SmsReference = null)
{
    /// <summary>
    /// For SMS items, Text is null even though it is declared non-nullable, so check IsSms before
    /// reading Text.
    /// </summary>
    public bool IsSms => SmsParameters is not null;
}

// Keeps provider latency out of the calling request while preserving ordered delivery.
public class SyberexOutbox
{
    private const int Capacity = 1000;
    /// <summary>
    /// At most 1000 pending items; once full, new writes are dropped rather than blocking the
    /// checkout request. SingleReader holds because SyberexOutboxSender is the only consumer.
    /// </summary>
    private readonly System.Threading.Channels.Channel<SyberexOutboxItem> _channel =
        System.Threading.Channels.Channel.CreateBounded<SyberexOutboxItem>(
            new System.Threading.Channels.BoundedChannelOptions(Capacity)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite,
                SingleReader = true
            });

    private readonly ILogger<SyberexOutbox> _logger;

    public SyberexOutbox(ILogger<SyberexOutbox> logger) => _logger = logger;

    /// <summary>
    /// SyberexOutboxSender consumes items from this reader.
    /// </summary>
    public System.Threading.Channels.ChannelReader<SyberexOutboxItem> Reader => _channel.Reader;

    public void Enqueue(string phone, string text)
    {
        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(text)) return;
        // The phone is only trimmed here. NormalizeMobile is not applied, so callers must pass the
        // form they want sent.
        Write(new SyberexOutboxItem(phone.Trim(), text));
    }

    public void EnqueueSms(string phone, IReadOnlyDictionary<string, string> parameters, string reference)
    {
        if (string.IsNullOrWhiteSpace(phone) || parameters.Count == 0) return;
        // Text is deliberately null here. IsSms makes the sender use the SMS path for this item.
        Write(new SyberexOutboxItem(phone.Trim(), null!, parameters, reference));
    }

    private void Write(SyberexOutboxItem item)
    {
        // TryWrite never blocks, so a producer such as a checkout request returns immediately
        // whatever the channel's state.
        if (!_channel.Writer.TryWrite(item))
            _logger.LogWarning("Syberex outbox is full ({Capacity}); dropping a notification", Capacity);
    }
}

public class SyberexOutboxSender : BackgroundService
{
    private readonly SyberexOutbox _outbox;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SyberexOutboxSender> _logger;

    public SyberexOutboxSender(SyberexOutbox outbox, IServiceScopeFactory scopeFactory,
        ILogger<SyberexOutboxSender> logger)
    {
        _outbox = outbox;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Each item is awaited before the next is read, so sends are strictly sequential and
            // follow the order of writes.
            await foreach (var item in _outbox.Reader.ReadAllAsync(stoppingToken))
            {
                try
                {
                    // Each item gets a new scope, and the messenger is resolved from it. Disposing
                    // the scope after the send releases anything resolved for that item.
                    using var scope = _scopeFactory.CreateScope();
                    var messenger = scope.ServiceProvider.GetRequiredService<SyberexMessenger>();
                    // Results are ignored. The messenger already logs failures, and a failed item
                    // is not retried or re-queued.
                    if (item.IsSms)
                        await messenger.SendSmsAsync(item.Phone, item.SmsParameters!, item.SmsReference!, stoppingToken);
                    else
                        await messenger.SendAsync(item.Phone, item.Text, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One failing item is logged and the loop continues with the next one.
                    _logger.LogError(ex, "Sending a queued Syberex message failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Process shutdown.
        }
    }
}
