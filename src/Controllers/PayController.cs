/*
 * Runs the signed-in user's checkout for shop orders, and for license orders under the Admin
 * policy, from showing the order page to handling what the payment gateway sends back. Pay and
 * License start a payment. Three gateways go through PaymentService and get their own callback
 * actions. Every other gateway goes through StartParbadAsync, which records a tracking number
 * first and then sends the browser to a Parbad gateway. The callbacks, reachable without sign-in,
 * pass the outcome to FinishAsync or FailAsync, which mark the stored transaction and the order,
 * then redirect back to Start with result set to "success" or "failed".
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Parbad;
using Parbad.Gateway.Mellat;
using Parbad.Gateway.ParbadVirtual;
using Parbad.Gateway.Saman;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Controllers;

/// <summary>
/// درخواست پرداخت کاربر.
/// </summary>
[Authorize]
public class PayController(
    ShopDbContext db,
    PaymentService payments,
    OrderService orders,
    LicenseSalesService licenses,
    IOnlinePayment onlinePayment) : ShopControllerBase
{
    /// <summary>
    /// Primary-constructor parameters kept as fields so every action and helper below shares the
    /// same scoped database context and services.
    /// </summary>
    private readonly ShopDbContext _db = db;
    private readonly PaymentService _payments = payments;
    private readonly OrderService _orders = orders;
    private readonly LicenseSalesService _licenses = licenses;
    private readonly IOnlinePayment _onlinePayment = onlinePayment;

    [HttpGet]
    public async Task<IActionResult> Start(long id, string? result, CancellationToken ct)
    {
        // Filtering on CurrentUserId makes another user's order id return NotFound rather than
        // reveal the order.
        var order = await _db.Orders.AsNoTracking().Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == id && o.UserId == CurrentUserId, ct);
        if (order is null) return NotFound();
        ViewBag.PaymentResult = result;
        // Gateway options are only offered while the order awaits payment. Any other status gets
        // an empty collection, so the view shows no payment choices.
        ViewBag.Gateways = order.Status==OrderStatus.AwaitingPayment ? await _payments.GetGatewayOptionsAsync(order.BaseAmount, ct) : [];

        // Receipt is built whenever the order has a paid time. The celebrate flag is true only
        // when the redirect carried result=success, so reopening a paid order later shows the
        // receipt without it.
        if (order.PaidUtc.HasValue)
            ViewBag.Receipt = await BuildOrderReceiptAsync(order, result == "success", ct);

        return View(order);
    }

    /// <summary>
    /// بازآفرینی رسید خرید برای نمایش بعد از بازگشت از درگاه.
    /// رسید به‌جای ذخیره در دیتابیس، به‌صورت پویا از داده‌های سفارش ساخته می‌شود.
    /// </summary>
    private async Task<PaymentReceiptModel> BuildOrderReceiptAsync(Order order, bool celebrate, CancellationToken ct)
    {
        // Takes the newest successful transaction (highest Id) for the order. Only gateway,
        // reference id and message are projected. When none exists, tx is null and the receipt's
        // reference, card and gateway fields become null.
        var tx = await _db.PaymentTransactions.AsNoTracking()
            .Where(t => t.OrderId == order.Id && t.IsSuccessful)
            .OrderByDescending(t => t.Id)
            .Select(t => new { t.Gateway, t.RefId, t.Message })
            .FirstOrDefaultAsync(ct);

        // Blank seller names are dropped and duplicates collapsed before counting.
        var sellerNames = await _db.SellerOrders.AsNoTracking()
            .Where(s => s.OrderId == order.Id && s.SellerName != "")
            .Select(s => s.SellerName)
            .Distinct()
            .ToListAsync(ct);
        string? sellerDisplay = sellerNames.Count switch
        {
            0 => null,
            1 => sellerNames[0],
            _ => sellerNames[0] + " و " + PaymentReceiptModel.Fa((sellerNames.Count - 1).ToString()) + " فروشنده‌ی دیگر"
        };

        return new PaymentReceiptModel(
            order.TotalAmount,
            order.OrderNumber,
            order.PaidUtc,
            tx?.RefId,
            sellerDisplay,
            PaymentReceiptModel.ExtractMaskedCard(tx?.Message),
            tx is null ? null : PaymentLogRow.GatewayTitle(tx.Gateway),
            "پیام تأیید خرید برای شما و فروشنده در valvatra ارسال شد",
            "مشاهده‌ی سفارش",
            Url.Action("Details", "Orders", new { id = order.Id }),
            "ادامه‌ی خرید",
            Url.Action("Index", "Home"),
            celebrate
        );
    }

    [HttpGet]
    public async Task<IActionResult> Pay(long id, PaymentGateway gateway, CancellationToken ct)
    {
        // Loaded with change tracking, unlike Start, because the order is handed to the surcharge
        // step and the gateway starters below.
        var order = await _db.Orders.Include(o => o.Items).Include(o => o.SellerOrders)
            .FirstOrDefaultAsync(o => o.Id == id && o.UserId == CurrentUserId, ct);
        if (order is null) return NotFound();
        // A paid or otherwise closed order goes back to Start instead of starting a second
        // payment.
        if (order.Status != OrderStatus.AwaitingPayment) return RedirectToAction(nameof(Start), new { id });

        // Phone comes from the current user's claims first, then the Users table, and falls back
        // to an empty string so the gateway starters never receive null.
        var phone = CurrentUserPhone
            ?? await _db.Users.AsNoTracking().Where(u => u.Id == CurrentUserId).Select(u => u.Phone).FirstOrDefaultAsync(ct)
            ?? string.Empty;

        // The surcharge is applied before any branch, so each gateway below is started after it
        // has run.
        await _orders.ApplyGatewaySurchargeAsync(order, gateway, await _payments.GetInstallmentSurchargePercentAsync(ct), ct);
        switch (gateway)
        {
            // Each of these three cases gets a redirect URL from PaymentService and registers an
            // absolute callback URL. On failure, or when no URL comes back, the service message is
            // shown and the user returns to Start with result=failed.
            case PaymentGateway.DigiPay:
            {
                string digiPayCallback = Url.Action(nameof(DigiPayCallback), "Pay", null, Request.Scheme)!;
                var (ok, redirectUrl, message) = await _payments.StartDigiPayAsync(order, phone, digiPayCallback, ct);
                if (!ok || redirectUrl is null)
                {
                    Error(message);
                    return RedirectToAction(nameof(Start), new { id, result = "failed" });
                }
                return Redirect(redirectUrl);
            }
            case PaymentGateway.SnappPay:
            {
                string snappPayCallback = Url.Action(nameof(SnappPayCallback), "Pay", null, Request.Scheme)!;
                var (ok, redirectUrl, message) = await _payments.StartSnappPayAsync(order, phone, snappPayCallback, ct);
                if (!ok || redirectUrl is null)
                {
                    Error(message);
                    return RedirectToAction(nameof(Start), new { id, result = "failed" });
                }
                return Redirect(redirectUrl);
            }
            case PaymentGateway.TorobPay:
            {
                string torobPayCallback = Url.Action(nameof(TorobPayCallback), "Pay", null, Request.Scheme)!;
                var (ok, redirectUrl, message) = await _payments.StartTorobPayAsync(order, phone, torobPayCallback, ct);
                if (!ok || redirectUrl is null)
                {
                    Error(message);
                    return RedirectToAction(nameof(Start), new { id, result = "failed" });
                }
                return Redirect(redirectUrl);
            }
            default:
                // Every other gateway goes through Parbad (or the direct path for ZarinPal) with
                // the order's total and the shared Verify/SamanVerify callbacks.
                return await StartParbadAsync(gateway, order.TotalAmount, PaymentPurpose.Order, order.Id, null, nameof(Verify), nameof(SamanVerify), "سفارش " + order.OrderNumber, phone, ct);
        }
    }

    /// <summary>
    /// Shared starter for orders and license orders. Purpose decides where failures redirect: Start
    /// for orders, or License/Order for license orders, using whichever of orderId or
    /// licenseOrderId matches.
    /// </summary>
    private async Task<IActionResult> StartParbadAsync(PaymentGateway gateway, decimal amount, PaymentPurpose purpose, long? orderId, long? licenseOrderId, string verifyAction, string samanVerifyAction, string description, string mobile, CancellationToken ct)
    {
        if (!_payments.IsBankGatewayEnabled(gateway))
        {
            Error("این درگاه پرداخت فعال نیست.");
            return purpose == PaymentPurpose.Order
                ? RedirectToAction(nameof(Start), new { id = orderId, result = "failed" })
                : RedirectToAction("Order", "License", new { id = licenseOrderId, result = "failed" });
        }

        // This gateway skips Parbad. The callback URL is built from the tracking number that
        // PaymentService supplies, so ZarinPalCallback receives it as tn.
        if (gateway == PaymentGateway.ZarinPal)
        {
            var direct = await _payments.StartZarinPalAsync(purpose, orderId, licenseOrderId, amount, description, mobile,
                trackingNumber => Url.Action(nameof(ZarinPalCallback), "Pay", new { tn = trackingNumber }, Request.Scheme)!, ct);
            if (direct.Success && direct.RedirectUrl is not null) return Redirect(direct.RedirectUrl);
            Error(direct.Message);
            return purpose == PaymentPurpose.Order
                ? RedirectToAction(nameof(Start), new { id = orderId, result = "failed" })
                : RedirectToAction("Order", "License", new { id = licenseOrderId, result = "failed" });
        }

        // When the virtual gateway is switched on, Mellat requests are sent to Parbad's virtual
        // gateway, and the tracking row records Virtual as the gateway.
        var effective = gateway == PaymentGateway.Mellat && _payments.UseVirtualGateway ? PaymentGateway.Virtual : gateway;
        // The tracking row is created before the gateway request, so the Verify callbacks and the
        // failure path below can find it by tracking number.
        var tracking = await _payments.CreateTrackingAsync(purpose, orderId, licenseOrderId, effective, amount, ct);
        // Amount is multiplied by ten and truncated toward zero, e.g. 15000 becomes 150000 and
        // 12.35 becomes 123.
        long amountRial = (long)(amount * 10);
        string callback = Url.Action(verifyAction, "Pay", null, Request.Scheme)!;
        string samanCallback = Url.Action(samanVerifyAction, "Pay", null, Request.Scheme)!;

        var result = await _onlinePayment.RequestAsync(invoice =>
        {
            invoice.SetTrackingNumber(tracking.TrackingNumber).SetAmount(amountRial);
            // Saman gets its own callback (SamanVerify, POST only). Virtual and Mellat both use
            // the Verify callback.
            if (effective == PaymentGateway.Saman) invoice.SetCallbackUrl(samanCallback).UseSaman();
            else if (effective == PaymentGateway.Virtual) invoice.SetCallbackUrl(callback).UseParbadVirtual();
            else invoice.SetCallbackUrl(callback).UseMellat();
        });

        if (result.IsSucceed)
        {
            // The transporter writes the gateway redirect directly into the response, so the
            // action returns an empty result instead of a view.
            await result.GatewayTransporter.TransportAsync();
            return new EmptyResult();
        }

        // A refused request marks the tracking row unsuccessful with the gateway's message before
        // redirecting back.
        await _payments.MarkTransactionAsync(tracking.TrackingNumber, false, null, result.Message, ct);
        Error(result.Message);
        return purpose == PaymentPurpose.Order
            ? RedirectToAction(nameof(Start), new { id = orderId, result = "failed" })
            : RedirectToAction("Order", "License", new { id = licenseOrderId, result = "failed" });
    }

    [AllowAnonymous, AcceptVerbs("GET", "POST")]
    public async Task<IActionResult> Verify(CancellationToken ct)
    {
        // Parbad reads the invoice (tracking number and gateway data) from the incoming callback
        // request, then verifies it with the gateway.
        var invoice = await _onlinePayment.FetchAsync();
        var result = await _onlinePayment.VerifyAsync(invoice);
        return await FinishAsync(invoice.TrackingNumber, result.IsSucceed, result.TransactionCode, result.Message, ct);
    }

    [AllowAnonymous, HttpPost]
    public async Task<IActionResult> SamanVerify(CancellationToken ct)
    {
        var invoice = await _onlinePayment.FetchAsync();
        var result = await _onlinePayment.VerifyAsync(invoice);
        return await FinishAsync(invoice.TrackingNumber, result.IsSucceed, result.TransactionCode, result.Message, ct);
    }

    [AllowAnonymous, AcceptVerbs("GET", "POST")]
    public async Task<IActionResult> ZarinPalCallback(long tn, CancellationToken ct)
    {
        // Authority and Status may arrive in either the query string or the form. Found is false
        // when the tracking number doesn't match a stored ZarinPal payment.
        var completion = await _payments.CompleteZarinPalAsync(tn, CallbackValue("Authority"), CallbackValue("Status"), ct);
        if (!completion.Found) { Error("اطلاعات بازگشت از زرین‌پال معتبر نیست."); return RedirectToAction("Index", "Home"); }
        return await FinishAsync(tn, completion.Success, completion.RefId, completion.Message, ct);
    }

    [AllowAnonymous, AcceptVerbs("GET", "POST")]
    public async Task<IActionResult> DigiPayCallback(CancellationToken ct)
    {
        string providerId = CallbackValue("providerId");
        string trackingCode = CallbackValue("trackingCode");
        string result = CallbackValue("result");
        string typeText = CallbackValue("type");
        // An empty result is not treated as failure. Only a present value other than SUCCESS (any
        // case) stops here.
        if (!string.IsNullOrWhiteSpace(result) && !string.Equals(result, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            return await FailAsync(providerId, "پرداخت دیجی‌پی لغو یا ناموفق شد.", ct);

        // A type that doesn't parse as an integer is passed as null rather than rejected.
        var completion = await _payments.CompleteDigiPayAsync(trackingCode ?? string.Empty, providerId ?? string.Empty,
            int.TryParse(typeText, out int type) ? type : null, ct);
        if (!completion.Success || !completion.OrderId.HasValue)
            return await FailAsync(providerId, completion.Message, ct);

        // The callback's trackingCode is stored as the order's payment reference.
        await _orders.MarkPaidAsync(completion.OrderId.Value, PaymentGateway.DigiPay, trackingCode, ct: ct);
        return RedirectToAction(nameof(Start), new { id = completion.OrderId, result = "success" });
    }

    [AllowAnonymous, AcceptVerbs("GET", "POST")]
    public async Task<IActionResult> SnappPayCallback(CancellationToken ct)
    {
        string transactionId = CallbackValue("transactionId");
        var completion = await _payments.CompleteSnappPayAsync(transactionId, CallbackValue("state"), ct);
        if (!completion.Success || !completion.OrderId.HasValue)
        {
            Error(completion.Message);
            // Without an order id there is no order page to return to, so the user goes home.
            return completion.OrderId.HasValue ? RedirectToAction(nameof(Start), new { id = completion.OrderId, result = "failed" }) : RedirectToAction("Index", "Home");
        }
        await _orders.MarkPaidAsync(completion.OrderId.Value, PaymentGateway.SnappPay, transactionId, ct: ct);
        return RedirectToAction(nameof(Start), new { id = completion.OrderId, result = "success" });
    }

    [AllowAnonymous, AcceptVerbs("GET", "POST")]
    public async Task<IActionResult> TorobPayCallback(CancellationToken ct)
    {
        string transactionId = CallbackValue("transactionId");
        var completion = await _payments.CompleteTorobPayAsync(transactionId, CallbackValue("state"), ct);
        if (!completion.Success || !completion.OrderId.HasValue)
        {
            Error(completion.Message);
            return completion.OrderId.HasValue ? RedirectToAction(nameof(Start), new { id = completion.OrderId, result = "failed" }) : RedirectToAction("Index", "Home");
        }
        await _orders.MarkPaidAsync(completion.OrderId.Value, PaymentGateway.TorobPay, transactionId, ct: ct);
        return RedirectToAction(nameof(Start), new { id = completion.OrderId, result = "success" });
    }
    /// <summary>
    /// Admin-only. Any license order that is missing or not awaiting payment just returns to its
    /// license order page.
    /// </summary>
    [Authorize(Policy = "Admin"), HttpGet]
    public async Task<IActionResult> License(long id, PaymentGateway gateway, CancellationToken ct)
    {
        var order = await _db.LicenseOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null || order.Status != LicenseOrderStatus.AwaitingPayment) return RedirectToAction("Order", "License", new { id });
        return await StartParbadAsync(gateway, order.Amount, PaymentPurpose.License, null, order.Id, nameof(Verify), nameof(SamanVerify), $"خرید لایسنس #{order.Id}", CurrentUserPhone, ct);
    }

    /// <summary>
    /// Shared completion for the Parbad and ZarinPal callbacks. An unknown tracking number goes
    /// home.
    /// </summary>
    private async Task<IActionResult> FinishAsync(long trackingNumber, bool succeeded, string? refId, string? message, CancellationToken ct)
    {
        var transaction = await _payments.FindByTrackingAsync(trackingNumber, ct);
        if (transaction is null) return RedirectToAction("Index", "Home");
        // If the row is already successful, a repeated or late callback cannot downgrade it. The
        // outcome is forced to success and the stored RefId fills in a missing one, and the row is
        // not rewritten.
        if (transaction.IsSuccessful) { succeeded = true; refId ??= transaction.RefId; }
        else await _payments.MarkTransactionAsync(trackingNumber, succeeded, refId, message, ct);

        // License payments issue the license only on success. In both cases they return to the
        // license order page and never touch shop orders.
        if (transaction.Purpose == PaymentPurpose.License && transaction.LicenseOrderId is long licenseOrderId)
        {
            if (succeeded) await _licenses.IssueForPaidOrderAsync(licenseOrderId, ct);
            return RedirectToAction("Order", "License", new { id = licenseOrderId, result = succeeded ? "success" : "failed" });
        }
        // A transaction without an order id has nowhere to go, so the user goes home.
        if (transaction.OrderId is not long orderId) return RedirectToAction("Index", "Home");

        if (!succeeded)
        {
            Error(message);
            return RedirectToAction(nameof(Start), new { id = orderId, result = "failed" });
        }

        // The gateway recorded on the transaction is used here, e.g. Virtual when a Mellat request
        // was switched over.
        await _orders.MarkPaidAsync(orderId, transaction.Gateway, refId, trackingNumber, ct);
        return RedirectToAction(nameof(Start), new { id = orderId, result = "success" });
    }

    /// <summary>
    /// For the callbacks whose providerId is the tracking number. If it is non-numeric, nothing can
    /// be looked up, so only the message is shown.
    /// </summary>
    private async Task<IActionResult> FailAsync(string? providerId, string? message, CancellationToken ct)
    {
        if (!long.TryParse(providerId, out long trackingNumber))
        {
            Error(message);
            return RedirectToAction("Index", "Home");
        }
        var existing = await _payments.FindByTrackingAsync(trackingNumber, ct);
        // A transaction already marked successful is not overwritten by a later failure report,
        // and the user is shown success.
        if (existing is not null && existing.IsSuccessful && existing.OrderId is long successfulOrderId)
            return RedirectToAction(nameof(Start), new { id = successfulOrderId, result = "success" });
        Error(message);
        await _payments.MarkTransactionAsync(trackingNumber, false, null, message, ct);
        return existing?.OrderId is long orderId
            ? RedirectToAction(nameof(Start), new { id = orderId, result = "failed" })
            : RedirectToAction("Index", "Home");
    }

    /// <summary>
    /// Query string wins over form fields. Values that are missing, empty or whitespace-only in
    /// both give null.
    /// </summary>
    private string? CallbackValue(string name)
    {
        if (Request.Query.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) return value.ToString();
        if (Request.HasFormContentType && Request.Form.TryGetValue(name, out var formValue) && !string.IsNullOrWhiteSpace(formValue)) return formValue.ToString();
        return null;
    }
}
