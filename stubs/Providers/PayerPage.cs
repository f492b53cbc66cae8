// Stand-in for the providers' payer pages (ZarinPal StartPay, the SnappPay/TorobPay payment page,
// the DigiPay purchase page): shows the payment and sends the browser back to the shop's callback
// with the provider's callback fields. The payment is reported unpaid unless a test marked it paid.
using System.Net;

namespace Providers;

public static class PayerPage
{
    public static IResult Render(StandInPayment? payment, string title)
    {
        if (payment is null)
            return Results.Content(Page(title, "<p>پرداختی با این شناسه پیدا نشد.</p>"), "text/html; charset=utf-8", statusCode: 404);

        var callback = PaymentStore.CallbackFor(payment);
        var state = payment.Paid ? "پرداخت شده" : "پرداخت نشده";
        var back = callback.Method == "GET"
            ? $"<a href=\"{Enc(callback.UrlWithQuery)}\">بازگشت به فروشگاه</a>"
            : $"<form method=\"post\" action=\"{Enc(callback.Url)}\">"
              + string.Concat(callback.Fields.Select(f => $"<input type=\"hidden\" name=\"{Enc(f.Key)}\" value=\"{Enc(f.Value)}\" />"))
              + "<button type=\"submit\">بازگشت به فروشگاه</button></form>";
        var body = $"<p>مبلغ: {payment.AmountRial:N0} ریال</p><p>شناسه: {Enc(payment.Token)}</p>"
                   + $"<p>وضعیت: <strong id=\"state\">{state}</strong></p>"
                   + "<p>این صفحه جانشین درگاه است و پولی جابه‌جا نمی‌کند.</p>" + back;
        return Results.Content(Page(title, body), "text/html; charset=utf-8");
    }

    private static string Page(string title, string body) =>
        $"<!DOCTYPE html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\" /><title>{Enc(title)}</title></head>"
        + $"<body><h1>{Enc(title)}</h1>{body}</body></html>";

    private static string Enc(string value) => WebUtility.HtmlEncode(value);
}
