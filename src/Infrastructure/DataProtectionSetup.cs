using Microsoft.AspNetCore.DataProtection;

namespace WebApplication6.Shop.Infrastructure;

public static class DataProtectionSetup
{
    /// <summary>
    /// Keeps the key ring on disk under the content root (App_Data/keys unless
    /// "DataProtection:KeysPath" says otherwise) with a fixed application name, so auth cookies,
    /// antiforgery tokens and TempData survive restarts and redeploys to another folder.
    /// </summary>
    public static IServiceCollection AddShopDataProtection(this IServiceCollection services, IWebHostEnvironment env, IConfiguration configuration)
    {
        var keysPath = configuration["DataProtection:KeysPath"];
        if (string.IsNullOrWhiteSpace(keysPath))
            keysPath = Path.Combine(env.ContentRootPath, "App_Data", "keys");
        Directory.CreateDirectory(keysPath);

        services.AddDataProtection()
            .SetApplicationName("WebApplication6.Shop")
            .PersistKeysToFileSystem(new DirectoryInfo(keysPath));
        return services;
    }
}
