namespace WebApplication6.Shop.Services;

public partial class ReviewService
{
    /// <summary>
    /// The author is shown by display name, or by a masked phone when the name is unset.
    /// </summary>
    private static ReviewNode ToNode(ApprovedReview r) => new()
    {
        Id = r.Id,
        Rating = r.Rating,
        Comment = r.Comment,
        IsVerifiedBuyer = r.IsVerifiedBuyer,
        IsStaffReply = r.IsStaffReply,
        CreatedUtc = r.CreatedUtc,
        AuthorName = DisplayName(r.AuthorName, r.AuthorPhone),
        AvatarUrl = r.AvatarUrl,
    };
}

/// <summary>
/// One approved review on the product page, with its approved replies (one level deep).
/// </summary>
public class ReviewNode
{
    public long Id { get; init; }
    /// <summary>Null for replies and unrated reviews.</summary>
    public int? Rating { get; init; }
    public string Comment { get; init; } = string.Empty;
    public bool IsVerifiedBuyer { get; init; }
    public bool IsStaffReply { get; init; }
    public DateTime CreatedUtc { get; init; }
    public string AuthorName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
    public IReadOnlyList<ReviewNode> Replies { get; set; } = Array.Empty<ReviewNode>();
}
