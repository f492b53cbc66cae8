// Stand-in for the Parbad payment library: the record of which gateways are configured.
using Parbad.Gateway.Mellat;
using Parbad.Gateway.ParbadVirtual;
using Parbad.Gateway.Saman;

namespace Parbad;

public sealed class ParbadGatewayRegistry
{
    internal const string Mellat = "Mellat", Saman = "Saman", Virtual = "ParbadVirtual";

    private readonly HashSet<string> _registered = new(StringComparer.Ordinal);

    internal List<ParbadMellatAccount> MellatAccounts { get; } = new();
    internal List<ParbadSamanAccount> SamanAccounts { get; } = new();
    internal ParbadVirtualGatewayOptions VirtualOptions { get; } = new();

    /// <summary>The one gateway page for every gateway; the virtual gateway's options set it.</summary>
    internal string GatewayPath => VirtualOptions.GatewayPath;

    internal void Register(string gatewayName) => _registered.Add(gatewayName);
    internal bool IsRegistered(string gatewayName) => _registered.Contains(gatewayName);
}
