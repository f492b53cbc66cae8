/*
 * Builds the cookie-scheme principal for a signed-in user; ShopCookieEvents rebuilds principals
 * through the same method, so both paths yield the same claims.
 */
using System.Security.Claims;
using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Infrastructure;

public static class ShopClaims
{
    public const string AdminRole = "Admin";

    public static ClaimsPrincipal Build(int userId, string displayName, string phone, bool isAdmin)
    {
        // A blank display name falls back to the phone for the Name claim.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, userId.ToString()),
            new(ClaimTypes.Name, string.IsNullOrWhiteSpace(displayName) ? phone : displayName),
            new(ClaimTypes.MobilePhone, phone)
        };
        if (isAdmin)
        {
            claims.Add(new Claim(ClaimTypes.Role, AdminRole));
        }

        // A non-empty authentication type makes the identity report IsAuthenticated as true.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));
    }

    public static ClaimsPrincipal Build(ShopUser user) =>
        Build(user.Id, user.DisplayName, user.Phone, user.IsAdmin);
}
