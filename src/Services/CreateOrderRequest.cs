/*
 * Immutable record holding an address id plus optional delivery, coupon and note fields.
 */
namespace WebApplication6.Shop.Services
{
    public record CreateOrderRequest(
        int AddressId,
        DateTime? DeliveryDate,
        int? DeliveryWindowId,
        string? CouponCode,
        string? Note
    );
}
