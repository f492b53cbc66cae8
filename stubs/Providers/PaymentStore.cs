// Stand-in for the payment providers' own records (DigiPay, SnappPay, TorobPay, ZarinPal): every
// payment they open lives here, in memory, and stays unpaid. Only code in the same process (a test)
// marks one paid, with PaymentStore.MarkPaid; no HTTP endpoint does.
using System.Security.Cryptography;

namespace Providers;

public enum StandInProvider { ZarinPal, SnappPay, TorobPay, DigiPay }

public sealed class StandInPayment
{
    public required StandInProvider Provider { get; init; }
    /// <summary>ZarinPal authority, SnappPay/TorobPay payment token or DigiPay ticket.</summary>
    public required string Token { get; init; }
    /// <summary>The shop's own id: ZarinPal order_id, SnappPay/TorobPay transactionId, DigiPay providerId.</summary>
    public required string Reference { get; init; }
    /// <summary>DigiPay's tracking code (sent back with the callback, then verified).</summary>
    public string? TrackingCode { get; init; }
    /// <summary>DigiPay ticket type, returned with the callback.</summary>
    public int Type { get; init; }
    public long AmountRial { get; set; }
    public required string ReturnUrl { get; init; }
    public bool Paid { get; set; }
    /// <summary>SnappPay/TorobPay status: PENDING, VERIFY, SETTLE, REVERT or CANCEL; ZarinPal/DigiPay: PENDING or VERIFY.</summary>
    public string Status { get; set; } = "PENDING";
    public long? RefId { get; set; }
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
}

/// <summary>What the payer page sends back to the shop: GET (ZarinPal) or a POSTed form (the others).</summary>
public sealed record StandInCallback(string Method, string Url, IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>The URL with the fields in its query string (how a GET callback arrives).</summary>
    public string UrlWithQuery => Url + (Url.Contains('?') ? "&" : "?")
        + string.Join("&", Fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
}

public static class PaymentStore
{
    private static readonly List<StandInPayment> Payments = [];
    private static readonly object Gate = new();

    public static StandInPayment Add(StandInPayment payment)
    {
        lock (Gate) Payments.Add(payment);
        return payment;
    }

    /// <summary>All payments opened so far, oldest first.</summary>
    public static IReadOnlyList<StandInPayment> All { get { lock (Gate) return Payments.ToList(); } }

    /// <summary>
    /// Finds by token (authority, payment token, ticket), DigiPay tracking code, or the shop's
    /// reference; the newest match wins.
    /// </summary>
    public static StandInPayment? Find(string tokenOrReference)
    {
        lock (Gate)
            return Payments.LastOrDefault(p => p.Token == tokenOrReference || p.TrackingCode == tokenOrReference)
                ?? Payments.LastOrDefault(p => p.Reference == tokenOrReference);
    }

    public static StandInPayment? FindToken(StandInProvider provider, string? token)
    {
        lock (Gate) return Payments.LastOrDefault(p => p.Provider == provider && p.Token == token);
    }

    /// <summary>Test hook: the payer paid. Returns false when no such payment exists.</summary>
    public static bool MarkPaid(string tokenOrReference)
    {
        var payment = Find(tokenOrReference);
        if (payment is null) return false;
        lock (Gate) payment.Paid = true;
        return true;
    }

    public static void Clear()
    {
        lock (Gate) Payments.Clear();
    }

    /// <summary>The callback the payer page sends for this payment, as things stand now.</summary>
    public static StandInCallback CallbackFor(StandInPayment p)
    {
        var amount = p.AmountRial.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return p.Provider switch
        {
            StandInProvider.ZarinPal => new("GET", p.ReturnUrl, new Dictionary<string, string>
            {
                ["Authority"] = p.Token,
                ["Status"] = p.Paid ? "OK" : "NOK"
            }),
            StandInProvider.DigiPay => new("POST", p.ReturnUrl, new Dictionary<string, string>
            {
                ["amount"] = amount,
                ["providerId"] = p.Reference,
                ["trackingCode"] = p.TrackingCode ?? "",
                ["result"] = p.Paid ? "SUCCESS" : "FAILED",
                ["type"] = p.Type.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }),
            _ => new("POST", p.ReturnUrl, new Dictionary<string, string>
            {
                ["transactionId"] = p.Reference,
                ["state"] = p.Paid ? "OK" : "FAILED",
                ["amount"] = amount
            })
        };
    }

    internal static string NewDigits(int length)
        => string.Concat(Enumerable.Range(0, length).Select(i => (char)('0' + RandomNumberGenerator.GetInt32(i == 0 ? 1 : 0, 10))));

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
