using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>یک ردیف سبد خرید با قیمت و موجودی روز.</summary>
public class CartLine
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public int? VariantId { get; set; }
    public string? VariantLabel { get; set; }
    /// <summary>قیمت پیش از تخفیف کالا.</summary>
    public decimal BasePrice { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public int AvailableStock { get; set; }
    public int MinOrderQuantity { get; set; } = 1;
    /// <summary>null means the store itself sells the line.</summary>
    public int? SellerId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public decimal SellerMinOrderAmount { get; set; }
    public decimal ShippingCost { get; set; }
    public int DeliveryDays { get; set; }

    public decimal LineTotal => UnitPrice * Quantity;
    public bool IsAvailable => Quantity <= AvailableStock;
}

/// <summary>A minimum (line quantity or seller order amount) the cart does not reach yet.</summary>
public record CartMinimumIssue(string Message);

public class CartViewModel
{
    public List<CartLine> Lines { get; set; } = new();
    public decimal ShippingCost { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>Set only when the coupon actually took money off.</summary>
    public string? CouponCode { get; set; }
    public string? CouponError { get; set; }

    public bool IsEmpty => Lines.Count == 0;
    public decimal SubTotal => Lines.Sum(l => l.LineTotal);
    /// <summary>
    /// The discount never takes the goods below zero; shipping is added after it, as the order does.
    /// </summary>
    public decimal Total => Math.Max(0, SubTotal - DiscountAmount) + ShippingCost;
    public bool HasUnavailableLines => Lines.Any(l => !l.IsAvailable);
    public int MaxDeliveryDays => Lines.Count == 0 ? 0 : Lines.Max(l => l.DeliveryDays);

    /// <summary>
    /// Lines under their minimum quantity, then sellers whose lines add up to less than the seller's
    /// minimum order amount (a minimum of 0 means none).
    /// </summary>
    public IReadOnlyList<CartMinimumIssue> BelowMinimum =>
        Lines.Where(l => l.Quantity < l.MinOrderQuantity)
            .Select(l => new CartMinimumIssue($"حداقل تعداد سفارش «{l.Title}» {l.MinOrderQuantity} عدد است."))
            .Concat(Lines.GroupBy(l => l.SellerId)
                .Where(g => g.First().SellerMinOrderAmount > 0 && g.Sum(l => l.LineTotal) < g.First().SellerMinOrderAmount)
                .Select(g => new CartMinimumIssue(
                    $"حداقل مبلغ سفارش از «{g.First().SellerName}» {g.First().SellerMinOrderAmount:N0} تومان است.")))
            .ToList();
}

public class CheckoutViewModel
{
    public CartViewModel Cart { get; set; } = new();
    public List<UserAddress> Addresses { get; set; } = new();
    public int? SelectedAddressId { get; set; }
    public List<DeliveryWindow> DeliveryWindows { get; set; } = new();
    public List<DateTime> DeliveryDates { get; set; } = new();
    public List<GatewayOption> Gateways { get; set; } = new();
}
