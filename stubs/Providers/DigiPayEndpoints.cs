// Stand-in for the DigiPay business API: oauth/token, tickets/business (purchase ticket) and
// purchases/verify/{trackingCode}, answered with DigiPay's result {status, message} (0 = success),
// plus the purchase page. Verify fails (not paid) unless a test marked the payment paid.
namespace Providers;

public static class DigiPayEndpoints
{
    public sealed record TicketBody(long Amount, string? CellNumber, string? ProviderId, string? CallbackUrl);

    public sealed record VerifyBody(string? ProviderId);

    public static void Map(RouteGroupBuilder group)
    {
        group.MapPost("/api/oauth/token", (HttpRequest request) => StandInOAuth.IssueAsync(request));
        group.MapGet("/pay/{ticket}", (string ticket)
            => PayerPage.Render(PaymentStore.FindToken(StandInProvider.DigiPay, ticket), "درگاه دیجی‌پی (جانشین)"));

        var api = group.MapGroup("/api").RequireBearer();

        api.MapPost("/tickets/business", (TicketBody body, int? type, HttpRequest request) =>
        {
            if (body.Amount <= 0 || string.IsNullOrWhiteSpace(body.ProviderId)
                || string.IsNullOrWhiteSpace(body.CallbackUrl) || string.IsNullOrWhiteSpace(body.CellNumber))
                return Fail(1054, "اطلاعات درخواست ناقص است.");
            var payment = PaymentStore.Add(new StandInPayment
            {
                Provider = StandInProvider.DigiPay,
                Token = PaymentStore.NewToken(),
                Reference = body.ProviderId,
                TrackingCode = PaymentStore.NewDigits(12),
                Type = type ?? 11,
                AmountRial = body.Amount,
                ReturnUrl = body.CallbackUrl
            });
            return Results.Json(new
            {
                result = Result(0, "عملیات با موفقیت انجام شد"),
                ticket = payment.Token,
                redirectUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/digipay/pay/{payment.Token}"
            });
        });

        api.MapPost("/purchases/verify/{trackingCode}", (string trackingCode, VerifyBody body) =>
        {
            var payment = PaymentStore.All.LastOrDefault(p => p.Provider == StandInProvider.DigiPay && p.TrackingCode == trackingCode);
            if (payment is null || payment.Reference != body.ProviderId) return Fail(9000, "تراکنش یافت نشد.");
            if (!payment.Paid) return Fail(9011, "پرداخت انجام نشده است.");
            payment.Status = "VERIFY";
            return Results.Json(new
            {
                result = Result(0, "عملیات با موفقیت انجام شد"),
                trackingCode = payment.TrackingCode,
                providerId = payment.Reference,
                amount = payment.AmountRial,
                paymentGateway = "IPG"
            });
        });
    }

    private static object Result(int status, string message)
        => new { title = status == 0 ? "SUCCESS" : "FAILED", status, message, level = status == 0 ? "INFO" : "BLOCKER" };

    private static IResult Fail(int status, string message)
        => Results.Json(new { result = Result(status, message) }, statusCode: 400);
}
