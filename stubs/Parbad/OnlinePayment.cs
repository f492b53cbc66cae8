// Stand-in for the Parbad payment library (the online payment service): requests, fetches and
// verifies payments stored in ParbadDataContext; the gateway pages live in ParbadBankStandIn.cs.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Parbad.Storage.EntityFrameworkCore;
using Parbad.Storage.EntityFrameworkCore.Context;

namespace Parbad;

public interface IOnlinePayment
{
    Task<ParbadRequestResult> RequestAsync(Action<ParbadInvoiceBuilder> buildInvoice);
    Task<ParbadFetchResult> FetchAsync();
    Task<ParbadVerifyResult> VerifyAsync(ParbadFetchResult invoice);
}

/// <summary>
/// The invoice of one payment request; UseMellat/UseSaman/UseParbadVirtual live in the gateway
/// namespaces.
/// </summary>
public sealed class ParbadInvoiceBuilder
{
    internal long TrackingNumber { get; private set; }
    internal long Amount { get; private set; }
    internal string? CallbackUrl { get; private set; }
    internal string? GatewayName { get; set; }

    public ParbadInvoiceBuilder SetTrackingNumber(long trackingNumber) { TrackingNumber = trackingNumber; return this; }
    public ParbadInvoiceBuilder SetAmount(long amount) { Amount = amount; return this; }
    public ParbadInvoiceBuilder SetCallbackUrl(string callbackUrl) { CallbackUrl = callbackUrl; return this; }
}

public sealed class ParbadRequestResult
{
    public bool IsSucceed { get; init; }
    public string? Message { get; init; }
    public ParbadGatewayTransporter GatewayTransporter { get; init; } = new(null, null);
}

/// <summary>
/// Sends the browser to the gateway page by writing a 302 into the current response.
/// </summary>
public sealed class ParbadGatewayTransporter(IHttpContextAccessor? accessor, string? gatewayUrl)
{
    public Task TransportAsync()
    {
        var context = accessor?.HttpContext ?? throw new InvalidOperationException("No current HTTP request to redirect.");
        if (gatewayUrl is null) throw new InvalidOperationException("The payment request did not succeed.");
        context.Response.Redirect(context.Request.PathBase + gatewayUrl);
        return Task.CompletedTask;
    }
}

public sealed class ParbadFetchResult
{
    /// <summary>0 when the request carries no known token.</summary>
    public long TrackingNumber { get; init; }
    public long Amount { get; init; }
    public string? GatewayName { get; init; }
    internal string? Token { get; init; }
}

public sealed class ParbadVerifyResult
{
    public bool IsSucceed { get; init; }
    public long TrackingNumber { get; init; }
    public string? TransactionCode { get; init; }
    public string? Message { get; init; }
}

internal sealed class ParbadOnlinePayment(
    ParbadDataContext db,
    IHttpContextAccessor accessor,
    ParbadGatewayRegistry registry) : IOnlinePayment
{
    public async Task<ParbadRequestResult> RequestAsync(Action<ParbadInvoiceBuilder> buildInvoice)
    {
        var invoice = new ParbadInvoiceBuilder();
        buildInvoice(invoice);
        if (invoice.GatewayName is null || !registry.IsRegistered(invoice.GatewayName))
            return new ParbadRequestResult { Message = $"درگاه پرداخت {invoice.GatewayName} پیکربندی نشده است." };
        if (string.IsNullOrWhiteSpace(invoice.CallbackUrl))
            return new ParbadRequestResult { Message = "آدرس بازگشت پرداخت مشخص نشده است." };

        var record = new ParbadPaymentRecord
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            TrackingNumber = invoice.TrackingNumber,
            Amount = invoice.Amount,
            GatewayName = invoice.GatewayName,
            CallbackUrl = invoice.CallbackUrl,
            CreatedOn = DateTime.UtcNow
        };
        db.Payments.Add(record);
        await db.SaveChangesAsync();

        string gatewayUrl = QueryHelpers.AddQueryString(registry.GatewayPath, "token", record.Token);
        return new ParbadRequestResult
        {
            IsSucceed = true,
            Message = "درخواست پرداخت ثبت شد.",
            GatewayTransporter = new ParbadGatewayTransporter(accessor, gatewayUrl)
        };
    }

    public async Task<ParbadFetchResult> FetchAsync()
    {
        var record = await FindAsync(await ReadTokenAsync());
        return record is null
            ? new ParbadFetchResult()
            : new ParbadFetchResult { TrackingNumber = record.TrackingNumber, Amount = record.Amount, GatewayName = record.GatewayName, Token = record.Token };
    }

    /// <summary>
    /// Parbad itself asks the bank's verify service at this step, but this stub only reads the
    /// stored IsPaid flag, which only ParbadBankStandIn.MarkPaidAsync sets, directly or through the
    /// virtual gateway's pay button.
    /// </summary>
    public async Task<ParbadVerifyResult> VerifyAsync(ParbadFetchResult invoice)
    {
        // The stored payment decides; nothing in the request can mark it paid.
        var record = await FindAsync(invoice.Token);
        if (record is null) return new ParbadVerifyResult { Message = "پرداخت یافت نشد." };
        if (!record.IsPaid)
            return new ParbadVerifyResult { TrackingNumber = record.TrackingNumber, Message = "پرداخت انجام نشد یا لغو شد." };
        return new ParbadVerifyResult
        {
            IsSucceed = true,
            TrackingNumber = record.TrackingNumber,
            TransactionCode = record.TransactionCode,
            Message = "پرداخت با موفقیت انجام شد."
        };
    }

    /// <summary>
    /// Parbad parses each gateway's own callback fields, but this stub reads only the token it
    /// issued itself, first from the query string and then from a posted form.
    /// </summary>
    private async Task<string?> ReadTokenAsync()
    {
        var request = accessor.HttpContext?.Request;
        if (request is null) return null;
        string? token = request.Query["token"];
        if (string.IsNullOrEmpty(token) && request.HasFormContentType)
            token = (await request.ReadFormAsync())["token"];
        return string.IsNullOrEmpty(token) ? null : token;
    }

    private Task<ParbadPaymentRecord?> FindAsync(string? token)
        => token is null ? Task.FromResult<ParbadPaymentRecord?>(null) : db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Token == token);
}
