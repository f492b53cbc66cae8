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
public class DigiPayOptions : ProviderClientOptions
{
    /// <summary>Ticket type sent with the ticket and used for verify when the callback has none (11 = UPG).</summary>
    public int TicketType { get; set; } = 11;
}

/// <summary>Section "SnappPay": OAuth client and merchant user.</summary>
public class SnappPayOptions : ProviderClientOptions
{
    public string[] ForcedPaymentMethodTypes { get; set; } = [];
    public int CommissionType { get; set; } = 100;
}

/// <summary>Section "TorobPay": OAuth client and merchant user, and the credit amount range.</summary>
public class TorobPayOptions : ProviderClientOptions
{
    public int CommissionType { get; set; } = 100;
    public long MinimumAmountRial { get; set; } = 1_000_000;
    public long MaximumAmountRial { get; set; } = 1_000_000_000;
}

/// <summary>The provider's API address, its OAuth client and the merchant user.</summary>
public abstract class ProviderClientOptions
{
    public string BaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientSecret) && !string.IsNullOrWhiteSpace(UserName) &&
        !string.IsNullOrWhiteSpace(Password);
}
