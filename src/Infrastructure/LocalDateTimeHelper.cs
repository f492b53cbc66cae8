namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// Form dates are entered in the server's local time; the database keeps UTC.
/// </summary>
public static class LocalDateTimeHelper
{
    /// <summary>
    /// Null stays null; a value already marked UTC is returned unchanged.
    /// </summary>
    public static DateTime? ToUtc(DateTime? local)
    {
        if (local is not { } value) return null;
        if (value.Kind == DateTimeKind.Utc) return value;
        return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
    }
}
