/*
 * Validates a contact-form submission, stores it as a ContactMessage row with the caller's user id
 * and IP address, and serves admins a paged list with read-flag and delete operations. SubmitAsync
 * trims every field, then checks its rules in a fixed order and returns the first failure as
 * (false, Error) without saving anything. Only a submission that passes every check reaches
 * SaveChangesAsync. SetReadAsync and DeleteAsync run as single set-based statements by Id without
 * loading the entity, so an unknown id just affects no rows.
 */
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Models;

namespace WebApplication6.Shop.Services;

// Stores and reviews customer contact-form submissions. Nothing is sent by email or SMS.
public class ContactMessageService
{
    private readonly ShopDbContext _db;

    public ContactMessageService(ShopDbContext db) => _db = db;

    /// <summary>
    /// Drives both the page-count math and the Skip/Take window in GetForAdminAsync.
    /// </summary>
    public const int PageSize = 20;

    public async Task<(bool Success, string? Error)> SubmitAsync(ContactFormModel input, int? userId, string? ipAddress, CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? string.Empty;
        var message = input.Message?.Trim() ?? string.Empty;
        var phone = input.Phone?.Trim();
        var email = input.Email?.Trim();
        var subject = input.Subject?.Trim();

        if (name.Length == 0)
        {
            return (false, "نام خود را وارد کنید.");
        }

        if (name.Length > 100)
        {
            return (false, "نام نباید بیش از ۱۰۰ کاراکتر باشد.");
        }

        // Lengths are measured after trimming, so "  hi  " counts as 2 characters and is rejected.
        if (message.Length < 5)
        {
            return (false, "متن پیام را وارد کنید.");
        }

        if (message.Length > 4000)
        {
            return (false, "متن پیام نباید بیش از ۴۰۰۰ کاراکتر باشد.");
        }

        // Whitespace-only phone or email trims to empty and counts as missing, so at least one
        // real contact channel is required.
        if (string.IsNullOrEmpty(phone) && string.IsNullOrEmpty(email))
        {
            return (false, "برای دریافت پاسخ، شمارهٔ تماس یا ایمیل را وارد کنید.");
        }

        if (!string.IsNullOrEmpty(phone))
        {
            // Only digits, spaces, '+' and '-' are allowed, up to 20 characters: "+98 912-000"
            // passes, "(021) 555" fails on the parentheses.
            if (phone.Length > 20 || !phone.All(c => char.IsDigit(c) || c is ' ' or '+' or '-'))
            {
                return (false, "شمارهٔ تماس معتبر نیست.");
            }
        }

        if (!string.IsNullOrEmpty(email))
        {
            if (email.Length > 200 || !MailAddress.TryCreate(email, out _))
            {
                return (false, "ایمیل معتبر نیست.");
            }
        }

        if (subject is { Length: > 200 })
        {
            return (false, "موضوع نباید بیش از ۲۰۰ کاراکتر باشد.");
        }

        // Optional fields left empty are stored as null rather than as empty strings.
        _db.ContactMessages.Add(new ContactMessage
        {
            Name = name,
            Phone = string.IsNullOrEmpty(phone) ? null : phone,
            Email = string.IsNullOrEmpty(email) ? null : email,
            Subject = string.IsNullOrEmpty(subject) ? null : subject,
            Message = message,
            UserId = userId,
            IpAddress = ipAddress
        });
        await _db.SaveChangesAsync(ct);
        return (true, null);
    }

    public Task<int> GetUnreadCountAsync(CancellationToken ct = default) =>
        _db.ContactMessages.CountAsync(m => !m.IsRead, ct);

    public async Task<ContactMessageListViewModel> GetForAdminAsync(bool unreadOnly, int page, CancellationToken ct = default)
    {
        var query = _db.ContactMessages.AsNoTracking();
        if (unreadOnly)
        {
            query = query.Where(m => !m.IsRead);
        }

        var total = await query.CountAsync(ct);
        // pageCount is at least 1 so an empty list still has page 1. With total 45: ceil(2.25) = 3
        // pages; a requested page 7 clamps to 3, skipping 40 rows and returning the last 5.
        var pageCount = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
        page = Math.Clamp(page, 1, pageCount);

        return new ContactMessageListViewModel
        {
            Items = await query.OrderByDescending(m => m.Id).Skip((page - 1) * PageSize).Take(PageSize).ToListAsync(ct),
            UnreadOnly = unreadOnly,
            Page = page,
            PageCount = pageCount,
            Total = total,
            UnreadCount = await GetUnreadCountAsync(ct)
        };
    }

    public Task SetReadAsync(long id, bool isRead, CancellationToken ct = default)
        => _db.ContactMessages.Where(m => m.Id == id).ExecuteUpdateAsync(s => s.SetProperty(m => m.IsRead, isRead), ct);

    public Task DeleteAsync(long id, CancellationToken ct = default)
        => _db.ContactMessages.Where(m => m.Id == id).ExecuteDeleteAsync(ct);
}
