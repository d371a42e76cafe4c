/*
 * Keeps each chain's node summary current by running one background polling loop per chain until
 * shutdown. StartAsync returns at once after launching the loops. All loops share a token that is
 * linked to the start token and cancelled by StopAsync. Each cycle first asks
 * ChainActivationService whether any store uses the chain, and only then has the RPC provider
 * refresh that chain's summary.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BTCPayServer.Plugins.Chains.Services;

public sealed class ChainSummaryUpdater<TPlugin> : IHostedService where TPlugin : class
{
    readonly ChainRpcProvider<TPlugin> rpc;
    readonly ChainPluginContext<TPlugin> context;
    readonly ChainActivationService<TPlugin> activation;
    readonly ILogger<ChainSummaryUpdater<TPlugin>> logger;
    /// <summary>
    /// Created in StartAsync and null until then, which is why StopAsync checks it for null.
    /// </summary>
    CancellationTokenSource cts;

    public ChainSummaryUpdater(ChainRpcProvider<TPlugin> rpc,
        ChainPluginContext<TPlugin> context,
        ChainActivationService<TPlugin> activation,
        ILogger<ChainSummaryUpdater<TPlugin>> logger)
    {
        this.rpc = rpc;
        this.context = context;
        this.activation = activation;
        this.logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Because the token is linked, cancelling the start token also ends the loops.
        cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        foreach (var chain in context.Chains)
            _ = Loop(chain.Id, cts.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cts?.Cancel();
        return Task.CompletedTask;
    }

    async Task Loop(string chainId, CancellationToken token)
    {
        // Whatever escapes once cancellation is requested is swallowed here, including the
        // cancellation thrown by a pending delay, so each loop ends quietly at shutdown.
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Attempted only once at least one store activates the
                    // chain. The check runs each cycle, so a chain activates
                    // without a restart.
                    if (!await activation.IsActivatedAsync(chainId, token))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), token);
                        continue;
                    }
                    await rpc.UpdateSummary(chainId, token);
                    // A reachable node is polled every 60 seconds and an unreachable one every 20,
                    // so a recovering node is noticed sooner.
                    var period = rpc.IsAvailable(chainId)
                        ? TimeSpan.FromSeconds(60)
                        : TimeSpan.FromSeconds(20);
                    await Task.Delay(period, token);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // Any other failure is logged and retried after 10 seconds. The catch filter
                    // lets exceptions raised after cancellation pass through to the outer handler.
                    logger.LogError(ex, "{Chain}: summary update failed", chainId);
                    await Task.Delay(TimeSpan.FromSeconds(10), token);
                }
            }
        }
        catch when (token.IsCancellationRequested)
        {
        }
    }
}
