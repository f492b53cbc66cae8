/*
 * Tests the phone sign-in flow and the message outbox against the shared ShopApp host. Each test
 * opens a DI scope with app.Scope() and resolves SyberexAuthService or SyberexMessenger from it.
 * Results are then checked against SyberexStore, which records the codes issued and the messages
 * that arrive. Delivery of queued messages is asynchronous, so the outbox test polls
 * SyberexStore.Sent rather than asserting right after enqueueing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Providers;
using Shop.Tests.Support;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class ProvidersTests(ShopApp app)
{
    /// <summary>The admin phone of the app's appsettings (Shop:AdminPhones).</summary>
    private const string AdminPhone = "09120000000";

    [Fact]
    public async Task SendCode_and_VerifyCode_create_the_user_and_a_wrong_code_gets_the_api_message()
    {
        // Runs the whole flow twice: once for a fresh phone, which must not become admin, and once
        // for the configured admin phone, which must.
        foreach (var (phone, admin) in new[] { (ShopApp.NewPhone(), false), (AdminPhone, true) })
        {
            await using var scope = app.Scope();
            var auth = scope.ServiceProvider.GetRequiredService<SyberexAuthService>();
            // The phone is padded with spaces, yet the store lookup and the user query below use
            // the bare number, so SendCodeAsync must trim it.
            var sent = await auth.SendCodeAsync(" " + phone + " ");
            Assert.True(sent.Success, sent.Error);
            Assert.False(string.IsNullOrEmpty(sent.RequestId));
            // DevCode must be the same code the store recorded for this phone, so the test can
            // verify without reading an SMS.
            Assert.Equal(SyberexStore.LastCodeFor(phone), sent.DevCode);

            // A wrong code against a valid request id must fail with the exact API error message,
            // leaving the request usable for the right code next.
            var wrong = await auth.VerifyCodeAsync(phone, "000", sent.RequestId!);
            Assert.Equal((false, "کد تایید نادرست است."), (wrong.Success, wrong.Error));

            var verified = await auth.VerifyCodeAsync(phone, sent.DevCode!, sent.RequestId!);
            Assert.True(verified.Success, verified.Error);
            // The user row must exist only after a successful verify, and SingleAsync also proves
            // verifying did not create a duplicate.
            var user = await app.WithDbAsync(db => db.Users.SingleAsync(u => u.Phone == phone));
            Assert.Equal(verified.User!.Id, user.Id);
            Assert.Equal(admin, user.IsAdmin);
            Assert.False(string.IsNullOrEmpty(user.SyberexSubject));

            // The code is spent: the same request does not verify twice.
            Assert.False((await auth.VerifyCodeAsync(phone, sent.DevCode!, sent.RequestId!)).Success);
        }
    }

    [Fact]
    public async Task Queued_order_sms_and_message_reach_the_stand_in_through_the_outbox_sender()
    {
        var phone = ShopApp.NewPhone();
        var reference = ShopApp.Unique("order");
        await using (var scope = app.Scope())
        {
            var messenger = scope.ServiceProvider.GetRequiredService<SyberexMessenger>();
            messenger.EnqueueSms(phone, SyberexMessenger.BuildOrderSmsParameters("سفارش", "فروشگاه", reference, 125000m), reference);
            messenger.Enqueue(phone, SyberexMessenger.BuildShippedMessage("فروشگاه", reference, "TRK1"));
        }

        // Polls every 100 ms for up to 15 seconds until both messages for this unique phone
        // arrive; if the deadline passes, the assertions below fail on the partial list.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        List<SyberexSent> mine;
        while ((mine = SyberexStore.Sent.Where(s => s.Phone == phone).ToList()).Count < 2 && DateTime.UtcNow < deadline)
            await Task.Delay(100);

        // The SMS was enqueued first, so it must be delivered first: the outbox keeps enqueue
        // order for one phone.
        Assert.Equal(["sms", "message"], mine.Select(s => s.Kind));
        Assert.Equal(reference, mine[0].Reference);
        // The order reference passed to BuildOrderSmsParameters comes back under the ORDER
        // template parameter.
        Assert.Equal(reference, mine[0].Parameters!["ORDER"]);
        // The amount 125000m is formatted with thousands separators, giving "125,000".
        Assert.Equal("125,000", mine[0].Parameters!["AMOUNT"]);
        Assert.Contains("TRK1", mine[1].Text);
    }
}
