/*
 * Registers the Neo chains as a chain payment plugin at startup, reading the NBXplorer network
 * type and configuration from the bootstrap services.
 */
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Plugins.Chains;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NBitcoin;
using NBXplorer;

namespace BTCPayServer.Plugins.Neo;

public class NeoPlugin : BaseBTCPayServerPlugin
{
    public const string PluginNavKey = "NeoPlugin";

    /// <summary>
    /// The plugin loads only on a BTCPayServer host at version 2.4.7 or later.
    /// </summary>
    public override IBTCPayServerPlugin.PluginDependency[] Dependencies { get; } =
    [
        new()
        {
            Identifier = nameof(BTCPayServer),
            Condition = ">=2.4.7"
        }
    ];

    public override void Execute(IServiceCollection services)
    {
        // The cast throws InvalidCastException unless the host passes a PluginServiceCollection.
        var bootstrap = ((PluginServiceCollection)services).BootstrapServices;
        // Service resolution requires the NBXplorer network provider. The network type decides
        // whether both chains get mainnet or testnet values.
        services.AddChainPaymentPlugin<NeoPlugin>(NeoChains.Definition(
            bootstrap.GetRequiredService<NBXplorerNetworkProvider>().NetworkType,
            bootstrap.GetRequiredService<IConfiguration>()));
        base.Execute(services);
    }
}
