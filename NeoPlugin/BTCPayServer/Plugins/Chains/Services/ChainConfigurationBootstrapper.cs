/*
 * Start-up step that overlays stored server settings on each defined chain and writes the result
 * back through context.Replace. Chains are handled one at a time, each awaiting its settings read
 * before the next. A single ChainSettingsChanged event carrying this plugin's id follows the loop,
 * and ChainActivationService clears its cached set when it receives that event.
 */
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BTCPayServer.Plugins.Chains.Services;

// At start, logs each chain's configuration problems, takes the server
// settings into each chain's context copy, then announces the change.
public sealed class ChainConfigurationBootstrapper<TPlugin> : IHostedService where TPlugin : class
{
    readonly ISettingsRepository settings;
    readonly ChainPluginContext<TPlugin> context;
    readonly EventAggregator events;
    readonly ILogger<ChainConfigurationBootstrapper<TPlugin>> logger;

    public ChainConfigurationBootstrapper(
        ISettingsRepository settings,
        ChainPluginContext<TPlugin> context,
        EventAggregator events,
        ILogger<ChainConfigurationBootstrapper<TPlugin>> logger)
    {
        this.settings = settings;
        this.context = context;
        this.events = events;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var chain in context.Definition.Chains)
        {
            // Problems are only logged: a chain that has them is still overlaid and replaced.
            foreach (var problem in chain.ConfigurationProblems)
                logger.LogError("{Chain}: {Problem}", chain.Id, problem);
            context.Replace(await ChainDefaults.OverrideWithServerSettingsAsync(chain, settings));
        }
        events.Publish(new ChainSettingsChanged
        {
            PluginId = context.PluginId
        });
    }

    /// <summary>
    /// Start-up leaves nothing running, so there is nothing to stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
