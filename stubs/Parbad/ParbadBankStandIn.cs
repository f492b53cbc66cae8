// Stand-in for the Parbad payment library's gateway pages: the virtual gateway (the library's
// simulated bank) and the Mellat and Saman banks, all served at the virtual gateway's GatewayPath.
//
// Test hook: ParbadBankStandIn.MarkPaidAsync(ParbadDataContext db, string token) or
// MarkPaidAsync(ParbadDataContext db, long trackingNumber) marks a stored payment paid, as a bank
// would; VerifyAsync then succeeds for it. The token is the `token` query value of the gateway
// redirect (Location: /VirtualGateway?token=...). Mellat and Saman payments can be marked paid only
// this way: their pages answer unpaid and offer nothing but the return to the shop.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Parbad.Storage.EntityFrameworkCore;
using Parbad.Storage.EntityFrameworkCore.Context;

namespace Parbad;

public static class ParbadBankStandIn
{
    /// <summary>Marks the payment with this token paid; false when no payment has it.</summary>
    public static Task<bool> MarkPaidAsync(ParbadDataContext db, string token)
        => MarkPaidAsync(db, db.Payments.Where(p => p.Token == token));

    /// <summary>Marks the latest payment with this tracking number paid; false when there is none.</summary>
    public static Task<bool> MarkPaidAsync(ParbadDataContext db, long trackingNumber)
        => MarkPaidAsync(db, db.Payments.Where(p => p.TrackingNumber == trackingNumber));

    private static async Task<bool> MarkPaidAsync(ParbadDataContext db, IQueryable<ParbadPaymentRecord> query)
    {
        var record = await query.OrderByDescending(p => p.Id).FirstOrDefaultAsync();
        if (record is null) return false;
        if (!record.IsPaid)
        {
            record.IsPaid = true;
            record.TransactionCode = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            record.PaidOn = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        return true;
    }

    internal static async Task HandleAsync(HttpContext context, RequestDelegate next)
    {
        var registry = context.RequestServices.GetRequiredService<ParbadGatewayRegistry>();
        if (!context.Request.Path.Equals(registry.GatewayPath, StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }

        bool isPost = HttpMethods.IsPost(context.Request.Method);
        var form = isPost && context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
        string? token = form is not null ? form["token"] : context.Request.Query["token"];
        var db = context.RequestServices.GetRequiredService<ParbadDataContext>();
        var record = string.IsNullOrEmpty(token) ? null : await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Token == token);
        if (record is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            await WritePageAsync(context, "<p>پرداخت یافت نشد.</p>");
            return;
        }

        string returnUrl = QueryHelpers.AddQueryString(record.CallbackUrl, "token", record.Token);
        string tokenField = $"<input type=\"hidden\" name=\"token\" value=\"{Html(record.Token)}\" />";
        string amount = $"<p>شمارهٔ پیگیری: {record.TrackingNumber}<br />مبلغ: {record.Amount:N0} ریال</p>";

        if (record.GatewayName == ParbadGatewayRegistry.Virtual)
        {
            if (isPost)
            {
                // Paying here is the simulated bank's own job; cancel returns without paying.
                if (form!["action"] == "pay") await MarkPaidAsync(db, record.Token);
                context.Response.Redirect(returnUrl);
                return;
            }
            await WritePageAsync(context, $"<h1>درگاه پرداخت آزمایشی</h1>{amount}" +
                $"<form method=\"post\" action=\"{Html(context.Request.PathBase + registry.GatewayPath)}\">{tokenField}" +
                "<button type=\"submit\" name=\"action\" value=\"pay\">پرداخت</button> " +
                "<button type=\"submit\" name=\"action\" value=\"cancel\">انصراف</button></form>");
            return;
        }

        // Mellat returns by GET, Saman by POST with the token in the form; both answer unpaid.
        string back = record.GatewayName == ParbadGatewayRegistry.Saman
            ? $"<form method=\"post\" action=\"{Html(record.CallbackUrl)}\">{tokenField}<button type=\"submit\">بازگشت به فروشگاه</button></form>"
            : $"<p><a href=\"{Html(returnUrl)}\">بازگشت به فروشگاه</a></p>";
        await WritePageAsync(context, $"<h1>درگاه بانک ({Html(record.GatewayName)})</h1>{amount}<p>پرداخت انجام نشد.</p>{back}");
    }

    private static string Html(string value) => WebUtility.HtmlEncode(value);

    private static Task WritePageAsync(HttpContext context, string body)
    {
        context.Response.ContentType = "text/html; charset=utf-8";
        return context.Response.WriteAsync($"<!DOCTYPE html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\" /><title>درگاه پرداخت</title></head><body>{body}</body></html>");
    }
}
