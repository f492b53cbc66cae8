// Stand-in for the Syberex API and the four payment providers: builds the one web app that
// serves them all, so that a test process can host it (ProvidersApp.Build) on a loopback port.
//
// Where each stand-in answers (BASE = the app's URL, e.g. http://127.0.0.1:5081):
//   Syberex   BASE/api/id/v1/...        (shop setting Syberex:BaseUrl = BASE)
//   ZarinPal  BASE/zarinpal/pg/...      (PaymentGateways:ZarinPal:BaseUrl = BASE/zarinpal)
//   SnappPay  BASE/snapppay/api/online/ (SnappPay:BaseUrl = BASE/snapppay)
//   TorobPay  BASE/torobpay/api/online/ (TorobPay:BaseUrl = BASE/torobpay)
//   DigiPay   BASE/digipay/api/...      (DigiPay:BaseUrl = BASE)
namespace Providers;

public static class ProvidersApp
{
    public const string DefaultUrl = "http://127.0.0.1:5081";

    /// <summary>Builds the app listening on the given URL (port 0 picks a free port; read app.Urls after StartAsync).</summary>
    public static WebApplication Build(string url) => Build([$"--Urls={url}"]);

    /// <summary>
    /// Settings come from this project's appsettings.json (copied beside the assembly as
    /// providers.appsettings.json) and the command line only, never from the host process's files.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "providers.appsettings.json"), optional: true)
            .AddCommandLine(args);

        var app = builder.Build();
        foreach (var url in (app.Configuration["Urls"] ?? DefaultUrl).Split(';', StringSplitOptions.RemoveEmptyEntries))
            app.Urls.Add(url);

        app.MapGet("/", () => "Providers stand-in: Syberex, ZarinPal, SnappPay, TorobPay, DigiPay");
        SyberexEndpoints.Map(app, app.Configuration["Syberex:ApiKey"]);
        ZarinPalEndpoints.Map(app.MapGroup("/zarinpal"));
        OnlinePaymentEndpoints.Map(app, "/snapppay", StandInProvider.SnappPay, "اسنپ‌پی");
        OnlinePaymentEndpoints.Map(app, "/torobpay", StandInProvider.TorobPay, "ترب‌پی");
        DigiPayEndpoints.Map(app.MapGroup("/digipay"));
        return app;
    }
}
