/*
 * Records one payment attempt per call as a PaymentTransaction whose database Id becomes its
 * tracking number, starts a payment with the matching gateway client, and later settles the
 * gateway's callback by loading that transaction again by tracking number. Each Start method
 * follows the same steps: check the mobile and eligibility, create the tracking row, request a
 * redirect or token, then either store the token or mark the row failed. Each Complete method
 * parses the tracking number, loads the row, returns early if it is already successful, verifies
 * with the gateway and writes the outcome through MarkTransactionAsync. CreateTrackingAsync must
 * run before the gateway request, because the tracking number is embedded in what is sent.
 * SavePaymentTokenAsync must run before completion, because the callback is matched against the
 * stored token. Amounts are kept in Toman and multiplied by ten into Rial only at the gateway
 * boundary.
 */
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure.Payment;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

/// <summary>
/// Payment gateway orchestration. Tracking number == PaymentTransaction.Id.
/// Order/license reference is resolved from the transaction — never trusted from the client callback.
/// </summary>
public class PaymentService
{
    /// <summary>
    /// Writes go through two paths: SaveChangesAsync for the new transaction, and set-based
    /// ExecuteUpdateAsync for every later change, which bypasses the change tracker.
    /// </summary>
    private readonly ShopDbContext _db;
    private readonly SettingsService _settings;
    private readonly IDigiPayService _digiPay;
    private readonly ISnappPayService _snappPay;
    private readonly ITorobPayService _torobPay;
    private readonly IZarinPalService _zarinPal;
    private readonly IOptions<DigiPayOptions> _digiPayOptions;
    private readonly IOptions<SnappPayOptions> _snappPayOptions;
    private readonly IOptions<TorobPayOptions> _torobPayOptions;
    private readonly IOptions<PaymentGatewayOptions> _gatewayOptions;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<PaymentService> _logger;

    /// <summary>
    /// Clip truncates RefId to this length before storing it, so a longer value is cut rather than
    /// rejected.
    /// </summary>
    private const int RefIdMaxLength = 120;
    /// <summary>
    /// Limit for the stored Message, applied in the same way as RefIdMaxLength.
    /// </summary>
    private const int MessageMaxLength = 600;

    public PaymentService(
        ShopDbContext db,
        SettingsService settings,
        IDigiPayService digiPay,
        ISnappPayService snappPay,
        ITorobPayService torobPay,
        IZarinPalService zarinPal,
        IOptions<DigiPayOptions> digiPayOptions,
        IOptions<SnappPayOptions> snappPayOptions,
        IOptions<TorobPayOptions> torobPayOptions,
        IOptions<PaymentGatewayOptions> gatewayOptions,
        IWebHostEnvironment env,
        ILogger<PaymentService> logger)
    {
        _db = db;
        _settings = settings;
        _digiPay = digiPay;
        _snappPay = snappPay;
        _torobPay = torobPay;
        _zarinPal = zarinPal;
        _digiPayOptions = digiPayOptions;
        _snappPayOptions = snappPayOptions;
        _torobPayOptions = torobPayOptions;
        _gatewayOptions = gatewayOptions;
        _env = env;
        _logger = logger;
    }

    /// <summary>IPG expects Rial amounts; storage/display stays in Toman.</summary>
    private static long ToRial(decimal toman) => (long)(toman * 10m);

    /// <summary>
    /// Inserts a transaction and copies its Id into TrackingNumber, then stamps that number on the
    /// order or license order, so the newest attempt always overwrites the previous tracking number
    /// there.
    /// </summary>
    public async Task<PaymentTransaction> CreateTrackingAsync(
        PaymentPurpose purpose,
        long? orderId,
        long? licenseOrderId,
        PaymentGateway gateway,
        decimal amount,
        CancellationToken ct = default)
    {
        var transaction = new PaymentTransaction
        {
            Purpose = purpose,
            OrderId = orderId,
            LicenseOrderId = licenseOrderId,
            Gateway = gateway,
            Amount = amount
        };
        _db.PaymentTransactions.Add(transaction);
        // The first save is what assigns Id; TrackingNumber cannot be set before this point.
        await _db.SaveChangesAsync(ct);

        // For example, a row saved with Id 42 gets tracking number 42, and the second save
        // persists that value.
        transaction.TrackingNumber = transaction.Id;
        await _db.SaveChangesAsync(ct);

        if (orderId is not null)
        {
            // Runs straight against the database without loading the order; if no order has this
            // id, zero rows change and nothing is reported. The order also records the gateway,
            // which the license-order update does not.
            await _db.Orders.Where(o => o.Id == orderId).ExecuteUpdateAsync(s => s
                .SetProperty(o => o.PaymentTrackingNumber, transaction.TrackingNumber)
                .SetProperty(o => o.Gateway, gateway), ct);
        }

        if (licenseOrderId is not null)
        {
            await _db.LicenseOrders.Where(o => o.Id == licenseOrderId).ExecuteUpdateAsync(s => s
                .SetProperty(o => o.PaymentTrackingNumber, transaction.TrackingNumber), ct);
        }

        // The returned entity is still tracked by the context and carries the tracking number the
        // callers pass to the gateway.
        return transaction;
    }

    /// <summary>
    /// A number of zero or less returns null without a query. AsNoTracking returns a detached
    /// snapshot, so edits to the result are never saved; callers change rows through
    /// MarkTransactionAsync instead.
    /// </summary>
    public Task<PaymentTransaction?> FindByTrackingAsync(long trackingNumber, CancellationToken ct = default)
        => trackingNumber <= 0
            ? Task.FromResult<PaymentTransaction?>(null)
            : _db.PaymentTransactions.AsNoTracking()
                .FirstOrDefaultAsync(p => p.TrackingNumber == trackingNumber, ct);

    /// <summary>
    /// The !IsSuccessful filter makes success final: once a row is successful, later calls match
    /// nothing and return false. A failed row can still be rewritten, for example failed first and
    /// successful after a later verification. The result is false both for an unknown tracking
    /// number and for an already-successful row.
    /// </summary>
    public async Task<bool> MarkTransactionAsync(
        long trackingNumber,
        bool successful,
        string? refId,
        string? message,
        CancellationToken ct = default)
    {
        // Tracking numbers are always positive, so a non-positive value cannot match a row.
        if (trackingNumber <= 0) return false;
        refId = Clip(refId, RefIdMaxLength);
        message = Clip(message, MessageMaxLength);
        // Runs as a single UPDATE, so the check and the write cannot be separated by another
        // request's write to the same row.
        var rows = await _db.PaymentTransactions
            .Where(p => p.TrackingNumber == trackingNumber && !p.IsSuccessful)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.IsSuccessful, successful)
                .SetProperty(p => p.RefId, refId)
                .SetProperty(p => p.Message, message), ct);
        return rows > 0;
    }

    /// <summary>
    /// Null passes through unchanged; a 700-character message with max 600 keeps its first 600
    /// characters.
    /// </summary>
    private static string? Clip(string? value, int max)
        => value is not null && value.Length > max ? value[..max] : value;

    // ----- Installments (surcharge + gateway methods) -----

    /// <summary>Installment-method gateways. Bank portals are NOT installment gateways.</summary>
    public static bool IsInstallment(PaymentGateway gateway)
        => gateway is PaymentGateway.DigiPay or PaymentGateway.SnappPay or PaymentGateway.TorobPay;

    /// <summary>
    /// Reads the setting with a default of 0, then clamps it into the range 0 to 100, so 150
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    public async Task<decimal> GetInstallmentSurchargePercentAsync(CancellationToken ct = default)
    {
        var percent = await _settings.GetDecimalAsync("Payment:InstallmentSurchargePercent", 0m, ct);
        return Math.Clamp(percent, 0m, 100m);
    }

    /// <summary>
    /// Rounds to whole Toman using the default midpoint-to-even rule. For example, 12,345 at 2% is
    /// 246.9, which rounds to 247; 250 at 1% is 2.5, which rounds to 2. A percent of zero or less
    /// gives 0.
    /// </summary>
    public static decimal SurchargeFor(decimal baseAmount, decimal percent)
        => percent <= 0m ? 0m : Math.Round(baseAmount * percent / 100m, 0);

    // ----- Gateway availability -----

    /// <summary>DEV-ONLY sandbox gateway. It needs both the Development environment and the
    /// explicit opt-in flag.</summary>
    public bool UseVirtualGateway =>
        _env.IsDevelopment() && _gatewayOptions.Value.UseVirtualGatewayInDevelopment;

    /// <summary>
    /// Mellat also counts as enabled when the virtual gateway is active. Saman needs only a
    /// terminal id. Installment gateways and any other value return false here.
    /// </summary>
    public bool IsBankGatewayEnabled(PaymentGateway gateway)
    {
        // The options snapshot is read once so every arm of the switch uses the same
        // configuration.
        var config = _gatewayOptions.Value;
        return gateway switch
        {
            PaymentGateway.Mellat => !string.IsNullOrWhiteSpace(config.Mellat.UserName) || UseVirtualGateway,
            PaymentGateway.Saman => !string.IsNullOrWhiteSpace(config.Saman.TerminalId),
            PaymentGateway.ZarinPal => _zarinPal.IsConfigured,
            PaymentGateway.Virtual => UseVirtualGateway,
            _ => false
        };
    }

    // ----- ZarinPal (bank gateway) -----

    /// <summary>Opens a ZarinPal payment. Returns the redirect URL, or an error.</summary>
    public async Task<(bool Success, string? RedirectUrl, string? Message)> StartZarinPalAsync(
        PaymentPurpose purpose, long? orderId, long? licenseOrderId, decimal amount,
        string description, string? mobile, Func<long, string> callbackFor, CancellationToken ct = default)
    {
        // The tracking row is created before the request, so a failed request still leaves a row,
        // which is then marked failed.
        var tracking = await CreateTrackingAsync(purpose, orderId, licenseOrderId,
            PaymentGateway.ZarinPal, amount, ct);
        // The amount is sent in Rial, and the callback URL and order id both carry the tracking
        // number. An absent or invalid mobile becomes null here rather than stopping the payment,
        // unlike the installment starts.
        var result = await _zarinPal.RequestAsync(ToRial(amount), description,
            callbackFor(tracking.TrackingNumber), NormalizeMobile(mobile ?? string.Empty),
            tracking.TrackingNumber.ToString(CultureInfo.InvariantCulture), ct);
        // A success flag without an Authority counts as failure, because completion needs the
        // Authority to match the callback.
        if (!result.Success || string.IsNullOrWhiteSpace(result.Authority))
        {
            var error = result.Message ?? "پرداخت با زرین‌پال آغاز نشد.";
            await MarkTransactionAsync(tracking.TrackingNumber, false, null, error, ct);
            return (false, null, error);
        }

        // The Authority is stored as PaymentToken; CompleteZarinPalAsync later compares the
        // callback's authority against it ordinally.
        await SavePaymentTokenAsync(tracking.TrackingNumber, result.Authority, ct);
        return (true, _zarinPal.StartPayUrl(result.Authority), null);
    }

    /// <summary>Completes a ZarinPal callback — verifies the payment, resolving the
    /// owning transaction from the stored tracking number.</summary>
    public async Task<(bool Found, bool Success, string? RefId, string? Message)> CompleteZarinPalAsync(
        long trackingNumber, string? authority, string? status, CancellationToken ct = default)
    {
        // Found is false for an unknown tracking number and also for a transaction that belongs to
        // a different gateway.
        var tx = await FindByTrackingAsync(trackingNumber, ct);
        if (tx is null || tx.Gateway != PaymentGateway.ZarinPal)
            return (false, false, null, null);
        // A repeated callback for an already-paid transaction returns the stored RefId without
        // calling the gateway again.
        if (tx.IsSuccessful)
            return (true, true, tx.RefId, null);

        // The Authority issued by RequestAsync is authoritative — the query
        // string the browser returns with is not.
        if (string.IsNullOrWhiteSpace(authority) || !string.Equals(tx.PaymentToken, authority, StringComparison.Ordinal))
            return (false, false, null, null);

        // Any status other than "OK", compared without case and including null, is reported as
        // found but unsuccessful.
        if (!string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase))
            return (true, false, null, "پرداخت زرین‌پال لغو شد یا ناموفق بود.");

        // Verification uses the amount stored on the transaction, converted to Rial, not any
        // amount taken from the callback.
        var verified = await _zarinPal.VerifyAsync(ToRial(tx.Amount), authority, ct);
        if (!verified.Success)
            return (true, false, null, verified.Message);

        // The local refId builds the Message element, adding the card number from verification
        // when one is present; the gateway's own RefId goes in the RefId element.
        var refId = string.IsNullOrWhiteSpace(verified.CardPan)
            ? "پرداخت زرین‌پال"
            : "پرداخت زرین‌پال — کارت " + verified.CardPan;
        return (true, true, verified.RefId, refId);
    }

    // ----- Gateway catalog -----

    public async Task<List<GatewayOption>> GetGatewayOptionsAsync(decimal amountToman, CancellationToken ct = default)
    {
        // The order in which options are added is the order they are returned. Bank options carry
        // zero surcharge and the plain amount, while installment options carry the surcharge and
        // the raised total.
        var options = new List<GatewayOption>();
        var config = _gatewayOptions.Value;
        var surchargePercent = await GetInstallmentSurchargePercentAsync(ct);
        // For example, 2,000,000 Toman at 5% gives a surcharge of 100,000, an installment amount
        // of 2,100,000, and 21,000,000 Rial for the eligibility checks.
        var surcharge = SurchargeFor(amountToman, surchargePercent);
        var installmentAmount = amountToman + surcharge;

        // The self-serve test bank first if it is switched on.
        if (UseVirtualGateway)
        {
            options.Add(new GatewayOption(PaymentGateway.Virtual,
                "درگاه آزمایشی (محیط توسعه)",
                "پرداخت شبیه‌سازی می‌شود و پولی جابه‌جا نمی‌شود.", null, true, null, 0m, 0m, amountToman));
        }

        // Mellat is listed only when credentials are set, even though IsBankGatewayEnabled also
        // allows it through the virtual gateway.
        if (!string.IsNullOrWhiteSpace(config.Mellat.UserName))
            options.Add(new GatewayOption(PaymentGateway.Mellat, "درگاه بانک ملت",
                "پرداخت اینترنتی با تمام کارت‌های عضو شتاب", "/img/mellat.svg", true, null, 0m, 0m, amountToman));
        if (!string.IsNullOrWhiteSpace(config.Saman.TerminalId))
            options.Add(new GatewayOption(PaymentGateway.Saman, "درگاه بانک سامان",
                "پرداخت اینترنتی با تمام کارت‌های عضو شتاب", "/img/saman.svg", true, null, 0m, 0m, amountToman));
        // Listing depends on the configured MerchantId, while IsBankGatewayEnabled asks
        // _zarinPal.IsConfigured instead; the sandbox flag changes only the title.
        if (!string.IsNullOrWhiteSpace(config.ZarinPal.MerchantId))
            options.Add(new GatewayOption(PaymentGateway.ZarinPal, config.ZarinPal.IsSandbox ? "درگاه زرین‌پال (آزمایشی)" : "درگاه زرین‌پال",
                "پرداخت اینترنتی با تمام کارت‌های عضو شتاب", null, true, null, 0m, 0m, amountToman));

        // No remote eligibility check is made for this gateway; configuration alone lists it.
        if (_digiPayOptions.Value.IsConfigured)
            options.Add(Installment(PaymentGateway.DigiPay, "خرید اقساطی دیجی‌پی",
                "پرداخت در چند قسط با اعتبار دیجی‌پی", "/img/digipay.svg"));

        // Eligibility is checked remotely on the surcharged amount. A failed call or a
        // non-eligible answer simply leaves the option out, and the gateway's title is used when
        // one is provided.
        if (_snappPay.IsConfigured)
        {
            var eligibility = await _snappPay.GetEligibilityAsync(ToRial(installmentAmount), ct);
            if (eligibility.Success && eligibility.Data is { Eligible: true })
                options.Add(Installment(PaymentGateway.SnappPay,
                    eligibility.Data.TitleMessage ?? "خرید اعتباری اسنپ‌پی",
                    eligibility.Data.Description,
                    "/img/snapppay.svg"));
        }

        if (_torobPay.IsConfigured)
        {
            var amountRial = ToRial(installmentAmount);
            // Both bounds are inclusive and are checked first, so an out-of-range amount never
            // reaches the remote eligibility call.
            if (amountRial >= _torobPay.MinimumAmountRial && amountRial <= _torobPay.MaximumAmountRial)
            {
                var eligibility = await _torobPay.GetEligibilityAsync(amountRial, ct);
                if (eligibility.Success && eligibility.Data is { Eligible: true })
                    options.Add(Installment(PaymentGateway.TorobPay,
                        eligibility.Data.TitleMessage ?? "خرید اعتباری ترب‌پی",
                        eligibility.Data.Description,
                        "/img/torobpay.svg"));
            }
        }

        return options;

        // Captures the surcharge values computed above, so every installment option shows the same
        // percent, surcharge and total.
        GatewayOption Installment(PaymentGateway gateway, string title, string description, string logo) =>
            new(gateway, title, description, logo, true, null,
                surchargePercent, surcharge, installmentAmount);
    }

    // ----- DigiPay -----

    public async Task<(bool ok, string? redirectUrl, string? error)> StartDigiPayAsync(
        Order order, string? phone, string callbackUrl, CancellationToken ct = default)
    {
        // An invalid mobile stops the attempt before any tracking row is created.
        var cellNumber = NormalizeMobile(phone);
        if (cellNumber is null)
            return (false, null, "شماره موبایل حساب کاربری معتبر نیست.");

        // The amount is order.TotalAmount as stored; no surcharge is added in this method.
        var tracking = await CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.DigiPay, order.TotalAmount, ct);
        // The tracking number is sent as the provider id; CompleteDigiPayAsync parses providerId
        // back into that number.
        var ticket = await _digiPay.CreatePurchaseTicketAsync(
            cellNumber, ToRial(order.TotalAmount), tracking.TrackingNumber.ToString(CultureInfo.InvariantCulture), callbackUrl, cancellationToken: ct);

        // No token is saved for this gateway; on failure the row is marked failed with the
        // gateway's message.
        if (!ticket.Success || string.IsNullOrWhiteSpace(ticket.Data?.RedirectUrl))
        {
            await MarkTransactionAsync(tracking.TrackingNumber, false, null, ticket.Message, ct);
            return (false, null, ticket.Message);
        }

        return (true, ticket.Data.RedirectUrl, null);
    }

    /// <summary>
    /// Completes a DigiPay callback: verifies the purchase, marks the transaction and
    /// returns the referenced order id (resolved server-side, never from the client).
    /// </summary>
    public async Task<(bool Success, long? OrderId, string? Message)> CompleteDigiPayAsync(
        string trackingCode, string? providerId, int? verifyType, CancellationToken ct = default)
    {
        // Callbacks whose providerId does not parse as a long fail without an order id.
        if (!long.TryParse(providerId, out var trackingNumber))
            return (false, null, "شناسهٔ تراکنش دیجی‌پی نامعتبر است.");

        var tx = await FindByTrackingAsync(trackingNumber, ct);
        // The pattern matches only when the row exists and has an OrderId, so license-order
        // transactions are reported as not found here.
        if (tx?.OrderId is not long orderId)
            return (false, null, "تراکنش دیجی‌پی یافت نشد.");

        // Already-finished transactions are idempotent.
        if (tx.IsSuccessful)
            return (true, orderId, null);

        var verify = await _digiPay.VerifyPurchaseAsync(trackingCode, providerId, verifyType, ct);
        // The trackingCode is stored as RefId whether verification succeeds or not.
        await MarkTransactionAsync(trackingNumber, verify.Success, trackingCode, verify.Message, ct);
        // On failure the order id is still returned, so the caller knows which order the callback
        // concerned.
        return verify.Success ? (true, orderId, null) : (false, orderId, verify.Message);
    }

    // ----- SnappPay -----

    public async Task<(bool ok, string? redirectUrl, string? error)> StartSnappPayAsync(
        Order order, string? phone, string callbackUrl, CancellationToken ct = default)
    {
        var mobile = NormalizeMobile(phone);
        if (mobile is null)
            return (false, null, "شماره موبایل حساب کاربری معتبر نیست.");

        // The same Rial amount is used for the eligibility check and for the token request.
        var amountRial = ToRial(order.TotalAmount);
        var eligibility = await _snappPay.GetEligibilityAsync(amountRial, ct);
        if (!eligibility.Success || eligibility.Data is not { Eligible: true })
            return (false, null, eligibility.Success
                ? "پرداخت اقساطی اسنپ‌پی برای این سفارش در دسترس نیست."
                : eligibility.Message);

        // Tracking is created only after eligibility passes, so an ineligible order leaves no row
        // behind.
        var tracking = await CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.SnappPay, order.TotalAmount, ct);
        var (carts, subTotal) = BuildSnappPayCarts(order);
        // The discount is the cart subtotal minus the amount charged, floored at zero. For
        // example, carts totalling 5,200,000 Rial with a charge of 5,000,000 give a 200,000
        // discount.
        var discount = Math.Max(0, subTotal - amountRial);

        // NormalizeMobile guarantees an 11-digit number starting 09, so dropping the first
        // character turns 09XXXXXXXXX into +989XXXXXXXXX. An empty ForcedPaymentMethodTypes array
        // is sent as null.
        var token = await _snappPay.GetPaymentTokenAsync(new SnappPayPaymentTokenRequest
        {
            Amount = amountRial,
            CartList = carts,
            DiscountAmount = discount,
            ExternalSourceAmount = 0,
            Mobile = "+98" + mobile[1..], // E.164
            ForcedPaymentMethodTypes = _snappPayOptions.Value.ForcedPaymentMethodTypes.Length > 0
                ? _snappPayOptions.Value.ForcedPaymentMethodTypes
                : null,
            ReturnUrl = callbackUrl,
            TransactionId = BuildTransactionId(tracking.TrackingNumber)
        }, ct);

        // The token and the page URL are both required; either one missing marks the row failed.
        if (!token.Success || string.IsNullOrWhiteSpace(token.Data?.PaymentToken) || string.IsNullOrWhiteSpace(token.Data.PaymentPageUrl))
        {
            await MarkTransactionAsync(tracking.TrackingNumber, false, null, token.Message, ct);
            return (false, null, token.Message);
        }

        // The saved token is what CompleteSnappPayAsync uses for verify, status and settle.
        await SavePaymentTokenAsync(tracking.TrackingNumber, token.Data.PaymentToken, ct);
        return (true, token.Data.PaymentPageUrl, null);
    }

    /// <summary>Completes a SnappPay callback: verify + settle, and marks the transaction.</summary>
    public async Task<(bool Success, long? OrderId, string? Message)> CompleteSnappPayAsync(
        string? transactionId, string? state, CancellationToken ct = default)
    {
        // Only digits are kept, so a "T"-prefixed id from BuildTransactionId parses back to the
        // tracking number.
        var trackingNumber = ParseTrackingId(transactionId);
        if (trackingNumber is null)
            return (false, null, "شناسهٔ تراکنش اسنپ‌پی نامعتبر است.");

        var tx = await FindByTrackingAsync(trackingNumber.Value, ct);
        if (tx?.OrderId is not long orderId)
            return (false, null, "تراکنش اسنپ‌پی یافت نشد.");

        if (tx.IsSuccessful)
            return (true, orderId, null);

        // Without a stored token there is nothing to verify with, so the method returns without
        // marking the row.
        if (string.IsNullOrWhiteSpace(tx.PaymentToken))
            return (false, orderId, "توکن پرداخت اسنپ‌پی ثبت نشده است.");

        // A non-OK state marks the row failed and keeps the raw state in the stored message.
        if (!string.Equals(state, "OK", StringComparison.OrdinalIgnoreCase))
        {
            await MarkTransactionAsync(trackingNumber.Value, false, null, $"پرداخت ناموفق (state={state})", ct);
            return (false, orderId, "پرداخت اقساطی انجام نشد.");
        }

        var verify = await _snappPay.VerifyAsync(tx.PaymentToken, ct);
        if (!verify.Success)
        {
            // A payment that is already verified or settled fails verify again:
            // ask the status instead.
            var status = await _snappPay.GetStatusAsync(tx.PaymentToken, ct);
            // The is-or pattern binds before &&, so this reads as success and a status of VERIFY
            // or SETTLE; a null Data matches neither.
            var paid = status.Success
                && status.Data?.Status is "VERIFY" or "SETTLE";
            if (!paid)
            {
                await MarkTransactionAsync(trackingNumber.Value, false, tx.PaymentToken, verify.Message, ct);
                return (false, orderId, verify.Message);
            }
        }

        // Success is recorded before settling, so a later settle failure does not undo it.
        await MarkTransactionAsync(trackingNumber.Value, true, tx.PaymentToken, "پرداخت اقساطی اسنپ‌پی", ct);

        // Buyer-facing success even if settle (money movement) fails; the failure is logged.
        var settled = await _snappPay.SettleAsync(tx.PaymentToken, ct);
        if (!settled.Success)
            _logger.LogError("SnappPay settle failed for order {OrderId}: {Message}", orderId, settled.Message);

        return (true, orderId, null);
    }

    /// <summary>
    /// Builds one cart per seller order from the items whose SellerOrderId matches it; items
    /// matching no seller order are left out. Each cart total is the sum of Rial unit price times
    /// count, plus shipping. For example, 2 units at 100,000 Toman plus 50,000 Toman shipping gives
    /// 2,000,000 + 500,000 = 2,500,000 Rial.
    /// </summary>
    private (List<SnappPayCart> carts, long subTotal) BuildSnappPayCarts(Order order)
    {
        var carts = new List<SnappPayCart>();
        var commissionType = _snappPayOptions.Value.CommissionType;
        foreach (var sellerOrder in order.SellerOrders)
        {
            var items = order.Items
                .Where(i => i.SellerOrderId == sellerOrder.Id)
                .Select(i => new SnappPayCartItem
                {
                    Id = i.ProductId,
                    Amount = ToRial(i.UnitPrice),
                    Category = sellerOrder.SellerName,
                    Count = i.Quantity,
                    Name = i.Title,
                    CommissionType = commissionType
                }).ToList();
            // A seller order with no items is skipped entirely, including its shipping cost.
            if (items.Count == 0) continue;

            var shipping = ToRial(sellerOrder.ShippingCost);
            carts.Add(new SnappPayCart
            {
                CartId = sellerOrder.Id,
                CartItems = items,
                IsShipmentIncluded = false,
                IsTaxIncluded = true,
                ShippingAmount = shipping,
                TaxAmount = 0,
                TotalAmount = items.Sum(i => i.Amount * i.Count) + shipping
            });
        }
        // The subtotal is the sum of cart totals, which the caller compares against the charged
        // amount to derive the discount.
        return (carts, carts.Sum(c => c.TotalAmount));
    }

    // ----- TorobPay -----

    public async Task<(bool ok, string? redirectUrl, string? error)> StartTorobPayAsync(
        Order order, string? phone, string callbackUrl, CancellationToken ct = default)
    {
        // The mobile is required and is later sent in its local 09 form, unlike the +98 form used
        // for SnappPay.
        var mobile = NormalizeMobile(phone);
        if (mobile is null)
            return (false, null, "شماره موبایل حساب کاربری معتبر نیست.");

        // Both bounds are inclusive and are checked against the order total without any surcharge.
        var amountRial = ToRial(order.TotalAmount);
        if (amountRial < _torobPay.MinimumAmountRial || amountRial > _torobPay.MaximumAmountRial)
            return (false, null, "مبلغ سفارش خارج از محدودهٔ مجاز خرید اعتباری ترب‌پی است.");

        var eligibility = await _torobPay.GetEligibilityAsync(amountRial, ct);
        if (!eligibility.Success || eligibility.Data is not { Eligible: true })
            return (false, null, eligibility.Success
                ? "خرید اعتباری ترب‌پی برای این سفارش در دسترس نیست."
                : eligibility.Message);

        // As with SnappPay, the row is created only after the range and eligibility checks pass.
        var tracking = await CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.TorobPay, order.TotalAmount, ct);
        var (cart, subTotal) = BuildTorobPayCart(order);
        var discount = Math.Max(0, subTotal - amountRial);

        // Sends a single cart. City falls back to Province and then to an empty string, and a
        // missing PostalCode is sent as empty.
        var token = await _torobPay.GetPaymentTokenAsync(new TorobPayPaymentTokenRequest
        {
            Amount = amountRial,
            DiscountAmount = discount,
            ExternalSourceAmount = 0,
            Mobile = mobile,
            PaymentMethodTypeDto = "ONLINE_CREDIT",
            ReturnUrl = callbackUrl,
            TransactionId = BuildTransactionId(tracking.TrackingNumber),
            CartList = [cart],
            Address = order.AddressLine,
            PostalCode = order.PostalCode ?? string.Empty,
            CustomerFullName = order.ReceiverName,
            City = order.City ?? order.Province ?? string.Empty,
            Province = order.Province ?? string.Empty,
            RegistrationPhoneNumber = mobile
        }, ct);

        // The token and the page URL are both required; otherwise the row is marked failed with
        // the gateway's message.
        if (!token.Success || string.IsNullOrWhiteSpace(token.Data?.PaymentToken) || string.IsNullOrWhiteSpace(token.Data.PaymentPageUrl))
        {
            await MarkTransactionAsync(tracking.TrackingNumber, false, null, token.Message, ct);
            return (false, null, token.Message);
        }

        // The stored token is what CompleteTorobPayAsync uses for verify, status and settle.
        await SavePaymentTokenAsync(tracking.TrackingNumber, token.Data.PaymentToken, ct);
        return (true, token.Data.PaymentPageUrl, null);
    }

    /// <summary>Completes a TorobPay callback: verify + settle, and marks the transaction.</summary>
    public async Task<(bool Success, long? OrderId, string? Message)> CompleteTorobPayAsync(
        string? transactionId, string? state, CancellationToken ct = default)
    {
        // Digits-only parsing accepts the "T"-prefixed ids that BuildTransactionId produces.
        var trackingNumber = ParseTrackingId(transactionId);
        if (trackingNumber is null)
            return (false, null, "شناسهٔ تراکنش ترب‌پی نامعتبر است.");

        var tx = await FindByTrackingAsync(trackingNumber.Value, ct);
        if (tx?.OrderId is not long orderId)
            return (false, null, "تراکنش ترب‌پی یافت نشد.");

        // A repeated callback for a paid transaction returns success without contacting the
        // gateway.
        if (tx.IsSuccessful)
            return (true, orderId, null);

        // With no stored token, the method returns without changing the row.
        if (string.IsNullOrWhiteSpace(tx.PaymentToken))
            return (false, orderId, "توکن پرداخت ترب‌پی ثبت نشده است.");

        // A non-OK state, including null, marks the row failed with the raw state in its message.
        if (!string.Equals(state, "OK", StringComparison.OrdinalIgnoreCase))
        {
            await MarkTransactionAsync(trackingNumber.Value, false, null, $"پرداخت ناموفق (state={state})", ct);
            return (false, orderId, "خرید اعتباری انجام نشد.");
        }

        var verify = await _torobPay.VerifyAsync(tx.PaymentToken, ct);
        if (!verify.Success)
        {
            // A payment that is already verified or settled fails verify again:
            // asking the status covers that case.
            var status = await _torobPay.GetStatusAsync(tx.PaymentToken, ct);
            // The same operator precedence applies as in the SnappPay path: success and a status
            // of VERIFY or SETTLE.
            var paid = status.Success
                && status.Data?.Status is "VERIFY" or "SETTLE";
            if (!paid)
            {
                await MarkTransactionAsync(trackingNumber.Value, false, tx.PaymentToken, verify.Message, ct);
                return (false, orderId, verify.Message);
            }
        }

        // Recorded as successful before settling; MarkTransactionAsync returns false if another
        // callback already marked it.
        await MarkTransactionAsync(trackingNumber.Value, true, tx.PaymentToken, "خرید اعتباری ترب‌پی", ct);

        // A settle failure is only logged, and the buyer still gets success.
        var settled = await _torobPay.SettleAsync(tx.PaymentToken, ct);
        if (!settled.Success)
            _logger.LogError("TorobPay settle failed for order {OrderId}: {Message}", orderId, settled.Message);

        return (true, orderId, null);
    }

    /// <summary>
    /// Builds one cart for the whole order, with a fixed category, the order id as cart id, and
    /// order-level shipping; the total is Rial unit price times count summed, plus shipping.
    /// </summary>
    private (TorobPayCart cart, long total) BuildTorobPayCart(Order order)
    {
        // A single cart carries all of the order's items plus its shipping cost.
        var commissionType = _torobPayOptions.Value.CommissionType;
        var items = order.Items.Select(i => new TorobPayCartItem
        {
            Id = i.ProductId.ToString(CultureInfo.InvariantCulture),
            Amount = ToRial(i.UnitPrice),
            Category = "کالا",
            Count = i.Quantity,
            Name = i.Title,
            CommissionType = commissionType
        }).ToList();

        var shipping = ToRial(order.ShippingCost);
        var cart = new TorobPayCart
        {
            CartId = order.Id.ToString(CultureInfo.InvariantCulture),
            CartItems = items,
            IsShipmentIncluded = false,
            IsTaxIncluded = true,
            ShippingAmount = shipping,
            TaxAmount = 0,
            TotalAmount = items.Sum(i => i.Amount * i.Count) + shipping
        };
        return (cart, cart.TotalAmount);
    }

    /// <summary>
    /// Overwrites the token with no IsSuccessful filter, and the affected-row count is discarded.
    /// </summary>
    private Task SavePaymentTokenAsync(long trackingNumber, string paymentToken, CancellationToken ct)
        => _db.PaymentTransactions.Where(p => p.TrackingNumber == trackingNumber)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.PaymentToken, paymentToken), ct);

    /// <summary>Transaction id padded to at least five digits; ids longer than ten digits get a "T" prefix.</summary>
    private static string BuildTransactionId(long trackingNumber)
    {
        // For example, 42 gives "00042", 123456 stays "123456", and an 11-digit number such as
        // 12345678901 gives "T12345678901".
        var id = trackingNumber.ToString(CultureInfo.InvariantCulture);
        return id.Length > 10 ? "T" + id : id.PadLeft(5, '0');
    }

    /// <summary>
    /// Keeps only the digits and requires a positive long, so "T00042" gives 42, while "abc", zero,
    /// or too many digits for a long give null.
    /// </summary>
    private static long? ParseTrackingId(string? transactionId)
    {
        if (string.IsNullOrWhiteSpace(transactionId)) return null;
        var digits = new string(transactionId.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Accepts 0098, 98 and bare-9 forms and returns the local 11-digit 09 form, or null. For
    /// example, "+98 912 XXX XXXX" yields 98 plus ten digits, which is 12 digits and becomes
    /// 0912XXXXXXX.
    /// </summary>
    private static string? NormalizeMobile(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.StartsWith("0098", StringComparison.Ordinal)) digits = "0" + digits[4..];
        else if (digits.StartsWith("98", StringComparison.Ordinal) && digits.Length == 12) digits = "0" + digits[2..];
        else if (digits.StartsWith('9') && digits.Length == 10) digits = "0" + digits;
        // The 0098 branch checks no length, so this final check is what rejects inputs with too
        // many or too few digits.
        return digits.Length == 11 && digits.StartsWith("09", StringComparison.Ordinal) ? digits : null;
    }
}
