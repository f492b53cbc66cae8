/*
 * Builds one order and one licence order for a fresh user, then records four payment transactions
 * through PaymentService the same way checkout does. It then checks the counts, row fields,
 * filters and free-text matching of PaymentLogService.SearchAsync. A second test checks how
 * PaymentReceiptModel.ExtractMaskedCard picks a masked card number out of a gateway message. The
 * ShopApp fixture is shared across the collection, so other tests' rows sit in the same database.
 * For that reason, exact assertions are scoped by this test's unique user name rather than by
 * expecting an empty log.
 */
using Microsoft.Extensions.DependencyInjection;
using Shop.Tests.Support;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Services;

namespace Shop.Tests;

[Collection(ShopCollection.Name)]
public class PaymentLogTests(ShopApp app)
{
    [Fact]
    public async Task The_log_lists_the_transactions_by_status_and_query()
    {
        // A unique name separates this user's rows from those of other tests in the shared
        // database, so a search by it returns exactly the four transactions made below.
        var name = ShopApp.Unique("payer");
        var user = await app.AddUserAsync(name: name);
        var (order, licenseOrder) = await app.WithDbAsync(async db =>
        {
            var o = new Order { OrderNumber = ShopApp.Unique("ord"), UserId = user.Id, ExpiresUtc = DateTime.UtcNow.AddHours(1) };
            // The licence order carries its own inline plan, so no existing LicensePlan row is
            // needed for the licence-purpose transaction.
            var lo = new LicenseOrder { UserId = user.Id, Plan = new LicensePlan { Title = "t", Days = 30 }, Domain = "shop.test" };
            db.AddRange(o, lo);
            await db.SaveChangesAsync();
            return (o, lo);
        });

        // Written as PaymentService writes them: paid, failed, pending, and a failed licence payment.
        await using var scope = app.Scope();
        var payments = scope.ServiceProvider.GetRequiredService<PaymentService>();
        // The amounts 1000, 2000, 4000 and 8000 are distinct, so each possible revenue total is
        // unique; a Revenue of 1000 proves that only the successful payment is counted.
        var paid = await payments.CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.Mellat, 1000);
        var failed = await payments.CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.Saman, 2000);
        // This transaction is never marked below, so it stays pending and gives PendingCount its
        // 1.
        var pending = await payments.CreateTrackingAsync(PaymentPurpose.Order, order.Id, null, PaymentGateway.ZarinPal, 4000);
        var license = await payments.CreateTrackingAsync(PaymentPurpose.License, null, licenseOrder.Id, PaymentGateway.Mellat, 8000);
        var refId = ShopApp.Unique("REF");
        await payments.MarkTransactionAsync(paid.TrackingNumber, true, refId, "پرداخت موفق");
        await payments.MarkTransactionAsync(failed.TrackingNumber, false, null, "لغو شد");
        await payments.MarkTransactionAsync(license.TrackingNumber, false, null, "لغو شد");
        var log = scope.ServiceProvider.GetRequiredService<PaymentLogService>();

        // An unfiltered search also returns other tests' transactions, so the test only requires
        // that the four tracking numbers are among the results.
        var all = await log.SearchAsync(null);
        Assert.Superset(new[] { paid, failed, pending, license }.Select(t => (long?)t.TrackingNumber).ToHashSet(),
            all.Results.Select(r => r.TrackingNumber).ToHashSet());

        var mine = await log.SearchAsync(name);
        // Traced: four rows in total; paid is the one success; failed and license are the two
        // failures; pending is the one pending row; revenue is 1000, not the sum of 1000, 2000,
        // 4000 and 8000.
        Assert.Equal((4, 1, 2, 1, 1000m), (mine.TotalCount, mine.SuccessCount, mine.FailedCount, mine.PendingCount, mine.Revenue));
        var row = mine.Results.Single(r => r.TrackingNumber == paid.TrackingNumber);
        // The order row is typed "Order" and carries the order number, the user name and the RefId
        // passed to MarkTransactionAsync.
        Assert.Equal(("Order", PaymentLogStatus.Successful, order.OrderNumber, name, refId), (row.Type, row.Status, row.OrderNumber, row.UserName, row.RefId));
        row = mine.Results.Single(r => r.TrackingNumber == license.TrackingNumber);
        // The licence row is typed "License" and points to the licence order rather than to an
        // order number.
        Assert.Equal(("License", PaymentLogStatus.Failed, licenseOrder.Id), (row.Type, row.Status, row.LicenseOrderId));

        Assert.Equal([paid.TrackingNumber], (await log.SearchAsync(name, PaymentLogStatusFilter.Successful)).Results.Select(r => r.TrackingNumber));
        // Both rows are failed, and the expected sequence puts the later-created licence
        // transaction first, so this pins the log's ordering as well as its filter.
        Assert.Equal([license.TrackingNumber, failed.TrackingNumber], (await log.SearchAsync(name, PaymentLogStatusFilter.Failed)).Results.Select(r => r.TrackingNumber));
        Assert.Equal([pending.TrackingNumber], (await log.SearchAsync(name, PaymentLogStatusFilter.Pending)).Results.Select(r => r.TrackingNumber));
        // The gateway filter alone picks out the one Saman transaction.
        Assert.Equal([failed.TrackingNumber], (await log.SearchAsync(name, gateway: PaymentGateway.Saman)).Results.Select(r => r.TrackingNumber));
        // The query also matches a tracking number exactly, part of a RefId, an order number or a phone.
        Assert.Equal([paid.TrackingNumber], (await log.SearchAsync(refId[2..])).Results.Select(r => r.TrackingNumber));
        // Contains rather than Equal, because the same digits could also appear inside other rows'
        // RefIds or order numbers.
        Assert.Contains((await log.SearchAsync(failed.TrackingNumber.ToString())).Results, r => r.TrackingNumber == failed.TrackingNumber);
        // Three, because only the order-purpose transactions carry this order number; the licence
        // transaction has none.
        Assert.Equal(3, (await log.SearchAsync(order.OrderNumber)).TotalCount);
        // The phone belongs to the user, so all four of the user's transactions match.
        Assert.Equal(4, (await log.SearchAsync(user.Phone)).TotalCount);
    }

    [Fact]
    public void The_receipt_takes_the_masked_card_from_a_gateway_message()
    {
        // The card is found in the middle of surrounding text, both in the run-together form and
        // in the dash-separated form; a message with no card pattern, or a null message, yields
        // null.
        Assert.Equal("603799******1234", PaymentReceiptModel.ExtractMaskedCard("پرداخت زرین‌پال — کارت 603799******1234"));
        Assert.Equal("6104-33**-****-5678", PaymentReceiptModel.ExtractMaskedCard("کارت 6104-33**-****-5678 پذیرفته شد"));
        Assert.Null(PaymentReceiptModel.ExtractMaskedCard("پرداخت اقساطی اسنپ‌پی"));
        Assert.Null(PaymentReceiptModel.ExtractMaskedCard(null));
    }
}
