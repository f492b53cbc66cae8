using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WebApplication6.Shop.Data;
using WebApplication6.Shop.Domain;
using WebApplication6.Shop.Infrastructure;

namespace Shop.Tests.Support;

/// <summary>
/// The program itself, started as Program.Main starts it (migration, seeding, warm-up) in the
/// Production environment on its own test databases, with the Providers stand-in hosted in this
/// process. The licence guard stays in force: tests call what the program registers.
/// </summary>
public sealed class ShopApp : WebApplicationFactory<Program>
{
    public const string Db = "Host=127.0.0.1;Port=5432;Username=shop;Password=shop;Database=";
    public WebApplication ProvidersHost { get; }
    public string ProvidersUrl { get; }

    public ShopApp()
    {
        // Npgsql reads this once, at its first use: here, before the program's own Main sets it.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        ProvidersHost = Providers.ProvidersApp.Build("http://127.0.0.1:0");
        ProvidersHost.StartAsync().GetAwaiter().GetResult();
        ProvidersUrl = ProvidersHost.Urls.First();
        foreach (var name in new[] { "shop_test", "shop_test_parbad" })
            DropDatabase(name);
        // Program reads these while it builds, so they go in as environment variables.
        Set("ConnectionStrings__ShopDb", Db + "shop_test");
        Set("ConnectionStrings__ParbadDb", Db + "shop_test_parbad");
        Set("Syberex__BaseUrl", ProvidersUrl);
        Set("DigiPay__BaseUrl", ProvidersUrl);
        Set("SnappPay__BaseUrl", ProvidersUrl + "/snapppay");
        Set("TorobPay__BaseUrl", ProvidersUrl + "/torobpay");
        Set("PaymentGateways__ZarinPal__BaseUrl", ProvidersUrl + "/zarinpal");
        _ = Services; // starts the program
    }

    private static void Set(string name, string value) => Environment.SetEnvironmentVariable(name, value);

    private static void DropDatabase(string name)
    {
        using var connection = new NpgsqlConnection(Db + "postgres");
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production");

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await ProvidersHost.DisposeAsync();
    }

    /// <summary>A request scope of the program's own provider.</summary>
    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    public async Task<T> WithDbAsync<T>(Func<ShopDbContext, Task<T>> work)
    {
        await using var scope = Scope();
        return await work(scope.ServiceProvider.GetRequiredService<ShopDbContext>());
    }

    /// <summary>Adds a user straight to the database; phones are unique per call.</summary>
    public Task<ShopUser> AddUserAsync(bool isAdmin = false, string? name = null) => WithDbAsync(async db =>
    {
        var user = new ShopUser { Phone = NewPhone(), DisplayName = name, IsAdmin = isAdmin, IsActive = true };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user;
    });

    private static int _phone = Random.Shared.Next(1_000_000, 9_000_000);
    public static string NewPhone() => "0912" + Interlocked.Increment(ref _phone).ToString("D7");
    public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates the controller from the program's own DI in a new request scope, as MVC would,
    /// with the given user signed in (null = anonymous).
    /// </summary>
    public ControllerCall<T> Controller<T>(ShopUser? user = null, string? action = null) where T : Controller
    {
        var scope = Scope();
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        http.Request.Scheme = "http";
        http.Request.Host = new HostString("localhost");
        http.Response.Body = new MemoryStream();
        http.Features.Set<Microsoft.AspNetCore.Http.Features.ISessionFeature>(new SessionFeature());
        http.SetEndpoint(new Endpoint(null, EndpointMetadataCollection.Empty, "test"));
        if (user is not null)
            http.User = ShopClaims.Build(user.Id, user.DisplayName ?? "", user.Phone, user.IsAdmin);
        var name = typeof(T).Name.Replace("Controller", "");
        var routeData = new RouteData();
        routeData.Values["controller"] = name;
        routeData.Values["action"] = action ?? "Index";
        var descriptor = new ControllerActionDescriptor { ControllerName = name, ActionName = action ?? "Index", ControllerTypeInfo = typeof(T).GetTypeInfo() };
        var context = new ActionContext(http, routeData, descriptor);
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext(context);
        controller.TempData = scope.ServiceProvider.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http);
        controller.Url = scope.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Mvc.Routing.IUrlHelperFactory>().GetUrlHelper(context);
        // Services that read the current request (Parbad, SyberexAuthService) see this one.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        return new ControllerCall<T>(controller, scope);
    }
}

/// <summary>A controller made from the program's DI, and its request scope.</summary>
public sealed class ControllerCall<T>(T controller, AsyncServiceScope scope) : IAsyncDisposable where T : Controller
{
    public T Controller { get; } = controller;
    public IServiceProvider Services => scope.ServiceProvider;
    public HttpContext Http => Controller.HttpContext;

    public TService Get<TService>() where TService : notnull => scope.ServiceProvider.GetRequiredService<TService>();

    /// <summary>Executes the action's result (a view renders with its layout) into a memory body.</summary>
    public async Task<string> RenderAsync(IActionResult result)
    {
        Http.Response.Body = new MemoryStream();
        await result.ExecuteResultAsync(Controller.ControllerContext);
        Http.Response.Body.Position = 0;
        return await new StreamReader(Http.Response.Body, Encoding.UTF8).ReadToEndAsync();
    }

    /// <summary>Sets the action name the view engine uses to find the action's view.</summary>
    public ControllerCall<T> Action(string action)
    {
        Controller.ControllerContext.RouteData.Values["action"] = action;
        ((ControllerActionDescriptor)Controller.ControllerContext.ActionDescriptor).ActionName = action;
        return this;
    }

    public ValueTask DisposeAsync() => scope.DisposeAsync();
}

/// <summary>An in-memory session for actions that read HttpContext.Session.</summary>
public sealed class SessionFeature : Microsoft.AspNetCore.Http.Features.ISessionFeature
{
    public ISession Session { get; set; } = new MemorySession();

    private sealed class MemorySession : ISession
    {
        private readonly Dictionary<string, byte[]> _values = new();
        public bool IsAvailable => true;
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public IEnumerable<string> Keys => _values.Keys;
        public void Clear() => _values.Clear();
        public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Remove(string key) => _values.Remove(key);
        public void Set(string key, byte[] value) => _values[key] = value;
        public bool TryGetValue(string key, out byte[] value) => _values.TryGetValue(key, out value!);
    }
}

[CollectionDefinition(Name)]
public sealed class ShopCollection : ICollectionFixture<ShopApp>
{
    public const string Name = "shop";
}
