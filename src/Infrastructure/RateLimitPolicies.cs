namespace WebApplication6.Shop.Infrastructure;

/// <summary>
/// Endpoints refer to policies by these strings, so they must match the registered rate-limiter
/// policy names.
/// </summary>
public static class RateLimitPolicies
{
    public const string Otp = "otp";
    public const string ContactForm = "contact-form";
}
