using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>
/// Invoice payload for an order. Lines are grouped by seller (each seller fulfils independently).
/// BackUrl/IsDownload drive the action buttons and the PDF download.
/// </summary>
public class InvoiceViewModel
{
	/// <summary>
	/// Required, because Lines reads Order.SellerOrders and each seller's Items. Lines is a
	/// deferred query that re-sorts by id on every enumeration, so the print order never depends on
	/// collection order.
	/// </summary>
	public required Order Order { get; init; }

	/// <summary>Company name printed in the letterhead.</summary>
	public required string SiteName { get; init; }

	/// <summary>Browser-visible logo URL for the print/download letterhead, or null.</summary>
	public string? LogoUrl { get; init; }

	/// <summary>Company support phone for the letterhead; null leaves it unset.</summary>
	public string? SupportPhone { get; init; }

	/// <summary>Company support email for the letterhead; null leaves it unset.</summary>
	public string? SupportEmail { get; init; }

	/// <summary>Company address line for the letterhead; null leaves it unset.</summary>
	public string? Address { get; init; }

	/// <summary>When true, renders the bare PDF document instead of the full page chrome.</summary>
	public bool IsDownload { get; init; }

	/// <summary>Back link target.</summary>
	public string? BackUrl { get; init; }

	/// <summary>URL of this exact page's downloadable PDF.</summary>
	public string? DownloadUrl { get; init; }

	/// <summary>Data URI of the embedded regular Persian font used by downloads and print.</summary>
	public string? RegularFontDataUri { get; init; }

	/// <summary>Data URI of the embedded bold Persian font used by downloads and print.</summary>
	public string? BoldFontDataUri { get; init; }

	/// <summary>
	/// Sellers in ascending id order, each with its items in ascending id order.
	/// </summary>
	public IEnumerable<(SellerOrder SellerOrder, OrderItem Item)> Lines =>
		Order.SellerOrders
			.OrderBy(s => s.Id)
			.SelectMany(s => s.Items.OrderBy(i => i.Id).Select(i => (s, i)));
}
