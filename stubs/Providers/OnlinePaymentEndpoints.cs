// Stand-in for the SnappPay online payment API, and for TorobPay's API of the same shape under its
// own prefix: OAuth token, offer/v1/eligible, payment/v1/token, verify, settle, revert, cancel,
// status and update, answered in the {successful, response, errorData} envelope, plus the payer
// page. A payment stays PENDING and verify fails unless a test marked the payment paid.
using System.Text.Json.Serialization;

namespace Providers;

public static class OnlinePaymentEndpoints
{
    public sealed record TokenBody(
        long Amount,
        string? TransactionId,
        [property: JsonPropertyName("returnURL")] string? ReturnUrl,
        string? Mobile);

    public sealed record PaymentTokenBody(string? PaymentToken);

    public sealed record UpdateBody(string? PaymentToken, long Amount);

    public static void Map(IEndpointRouteBuilder app, string prefix, StandInProvider provider, string title)
    {
        var group = app.MapGroup(prefix);
        group.MapPost("/api/online/v1/oauth/token", (HttpRequest request) => StandInOAuth.IssueAsync(request));
        group.MapGet("/pay/{token}", (string token)
            => PayerPage.Render(PaymentStore.FindToken(provider, token), $"درگاه {title} (جانشین)"));

        var api = group.MapGroup("/api/online").RequireBearer();

        api.MapGet("/offer/v1/eligible", (long amount) => amount > 0
            ? Ok(new { eligible = true, title_message = $"خرید اقساطی با {title}", description = "پرداخت در چهار قسط ماهانه" })
            : Fail(1003, "مبلغ نامعتبر است."));

        api.MapPost("/payment/v1/token", (TokenBody body, HttpRequest request) =>
        {
            if (body.Amount <= 0 || string.IsNullOrWhiteSpace(body.TransactionId)
                || string.IsNullOrWhiteSpace(body.ReturnUrl) || string.IsNullOrWhiteSpace(body.Mobile))
                return Fail(1002, "اطلاعات درخواست ناقص است.");
            var payment = PaymentStore.Add(new StandInPayment
            {
                Provider = provider,
                Token = PaymentStore.NewToken(),
                Reference = body.TransactionId,
                AmountRial = body.Amount,
                ReturnUrl = body.ReturnUrl
            });
            var pageUrl = $"{request.Scheme}://{request.Host}{request.PathBase}{prefix}/pay/{payment.Token}";
            return Ok(new { paymentToken = payment.Token, paymentPageUrl = pageUrl });
        });

        api.MapPost("/payment/v1/verify", (PaymentTokenBody body) => Move(provider, body.PaymentToken, p =>
            !p.Paid ? "پرداخت انجام نشده است."
            : p.Status != "PENDING" ? "تراکنش پیش‌تر تایید شده یا بسته شده است."
            : Set(p, "VERIFY")));

        api.MapPost("/payment/v1/settle", (PaymentTokenBody body) => Move(provider, body.PaymentToken, p =>
            p.Status != "VERIFY" ? "فقط تراکنش تاییدشده تسویه می‌شود." : Set(p, "SETTLE")));

        api.MapPost("/payment/v1/revert", (PaymentTokenBody body) => Move(provider, body.PaymentToken, p =>
            p.Status is not ("VERIFY" or "SETTLE") ? "این تراکنش برگشت‌پذیر نیست." : Set(p, "REVERT")));

        api.MapPost("/payment/v1/cancel", (PaymentTokenBody body) => Move(provider, body.PaymentToken, p =>
            p.Status is not ("PENDING" or "VERIFY" or "SETTLE") ? "این تراکنش لغوشدنی نیست." : Set(p, "CANCEL")));

        api.MapPost("/payment/v1/update", (UpdateBody body) => Move(provider, body.PaymentToken, p =>
        {
            if (p.Status is not ("VERIFY" or "SETTLE") || body.Amount <= 0 || body.Amount > p.AmountRial)
                return "به‌روزرسانی این تراکنش ممکن نیست.";
            p.AmountRial = body.Amount;
            return null;
        }));

        api.MapGet("/payment/v1/status", (string? paymentToken) =>
            PaymentStore.FindToken(provider, paymentToken) is { } p
                ? Ok(new { transactionId = p.Reference, status = p.Status, amount = p.AmountRial })
                : Fail(1004, "توکن پرداخت یافت نشد."));
    }

    /// <summary>Runs a state change; the step returns an error message, or null when it succeeded.</summary>
    private static IResult Move(StandInProvider provider, string? token, Func<StandInPayment, string?> step)
    {
        var payment = PaymentStore.FindToken(provider, token);
        if (payment is null) return Fail(1004, "توکن پرداخت یافت نشد.");
        string? error;
        lock (payment) error = step(payment);
        return error is null
            ? Ok(new { transactionId = payment.Reference })
            : Fail(1001, error);
    }

    private static string? Set(StandInPayment payment, string status)
    {
        payment.Status = status;
        return null;
    }

    private static IResult Ok(object response) => Results.Json(new { successful = true, response });

    private static IResult Fail(int errorCode, string message)
        => Results.Json(new { successful = false, errorData = new { errorCode, message } }, statusCode: 400);
}
