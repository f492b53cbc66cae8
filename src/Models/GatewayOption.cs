/*
 * Describes how one payment gateway appears at checkout: its availability, the reason when
 * disabled, and an optional surcharge with the resulting payable amount.
 */
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>گزینهٔ نمایشی یک درگاه در صفحهٔ تسویه.</summary>
public sealed record GatewayOption(
    PaymentGateway Gateway,
    string Title,
    string Description,
    string? LogoUrl,
    bool Enabled,
    string? DisabledReason,
    decimal SurchargePercent = 0,
    decimal SurchargeAmount = 0,
    decimal PayableAmount = 0)
{
    /// <summary>
    /// Requires both the percent and the amount to be positive, so a percent whose computed amount
    /// is zero shows no surcharge.
    /// </summary>
    public bool HasSurcharge => SurchargePercent > 0m && SurchargeAmount > 0m;
}
