// Stand-in for the host program: does the host's part and no more. It builds the bootstrap
// services, hands a PluginServiceCollection to each plug-in's Execute, and runs ASP.NET Core MVC
// with the plug-ins' controllers, views and hosted services on 127.0.0.1, on PostgreSQL.
// Not the real host.
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Claims;
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Client;
using BTCPayServer.Data;
using BTCPayServer.Services;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NBitcoin;
using NBXplorer;

namespace BTCPayServer;

public static class Program
{
    const string ServerAdminRole = "ServerAdmin";

    public static Task Main(string[] args) => CreateApp(args).RunAsync();

    /// <summary>
    /// The host with the plug-ins of the given assemblies, or else of the dll the "plugin" setting names.
    /// Settings: postgres (connection string), network (mainnet, testnet or regtest), urls, admin (the user
    /// who may change server settings).
    /// </summary>
    public static WebApplication CreateApp(string[] args, params Assembly[] plugins)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:23000");
        if (plugins.Length == 0 && builder.Configuration["plugin"] is { } path)
            plugins = [LoadPlugin(Path.GetFullPath(path))];

        var bootstrap = new ServiceCollection()
            .AddSingleton<IConfiguration>(builder.Configuration)
            .AddSingleton(new NBXplorerNetworkProvider(ChainName(builder.Configuration["network"] ?? "regtest")))
            .BuildServiceProvider();

        var services = builder.Services;
        var mvc = services.AddControllersWithViews().AddApplicationPart(typeof(Program).Assembly);
        services.AddSingleton(new ApplicationDbContextFactory(builder.Configuration["postgres"]
            ?? "Host=localhost;Username=postgres;Password=postgres;Database=neoplugin"));
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<EventAggregator>();
        services.AddSingleton<StoreRepository>();
        services.AddSingleton<InvoiceRepository>();
        services.AddSingleton<PaymentService>();
        services.AddSingleton<InvoiceWatcher>();
        services.AddSingleton<Abstractions.Services.Safe>();
        services.AddSingleton(provider => new PaymentMethodHandlerDictionary(provider.GetServices<Payments.IPaymentMethodHandler>()));
        services.AddSingleton<IAuthorizationHandler, StoreOwnerHandler>();
        services.AddAuthentication(AuthenticationSchemes.Cookie)
            .AddCookie(AuthenticationSchemes.Cookie, options => options.LoginPath = "/login");
        services.AddAuthorization(options =>
        {
            options.AddPolicy(Policies.CanModifyServerSettings, policy => policy.RequireRole(ServerAdminRole));
            options.AddPolicy(Policies.CanModifyStoreSettings, policy => policy.AddRequirements(new StoreOwnerRequirement()));
        });

        foreach (var assembly in plugins)
        {
            mvc.AddApplicationPart(assembly);
            foreach (var type in assembly.GetTypes().Where(t => typeof(IBTCPayServerPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var pluginServices = new PluginServiceCollection(bootstrap);
                ((IBTCPayServerPlugin)Activator.CreateInstance(type)!).Execute(pluginServices);
                foreach (var descriptor in pluginServices)
                    services.Add(descriptor);
            }
        }

        var app = builder.Build();
        using (var context = app.Services.GetRequiredService<ApplicationDbContextFactory>().CreateContext())
            context.Database.EnsureCreated();
        app.Services.GetRequiredService<InvoiceWatcher>();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/login", () => Results.Content(
            "<form method=\"post\"><input name=\"user\" placeholder=\"user\"><button>Sign in</button></form>", "text/html"));
        var admin = builder.Configuration["admin"] ?? "admin";
        // Any user name signs in here, with no password, and only the name given by the admin
        // setting gets the server-admin role. The real host signs users in through ASP.NET Core
        // Identity with a password.
        app.MapPost("/login", async (HttpContext http, [Microsoft.AspNetCore.Mvc.FromForm] string user) =>
        {
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user), new Claim(ClaimTypes.Name, user)], AuthenticationSchemes.Cookie);
            if (user == admin)
                identity.AddClaim(new Claim(ClaimTypes.Role, ServerAdminRole));
            await http.SignInAsync(AuthenticationSchemes.Cookie, new ClaimsPrincipal(identity));
            return Results.Redirect("/server");
        }).DisableAntiforgery();
        app.MapControllers();
        return app;
    }

    static ChainName ChainName(string network) => network.ToLowerInvariant() switch
    {
        "mainnet" => NBitcoin.ChainName.Mainnet,
        "testnet" => NBitcoin.ChainName.Testnet,
        _ => NBitcoin.ChainName.Regtest
    };

    /// <summary>Loads a plug-in dll, resolving its own dependencies from beside it.</summary>
    static Assembly LoadPlugin(string path)
    {
        var resolver = new AssemblyDependencyResolver(path);
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            resolver.ResolveAssemblyToPath(name) is { } file ? context.LoadFromAssemblyPath(file) : null;
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }
}

public sealed class StoreOwnerRequirement : IAuthorizationRequirement;

/// <summary>Lets the signed-in owner of the route's store in, and hands the store to the request.</summary>
public sealed class StoreOwnerHandler(StoreRepository stores) : AuthorizationHandler<StoreOwnerRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, StoreOwnerRequirement requirement)
    {
        if (context.Resource is not HttpContext http || http.GetRouteValue("storeId") is not string storeId)
            return;
        var store = await stores.FindStore(storeId);
        // Only the single OwnerId recorded on the store passes. The real host grants store access
        // by the user's store role and its permissions.
        if (store is null || store.OwnerId is null || store.OwnerId != context.User.FindFirstValue(ClaimTypes.NameIdentifier))
            return;
        http.Items[ControllerExtensions.StoreDataKey] = store;
        context.Succeed(requirement);
    }
}
