namespace WebApplication6.Shop.Infrastructure.Payment;

/// <summary>
/// Unlike SnappPay, there is no CANCEL status here, even though CancelAsync exists.
/// </summary>
public static class TorobPayTransactionStatus
{
    public const string Pending = "PENDING";
    public const string Verify = "VERIFY";
    public const string Settle = "SETTLE";
    public const string Revert = "REVERT";
}

/// <summary>
/// ONLINE_CREDIT is the only payment method type defined.
/// </summary>
public static class TorobPayPaymentMethodType
{
    public const string OnlineCredit = "ONLINE_CREDIT";
}

/// <summary>
/// This mirrors ISnappPayService and adds amount limits. Calls after GetPaymentTokenAsync are keyed
/// by its payment token.
/// </summary>
public interface ITorobPayService
{
    bool IsConfigured { get; }

    /// <summary>
    /// The lower and upper bounds, both in rial. Compare an order total against both before asking
    /// for eligibility or a token.
    /// </summary>
    long MinimumAmountRial { get; }

    long MaximumAmountRial { get; }

    Task<TorobPayServiceResult<TorobPayEligibleResponse>> GetEligibilityAsync(
        long amountRial,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayPaymentTokenResponse>> GetPaymentTokenAsync(
        TorobPayPaymentTokenRequest request,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayTransactionResponse>> VerifyAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayTransactionResponse>> SettleAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayTransactionResponse>> RevertAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayTransactionResponse>> CancelAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayStatusResponse>> GetStatusAsync(
        string paymentToken,
        CancellationToken cancellationToken = default);

    Task<TorobPayServiceResult<TorobPayTransactionResponse>> UpdateAsync(
        TorobPayUpdateRequest request,
        CancellationToken cancellationToken = default);
}
