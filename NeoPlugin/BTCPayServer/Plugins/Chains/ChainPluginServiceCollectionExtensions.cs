/*
 * Registers everything one chain payment plugin needs in the service container and returns the
 * context built from its definition. Services shared by all such plugins use TryAddSingleton, so
 * the first plugin to register them supplies the one instance, while services generic in TPlugin
 * are registered for each plugin. Each payment method of each chain then gets its explorer link
 * provider, display name, payment handler, payment link extension and checkout extension. Currency
 * data is added once per distinct currency code, default rate rules only when some method has any,
 * and three UI extensions point at views under the definition's prefix.
 */
using System;
using System.Linq;
using BTCPayServer.Data;
using BTCPayServer.Hosting;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains.Payments;
using BTCPayServer.Plugins.Chains.Services;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Services;
using BTCPayServer.Services.Rates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BTCPayServer.Plugins.Chains
{
    public static class ChainPluginServiceCollectionExtensions
    {
        public static ChainPluginContext<TPlugin> AddChainPaymentPlugin<TPlugin>(this IServiceCollection services, ChainPluginDefinition definition) where TPlugin : class
        {
            var context = new ChainPluginContext<TPlugin>(definition);
            services.AddSingleton(context);
            services.TryAddSingleton<ChainStateStore>();
            services.TryAddSingleton<AddressAllocator>();
            services.TryAddSingleton<PaymentRecorder>();
            services.AddSingleton<ChainActivationService<TPlugin>>();
            services.AddSingleton<ChainRpcProvider<TPlugin>>();
            services.AddHostedService<ChainConfigurationBootstrapper<TPlugin>>();
            services.AddHostedService<ChainSummaryUpdater<TPlugin>>();
            services.AddHostedService<ChainListener<TPlugin>>();
            services.AddSingleton<ISyncSummaryProvider, ChainSyncSummaryProvider<TPlugin>>();

            var pegs = new Dictionary<string, PaymentMethodDefinition>(StringComparer.Ordinal);
            var rateRules = new List<string>();
            // Both loops share one body, and a foreach variable is fresh on every pass, so each
            // factory lambda below captures its own chain and method.
            foreach (var chain in definition.Chains)
            foreach (var method in chain.PaymentMethods)
            {
                var paymentMethodId = chain.PaymentMethodId(method);
                // A currency on several chains is registered once, with the first one's rules.
                if (pegs.TryAdd(method.Currency, method))
                    rateRules.AddRange(method.RateRules);
                // NEAR chains get a link provider that is also given the payment method id; every
                // other chain gets one built from the explorer link alone.
                services.AddTransactionLinkProvider(paymentMethodId,
                    chain.IsNear
                        ? new NearTransactionLinkProvider(chain.BlockExplorerLink, paymentMethodId)
                        : new ChainTransactionLinkProvider(chain.BlockExplorerLink));
                services.AddDefaultPrettyName(paymentMethodId, method.DisplayName);
                // ActivatorUtilities fills the handler's remaining constructor parameters from the
                // container and passes chain and method explicitly; the handler is built when the
                // container first resolves it.
                services.AddSingleton<IPaymentMethodHandler>((provider) => ActivatorUtilities.CreateInstance<ChainPaymentMethodHandler<TPlugin>>(provider, chain, method));
                services.AddSingleton(typeof(IPaymentLinkExtension), new ChainPaymentLinkExtension(paymentMethodId, chain, method, definition.PayPage));
                services.AddSingleton<ICheckoutModelExtension>((provider) => ActivatorUtilities.CreateInstance<ChainCheckoutModelExtension>(provider, paymentMethodId, chain.CryptoImagePath, method.Currency));
            }
            foreach (var peg in pegs.Values)
                services.AddCurrencyData(new CurrencyData
                {
                    Code = peg.Currency, Name = peg.CurrencyName, Symbol = peg.Currency, Divisibility = peg.Divisibility, Crypto = true
                });
            // With no rules at all, no DefaultRules is registered rather than an empty one.
            if (rateRules.Count > 0)
                services.AddSingleton(new DefaultRules(rateRules.ToArray()));

            var view = definition.ViewPrefix;
            services.AddUIExtension("store-wallets-nav", $"{view}/StoreNav");
            services.AddUIExtension("server-nav", $"{view}/ServerNav");
            services.AddUIExtension("store-invoices-payments", $"{view}/PaymentDetails");
            return context;
        }
    }
}
