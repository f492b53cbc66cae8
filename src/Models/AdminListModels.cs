/*
 * View models for a product's review section and for the admin pages that list reviews, users and
 * products. The three admin list models share one paging shape: the caller fills one page of rows
 * along with Page, PageSize and TotalCount, and TotalPages is derived from the last two. None of
 * these classes loads or filters data; every row, flag and count is set by whoever builds the
 * model.
 */
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Services;

namespace WebApplication6.Shop.Models;

/// <summary>نظرات تأییدشدهٔ یک کالا و وضعیت ثبت نظر برای بینندهٔ فعلی.</summary>
public class ProductReviewsViewModel
{
    public int ProductId { get; set; }
    /// <summary>Top-level reviews, newest first, each with its replies.</summary>
    public IReadOnlyList<ReviewNode> Reviews { get; set; } = Array.Empty<ReviewNode>();
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
    /// <summary>Keys 1 to 5, star → count.</summary>
    public IReadOnlyDictionary<int, int> RatingBreakdown { get; set; } = new Dictionary<int, int>();
    /// <summary>
    /// None of these flags is derived from another here, so the code that fills the model has to
    /// keep CanReview consistent with the other flags and with CannotReviewReason.
    /// </summary>
    public bool IsEnabled { get; set; }
    public bool CanReview { get; set; }
    public bool IsSignedIn { get; set; }
    public bool HasPurchased { get; set; }
    public bool BuyersOnly { get; set; }
    public bool HasPendingReview { get; set; }
    public bool AlreadyReviewed { get; set; }
    public string? CannotReviewReason { get; set; }
}

public class AdminReviewRow
{
    public long Id { get; set; }
    public int ProductId { get; set; }
    public string ProductTitle { get; set; } = string.Empty;
    public string ProductSlug { get; set; } = string.Empty;
    public int UserId { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorPhone { get; set; } = string.Empty;
    public long? ParentId { get; set; }
    public string? ParentComment { get; set; }
    /// <summary>
    /// Nullable, so a row can carry no star value at all; a view must not assume that a rating
    /// between 1 and 5 is always present.
    /// </summary>
    public int? Rating { get; set; }
    public string Comment { get; set; } = string.Empty;
    public bool IsVerifiedBuyer { get; set; }
    public bool IsStaffReply { get; set; }
    public ReviewStatus Status { get; set; }
    public string? RejectionReason { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public class AdminReviewListViewModel
{
    public List<AdminReviewRow> Reviews { get; set; } = new();
    /// <summary>null shows every status.</summary>
    public ReviewStatus? Status { get; set; }
    public string? Query { get; set; }
    /// <summary>
    /// Page starts at 1, while PageSize has no default and stays 0 until the caller sets it, which
    /// TotalPages treats as a single page.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    /// <summary>The whole moderation queue, whatever the filters.</summary>
    public int PendingCount { get; set; }

    /// <summary>
    /// Rounds the page count up: 45 rows at 20 per page give 45 / 20.0 = 2.25, so 3 pages. Zero
    /// rows give 0 pages, and a PageSize of 0 or less gives 1, so the division never runs on a zero
    /// divisor.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
}

public class UserRow
{
    public int Id { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public string? SellerName { get; set; }
    public SellerStatus? SellerStatus { get; set; }
    /// <summary>Orders that are not cancelled.</summary>
    public int OrderCount { get; set; }
}

public class UserListViewModel
{
    public List<UserRow> Users { get; set; } = new();
    public string? Query { get; set; }
    public UserRoleFilter Role { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    /// <summary>Every admin, whatever the filters.</summary>
    public int AdminCount { get; set; }

    /// <summary>
    /// Same paging rule as the review list: 101 users at 50 per page give 3 pages.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
}

public class AdminProductListViewModel
{
    public List<Product> Products { get; set; } = new();
    public string? Query { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    /// <summary>Products with no catalog item yet.</summary>
    public int UnlinkedCount { get; set; }

    /// <summary>
    /// Same rule again: a count that divides exactly, such as 40 at 20 per page, gives 2 pages with
    /// no extra empty page.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;
}
