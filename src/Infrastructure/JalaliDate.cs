using System.Globalization;

namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// Solar Hijri (Jalali) dates for display, formatted yyyy/MM/dd, e.g. 2024-03-20 gives 1403/01/01.
/// The value is converted as given; callers pass local time.
/// </summary>
public static class JalaliDate
{
    private static readonly PersianCalendar Calendar = new();

    public static string ToJalaliDate(this DateTime date)
        => $"{Calendar.GetYear(date):0000}/{Calendar.GetMonth(date):00}/{Calendar.GetDayOfMonth(date):00}";

    /// <summary>
    /// Empty for null.
    /// </summary>
    public static string ToJalaliDate(this DateTime? date)
        => date is { } d ? d.ToJalaliDate() : string.Empty;
}
