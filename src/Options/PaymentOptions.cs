namespace WebApplication6.Shop.Options;

/// <summary>Section "PaymentGateways": bank gateways (through Parbad) and ZarinPal.</summary>
public class PaymentGatewayOptions
{
    public MellatGatewayOptions Mellat { get; set; } = new();
    public SamanGatewayOptions Saman { get; set; } = new();
    public ZarinPalGatewayOptions ZarinPal { get; set; } = new();

    /// <summary>Offers Parbad's simulated bank, only in the Development environment.</summary>
    public bool UseVirtualGatewayInDevelopment { get; set; }
}

public class MellatGatewayOptions
{
    public long TerminalId { get; set; }
    public string UserName { get; set; } = "";
    public string UserPassword { get; set; } = "";
}

public class SamanGatewayOptions
{
    public string TerminalId { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ZarinPalGatewayOptions
{
    public string MerchantId { get; set; } = "";
    public bool IsSandbox { get; set; }

    /// <summary>API and StartPay address, e.g. the sandbox or the production host.</summary>
    public string BaseUrl { get; set; } = "";
}

/// <summary>Section "DigiPay": OAuth client and user of the business account.</summary>
public class DigiPayOptions
{
    public string BaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>Ticket type sent with the ticket and used for verify when the callback has none (11 = UPG).</summary>
    public int TicketType { get; set; } = 11;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) && !string.IsNullOrWhiteSpace(UserName) &&
        !string.IsNullOrWhiteSpace(Password);
}

/// <summary>Section "SnappPay": OAuth client and merchant user.</summary>
public class SnappPayOptions
{
    public string BaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string[] ForcedPaymentMethodTypes { get; set; } = [];
    public int CommissionType { get; set; } = 100;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) && !string.IsNullOrWhiteSpace(UserName) &&
        !string.IsNullOrWhiteSpace(Password);
}

/// <summary>Section "TorobPay": OAuth client and merchant user, and the credit amount range.</summary>
public class TorobPayOptions
{
    public string BaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public int CommissionType { get; set; } = 100;
    public long MinimumAmountRial { get; set; } = 1_000_000;
    public long MaximumAmountRial { get; set; } = 1_000_000_000;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) && !string.IsNullOrWhiteSpace(UserName) &&
        !string.IsNullOrWhiteSpace(Password);
}
