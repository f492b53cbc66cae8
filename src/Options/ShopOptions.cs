namespace WebApplication6.Shop.Options;

public class ShopOptions
{
    public string SiteName { get; set; } = "فروشگاه";
    public string BaseUrl { get; set; } = "";
    public string[] AdminPhones { get; set; } = [];
}

public class SyberexOptions
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);
}

/// <summary>
/// Bound from the MapService section; no member is read yet.
/// </summary>
public class MapServiceOptions
{
}

public class LicenseOptions
{
    public bool? Enforce { get; set; }
    public bool IsLicenseServer { get; set; }
    public string ServerUrl { get; set; } = "";
    public string? Domain { get; set; }
    public string PublicKey { get; set; } = "";
    public string SigningKeyPath { get; set; } = "App_Data/license-signing.key";
}
