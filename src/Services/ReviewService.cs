/*
 * Stores, moderates and summarises product reviews and replies in ShopDbContext, and builds the
 * view models for the product page and the admin list. The "Reviews:Enabled" and
 * "Reviews:BuyersOnly" settings control whether reviews are shown and who may submit. Threads are
 * one level deep: a reply to a reply is stored under the top-level review. SetStatusAsync and
 * DeleteAsync always call RecalculateRatingAsync afterwards, and SubmitAsync calls it when a post
 * is approved on arrival, so the cached average and count on the product row are rewritten after
 * each change.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

public partial class ReviewService
{
    private ShopDbContext _db;

    private SettingsService _settings;

    /// <summary>
    /// Rows per admin page; it is also copied into the admin view model as PageSize.
    /// </summary>
    public const int AdminPageSize = 30;

    /// <summary>
    /// Longer comments are cut to this length rather than rejected.
    /// </summary>
    private const int MaxCommentLength = 2000;

    public ReviewService(ShopDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    public Task<bool> IsEnabledAsync(CancellationToken ct = default)
    {
        // A missing setting counts as enabled.
        return _settings.GetBoolAsync("Reviews:Enabled", defaultValue: true, ct);
    }

    public Task<bool> HasPurchasedAsync(int userId, int productId, CancellationToken ct = default)
    {
        return HasPurchasedAsync(userId, new[] { productId }, ct);
    }

    public Task<bool> HasPurchasedAsync(int userId, IReadOnlyCollection<int> productIds, CancellationToken ct = default)
    {
        List<int> ids = productIds.ToList();
        // Any order from this user counts as a purchase unless it is awaiting payment or
        // cancelled, provided it holds at least one of the ids; an empty id list always gives
        // false.
        return (from o in _db.Orders.AsNoTracking()
            where o.UserId == userId && o.Status != OrderStatus.AwaitingPayment && o.Status != OrderStatus.Cancelled && o.Items.Any(i => ids.Contains(i.ProductId))
            select o).AnyAsync(ct);
    }

    public async Task<ProductReviewsViewModel> GetForProductAsync(int productId, int? userId, IReadOnlyCollection<int>? siblingProductIds = null, CancellationToken ct = default)
    {
        // When sibling ids are given, reviews of all of them are merged and productId itself is
        // only included if it is among them; a null or empty collection falls back to productId
        // alone.
        List<int> productIds = siblingProductIds != null && siblingProductIds.Count > 0 ? siblingProductIds.Distinct().ToList() : new List<int> { productId };
        bool enabled = await IsEnabledAsync(ct);
        bool buyersOnly = await _settings.GetBoolAsync("Reviews:BuyersOnly", defaultValue: false, ct);
        // Rows are loaded oldest first, and that order carries into each reply list, so replies
        // read chronologically while top-level reviews are re-sorted newest first below.
        List<ApprovedReview> approved = await (from r in _db.ProductReviews.AsNoTracking()
            where productIds.Contains(r.ProductId) && r.Status == ReviewStatus.Approved
            orderby r.CreatedUtc
            select new ApprovedReview(r.Id, r.ParentId, r.UserId, r.Rating, r.Comment, r.IsVerifiedBuyer, r.IsStaffReply, r.CreatedUtc, r.User.DisplayName, r.User.Phone, r.User.AvatarUrl)).ToListAsync(ct);
        // Replies are grouped by ParentId, and only groups whose parent is an approved top-level
        // review in this set are ever attached, so replies under a pending or rejected parent stay
        // hidden.
        Dictionary<long, IReadOnlyList<ReviewNode>> repliesByParent = (from g in from r in approved
                where r.ParentId.HasValue
                group r by r.ParentId.Value
            select g).ToDictionary(g => g.Key, g => (IReadOnlyList<ReviewNode>)g.Select(ToNode).ToList());
        List<ReviewNode> reviews = (from r in approved
            where !r.ParentId.HasValue
            orderby r.CreatedUtc descending
            select r).Select(r =>
        {
            ReviewNode reviewNode = ToNode(r);
            // A review with no replies gets an empty array, never null.
            reviewNode.Replies = repliesByParent.GetValueOrDefault(r.Id, Array.Empty<ReviewNode>());
            return reviewNode;
        }).ToList();
        // Only rated top-level reviews feed the summary. For ratings 5, 4 and 4 the average is
        // 4.33, shown as 4.3, and the breakdown is 4 → 2, 5 → 1, all other stars → 0.
        List<int> ratings = (from r in approved
            where !r.ParentId.HasValue && r.Rating.HasValue
            select r.Rating.Value).ToList();
        Dictionary<int, int> breakdown = Enumerable.Range(1, 5).ToDictionary(star => star, star => ratings.Count(x => x == star));
        bool viewerHasPurchased = false;
        bool viewerHasPending = false;
        bool viewerHasApproved = false;
        if (userId.HasValue)
        {
            int viewer = userId.GetValueOrDefault();
            viewerHasPurchased = await HasPurchasedAsync(viewer, productIds, ct);
            // Only the viewer's own top-level reviews across the merged ids are checked, so a
            // rejected review blocks nothing.
            List<ReviewStatus> statuses = await (from r in _db.ProductReviews.AsNoTracking()
                where productIds.Contains(r.ProductId) && r.UserId == viewer && r.ParentId == null
                select r.Status).ToListAsync(ct);
            viewerHasPending = statuses.Contains(ReviewStatus.Pending);
            viewerHasApproved = statuses.Contains(ReviewStatus.Approved);
        }

        // Checks run in this order and the first match wins: disabled gives no message, then not
        // signed in, then a pending review, then an approved review, then buyers-only without a
        // purchase.
        var (canReview, cannotReviewReason) = !enabled ? (false, (string?)null) : !userId.HasValue ? (false, "برای ثبت نظر وارد حساب کاربری خود شوید.") : viewerHasPending ? (false, "نظر شما ثبت شده و در انتظار تایید مدیر است.") : viewerHasApproved ? (false, "شما قبلاً برای این کالا نظر ثبت کرده‌اید.") : buyersOnly && !viewerHasPurchased ? (false, "فقط خریداران این کالا می‌توانند نظر ثبت کنند.") : (true, (string?)null);
        // The average here is computed live over the merged ids and rounded to one decimal, unlike
        // the stored product value.
        return new ProductReviewsViewModel
        {
            ProductId = productId,
            Reviews = reviews,
            RatingAverage = ratings.Count == 0 ? 0.0 : Math.Round(ratings.Average(), 1),
            RatingCount = ratings.Count,
            RatingBreakdown = breakdown,
            IsEnabled = enabled,
            CanReview = canReview,
            IsSignedIn = userId.HasValue,
            HasPurchased = viewerHasPurchased,
            BuyersOnly = buyersOnly,
            HasPendingReview = viewerHasPending,
            AlreadyReviewed = viewerHasApproved,
            CannotReviewReason = cannotReviewReason
        };
    }

    public async Task<(bool Ok, bool Approved, string? Error)> SubmitAsync(int userId, int productId, long? parentId, int? rating, string? comment, bool isAdmin, CancellationToken ct = default)
    {
        // Checks run in order: feature enabled, comment length, product availability, parent
        // validity, then top-level-only rules, and the first failure is returned without saving.
        if (!await IsEnabledAsync(ct))
        {
            return (Ok: false, Approved: false, Error: "ثبت نظر روی این فروشگاه غیرفعال است.");
        }
        string text = (comment ?? string.Empty).Trim();
        // Whitespace is trimmed first, so "  a " counts as length 1 and is rejected.
        if (text.Length < 3)
        {
            return (Ok: false, Approved: false, Error: "متن نظر را بنویسید.");
        }
        if (text.Length > MaxCommentLength)
        {
            text = text.Substring(0, MaxCommentLength);
        }
        // The product must exist and be active, and if it has a seller that seller must be
        // approved; every failure returns the same not-found message.
        var product = await (from p in _db.Products.AsNoTracking()
            where p.Id == productId
            select new
            {
                Id = p.Id,
                IsActive = p.IsActive,
                SellerId = p.SellerId,
                SellerStatus = ((p.Seller != null) ? new SellerStatus?(p.Seller.Status) : null)
            }).FirstOrDefaultAsync(ct);
        if (product == null || !product.IsActive || (product.SellerId.HasValue && product.SellerStatus.GetValueOrDefault() != SellerStatus.Approved))
        {
            return (Ok: false, Approved: false, Error: "کالای موردنظر پیدا نشد.");
        }
        // Staff means an admin, or the user who owns the product's seller; staff posts skip
        // buyers-only and moderation.
        bool isStaff = isAdmin;
        if (!isStaff && product.SellerId.HasValue)
        {
            int sellerId = product.SellerId.Value;
            isStaff = await _db.Sellers.AsNoTracking().AnyAsync(s => s.Id == sellerId && s.UserId == userId, ct);
        }
        long? resolvedParentId = null;
        if (parentId.HasValue)
        {
            long requestedParent = parentId.Value;
            var target = await (from r in _db.ProductReviews.AsNoTracking()
                where r.Id == requestedParent
                select new
                {
                    Id = r.Id,
                    ProductId = r.ProductId,
                    Status = r.Status,
                    ParentId = r.ParentId
                }).FirstOrDefaultAsync(ct);
            // The parent must belong to this exact productId, not a sibling, and must be approved.
            if (target == null || target.ProductId != productId || target.Status != ReviewStatus.Approved)
            {
                return (Ok: false, Approved: false, Error: "نظری که به آن پاسخ می‌دهید در دسترس نیست.");
            }
            // Replies are flattened: answering reply 42 whose parent is 7 stores ParentId 7.
            resolvedParentId = target.ParentId ?? target.Id;
        }
        // Top-level posts additionally need a purchase when buyers-only is on, and allow one
        // non-rejected review per user on this productId, so a rejected review can be resubmitted.
        if (!resolvedParentId.HasValue)
        {
            bool buyersOnly = await _settings.GetBoolAsync("Reviews:BuyersOnly", false, ct);
            bool purchased = await HasPurchasedAsync(userId, productId, ct);
            if (buyersOnly && !purchased && !isStaff)
            {
                return (Ok: false, Approved: false, Error: "فقط خریداران این کالا می‌توانند نظر ثبت کنند.");
            }
            if (await (from r in _db.ProductReviews.AsNoTracking()
                where r.ProductId == productId && r.UserId == userId && r.ParentId == null && r.Status != ReviewStatus.Rejected
                select r).AnyAsync(ct))
            {
                return (Ok: false, Approved: false, Error: "شما قبلاً برای این کالا نظر ثبت کرده‌اید.");
            }
        }
        // Replies never carry a rating, and the verified-buyer flag is computed for replies as
        // well.
        ProductReview entity = new ProductReview
        {
            ProductId = productId,
            UserId = userId,
            ParentId = resolvedParentId,
            Rating = (resolvedParentId.HasValue ? null : Clamp(rating)),
            Comment = text,
            IsVerifiedBuyer = await HasPurchasedAsync(userId, productId, ct),
            IsStaffReply = isStaff,
            Status = (isStaff ? ReviewStatus.Approved : ReviewStatus.Pending),
            ReviewedUtc = isStaff ? DateTime.UtcNow : null,
            ReviewedByUserId = isStaff ? userId : null
        };
        _db.ProductReviews.Add(entity);
        await _db.SaveChangesAsync(ct);
        // Only an approved post changes the rated set, so pending posts skip recalculation.
        if (entity.Status == ReviewStatus.Approved)
        {
            await RecalculateRatingAsync(productId, ct);
        }
        return (Ok: true, Approved: entity.Status == ReviewStatus.Approved, Error: null);
    }

    private static int? Clamp(int? rating)
    {
        // Null, zero or negative input gives no rating; 9 becomes 5.
        return rating > 0 ? Math.Clamp(rating.Value, 1, 5) : null;
    }

    public async Task<AdminReviewListViewModel> GetForAdminAsync(ReviewStatus? status, string? query, int page = 1, CancellationToken ct = default)
    {
        // Pages start at 1, so page 3 skips 60 rows.
        page = Math.Max(1, page);
        // Status and search filters stack, and the total below is counted after filtering but
        // before paging, so a page past the end yields no rows with a nonzero total.
        IQueryable<ProductReview> queryable = _db.ProductReviews.AsNoTracking().AsQueryable();
        if (status.HasValue)
        {
            queryable = queryable.Where(r => r.Status == status.Value);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            string term = query.Trim();
            // The trimmed term is matched against the comment, product title, author phone and
            // display name.
            queryable = queryable.Where(r => r.Comment.Contains(term) || r.Product.Title.Contains(term) || r.User.Phone.Contains(term) || (r.User.DisplayName != null && r.User.DisplayName.Contains(term)));
        }
        int total = await queryable.CountAsync(ct);
        // Rows are taken newest id first; DisplayName runs after ToListAsync because it is a C#
        // method applied in memory.
        List<AdminReviewRow> rows = (await (from r in queryable.OrderByDescending(r => r.Id).Skip((page - 1) * AdminPageSize).Take(AdminPageSize)
            select new
            {
                Id = r.Id,
                ProductId = r.ProductId,
                ProductTitle = r.Product.Title,
                ProductSlug = r.Product.Slug,
                UserId = r.UserId,
                AuthorName = r.User.DisplayName,
                AuthorPhone = r.User.Phone,
                ParentId = r.ParentId,
                ParentComment = ((r.Parent != null) ? r.Parent.Comment : null),
                Rating = r.Rating,
                Comment = r.Comment,
                IsVerifiedBuyer = r.IsVerifiedBuyer,
                IsStaffReply = r.IsStaffReply,
                Status = r.Status,
                RejectionReason = r.RejectionReason,
                CreatedUtc = r.CreatedUtc
            }).ToListAsync(ct)).Select(r => new AdminReviewRow
        {
            Id = r.Id,
            ProductId = r.ProductId,
            ProductTitle = r.ProductTitle,
            ProductSlug = r.ProductSlug,
            UserId = r.UserId,
            AuthorName = DisplayName(r.AuthorName, r.AuthorPhone),
            AuthorPhone = r.AuthorPhone,
            ParentId = r.ParentId,
            ParentComment = r.ParentComment,
            Rating = r.Rating,
            Comment = r.Comment,
            IsVerifiedBuyer = r.IsVerifiedBuyer,
            IsStaffReply = r.IsStaffReply,
            Status = r.Status,
            RejectionReason = r.RejectionReason,
            CreatedUtc = r.CreatedUtc
        }).ToList();
        // This count ignores the current filters and covers all pending reviews.
        int pendingCount = await (from r in _db.ProductReviews
            where r.Status == ReviewStatus.Pending
            select r).CountAsync(ct);
        return new AdminReviewListViewModel
        {
            Reviews = rows,
            Status = status,
            Query = query,
            Page = page,
            PageSize = AdminPageSize,
            TotalCount = total,
            PendingCount = pendingCount
        };
    }

    public Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        return (from r in _db.ProductReviews
            where r.Status == ReviewStatus.Pending
            select r).CountAsync(ct);
    }

    public async Task<(bool Ok, string? Error)> SetStatusAsync(long reviewId, ReviewStatus status, string? reason, int adminUserId, CancellationToken ct = default)
    {
        // The entity is tracked so its property changes are written by SaveChangesAsync.
        ProductReview review = await (from r in _db.ProductReviews
            where r.Id == reviewId
            select r).FirstOrDefaultAsync(ct);
        if (review == null)
        {
            return (Ok: false, Error: "نظر پیدا نشد.");
        }
        review.Status = status;
        // A reason is kept, trimmed, only when rejecting; any other status clears it.
        review.RejectionReason = ((status == ReviewStatus.Rejected) ? reason?.Trim() : null);
        review.ReviewedByUserId = adminUserId;
        review.ReviewedUtc = DateTime.UtcNow;
        // When a top-level review leaves Approved, its approved replies go back to Pending; this
        // update runs at once as its own statement, and re-approving the parent later does not
        // restore them.
        if (status != ReviewStatus.Approved && !review.ParentId.HasValue)
        {
            await _db.ProductReviews.Where(r => r.ParentId == reviewId && r.Status == ReviewStatus.Approved).ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, ReviewStatus.Pending), ct);
        }
        await _db.SaveChangesAsync(ct);
        // Recalculation runs on every status change, since any move into or out of Approved can
        // change the rated set.
        await RecalculateRatingAsync(review.ProductId, ct);
        return (Ok: true, Error: null);
    }

    public async Task<(bool Ok, string? Error)> DeleteAsync(long reviewId, CancellationToken ct = default)
    {
        var review = await (from r in _db.ProductReviews.AsNoTracking()
            where r.Id == reviewId
            select new
            {
                Id = r.Id,
                ProductId = r.ProductId
            }).FirstOrDefaultAsync(ct);
        if (review == null)
        {
            return (Ok: false, Error: "نظر پیدا نشد.");
        }
        // Replies are deleted before the review so no row is left pointing at it; for a reply the
        // first statement matches nothing because threads are one level deep. Both deletes bypass
        // the change tracker.
        await _db.ProductReviews.Where(r => r.ParentId == reviewId).ExecuteDeleteAsync(ct);
        await _db.ProductReviews.Where(r => r.Id == reviewId).ExecuteDeleteAsync(ct);
        await RecalculateRatingAsync(review.ProductId, ct);
        return (Ok: true, Error: null);
    }

    public async Task RecalculateRatingAsync(int productId, CancellationToken ct = default)
    {
        // Grouping by the single productId yields at most one group; with no rated approved
        // top-level reviews the result is null and both count and average become 0.
        var totals = await (from r in _db.ProductReviews.AsNoTracking()
            where r.ProductId == productId && r.ParentId == null && r.Status == ReviewStatus.Approved && r.Rating != null
            group r by r.ProductId into g
            select new
            {
                Count = g.Count(),
                Sum = g.Sum(r => r.Rating.Value)
            }).FirstOrDefaultAsync(ct);
        int count = totals?.Count ?? 0;
        // Sum 13 over 3 ratings gives 4.33, rounded to two decimals here.
        double average = count == 0 ? 0.0 : Math.Round((double)totals!.Sum / count, 2);
        // Only this productId is updated, regardless of any sibling products.
        await _db.Products.Where(p => p.Id == productId).ExecuteUpdateAsync(s => s.SetProperty(p => p.RatingAverage, average).SetProperty(p => p.RatingCount, count), ct);
    }

    private static string DisplayName(string? displayName, string phone)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName;
        }
        // Authors without a display name are shown by masked phone.
        return MaskPhone(phone);
    }

    private static string MaskPhone(string phone)
    {
        if (phone.Length >= 11)
        {
            // "09121234567" becomes "0912***567"; shorter values get a fixed generic label
            // instead.
            return phone.Substring(0, 4) + "***" + phone.Substring(phone.Length - 3);
        }
        return "کاربر فروشگاه نمونه";
    }

    /// <summary>
    /// In-memory projection of an approved review with author fields from its User, used to build
    /// the tree and rating summary.
    /// </summary>
    private record ApprovedReview(long Id, long? ParentId, int UserId, int? Rating, string Comment, bool IsVerifiedBuyer, bool IsStaffReply, DateTime CreatedUtc, string? AuthorName, string AuthorPhone, string? AvatarUrl);
}
