// Stand-in for the Parbad payment library's registration builders (services.AddParbad() and
// app.UseParbadVirtualGateway()).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Parbad.Builder;

public static class ParbadBuilderExtensions
{
    public static ParbadBuilder AddParbad(this IServiceCollection services)
    {
        var registry = new ParbadGatewayRegistry();
        services.AddSingleton(registry);
        services.AddScoped<IOnlinePayment, ParbadOnlinePayment>();
        return new ParbadBuilder(services, registry);
    }

    /// <summary>
    /// Serves the gateway page (virtual gateway and the Mellat/Saman bank stand-in) at GatewayPath.
    /// </summary>
    public static IApplicationBuilder UseParbadVirtualGateway(this IApplicationBuilder app)
        => app.Use(ParbadBankStandIn.HandleAsync);
}

public sealed class ParbadBuilder(IServiceCollection services, ParbadGatewayRegistry registry)
{
    public IServiceCollection Services { get; } = services;

    public ParbadBuilder ConfigureGateways(Action<ParbadGatewaysBuilder> configure)
    {
        configure(new ParbadGatewaysBuilder(registry));
        return this;
    }

    public ParbadBuilder ConfigureHttpContext(Action<ParbadHttpContextBuilder> configure)
    {
        configure(new ParbadHttpContextBuilder(Services));
        return this;
    }

    public ParbadBuilder ConfigureStorage(Action<ParbadStorageBuilder> configure)
    {
        configure(new ParbadStorageBuilder(Services));
        return this;
    }
}

public sealed class ParbadGatewaysBuilder(ParbadGatewayRegistry registry)
{
    internal ParbadGatewayRegistry Registry { get; } = registry;
}

public sealed class ParbadHttpContextBuilder(IServiceCollection services)
{
    public ParbadHttpContextBuilder UseDefaultAspNetCore()
    {
        services.AddHttpContextAccessor();
        return this;
    }
}

public sealed class ParbadStorageBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public sealed class ParbadAccountGatewayBuilder<TAccount>(List<TAccount> accounts) where TAccount : new()
{
    public ParbadAccountGatewayBuilder<TAccount> WithAccounts(Action<ParbadAccountsBuilder<TAccount>> configure)
    {
        configure(new ParbadAccountsBuilder<TAccount>(accounts));
        return this;
    }
}

public sealed class ParbadAccountsBuilder<TAccount>(List<TAccount> accounts) where TAccount : new()
{
    public ParbadAccountsBuilder<TAccount> AddInMemory(Action<TAccount> configure)
    {
        var account = new TAccount();
        configure(account);
        accounts.Add(account);
        return this;
    }
}
