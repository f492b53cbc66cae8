// Stand-in for the Parbad payment library's Saman gateway registration; the bank itself is the
// stand-in page in ParbadBankStandIn.cs.
using Parbad.Builder;

namespace Parbad.Gateway.Saman;

public sealed class ParbadSamanAccount
{
    public string? Name { get; set; }
    public string? TerminalId { get; set; }
    public string? Password { get; set; }
}

public static class ParbadSamanExtensions
{
    public static ParbadAccountGatewayBuilder<ParbadSamanAccount> AddSaman(this ParbadGatewaysBuilder builder)
    {
        builder.Registry.Register(ParbadGatewayRegistry.Saman);
        return new ParbadAccountGatewayBuilder<ParbadSamanAccount>(builder.Registry.SamanAccounts);
    }

    public static ParbadInvoiceBuilder UseSaman(this ParbadInvoiceBuilder invoice)
    {
        invoice.GatewayName = ParbadGatewayRegistry.Saman;
        return invoice;
    }
}
