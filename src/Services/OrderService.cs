/*
 * Turns a user's cart into an order split into one part per seller, then carries that order
 * through payment, shipping, receipt and cancellation. CreateFromCartAsync re-reads the cart
 * through CartService, copies the address and prices into an Order with SellerOrder children, and
 * saves it as awaiting payment with a 30-minute expiry. MarkPaidAsync moves it to paid at most
 * once, deducts stock, records coupon use, clears the cart and queues messages. CancelExpiredAsync
 * and CancelByAdminAsync end unpaid or open orders, and the admin path restores stock for paid
 * ones. Most state changes are ExecuteUpdateAsync calls with status guards in their filters, so
 * concurrent callers cannot apply the same transition twice.
 */
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

public class OrderService(ShopDbContext db, CartService cart, SettingsService settings, SyberexMessenger messenger, Microsoft.Extensions.Options.IOptions<ShopOptions> shopOptions, Microsoft.Extensions.Logging.ILogger<OrderService> logger)
{
    /// <summary>
    /// Supplies the fallback site name and the base URL for links in buyer, seller and support
    /// messages.
    /// </summary>
    private readonly ShopOptions _shop = shopOptions.Value;
    /// <summary>
    /// Returns either the saved order or a user-facing message, never both. Every validation
    /// failure returns before anything is written, so a rejected request leaves the database
    /// unchanged.
    /// </summary>
    public async Task<(Order? Order, string? Error)> CreateFromCartAsync(int userId, CreateOrderRequest request, CancellationToken ct = default)
    {
        // The view is built with the request's coupon, so its discount, shipping, availability
        // flags and minimum checks all reflect that coupon.
        var view = await cart.GetAsync(userId, request.CouponCode, ct);
        if (view.IsEmpty) return (null, "سبد خرید شما خالی است.");
        // اصلِ حاکم، بازبینی سبد است: موجودی دوبارهٔ خوانده شده تا اضافه‌فروشی در لحظه ممکن نباشد
        if (view.HasUnavailableLines) return (null, "موجودی بعضی از کالاهای سبد تغییر کرده است؛ سبد را بازبینی کنید.");
        // Only the first below-minimum entry is reported, and its own message becomes the error.
        var blocked = view.BelowMinimum.FirstOrDefault();
        if (blocked is not null) return (null, blocked.Message);

        // Filtering on the user id keeps a user from ordering to another user's address. A missing
        // id and a foreign id give the same error.
        var address = await db.Addresses.AsNoTracking().FirstOrDefaultAsync(a => a.Id == request.AddressId && a.UserId == userId, ct);
        if (address is null) return (null, "آدرس تحویل را انتخاب کنید.");

        DeliveryWindow? window = null;
        // A delivery window is optional, but a given id must match an active window or the order
        // is refused.
        if (request.DeliveryWindowId is not null)
        {
            window = await db.DeliveryWindows.AsNoTracking().FirstOrDefaultAsync(w => w.Id == request.DeliveryWindowId && w.IsActive, ct);
            if (window is null) return (null, "بازهٔ زمانی ارسال معتبر نیست.");
        }

        Coupon? coupon = null;
        // The coupon is linked only when the view actually applied a discount. The discount amount
        // itself always comes from the view.
        if (view.DiscountAmount > 0 && view.CouponCode is not null)
            coupon = await db.Coupons.AsNoTracking().FirstOrDefaultAsync(c => c.Code == view.CouponCode, ct);

        // Global commission percentage, 5 unless configured, used for sellers whose own percentage
        // is null.
        var defaultCommission = await settings.GetDecimalAsync("Sellers:CommissionPercent", 5, ct);
        // The window's extra cost is added to cart shipping, and this combined figure is what gets
        // shared out between sellers below.
        var shipping = view.ShippingCost + (window?.ExtraCost ?? 0);

        // Address fields are copied by value, so later edits to the saved address do not alter the
        // order. The discount can at most zero the goods, not the shipping: subtotal 100, discount
        // 150 and shipping 20 give a total of 20.
        var order = new Order
        {
            OrderNumber = await GenerateOrderNumberAsync(ct),
            UserId = userId,
            SubTotal = view.SubTotal,
            DiscountAmount = view.DiscountAmount,
            ShippingCost = shipping,
            TotalAmount = Math.Max(0, view.SubTotal - view.DiscountAmount) + shipping,
            CouponId = coupon?.Id,
            Status = OrderStatus.AwaitingPayment,
            ReceiverName = address.FullName, ReceiverPhone = address.Phone,
            Province = address.Province, City = address.City, AddressLine = address.AddressLine,
            PostalCode = address.PostalCode, Latitude = address.Latitude, Longitude = address.Longitude,
            DeliveryDate = request.DeliveryDate?.Date, DeliveryWindowTitle = window?.Title,
            Note = request.Note?.Trim(), ExpiresUtc = DateTime.UtcNow.AddMinutes(30)
        };

        // LINQ groups all lines with a null SellerId together, so they form one part that pays no
        // commission.
        var groups = view.Lines.GroupBy(l => l.SellerId).ToList();
        foreach (var group in groups)
        {
            var groupSubTotal = group.Sum(l => l.LineTotal);
            // Each part gets a share of the discount and shipping proportional to its goods. With
            // subtotal 1000, this part 400, discount 100 and shipping 50, the share is 0.4, giving
            // discount 40, shipping 20 and total 360 + 20 = 380. Rounding is per part, so the
            // parts need not add up exactly to the order total.
            var share = view.SubTotal <= 0 ? 0m : groupSubTotal / view.SubTotal;
            var groupDiscount = Math.Round(view.DiscountAmount * share, 0);
            var groupShipping = Math.Round(shipping * share, 0);
            var groupTotal = Math.Max(0, groupSubTotal - groupDiscount) + groupShipping;

            // When the seller row is absent or its percentage is null, the query yields null and
            // the global default applies.
            var commission = group.Key is null
                ? 0m
                : await db.Sellers.AsNoTracking().Where(s => s.Id == group.Key).Select(s => s.CommissionPercent).FirstOrDefaultAsync(ct) ?? defaultCommission;
            // Commission is taken on discounted goods only, not shipping. In the example above, 5%
            // of 360 gives 18.
            var commissionAmount = Math.Round(Math.Max(0, groupSubTotal - groupDiscount) * commission / 100, 0);

            // The payout is the part total, shipping included, minus commission. In the example
            // that is 380 − 18 = 362.
            var sellerOrder = new SellerOrder
            {
                SellerId = group.Key,
                SellerName = group.First().SellerName,
                SubTotal = groupSubTotal,
                ShippingCost = groupShipping,
                TotalAmount = groupTotal,
                CommissionAmount = commissionAmount,
                PayoutAmount = groupTotal - commissionAmount,
                Status = SellerOrderStatus.Paid
            };
            // Each cart line becomes an item that snapshots its title, image and price, so later
            // catalogue changes do not alter it.
            foreach (var line in group)
                sellerOrder.Items.Add(new OrderItem
                {
                    ProductId = line.ProductId, VariantId = line.VariantId, Title = line.Title, VariantLabel = line.VariantLabel,
                    ImageUrl = line.ImageUrl, UnitPrice = line.UnitPrice, Quantity = line.Quantity, TotalPrice = line.LineTotal
                });
            order.SellerOrders.Add(sellerOrder);
        }

        // The same item instances are also attached to the order itself, so each item is reachable
        // both from the order and from its seller part.
        foreach (var item in order.SellerOrders.SelectMany(s => s.Items)) order.Items.Add(item);

        db.Orders.Add(order);
        // A single SaveChangesAsync inserts the order, its seller parts and their items together.
        await db.SaveChangesAsync(ct);
        return (order, null);
    }

    /// <summary>
    /// Applies (or removes) the installment service fee on an order whose exact gateway is known.
    /// An order that is no longer awaiting payment stays unchanged.
    /// </summary>
    public async Task<Order> ApplyGatewaySurchargeAsync(Order order, PaymentGateway gateway, decimal surchargePercent, CancellationToken ct = default)
    {
        // Once an order has left AwaitingPayment, its amounts are never re-priced.
        if (order.Status != OrderStatus.AwaitingPayment) return order;
        // A non-installment gateway forces 0%, so switching gateways removes an earlier surcharge.
        // An installment percentage is clamped to 0–100.
        var percent = PaymentService.IsInstallment(gateway) ? Math.Clamp(surchargePercent, 0m, 100m) : 0m;
        var surcharge = PaymentService.SurchargeFor(order.BaseAmount, percent);
        // The surcharge is always computed from BaseAmount rather than TotalAmount, so repeated
        // calls replace it instead of compounding it.
        var newTotal = order.BaseAmount + surcharge;
        // When nothing would change, the database round trip is skipped.
        if (order.InstallmentSurcharge == surcharge && order.InstallmentSurchargePercent == percent && order.TotalAmount == newTotal) return order;
        // These assignments reach the database only if the order is tracked by this same context,
        // because SaveChangesAsync persists only tracked changes.
        order.InstallmentSurchargePercent = percent;
        order.InstallmentSurcharge = surcharge;
        order.TotalAmount = newTotal;
        await db.SaveChangesAsync(ct);
        return order;
    }

    /// <summary>Idempotent: a verified result arriving twice (callback + re-verify) must not run the side effects twice.</summary>
    public async Task<bool> MarkPaidAsync(long orderId, PaymentGateway gateway, string refId, long? trackingNumber = null, CancellationToken ct = default)
    {
        // The transaction covers the status flip, stock deduction and coupon accounting, so they
        // commit together or not at all.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // The status condition makes this a compare-and-set: among concurrent callers, only one
        // sees a changed row. A null tracking number keeps the stored value.
        var changed = await db.Orders.Where(o => o.Id == orderId && o.Status == OrderStatus.AwaitingPayment)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, OrderStatus.Paid)
                .SetProperty(o => o.Gateway, gateway).SetProperty(o => o.PaymentRefId, refId).SetProperty(o => o.PaidUtc, DateTime.UtcNow)
                .SetProperty(o => o.PaymentTrackingNumber, o => trackingNumber ?? o.PaymentTrackingNumber), ct);
        if (changed == 0)
        {
            await transaction.RollbackAsync(ct);
            // Yields true for a row in any status other than Cancelled, such as Paid or Shipped,
            // and false when the order is missing or cancelled.
            var current = await db.Orders.AsNoTracking().Where(o => o.Id == orderId).Select(o => (OrderStatus?)o.Status).FirstOrDefaultAsync(ct);
            // Already Paid/Cancelled — an idempotent duplicate callback must not look like a failed settlement, or PaymentService
            // would report a customer's legitimate payment as failed and Parbad would undo a bank-charged order.
            return current is not null and not OrderStatus.Cancelled;
        }

        // The bulk update bypassed the change tracker, so the order is re-read, with its items and
        // seller parts, inside the same transaction.
        var order = await db.Orders.Include(o => o.Items).Include(o => o.SellerOrders).ThenInclude(s => s.Items).AsNoTracking().FirstAsync(o => o.Id == orderId, ct);

        // Stock is deducted only at this moment.
        foreach (var item in order.Items)
        {
            // For an item with a variant, both the variant and the product stock drop. Quantity 3
            // takes stock 10 to 7 and adds 3 to SoldCount.
            if (item.VariantId is not null)
                await db.ProductVariants.Where(v => v.Id == item.VariantId)
                    .ExecuteUpdateAsync(s => s.SetProperty(v => v.Stock, v => v.Stock - item.Quantity), ct);
            await db.Products.Where(p => p.Id == item.ProductId)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Stock, p => p.Stock - item.Quantity)
                    .SetProperty(p => p.SoldCount, p => p.SoldCount + item.Quantity)
                    .SetProperty(p => p.LastSoldUtc, DateTime.UtcNow), ct);
        }

        if (order.CouponId is not null)
        {
            // The increment is computed in the database expression, so concurrent payments using
            // the same coupon each count.
            await db.Coupons.Where(c => c.Id == order.CouponId).ExecuteUpdateAsync(s => s.SetProperty(c => c.UsedCount, c => c.UsedCount + 1), ct);
            // The usage row records the order's whole discount as its amount.
            db.CouponUsages.Add(new CouponUsage { CouponId = order.CouponId.Value, UserId = order.UserId, OrderId = order.Id, Amount = order.DiscountAmount });
            await db.SaveChangesAsync(ct);
        }
        await transaction.CommitAsync(ct);

        // Clearing the cart runs after the commit and outside the transaction, so the payment
        // stands even if this step throws.
        await db.CartItems.Where(c => c.UserId == order.UserId).ExecuteDeleteAsync(ct);

        // Notification errors are caught inside, so once this point is reached the method returns
        // true.
        await NotifyOrderPaidAsync(order, ct);
        return true;
    }

    /// <summary>
    /// Buyer, seller and the operator's support mobile each get a message of their own the moment payment
    /// is confirmed, queued so a gateway round-trip is never held up by the message provider.
    /// </summary>
    private async Task NotifyOrderPaidAsync(Order order, CancellationToken ct)
    {
        try
        {
            // The Site:Name setting overrides the configured name. Trimming the trailing slash
            // keeps the built links to a single slash.
            var siteName = await settings.GetAsync("Site:Name", _shop.SiteName, ct);
            var siteUrl = _shop.BaseUrl.TrimEnd('/');
            var buyerPhone = await db.Users.AsNoTracking().Where(u => u.Id == order.UserId).Select(u => u.Phone).FirstOrDefaultAsync(ct);

            // A buyer without a phone number gets no message. This raw phone is also passed to the
            // SMS step.
            if (!string.IsNullOrWhiteSpace(buyerPhone))
                messenger.Enqueue(buyerPhone, SyberexMessenger.BuildBuyerMessage(siteName, order.OrderNumber, order.TotalAmount, $"{siteUrl}/Orders/Details/{order.Id}"));

            // Distinct ids give one lookup per seller. Phones come from each seller's user, and
            // the map is reused by the SMS step.
            var sellerIds = order.SellerOrders.Where(s => s.SellerId is not null).Select(s => s.SellerId!.Value).Distinct().ToList();
            var sellerPhones = sellerIds.Count == 0
                ? new Dictionary<int, string?>()
                : await db.Sellers.AsNoTracking().Where(s => sellerIds.Contains(s.Id)).Select(s => new { s.Id, Phone = s.User!.Phone }).ToDictionaryAsync(s => s.Id, s => s.Phone, ct);
            // The loop runs per seller part, each with its own payout and item count, so a seller
            // with two parts gets two messages.
            foreach (var sellerOrder in order.SellerOrders.Where(s => s.SellerId is not null))
                if (sellerPhones.TryGetValue(sellerOrder.SellerId!.Value, out var phone) && !string.IsNullOrWhiteSpace(phone))
                    messenger.Enqueue(phone!, SyberexMessenger.BuildSellerMessage(siteName, order.OrderNumber, order.ReceiverName, sellerOrder.PayoutAmount, sellerOrder.Items.Count, $"{siteUrl}/Seller/Orders"));

            // administrator — skipped when it is the buyer's own mobile
            var supportPhone = await settings.GetAsync("Site:SupportPhone", ct);
            // When normalization yields null, no support message is sent. The normalized value is
            // compared with the buyer's raw phone.
            var adminPhone = SyberexMessenger.NormalizeMobile(supportPhone);
            if (adminPhone != null && adminPhone != buyerPhone)
                messenger.Enqueue(adminPhone, SyberexMessenger.BuildSupportMessage(siteName, order.OrderNumber, order.ReceiverName, order.ReceiverPhone, order.TotalAmount, order.Items.Count, $"{siteUrl}/Admin/OrderDetails/{order.Id}"));

            // The normalized support phone is passed on as the fallback operator number for SMS.
            await EnqueueOrderSmsAsync(order, siteName, buyerPhone, sellerPhones, adminPhone, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A notification failure must never be re-thrown: this runs after the order is durably paid,
            // and PaymentService would otherwise report the customer's legitimate payment as failed.
            logger.LogError(ex, "Sending Syberex notifications for order {OrderId} failed", order.Id);
        }
    }

    /// <summary>
    /// Each phone number gets at most one SMS per call, even when the buyer, a seller and an operator share a number.
    /// </summary>
    private async Task EnqueueOrderSmsAsync(Order order, string siteName, string? buyerPhone, IReadOnlyDictionary<int, string?> sellerPhones, string? supportPhone, CancellationToken ct)
    {
        // The SMS feature is off unless enabled, while each recipient group below is on by
        // default.
        if (!await settings.GetBoolAsync("Notify:OrderSms", false, ct)) return;
        var siteTitle = await settings.GetAsync("Notify:OrderSmsSiteTitle", siteName, ct);
        // Numbers are normalized before being added, so two spellings of one mobile count as one.
        var sent = new HashSet<string>(StringComparer.Ordinal);
        void To(string? rawPhone, string title, decimal amount)
        {
            var phone = SyberexMessenger.NormalizeMobile(rawPhone);
            // Add returns false for a number already used, so the earliest recipient group wins:
            // buyer, then sellers, then operators. A seller sharing the buyer's mobile gets only
            // the buyer's text.
            if (phone is null || !sent.Add(phone)) return;
            messenger.EnqueueSms(phone, SyberexMessenger.BuildOrderSmsParameters(title, siteTitle, order.OrderNumber, amount), order.OrderNumber);
        }

        if (await settings.GetBoolAsync("Notify:OrderSmsBuyer", true, ct)) To(buyerPhone, "سفارش شما ثبت شد", order.TotalAmount);
        // Parts are grouped by seller, so one SMS per seller carries the sum of its payouts: parts
        // paying 300 and 200 give 500.
        if (await settings.GetBoolAsync("Notify:OrderSmsSeller", true, ct))
            foreach (var group in order.SellerOrders.Where(s => s.SellerId is not null).GroupBy(s => s.SellerId!.Value))
                if (sellerPhones.TryGetValue(group.Key, out var phone)) To(phone, "سفارش جدید برای فروشگاه شما", group.Sum(s => s.PayoutAmount));

        if (await settings.GetBoolAsync("Notify:OrderSmsAdmin", true, ct))
        {
            // a list of operator mobiles separated by commas, semicolons, spaces or lines; falling back to Site:SupportPhone
            // keeps the feature usable before a dedicated list is configured
            var adminPhones = (await settings.GetAsync("Notify:OrderSmsAdminPhones", ct) ?? "")
                .Split(new[] { ',', '،', '\n', '\r', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The fallback is the already-normalized support phone, used only when no operator
            // list is set.
            if (adminPhones.Count == 0 && supportPhone != null) adminPhones.Add(supportPhone);
            foreach (var phone in adminPhones) To(phone, "سفارش جدید در سایت", order.TotalAmount);
        }
    }

    /// <summary>
    /// Records a seller's tracking code, marks its part shipped, moves the parent order to Shipped
    /// and messages the buyer. Checks run in order: ownership, part status, payment, then the code
    /// itself.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SetTrackingCodeAsync(int sellerUserId, long sellerOrderId, string trackingCode, string? carrier, CancellationToken ct = default)
    {
        var sellerOrder = await db.SellerOrders.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sellerOrderId, ct);
        // Ownership is resolved through the seller's user id. A part with no seller has no owner
        // and is always refused.
        var ownerUserId = sellerOrder?.SellerId is null ? (int?)null : await db.Sellers.AsNoTracking().Where(s => s.Id == sellerOrder.SellerId).Select(s => (int?)s.UserId).FirstOrDefaultAsync(ct);
        if (sellerOrder is null || ownerUserId != sellerUserId) return (false, "این سفارش متعلق به شما نیست.");
        // This early status check only picks the message. The guarded update below repeats it
        // against concurrent changes.
        if (sellerOrder.Status is SellerOrderStatus.Delivered or SellerOrderStatus.Cancelled) return (false, "وضعیت این سفارش اجازهٔ ثبت کد رهگیری نمی‌دهد.");

        // A non-paid or cancelled order must never be shipped.
        var order = await db.Orders.AsNoTracking().Where(o => o.Id == sellerOrder.OrderId)
            .Select(o => new { o.Status, o.PaidUtc }).FirstAsync(ct);
        // Payment is judged by both the status and PaidUtc.
        if (order.Status == OrderStatus.AwaitingPayment || order.PaidUtc is null || order.Status == OrderStatus.Cancelled)
            return (false, "این سفارش پرداخت نشده یا لغو شده است و نباید ارسال شود.");

        if (string.IsNullOrWhiteSpace(trackingCode)) return (false, "کد رهگیری را وارد کنید.");

        var code = trackingCode.Trim();
        var shippingCarrier = carrier?.Trim();
        // A delivery or cancellation landing between the read and this update makes it change
        // nothing. A part already Shipped can be submitted again, which replaces its code and
        // ShippedUtc.
        var changed = await db.SellerOrders.Where(s => s.Id == sellerOrderId && s.Status != SellerOrderStatus.Delivered && s.Status != SellerOrderStatus.Cancelled)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.TrackingCode, code)
                .SetProperty(x => x.ShippingCarrier, shippingCarrier)
                .SetProperty(x => x.Status, SellerOrderStatus.Shipped)
                .SetProperty(x => x.ShippedUtc, DateTime.UtcNow), ct);
        if (changed == 0) return (false, "وضعیت این سفارش اجازهٔ ثبت کد رهگیری نمی‌دهد.");

        // The parent moves only from Paid or Processing, so the first seller to ship marks the
        // whole order Shipped, and later shipments leave it unchanged.
        await db.Orders.Where(o => o.Id == sellerOrder.OrderId && (o.Status == OrderStatus.Paid || o.Status == OrderStatus.Processing))
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, OrderStatus.Shipped), ct);

        // tell the buyer the parcel is on its way
        var buyerOrder = await db.Orders.AsNoTracking().Where(o => o.Id == sellerOrder.OrderId).Select(o => new { o.UserId, o.OrderNumber }).FirstAsync(ct);
        var siteName = await settings.GetAsync("Site:Name", _shop.SiteName, ct);
        var buyerPhone = await db.Users.AsNoTracking().Where(u => u.Id == buyerOrder.UserId).Select(u => u.Phone).FirstOrDefaultAsync(ct);
        if (!string.IsNullOrWhiteSpace(buyerPhone))
            messenger.Enqueue(buyerPhone, SyberexMessenger.BuildShippedMessage(siteName, buyerOrder.OrderNumber, code));
        return (true, null);
    }

    /// <summary>
    /// The buyer confirms a seller's parcel has arrived. The seller's payout is credited to its balance exactly once,
    /// and the whole order becomes delivered once every part of it is delivered or cancelled.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ConfirmReceiptAsync(int userId, long sellerOrderId, CancellationToken ct = default)
    {
        var sellerOrder = await db.SellerOrders.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sellerOrderId, ct);
        var owner = sellerOrder is null ? null : await db.Orders.AsNoTracking().Where(o => o.Id == sellerOrder.OrderId)
            .Select(o => new { o.UserId, o.Status }).FirstOrDefaultAsync(ct);
        // A missing part, a missing order and another user's order all give the same message.
        if (sellerOrder is null || owner is null || owner.UserId != userId) return (false, "این سفارش متعلق به شما نیست.");
        // Read from an untracked snapshot, so a concurrent confirmation is caught again by the
        // guarded update below.
        if (sellerOrder.ReceivedConfirmedByCustomer) return (true, null); // already confirmed — idempotent, not an error worth showing
        if (owner.Status == OrderStatus.AwaitingPayment) return (false, "این سفارش هنوز پرداخت نشده است.");
        if (owner.Status == OrderStatus.Cancelled || sellerOrder.Status == SellerOrderStatus.Cancelled) return (false, "این سفارش لغو شده است.");

        await using (var transaction = await db.Database.BeginTransactionAsync(ct))
        {
            // The update changes the row only while it is unconfirmed and not cancelled, so only
            // one caller gets past this point.
            var changed = await db.SellerOrders.Where(s => s.Id == sellerOrderId && !s.ReceivedConfirmedByCustomer && s.Status != SellerOrderStatus.Cancelled)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ReceivedConfirmedByCustomer, true)
                    .SetProperty(x => x.ReceivedUtc, DateTime.UtcNow)
                    .SetProperty(x => x.Status, SellerOrderStatus.Delivered), ct);
            if (changed == 0)
            {
                await transaction.RollbackAsync(ct);
                // a concurrent confirmation already did the work; only a cancellation in between is an error
                var cancelled = await db.SellerOrders.AsNoTracking().AnyAsync(s => s.Id == sellerOrderId && s.Status == SellerOrderStatus.Cancelled, ct);
                return cancelled ? (false, "این سفارش لغو شده است.") : (true, null);
            }

            if (sellerOrder.SellerId is not null)
            {
                // SellerCredited is its own guard, so the payout is added to the balance at most
                // once, even if the confirmation path runs again.
                var credited = await db.SellerOrders.Where(s => s.Id == sellerOrderId && !s.SellerCredited)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.SellerCredited, true), ct);
                // The payout comes from the snapshot read above. Balance 1000 with payout 362
                // becomes 1362.
                if (credited == 1)
                    await db.Sellers.Where(s => s.Id == sellerOrder.SellerId)
                        .ExecuteUpdateAsync(s => s.SetProperty(x => x.Balance, x => x.Balance + sellerOrder.PayoutAmount), ct);
            }
            await transaction.CommitAsync(ct);
        }

        // every child delivered or cancelled => the whole order is delivered too; a mixed order keeps its own status
        await db.Orders.Where(o => o.Id == sellerOrder.OrderId && o.Status != OrderStatus.AwaitingPayment
                && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Delivered
                && o.SellerOrders.All(s => s.Status == SellerOrderStatus.Delivered || s.Status == SellerOrderStatus.Cancelled))
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, OrderStatus.Delivered), ct);
        return (true, null);
    }

    /// <summary>Cancels unpaid orders whose payment window has expired.</summary>
    public Task<int> CancelExpiredAsync(CancellationToken ct = default) =>
        db.Orders.Where(o => o.Status == OrderStatus.AwaitingPayment && o.ExpiresUtc < DateTime.UtcNow)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, OrderStatus.Cancelled), ct);

    /// <summary>
    /// Cancels an open split-order set from Admin. A paid order restores every child's stock; an unpaid order
    /// never deducted stock, so only its status changes.
    /// </summary>
    public async Task<(bool Ok, string? Error)> CancelByAdminAsync(long orderId, CancellationToken ct = default)
    {
        var order = await db.Orders.AsNoTracking().Include(o => o.SellerOrders).ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        if (order is null) return (false, "سفارش پیدا نشد.");
        if (order.Status is OrderStatus.Delivered or OrderStatus.Cancelled)
            return (false, "این سفارش قابل لغو نیست.");

        // The status seen here acts as a concurrency token. If anything changed it since the read,
        // the update below matches no row.
        var seenStatus = order.Status;
        // Every status other than AwaitingPayment counts as paid, including Shipped and
        // Processing.
        var wasPaid = seenStatus != OrderStatus.AwaitingPayment;

        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        var changed = await db.Orders.Where(o => o.Id == orderId && o.Status == seenStatus)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.Status, OrderStatus.Cancelled), ct);
        if (changed == 0)
        {
            await transaction.RollbackAsync(ct);
            return (false, "وضعیت سفارش همین حالا تغییر کرد؛ صفحه را تازه کنید و دوباره تلاش کنید.");
        }

        var cancelledAny = false;
        foreach (var sellerOrder in order.SellerOrders)
        {
            // Parts already delivered or cancelled are skipped, and their stock is not restored.
            var sellerChanged = await db.SellerOrders.Where(s => s.Id == sellerOrder.Id && s.Status != SellerOrderStatus.Delivered && s.Status != SellerOrderStatus.Cancelled)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, SellerOrderStatus.Cancelled), ct);
            if (sellerChanged == 0) continue;
            cancelledAny = true;
            if (!wasPaid) continue;

            // stock was deducted at settlement; put it back for every child still open
            foreach (var item in sellerOrder.Items)
            {
                // This mirrors the deduction made at payment. Quantity 3 takes stock 7 back to 10
                // and lowers SoldCount by 3.
                if (item.VariantId is not null)
                    await db.ProductVariants.Where(v => v.Id == item.VariantId)
                        .ExecuteUpdateAsync(s => s.SetProperty(v => v.Stock, v => v.Stock + item.Quantity), ct);
                await db.Products.Where(p => p.Id == item.ProductId)
                    .ExecuteUpdateAsync(s => s.SetProperty(p => p.Stock, p => p.Stock + item.Quantity)
                        .SetProperty(p => p.SoldCount, p => p.SoldCount - item.Quantity), ct);
            }
        }
        // If no part could be cancelled, the rollback also undoes the parent's cancellation. An
        // order with no parts is simply cancelled.
        if (!cancelledAny && order.SellerOrders.Count > 0)
        {
            await transaction.RollbackAsync(ct);
            return (false, "این سفارش قابل لغو نیست.");
        }
        await transaction.CommitAsync(ct);
        return (true, null);
    }

    /// <summary>
    /// Filtering on the user id makes another user's order come back as null.
    /// </summary>
    public Task<Order?> GetForUserAsync(long orderId, int userId, CancellationToken ct = default) =>
        db.Orders.AsNoTracking().Include(o => o.SellerOrders).ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId && o.UserId == userId, ct);

    /// <summary>
    /// Unpaid orders are hidden, and only the newest 100 by id are returned.
    /// </summary>
    public Task<List<Order>> GetUserOrdersAsync(int userId, CancellationToken ct = default) =>
        db.Orders.AsNoTracking().Where(o => o.UserId == userId && o.Status != OrderStatus.AwaitingPayment)
            .Include(o => o.SellerOrders).ThenInclude(s => s.Items).OrderByDescending(o => o.Id).Take(100).ToListAsync(ct);

    private async Task<string> GenerateOrderNumberAsync(CancellationToken ct)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // The number is six date digits, a dash and a value from 10000 to 99998, since Next
            // excludes its upper bound. Up to five collisions are tried.
            var candidate = $"{DateTime.UtcNow:yyMMdd}-{Random.Shared.Next(10000, 99999)}";
            if (!await db.Orders.AnyAsync(o => o.OrderNumber == candidate, ct)) return candidate;
        }
        // After five collisions, the number adds the time of day and three random digits, and this
        // fallback is not checked against existing orders.
        return $"{DateTime.UtcNow:yyMMddHHmmss}-{Random.Shared.Next(100, 999)}";
    }
}
