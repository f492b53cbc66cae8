/*
 * Builds and starts the shop web application. It registers options, the PostgreSQL context,
 * payment gateway clients, caches, background services, cookie authentication and rate limits. It
 * then arranges the request pipeline and maps routes, and migrates, seeds and warms caches before
 * serving. Singleton services are shared by every request, while scoped ones live for one request
 * or for the startup scope. Middleware order matters: forwarded headers come first so later steps
 * see the client address and scheme, and routing precedes rate limiting and authorization so
 * endpoint policies can apply.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using System.Net;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Parbad;
using Parbad.Storage.EntityFrameworkCore;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Options;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Infrastructure.Payment;
using WebApplication6.Shop.Infrastructure.Templating;
using WebApplication6.Shop.Services;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Set before the database is used, so Npgsql keeps its older mapping between DateTime
        // values and PostgreSQL timestamp columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var builder = WebApplication.CreateBuilder(args);
        // The lifecycle log is created before the host is built and registered as this same
        // instance, so it can be attached to application lifetime events after Build.
        var processLifecycle = ProcessLifecycleLog.Start(builder.Environment.ContentRootPath);
        builder.Services.AddSingleton(processLifecycle);

        builder.Services.AddControllersWithViews()
            .AddRazorRuntimeCompilation();
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddMemoryCache();
        builder.Services.AddHttpContextAccessor();
        if (!builder.Environment.IsDevelopment())
        {
            // Outside development, Razor runtime compilation finds views only through the template
            // provider. PostConfigure runs after the options set by AddRazorRuntimeCompilation, so
            // the default providers are cleared rather than kept alongside it.
            builder.Services.PostConfigure<MvcRazorRuntimeCompilationOptions>(options =>
            {
                options.FileProviders.Clear();
                options.FileProviders.Add(new TemplateRazorFileProvider(builder.Environment.ContentRootPath));
            });
        }
        builder.Services.AddSingleton<IMetricsService, InMemoryMetricsService>();
        builder.Services.AddHostedService<MetricsSamplerHostedService>();
        builder.Services.AddShopOutputCache();
        // The cookie provider is also registered under its own type, so it can be resolved
        // directly while ITempDataProvider resolves to QuietTempDataProvider.
        builder.Services.AddSingleton<Microsoft.AspNetCore.Mvc.ViewFeatures.CookieTempDataProvider>();
        builder.Services.AddSingleton<Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataProvider, QuietTempDataProvider>();
        // The configuration flag is only the starting value; this same instance is refreshed from
        // stored settings during startup.
        builder.Services.AddSingleton(new ForceWwwPolicy(builder.Configuration.GetValue<bool>("Shop:ForceWww")));

        builder.Services.AddResponseCompression(options =>
        {
            // Compression over HTTPS must be enabled explicitly in ASP.NET Core. Brotli is listed
            // before Gzip, so it is chosen when the client accepts both equally.
            options.EnableForHttps = true;
            options.Providers.Add<BrotliCompressionProvider>();
            options.Providers.Add<GzipCompressionProvider>();
        });
        builder.Services.AddSession(options =>
        {
            // Sessions expire after two idle hours, and outside development the cookie is sent
            // only over HTTPS.
            options.IdleTimeout = TimeSpan.FromHours(2);
            options.Cookie.Name = "syberex.shop.session";
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            options.Cookie.SecurePolicy = builder.Environment.IsDevelopment()
                ? CookieSecurePolicy.SameAsRequest
                : CookieSecurePolicy.Always;
        });

        var rateSection = builder.Configuration.GetSection("Shop:RateLimit");
        // When the keys are missing the defaults apply: 300 requests per minute per client, and 15
        // OTP requests per five minutes.
        var requestsPerMinute = rateSection.GetValue("RequestsPerMinutePerIp", 300);
        var otpPerWindow = rateSection.GetValue("OtpRequestsPer5MinutesPerIp", 15);
        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            options.OnRejected = async (context, ct) =>
            {
                context.HttpContext.Response.ContentType = "text/plain; charset=utf-8";
                await context.HttpContext.Response.WriteAsync("تعداد درخواست‌ها بیش از حد مجاز است؛ کمی بعد دوباره تلاش کنید.", ct);
            };

            // محدودیت کلی برای همهٔ مسیرها؛ از IP پشت Proxy فقط وقتی قابل اعتمادند (پیکربندی KnownProxies).
            if (requestsPerMinute > 0)
            {
                // A value of zero or less leaves GlobalLimiter unset, which turns off the
                // per-minute limit while the named policies still apply. Each client key gets its
                // own fixed window; with 300, the 301st request in the same minute gets 429 and
                // the plain-text message.
                options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
                    RateLimitPartition.GetFixedWindowLimiter(
                        ClientKey(context),
                        _ => new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = requestsPerMinute,
                            Window = TimeSpan.FromMinutes(1)
                        }));
            }
            // Math.Max keeps the OTP limit at one or more, so a configured 0 or -5 still allows
            // one request per five-minute window instead of blocking all of them.
            options.AddPolicy("otp", context => RateLimitPartition.GetFixedWindowLimiter(
                ClientKey(context),
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = Math.Max(1, otpPerWindow),
                    Window = TimeSpan.FromMinutes(5)
                }));
            // Contact-form submissions are fixed at five per ten minutes per client key, whatever
            // the configuration says.
            options.AddPolicy("contact-form", context => RateLimitPartition.GetFixedWindowLimiter(
                ClientKey(context),
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 5,
                    Window = TimeSpan.FromMinutes(10)
                }));
        });

        builder.Services.Configure<ShopOptions>(builder.Configuration.GetSection("Shop"));
        builder.Services.Configure<SyberexOptions>(builder.Configuration.GetSection("Syberex"));
        builder.Services.Configure<MapServiceOptions>(builder.Configuration.GetSection("MapService"));
        builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("License"));
        builder.Services.Configure<PaymentGatewayOptions>(builder.Configuration.GetSection("PaymentGateways"));
        builder.Services.Configure<DigiPayOptions>(builder.Configuration.GetSection("DigiPay"));
        builder.Services.Configure<SnappPayOptions>(builder.Configuration.GetSection("SnappPay"));
        builder.Services.Configure<TorobPayOptions>(builder.Configuration.GetSection("TorobPay"));

        // Startup fails at once when the ShopDb connection string is missing.
        var connectionString = builder.Configuration.GetConnectionString("ShopDb")
            ?? throw new InvalidOperationException("رشتهٔ اتصال ShopDb تنظیم نشده است.");

        builder.Services.AddSingleton<EFSlowQueryInterceptor>();
        builder.Services.AddScoped<RequestDbStats>();
        // The factory is a singleton, so the options action resolves from the root provider. That
        // is why the interceptor it pulls in is registered as a singleton as well.
        builder.Services.AddDbContextFactory<ShopDbContext>((sp, options) =>
            options.UseNpgsql(connectionString).AddInterceptors(sp.GetRequiredService<EFSlowQueryInterceptor>()),
            ServiceLifetime.Singleton);
        // Scoped ShopDbContext instances come from the factory, so each request gets one context,
        // disposed with its scope.
        builder.Services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<ShopDbContext>>().CreateDbContext());
        // Each named or typed client gets its own timeout; the DigiPay, SnappPay and TorobPay
        // clients allow up to 40 seconds.
        builder.Services.AddHttpClient("syberex", client => client.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient<IDigiPayService, DigiPayService>(c => c.Timeout = TimeSpan.FromSeconds(40));
        builder.Services.AddHttpClient<ISnappPayService, SnappPayService>(c => c.Timeout = TimeSpan.FromSeconds(40));
        builder.Services.AddHttpClient<ITorobPayService, TorobPayService>(c => c.Timeout = TimeSpan.FromSeconds(40));
        builder.Services.AddHttpClient<IZarinPalService, ZarinPalService>(c => c.Timeout = TimeSpan.FromSeconds(30));
        // Parbad — درگاه پرداخت
        builder.Services.AddShopParbad(builder.Configuration);
        builder.Services.AddSingleton<TemplateManager>();
        builder.Services.AddSingleton<RazorViewWarmup>();
        builder.Services.AddSingleton<LicenseKeyFactory>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<FileStorageService>();
        builder.Services.AddSingleton<UserStateCache>();
        builder.Services.AddSingleton<CatalogCache>();
        builder.Services.AddSingleton<ProductViewCounter>();
        builder.Services.AddHostedService<ProductViewFlushService>();
        builder.Services.AddSingleton<SyberexOutbox>();
        builder.Services.AddHostedService<SyberexOutboxSender>();
        builder.Services.AddScoped<SettingsService>();
        builder.Services.AddScoped<SyberexAuthService>();
        builder.Services.AddScoped<SyberexMessenger>();
        builder.Services.AddScoped<CatalogService>();
        builder.Services.AddScoped<FooterWidgetService>();
        builder.Services.AddScoped<ContentPageService>();
        builder.Services.AddScoped<ContactMessageService>();
        builder.Services.AddScoped<CartService>();
        builder.Services.AddScoped<OrderService>();
        builder.Services.AddScoped<InvoiceService>();
        builder.Services.AddScoped<PaymentService>();
        builder.Services.AddScoped<SellerService>();
        builder.Services.AddScoped<SellerFinanceService>();
        builder.Services.AddScoped<ProductAdminService>();
        builder.Services.AddScoped<CatalogAdminService>();
        builder.Services.AddScoped<ReviewService>();
        builder.Services.AddScoped<UserAdminService>();
        builder.Services.AddScoped<PaymentLogService>();
        builder.Services.AddScoped<ProductExcelService>();
        builder.Services.AddScoped<LicenseSalesService>();
        builder.Services.AddHostedService<PendingOrderCleanupService>();

        // The expander is added through options so it receives the TemplateManager singleton whose
        // active template is set during startup.
        builder.Services.AddOptions<Microsoft.AspNetCore.Mvc.Razor.RazorViewEngineOptions>()
            .Configure<TemplateManager>((options, templates) =>
            {
                options.ViewLocationExpanders.Add(new TemplateViewLocationExpander(templates));
            });

        builder.Services.AddShopDataProtection(builder.Environment, builder.Configuration);
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(o =>
            {
                o.LoginPath = "/Account/Login";
                o.AccessDeniedPath = "/Account/Login";
                // With sliding expiration the 30-day auth cookie is reissued once more than half
                // its lifetime has passed. ShopCookieEvents.ValidatePrincipalAsync runs whenever
                // the cookie is validated.
                o.ExpireTimeSpan = TimeSpan.FromDays(30);
                o.SlidingExpiration = true;
                o.Cookie.Name = "syberex.shop.auth";
                o.Cookie.HttpOnly = true;
                o.Cookie.IsEssential = true;
                o.Cookie.SameSite = SameSiteMode.Lax;
                o.Cookie.SecurePolicy = builder.Environment.IsDevelopment()
                    ? CookieSecurePolicy.SameAsRequest
                    : CookieSecurePolicy.Always;
                o.Events.OnValidatePrincipal = ShopCookieEvents.ValidatePrincipalAsync;
            });

        builder.Services.AddAuthorizationBuilder()
            .AddPolicy("Admin", policy => policy.RequireRole("Admin"));

        var app = builder.Build();
        // Attach needs app.Lifetime, which exists only on the built application.
        processLifecycle.Attach(app.Lifetime);

        // ForwardLimit 1 reads only the last X-Forwarded-For entry, and the headers are honored
        // only from known proxies. Shop:KnownProxies entries that do not parse as IP addresses are
        // skipped without error.
        var forwarded = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            ForwardLimit = 1
        };
        foreach (var proxy in builder.Configuration.GetSection("Shop:KnownProxies").Get<string[]>() ?? Array.Empty<string>())
        {
            if (IPAddress.TryParse(proxy, out var address))
                forwarded.KnownProxies.Add(address);
        }
        // Placed first so redirects, HSTS, rate-limit partitions and recorded metrics all see the
        // forwarded client address and scheme.
        app.UseForwardedHeaders(forwarded);

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseHsts();
        }

        app.UseForceWww();
        app.UseShopSecurityHeaders();
        app.UseResponseCompression();
        // The uploads and Templates folders are created if missing because PhysicalFileProvider
        // needs an existing root directory. Uploaded files get the user-content options and are
        // matched before the general wwwroot handler.
        var uploadsPath = Path.Combine(app.Environment.WebRootPath, "uploads");
        Directory.CreateDirectory(uploadsPath);
        app.UseStaticFiles(SecurityHeaders.UserContentOptions(
            new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uploadsPath), "/uploads"));
        app.UseStaticFiles();
        var templatesPath = Path.Combine(app.Environment.ContentRootPath, "Templates");
        Directory.CreateDirectory(templatesPath);
        // Template assets are served under /templates, and files with unknown extensions are not
        // served.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(templatesPath),
            RequestPath = "/templates",
            ServeUnknownFileTypes = false
        });
        // Static-file hits end the pipeline before this point, so only requests that go on toward
        // routing are timed and recorded.
        app.Use(async (context, next) =>
        {
            var metrics = context.RequestServices.GetService<IMetricsService>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var threw = false;
            var aborted = false;
            Exception? caught = null;
            try
            {
                await next();
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                aborted = true; // لغو توسط کاربر = ناکامی سرویس نیست؛ به شمارندهٔ exception نمی‌رود
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are kept for the exception counter and rethrown, and the
                // request is recorded with threw set.
                threw = true;
                caught = ex;
                throw;
            }
            finally
            {
                sw.Stop();
                try
                {
                    var path = context.Request.Path.Value ?? "/";
                    // پاسخ ناقص به‌دلیل لغو کاربر، وضعیت ثبت‌شده (499).
                    var statusCode = aborted ? StatusCodes.Status499ClientClosedRequest : context.Response.StatusCode;
                    metrics?.RecordRequest(path, context.Request.Method, statusCode, sw.ElapsedMilliseconds, threw);
                    // RequestDbStats is scoped, so this reads the figures for this request.
                    // Without it the trace shows zero queries and zero ms; the total is rounded to
                    // one decimal, so 12.345 becomes 12.3.
                    var dbStats = context.RequestServices.GetService<RequestDbStats>();
                    metrics?.RecordTrace(new RequestTraceInfo
                    {
                        Path = path,
                        Method = context.Request.Method,
                        StatusCode = statusCode,
                        ElapsedMs = sw.ElapsedMilliseconds,
                        DbQueryCount = dbStats?.QueryCount ?? 0,
                        DbTotalMs = dbStats == null ? 0 : Math.Round(dbStats.TotalMs, 1),
                        Timestamp = DateTime.UtcNow
                    });
                    // caught stays null when the client aborted, so a cancellation never reaches
                    // the exception counter.
                    if (caught != null)
                        metrics?.RecordException(path, context.Request.Method, caught);
                }
                catch
                {
                    /* پایش هرگز نباید درخواست کاربر را خراب کند */
                }
            }
        });
        // Routing comes before UseRateLimiter and authorization so the otp, contact-form and Admin
        // policies can be read from the selected endpoint.
        app.UseRouting();
        app.UseRateLimiter();
        // Session middleware runs only for paths ShopCookies.NeedsSession accepts; other requests
        // have no session available.
        app.UseWhen(context => ShopCookies.NeedsSession(context.Request.Path), branch => branch.UseSession());
        app.UseShopParbad();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseMiddleware<LicenseGuardMiddleware>();
        // Output caching sits after authentication and the license middleware, so those run before
        // a cached response can be returned.
        app.UseOutputCache();

        // The health endpoint still passes through the global rate limiter like every other
        // request.
        app.MapGet("/healthz", () => Results.Ok(new { ok = true }));

        // Mapped before the default route so c/{slug} goes to Products/Index with the slug,
        // instead of being read as a controller named c.
        app.MapControllerRoute(
            name: "category",
            pattern: "c/{slug}",
            defaults: new { controller = "Products", action = "Index" });
        app.MapControllerRoute(
            name: "default",
            pattern: "{controller=Home}/{action=Index}/{id?}");

        // Database setup runs in its own scope before app.Run, so requests arrive only after
        // migrations and seeding finish.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ShopDbContext>();
            await db.Database.MigrateAsync();
            await DataSeeder.SeedAsync(db);
            var templates = scope.ServiceProvider.GetRequiredService<TemplateManager>();
            var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
            // The active template is set before warmup starts, because WarmupAsync is given
            // templates.ActiveId.
            templates.SetActive(await settings.GetAsync("Site:Template"));
            // گرم کردن کامپایل Viewها در پسزمینه تا اولین درخواست مشتری سریع باشد
            var razorWarmup = scope.ServiceProvider.GetRequiredService<RazorViewWarmup>()
                .WarmupAsync(templates.ActiveId);
            // The Razor and license warmups start without being awaited and run while the settings
            // refresh and catalog loads proceed. Both are awaited before the scope ends, so a
            // failure in either stops startup.
            var licenseWarmup = scope.ServiceProvider.GetRequiredService<LicenseService>().GetStateAsync();
            await scope.ServiceProvider.GetRequiredService<ForceWwwPolicy>().RefreshAsync(settings);
            // گرم کردن کش کاتالوگ
            var catalog = scope.ServiceProvider.GetRequiredService<CatalogService>();
            await catalog.GetHomeAsync();
            await catalog.GetMenuCategoriesAsync();
            // The footer HTML is loaded too, so it is ready before the first request.
            await scope.ServiceProvider.GetRequiredService<FooterWidgetService>().GetActiveHtmlAsync();
            await razorWarmup;
            await licenseWarmup;
        }

        // Parbad storage is prepared after the shop migrations, outside the scope, but still
        // before any request is served.
        await app.Services.EnsureParbadStorageAsync();

        // app.Run blocks until the host shuts down, and Main returns after that.
        app.Run();
    }

    /// <summary>
    /// Partition key for every limiter is the connection's remote address after forwarded-header
    /// processing. Connections without an address all share the single "unknown" bucket.
    /// </summary>
    internal static string ClientKey(HttpContext context)
        => context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
}
