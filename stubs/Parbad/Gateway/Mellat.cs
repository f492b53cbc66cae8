// Stand-in for the Parbad payment library's Mellat gateway registration; the bank itself is the
// stand-in page in ParbadBankStandIn.cs.
using Parbad.Builder;

namespace Parbad.Gateway.Mellat;

public sealed class ParbadMellatAccount
{
    public string? Name { get; set; }
    public long TerminalId { get; set; }
    public string? UserName { get; set; }
    public string? UserPassword { get; set; }
}

public static class ParbadMellatExtensions
{
    public static ParbadAccountGatewayBuilder<ParbadMellatAccount> AddMellat(this ParbadGatewaysBuilder builder)
    {
        builder.Registry.Register(ParbadGatewayRegistry.Mellat);
        return new ParbadAccountGatewayBuilder<ParbadMellatAccount>(builder.Registry.MellatAccounts);
    }

    public static ParbadInvoiceBuilder UseMellat(this ParbadInvoiceBuilder invoice)
    {
        invoice.GatewayName = ParbadGatewayRegistry.Mellat;
        return invoice;
    }
}
