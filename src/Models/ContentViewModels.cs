/*
 * Holds the view and form models for informational pages, the contact page with its submission
 * form, and the admin list of contact messages. ContentPageFormModel.From copies a domain
 * ContentPage into an editable form, and ContactPageViewModel pairs a page with contact details
 * and a form.
 */
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Models;

/// <summary>Footer navigation entry: a public informational page.</summary>
public record ContentPageLink(string Slug, string Title);

/// <summary>Admin form for an informational page.</summary>
public class ContentPageFormModel
{
	public int Id { get; set; }
	/// <summary>
	/// The null! initializers only silence nullable warnings, so on a new instance these three
	/// strings stay null until they are set or filled by From.
	/// </summary>
	public string Slug { get; set; } = null!;
	public string Title { get; set; } = null!;
	public string Body { get; set; } = null!;
	public string? MetaDescription { get; set; }
	public bool IsPublished { get; set; }
	public bool ShowInFooter { get; set; }
	public int SortOrder { get; set; }
	public bool IsSystem { get; set; }

	/// <summary>
	/// Copies each field one by one, so a field added to ContentPage is not carried into the form
	/// unless it is also added here.
	/// </summary>
	public static ContentPageFormModel From(ContentPage page) => new()
	{
		Id = page.Id,
		Slug = page.Slug,
		Title = page.Title,
		Body = page.Body,
		MetaDescription = page.MetaDescription,
		IsPublished = page.IsPublished,
		ShowInFooter = page.ShowInFooter,
		SortOrder = page.SortOrder,
		IsSystem = page.IsSystem
	};
}

/// <summary>Contact submission form; Website is a bot honeypot (must stay empty).</summary>
public class ContactFormModel
{
	public string? Name { get; set; }
	public string? Phone { get; set; }
	public string? Email { get; set; }
	public string? Subject { get; set; }
	public string? Message { get; set; }
	public string? Website { get; set; } // honeypot
}

public class ContactPageViewModel
{
	public ContentPage Page { get; set; } = null!;
	public string? Phone { get; set; }
	public string? Email { get; set; }
	public string? Address { get; set; }
	public string? WorkingHours { get; set; }
	/// <summary>
	/// Starts as an empty form, so the view can bind to it without a null check.
	/// </summary>
	public ContactFormModel Form { get; set; } = new();
}

public class ContactMessageListViewModel
{
	public List<ContactMessage> Items { get; set; } = new();
	public bool UnreadOnly { get; set; }
	public int Page { get; set; }
	public int PageCount { get; set; }
	public int Total { get; set; }
	public int UnreadCount { get; set; }
}
