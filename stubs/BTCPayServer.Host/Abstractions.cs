// Stand-in for the host's plug-in abstractions and small helpers that the plug-in calls: the
// plug-in base, the service collection handed to it, registration helpers, policies, status
// messages and configuration reading. Not the real host.
using System.Globalization;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Data;
using BTCPayServer.Payments;
using BTCPayServer.Services;
using BTCPayServer.Services.Rates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace BTCPayServer.Abstractions.Contracts
{
    public interface IBTCPayServerPlugin
    {
        string Identifier { get; }
        PluginDependency[] Dependencies { get; }
        void Execute(IServiceCollection services);

        public sealed class PluginDependency
        {
            public required string Identifier { get; set; }
            public required string Condition { get; set; }
        }
    }

    /// <summary>A partial view a plug-in shows at a named place of the host's pages.</summary>
    public sealed record UIExtension(string Location, string Partial);

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddUIExtension(this IServiceCollection services, string location, string partial) =>
            services.AddSingleton(new UIExtension(location, partial));
    }
}

namespace BTCPayServer.Abstractions.Models
{
    public abstract class BaseBTCPayServerPlugin : Contracts.IBTCPayServerPlugin
    {
        public virtual string Identifier => GetType().Namespace!;
        public virtual Contracts.IBTCPayServerPlugin.PluginDependency[] Dependencies { get; } = [];
        public virtual void Execute(IServiceCollection services) { }
    }

    /// <summary>The host's services as a plug-in is handed them, with the services the host was started with.</summary>
    public sealed class PluginServiceCollection(IServiceProvider bootstrapServices) : ServiceCollection
    {
        public IServiceProvider BootstrapServices { get; } = bootstrapServices;
    }

    public sealed class StatusMessageModel
    {
        public enum StatusSeverity { Success, Error }
        public string? Message { get; set; }
        public StatusSeverity Severity { get; set; }
    }
}

namespace BTCPayServer.Abstractions.Extensions
{
    public static class ControllerExtensions
    {
        public const string StoreDataKey = "BTCPAY.STOREDATA";
        public const string StatusMessageKey = "StatusMessageModel";

        public static void SetStatusMessageModel(this ITempDataDictionary tempData, StatusMessageModel message) =>
            tempData[StatusMessageKey] = JsonConvert.SerializeObject(message);

        public static StatusMessageModel? GetStatusMessageModel(this ITempDataDictionary tempData) =>
            tempData.TryGetValue(StatusMessageKey, out var value) && value is string json ? JsonConvert.DeserializeObject<StatusMessageModel>(json) : null;

        /// <summary>The store the request's authorization loaded from the route.</summary>
        public static StoreData? GetStoreData(this HttpContext context) => context.Items[StoreDataKey] as StoreData;
    }
}

namespace BTCPayServer.Abstractions.Constants
{
    public static class AuthenticationSchemes
    {
        public const string Cookie = "Identity.Application";
    }
}

namespace BTCPayServer.Abstractions.Services
{
    /// <summary>Marks text as safe to write into a page unescaped; the stand-in writes it escaped.</summary>
    public sealed class Safe
    {
        public Microsoft.AspNetCore.Html.IHtmlContent Raw(string? value) => new Microsoft.AspNetCore.Html.HtmlString(System.Net.WebUtility.HtmlEncode(value));
    }
}

namespace BTCPayServer.Client
{
    public static class Policies
    {
        public const string CanModifyServerSettings = "btcpay.server.canmodifyserversettings";
        public const string CanModifyStoreSettings = "btcpay.store.canmodifystoresettings";
    }
}

namespace BTCPayServer.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>The setting converted to T, or the default when it is not set.</summary>
        public static T GetOrDefault<T>(this IConfiguration configuration, string key, T defaultValue)
        {
            var value = configuration[key];
            if (value is null)
                return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace BTCPayServer.Hosting
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddTransactionLinkProvider(this IServiceCollection services, PaymentMethodId paymentMethodId, DefaultTransactionLinkProvider provider) =>
            services.AddSingleton(new TransactionLinkProviders(paymentMethodId, provider));

        public static IServiceCollection AddDefaultPrettyName(this IServiceCollection services, PaymentMethodId paymentMethodId, string name) =>
            services.AddSingleton(new PrettyName(paymentMethodId, name));

        public static IServiceCollection AddCurrencyData(this IServiceCollection services, CurrencyData currency) =>
            services.AddSingleton(currency);
    }
}
