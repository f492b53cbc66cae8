// Stand-in for the OAuth token endpoints of DigiPay, SnappPay and TorobPay: any client id/secret
// (HTTP Basic) and user name/password that are not empty get a bearer token, which the other
// endpoints then require.
using System.Collections.Concurrent;
using System.Text;

namespace Providers;

/// <summary>
/// IssueAsync records each random token with a one-hour expiry in a process-wide dictionary;
/// IsAuthorized accepts a Bearer header only for a listed, unexpired token, and RequireBearer
/// applies that check to a route group.
/// </summary>
public static class StandInOAuth
{
    private static readonly ConcurrentDictionary<string, DateTime> Tokens = new();

    public static async Task<IResult> IssueAsync(HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        var header = request.Headers.Authorization.ToString();
        string? client = null;
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try { client = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
            catch (FormatException) { }
        }

        var parts = client?.Split(':', 2);
        if (parts is not [{ Length: > 0 }, { Length: > 0 }] || form is null
            || string.IsNullOrWhiteSpace(form["username"]) || string.IsNullOrWhiteSpace(form["password"])
            || form["grant_type"] != "password")
            return Results.Json(new { error = "invalid_client", error_description = "اطلاعات ورود نادرست است." }, statusCode: 401);

        var token = PaymentStore.NewToken();
        Tokens[token] = DateTime.UtcNow.AddHours(1);
        return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 3600, scope = form["scope"].ToString() });
    }

    public static bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && Tokens.TryGetValue(header[7..].Trim(), out var expires) && expires > DateTime.UtcNow;
    }

    /// <summary>Endpoint filter: 401 without a valid bearer token.</summary>
    public static RouteGroupBuilder RequireBearer(this RouteGroupBuilder group)
        => group.AddEndpointFilter(async (context, next) => IsAuthorized(context.HttpContext.Request)
            ? await next(context)
            : Results.Json(new { error = "unauthorized" }, statusCode: 401));
}
