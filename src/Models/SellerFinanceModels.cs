using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>
/// Income and account of one seller. The income columns cover the chosen date range; balance and
/// settlements are always the whole account.
/// </summary>
public class SellerIncomeRow
{
    public int SellerId { get; set; }
    public string ShopName { get; set; } = string.Empty;
    public string? OwnerName { get; set; }
    public SellerStatus Status { get; set; }
    public string? LogoUrl { get; set; }
    public string? Iban { get; set; }
    public int OrderCount { get; set; }
    public decimal SalesAmount { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal PayoutAmount { get; set; }
    /// <summary>Payout of orders whose receipt the buyer confirmed, already added to the balance.</summary>
    public decimal CreditedAmount { get; set; }
    public decimal Balance { get; set; }
    public decimal RequestedAmount { get; set; }
    public int RequestedCount { get; set; }
    public decimal SettledAmount { get; set; }
    public int SettledCount { get; set; }

    /// <summary>Payout still waiting for the buyer to confirm receipt.</summary>
    public decimal UncreditedAmount => PayoutAmount - CreditedAmount;

    /// <summary>Sales in the range, money on the account or an open settlement request.</summary>
    public bool HasActivity => OrderCount > 0 || Balance != 0 || RequestedCount > 0;
}

/// <summary>One paid seller order in a seller's statement.</summary>
public class SellerOrderIncomeRow
{
    public long SellerOrderId { get; set; }
    public long OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime PaidUtc { get; set; }
    public int ItemCount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal PayoutAmount { get; set; }
    public SellerOrderStatus Status { get; set; }
    public bool Credited { get; set; }
    public DateTime? ReceivedUtc { get; set; }
}

public class SettlementRow
{
    public long Id { get; set; }
    public int SellerId { get; set; }
    public string ShopName { get; set; } = string.Empty;
    public string? SellerPhone { get; set; }
    public decimal Amount { get; set; }
    public SettlementStatus Status { get; set; }
    public string? Iban { get; set; }
    public bool RequestedByAdmin { get; set; }
    public string? RequestNote { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? BankTrackingCode { get; set; }
    public DateTime? SettledDate { get; set; }
    public string? AdminNote { get; set; }
    public DateTime? ProcessedUtc { get; set; }
}

/// <summary>ریز حساب یک فروشنده — در پنل فروشنده و برای مدیر.</summary>
public class SellerFinanceViewModel
{
    public SellerIncomeRow Summary { get; set; } = new();
    public IReadOnlyList<SellerOrderIncomeRow> Orders { get; set; } = Array.Empty<SellerOrderIncomeRow>();
    public int OrderPage { get; set; } = 1;
    public int OrderPageSize { get; set; }
    public int OrderTotalCount { get; set; }
    public IReadOnlyList<SettlementRow> Settlements { get; set; } = Array.Empty<SettlementRow>();
    /// <summary>The local dates of the filter, as chosen.</summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool IsAdminView { get; set; }

    public int OrderTotalPages => OrderPageSize > 0 ? (int)Math.Ceiling(OrderTotalCount / (double)OrderPageSize) : 1;
}

/// <summary>گزارش درآمد همهٔ فروشندگان برای مدیر؛ جمع‌ها روی ردیف‌های نمایش‌داده‌شده است.</summary>
public class SellerIncomeReport
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public IReadOnlyList<SellerIncomeRow> Rows { get; set; } = Array.Empty<SellerIncomeRow>();
    /// <summary>Also list sellers without activity.</summary>
    public bool ShowAll { get; set; }

    public int OrderCount => Rows.Sum(r => r.OrderCount);
    public decimal SalesAmount => Rows.Sum(r => r.SalesAmount);
    public decimal CommissionAmount => Rows.Sum(r => r.CommissionAmount);
    public decimal PayoutAmount => Rows.Sum(r => r.PayoutAmount);
    public decimal UncreditedAmount => Rows.Sum(r => r.UncreditedAmount);
    public decimal Balance => Rows.Sum(r => r.Balance);
    public decimal RequestedAmount => Rows.Sum(r => r.RequestedAmount);
    public decimal SettledAmount => Rows.Sum(r => r.SettledAmount);
}

/// <summary>صف درخواست‌های تسویه برای مدیر.</summary>
public class SettlementListViewModel
{
    public IReadOnlyList<SettlementRow> Settlements { get; set; } = Array.Empty<SettlementRow>();
    /// <summary>null shows every status.</summary>
    public SettlementStatus? Status { get; set; }
    public int? SellerId { get; set; }
    public string? SellerName { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    /// <summary>Sum over every matching request, not just this page.</summary>
    public decimal TotalAmount { get; set; }

    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
}

/// <summary>Model of the shared settlements table partial.</summary>
public class SettlementTableModel(
    IReadOnlyList<SettlementRow> rows, bool isAdmin = false, bool showSeller = false, string? returnUrl = null)
{
    public IReadOnlyList<SettlementRow> Rows { get; } = rows;
    /// <summary>Admins settle and reject; a seller may cancel an open request.</summary>
    public bool IsAdmin { get; } = isAdmin;
    public bool ShowSeller { get; } = showSeller;
    public string? ReturnUrl { get; } = returnUrl;
}

/// <summary>
/// Model of the date filter partial. Hidden holds the other query values the filter form keeps.
/// </summary>
public record FinanceDateFilterModel(DateTime? From, DateTime? To, IReadOnlyDictionary<string, string>? Hidden = null);
