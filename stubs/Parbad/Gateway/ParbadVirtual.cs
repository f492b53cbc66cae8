// Stand-in for the Parbad payment library's virtual (simulated bank) gateway registration; its
// page is in ParbadBankStandIn.cs.
using Parbad.Builder;

namespace Parbad.Gateway.ParbadVirtual;

public sealed class ParbadVirtualGatewayOptions
{
    public string GatewayPath { get; set; } = "/VirtualGateway";
}

public sealed class ParbadVirtualGatewayBuilder(ParbadVirtualGatewayOptions options)
{
    public ParbadVirtualGatewayBuilder WithOptions(Action<ParbadVirtualGatewayOptions> configure)
    {
        configure(options);
        return this;
    }
}

public static class ParbadVirtualExtensions
{
    public static ParbadVirtualGatewayBuilder AddParbadVirtual(this ParbadGatewaysBuilder builder)
    {
        builder.Registry.Register(ParbadGatewayRegistry.Virtual);
        return new ParbadVirtualGatewayBuilder(builder.Registry.VirtualOptions);
    }

    public static ParbadInvoiceBuilder UseParbadVirtual(this ParbadInvoiceBuilder invoice)
    {
        invoice.GatewayName = ParbadGatewayRegistry.Virtual;
        return invoice;
    }
}
