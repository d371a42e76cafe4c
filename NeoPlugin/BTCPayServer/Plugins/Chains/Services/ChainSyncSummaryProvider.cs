/*
 * Feeds the RPC provider's per-chain summaries to the server's sync-status display. GetStatuses
 * wraps each summary and uses its display name as the payment method id.
 */
using System.Collections.Generic;
using System.Linq;
using BTCPayServer.Abstractions.Contracts;

namespace BTCPayServer.Plugins.Chains.Services;

public sealed class ChainSyncSummaryProvider<TPlugin> : ISyncSummaryProvider where TPlugin : class
{
    readonly ChainRpcProvider<TPlugin> rpc;
    readonly ChainPluginContext<TPlugin> context;

    public ChainSyncSummaryProvider(ChainRpcProvider<TPlugin> rpc, ChainPluginContext<TPlugin> context)
    {
        this.rpc = rpc;
        this.context = context;
    }

    public string Partial => context.Definition.ViewPrefix + "/SyncSummary";

    /// <summary>
    /// All over an empty collection is true, so when there are no summaries every node counts as
    /// available.
    /// </summary>
    public bool AllAvailable() => rpc.Summaries.All(pair => pair.Value.Available);

    public IEnumerable<ISyncStatus> GetStatuses() =>
        rpc.Summaries.Select(pair => new ChainSyncStatus
        {
            PaymentMethodId = pair.Value.DisplayName,
            Summary = pair.Value
        });
}
