namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// These are the exact uppercase strings SnappPay returns. Compare responses against these
/// constants rather than repeating the literals.
/// </summary>
public static class SnappPayTransactionStatus
{
    public const string Settle = "SETTLE";
    public const string Cancel = "CANCEL";
    public const string Verify = "VERIFY";
    public const string Pending = "PENDING";
    public const string Revert = "REVERT";
}

/// <summary>
/// Eligibility is checked against an amount in rial. Every call after GetPaymentTokenAsync is keyed
/// by the payment token it returns.
/// </summary>
public interface ISnappPayService
{
    bool IsConfigured { get; }

    Task<SnappPayServiceResult<SnappPayEligibleResponse>> GetEligibilityAsync(
        long amountRial,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayPaymentTokenResponse>> GetPaymentTokenAsync(
        SnappPayPaymentTokenRequest request,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayTransactionResponse>> VerifyAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayTransactionResponse>> SettleAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayTransactionResponse>> RevertAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayTransactionResponse>> CancelAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayStatusResponse>> GetStatusAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<SnappPayServiceResult<SnappPayTransactionResponse>> UpdateAsync(
        SnappPayUpdateRequest request,
        CancellationToken cancellationToken = default);
}
