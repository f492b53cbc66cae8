// Stand-in for ZarinPal's payment gateway API v4: pg/v4/payment/request.json,
// pg/StartPay/{authority} (the payer page) and pg/v4/payment/verify.json, in ZarinPal's
// {data, errors} shape. Verify answers -51 (not paid) unless a test marked the payment paid.
using System.Text.Json.Serialization;

namespace Providers;

public static class ZarinPalEndpoints
{
    public sealed record RequestBody(
        [property: JsonPropertyName("merchant_id")] string? MerchantId,
        [property: JsonPropertyName("amount")] long Amount,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("callback_url")] string? CallbackUrl,
        [property: JsonPropertyName("metadata")] Dictionary<string, string>? Metadata);

    public sealed record VerifyBody(
        [property: JsonPropertyName("merchant_id")] string? MerchantId,
        [property: JsonPropertyName("amount")] long Amount,
        [property: JsonPropertyName("authority")] string? Authority);

    public static void Map(RouteGroupBuilder group)
    {
        group.MapPost("/pg/v4/payment/request.json", (RequestBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.MerchantId))
                return Error(-11, "The merchant_id is not valid.", 401);
            if (body.Amount < 1000 || string.IsNullOrWhiteSpace(body.CallbackUrl) || string.IsNullOrWhiteSpace(body.Description))
                return Error(-9, "The input params invalid, validation error.");

            var payment = PaymentStore.Add(new StandInPayment
            {
                Provider = StandInProvider.ZarinPal,
                Token = "A" + PaymentStore.NewDigits(35),
                Reference = body.Metadata?.GetValueOrDefault("order_id") ?? "",
                AmountRial = body.Amount,
                ReturnUrl = body.CallbackUrl
            });
            return Results.Json(new
            {
                data = new { code = 100, message = "Success", authority = payment.Token, fee_type = "Merchant", fee = 0 },
                errors = Array.Empty<object>()
            });
        });

        group.MapGet("/pg/StartPay/{authority}", (string authority)
            => PayerPage.Render(PaymentStore.FindToken(StandInProvider.ZarinPal, authority), "درگاه زرین‌پال (جانشین)"));

        group.MapPost("/pg/v4/payment/verify.json", (VerifyBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.MerchantId))
                return Error(-11, "The merchant_id is not valid.", 401);
            var payment = PaymentStore.FindToken(StandInProvider.ZarinPal, body.Authority);
            if (payment is null) return Error(-54, "Invalid authority.");
            if (payment.AmountRial != body.Amount) return Error(-50, "Session is not valid, amounts values is not the same.");
            if (!payment.Paid) return Error(-51, "Session is not valid, session is not active paid try.");

            var first = payment.Status != "VERIFY";
            payment.Status = "VERIFY";
            payment.RefId ??= long.Parse(PaymentStore.NewDigits(9));
            // The reply's card_hash is a new random token on every verify, repeat calls included,
            // and card_pan is one fixed string; ZarinPal derives both from the card actually used,
            // so they stay the same for the same card.
            return Results.Json(new
            {
                data = new
                {
                    code = first ? 100 : 101,
                    message = first ? "Paid" : "Verified",
                    card_hash = PaymentStore.NewToken().ToUpperInvariant(),
                    card_pan = "502229******5995",
                    ref_id = payment.RefId,
                    fee_type = "Merchant",
                    fee = 0
                },
                errors = Array.Empty<object>()
            });
        });
    }

    private static IResult Error(int code, string message, int status = 400)
        => Results.Json(new { data = Array.Empty<object>(), errors = new { code, message, validations = Array.Empty<object>() } }, statusCode: status);
}
