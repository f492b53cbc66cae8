/*
 * Shapes payment data for display. PaymentReceiptModel carries one receipt, with helpers that turn
 * Latin digits into Persian ones and pull a masked card number out of free gateway text.
 * PaymentLogRow is one report row and maps each gateway to its Persian title. PaymentLogViewModel
 * holds the report filters, a page of rows, the counts and the page count derived from them.
 */
using System.Text.RegularExpressions;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>رسید پرداخت موفق — برای سفارش یا لایسنس، از داده‌های ذخیره‌شده ساخته می‌شود.</summary>
public sealed record PaymentReceiptModel(
    decimal Amount,
    string OrderNumber,
    DateTime? PaidUtc,
    string? RefId,
    string? Title,
    string? MaskedCard,
    string? GatewayTitle,
    string Note,
    string PrimaryText,
    string? PrimaryUrl,
    string? SecondaryText,
    string? SecondaryUrl,
    bool Celebrate)
{
    /// <summary>
    /// Four to six digits, then a run of digits, '-', spaces or mask characters holding at least
    /// one '*', 'x' or 'X', then four digits. So "card 6037-99**-****-1234 ok" yields
    /// "6037-99**-****-1234", while the unmasked "6037991234561234" has no mask character and gives
    /// no match.
    /// </summary>
    private static readonly Regex MaskedCardPattern =
        new(@"\d{4,6}[\d\*xX\-\s]*[\*xX][\d\*xX\-\s]*\d{4}", RegexOptions.Compiled);

    /// <summary>Latin digits become Persian digits, e.g. "12" gives "۱۲"; other characters stay.</summary>
    public static string Fa(string? text) =>
        new((text ?? "").Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());

    /// <summary>
    /// The masked card number inside a gateway message, e.g. "603799******1234", or null when the
    /// message carries none.
    /// </summary>
    public static string? ExtractMaskedCard(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        var match = MaskedCardPattern.Match(message);
        // Only the first match in the message is returned.
        return match.Success ? match.Value.Trim() : null;
    }
}

/// <summary>یک ردیف گزارش پرداخت‌ها.</summary>
public class PaymentLogRow
{
    public long? TrackingNumber { get; set; }
    /// <summary>"Order" or "License".</summary>
    public string Type { get; set; } = "";
    public PaymentGateway Gateway { get; set; }
    public decimal Amount { get; set; }
    public PaymentLogStatus Status { get; set; }
    public DateTime CreatedUtc { get; set; }
    public long? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public long? LicenseOrderId { get; set; }
    public string UserName { get; set; } = "";
    public OrderStatus? OrderStatus { get; set; }
    public LicenseOrderStatus? LicenseOrderStatus { get; set; }
    public string? RefId { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// A gateway without a case here shows its enum name, or its number if the value is undefined.
    /// </summary>
    public static string GatewayTitle(PaymentGateway gateway) => gateway switch
    {
        PaymentGateway.Mellat => "بانک ملت",
        PaymentGateway.Saman => "بانک سامان",
        PaymentGateway.Virtual => "درگاه آزمایشی",
        PaymentGateway.DigiPay => "دیجی‌پی",
        PaymentGateway.SnappPay => "اسنپ‌پی",
        PaymentGateway.TorobPay => "ترب‌پی",
        PaymentGateway.ZarinPal => "زرین‌پال",
        _ => gateway.ToString()
    };
}

/// <summary>گزارش پرداخت‌ها برای مدیر؛ شمارش‌ها و درآمد روی همهٔ ردیف‌های فیلترشده است.</summary>
public class PaymentLogViewModel
{
    public string? Query { get; set; }
    public PaymentLogStatusFilter Status { get; set; }
    public PaymentGateway? Gateway { get; set; }
    public List<PaymentLogRow> Results { get; set; } = new();
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int PendingCount { get; set; }
    public decimal Revenue { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }

    /// <summary>
    /// 45 rows at 20 per page give 3 pages, and 0 rows give 0; a PageSize of 0 gives 1 instead of
    /// dividing by zero.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
}
