/*
 * Registers Parbad payments in the service container, adds its virtual gateway to the request
 * pipeline, and makes sure its EF Core tables exist in PostgreSQL. AddShopParbad reads gateway
 * settings and a connection string once, then captures them in the registration lambdas.
 * EnsureParbadStorageAsync resolves the ParbadDataContext that AddShopParbad registers, so it must
 * run on a provider built from those registrations.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Parbad.Builder;
using Parbad.Gateway.Mellat;
using Parbad.Gateway.Saman;
using Parbad.Gateway.ParbadVirtual;
using Parbad.Storage.EntityFrameworkCore.Builder;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Infrastructure;

public static class ParbadConfiguration
{
    public static IServiceCollection AddShopParbad(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section yields a default options object, so which gateways get added rests
        // only on the checks below.
        var gatewayOptions = configuration.GetSection("PaymentGateways").Get<PaymentGatewayOptions>()
            ?? new PaymentGatewayOptions();
        // ParbadDb wins; when only ShopDb is set, the payment tables go into the shop database.
        // With neither set, registration throws at startup instead of at the first payment.
        var connectionString = configuration.GetConnectionString("ParbadDb")
            ?? configuration.GetConnectionString("ShopDb")
            ?? throw new InvalidOperationException("رشتهٔ اتصال ShopDb تنظیم نشده است.");

        services.AddParbad()
            .ConfigureGateways(gateways =>
            {
                // Mellat is registered only when its user name is non-blank; terminal id and
                // password are copied as they stand, unchecked.
                if (!string.IsNullOrWhiteSpace(gatewayOptions.Mellat.UserName))
                {
                    gateways.AddMellat()
                        .WithAccounts(accounts =>
                        {
                            accounts.AddInMemory(account =>
                            {
                                account.TerminalId = gatewayOptions.Mellat.TerminalId;
                                account.UserName = gatewayOptions.Mellat.UserName;
                                account.UserPassword = gatewayOptions.Mellat.UserPassword;
                            });
                        });
                }

                // Saman is keyed on its terminal id instead, so an entry holding only a password
                // or name is skipped.
                if (!string.IsNullOrWhiteSpace(gatewayOptions.Saman.TerminalId))
                {
                    gateways.AddSaman()
                        .WithAccounts(accounts =>
                        {
                            accounts.AddInMemory(account =>
                            {
                                account.TerminalId = gatewayOptions.Saman.TerminalId;
                                account.Password = gatewayOptions.Saman.Password;
                                account.Name = gatewayOptions.Saman.Name;
                            });
                        });
                }

                // The virtual gateway is added unconditionally, so a gateway exists even with
                // empty settings. Its path must stay in step with the "/VirtualGateway" prefix
                // that ShopCookies.NeedsSession gives a session.
                gateways.AddParbadVirtual()
                    .WithOptions(options =>
                    {
                        options.GatewayPath = "/VirtualGateway";
                    });
            })
            .ConfigureHttpContext(builder => builder.UseDefaultAspNetCore())
            .ConfigureStorage(builder => builder.UseEfCore(options =>
            {
                options.ConfigureDbContext = db => db.UseNpgsql(connectionString);
            }));

        return services;
    }

    /// <summary>
    /// Adds the middleware that serves the virtual gateway under the GatewayPath set in
    /// AddShopParbad.
    /// </summary>
    public static IApplicationBuilder UseShopParbad(this IApplicationBuilder app)
    {
        app.UseParbadVirtualGateway();
        return app;
    }

    /// <summary>
    /// جداول ذخیرهٔ Parbad را در دیتابیس می‌سازد (در صورت نبودن).
    /// بدون این مرحله تراکنش‌ها ذخیره نمی‌شوند.
    /// </summary>
    public static async Task EnsureParbadStorageAsync(this IServiceProvider services)
    {
        // The data context is scoped, so it comes from a scope created here and is disposed with
        // it when the method returns.
        await using var scope = services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<Parbad.Storage.EntityFrameworkCore.Context.ParbadDataContext>();
        // This creates the schema when it is absent and never migrates an existing one. A database
        // that already holds other tables (ShopDb as the fallback) gets nothing from it, so the
        // payment tables are then created there when they are missing.
        if (!await context.Database.EnsureCreatedAsync())
        {
            // The query on Payments is only a probe: any DbException it raises, not just a missing
            // table, leads to CreateTablesAsync.
            try { await context.Payments.AnyAsync(); }
            catch (DbException) { await context.GetService<IRelationalDatabaseCreator>().CreateTablesAsync(); }
        }
    }
}
