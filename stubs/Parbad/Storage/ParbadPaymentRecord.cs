// Stand-in for the Parbad payment library's stored payment (EF Core storage).
namespace Parbad.Storage.EntityFrameworkCore;

public class ParbadPaymentRecord
{
    public long Id { get; set; }
    /// <summary>The stand-in's own random token; the gateway page and the callback carry it.</summary>
    public string Token { get; set; } = "";
    public long TrackingNumber { get; set; }
    public long Amount { get; set; }
    public string GatewayName { get; set; } = "";
    public string CallbackUrl { get; set; } = "";
    public bool IsPaid { get; set; }
    public string? TransactionCode { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime? PaidOn { get; set; }
}
