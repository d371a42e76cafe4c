/*
 * Answers whether any store has switched a chain on, using a set that is built by scanning stores
 * and reused until it expires or is invalidated. GetActive returns the cached set while it is
 * fresh and otherwise calls Load. A version counter, read and written under a lock, keeps a scan
 * that overlaps an invalidation out of the cache. Load walks the non-archived stores and, as a
 * side effect, marks and saves store configurations that activate a chain but are not yet flagged
 * Activated. Callers always receive a copy of the set, never the cached instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Data;
using BTCPayServer.Events;
using BTCPayServer.Plugins.Chains.Payments;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Stores;

namespace BTCPayServer.Plugins.Chains.Services;

// Caches the set of chains that at least one store activates. The cache is
// dropped when this plugin's settings change or any store event is raised,
// and otherwise lasts 30 seconds.
public sealed class ChainActivationService<TPlugin> : IDisposable where TPlugin : class
{
    static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    readonly StoreRepository stores;
    readonly PaymentMethodHandlerDictionary handlers;
    readonly ChainPluginContext<TPlugin> context;
    readonly IEventAggregatorSubscription[] subscriptions;
    readonly object gate = new();
    HashSet<string> active;
    DateTimeOffset expiresAt;
    /// <summary>
    /// Incremented by each Invalidate. A scan records it before loading and caches its result only
    /// if it is unchanged afterwards.
    /// </summary>
    long version;

    public ChainActivationService(StoreRepository stores, PaymentMethodHandlerDictionary handlers,
        ChainPluginContext<TPlugin> context, EventAggregator events)
    {
        this.stores = stores;
        this.handlers = handlers;
        this.context = context;
        subscriptions = new[]
        {
            events.Subscribe<ChainSettingsChanged>(e =>
            {
                // Only this plugin's settings concern it.
                if (e.PluginId == this.context.PluginId)
                {
                    Invalidate();
                }
            }),
            events.SubscribeAny<StoreEvent>(_ => Invalidate())
        };
    }

    // Whether at least one store activates the chain.
    public async Task<bool> IsActivatedAsync(string chainId, CancellationToken cancellationToken)
        => (await GetActive(cancellationToken)).Contains(chainId);

    public void Invalidate()
    {
        lock (gate)
        {
            version++;
            active = null;
            // Clearing the set and setting the expiry to MinValue together make the next GetActive
            // reload, whatever the clock says.
            expiresAt = DateTimeOffset.MinValue;
        }
    }

    public void Dispose()
    {
        foreach (var subscription in subscriptions)
            subscription.Dispose();
    }

    async Task<HashSet<string>> GetActive(CancellationToken cancellationToken)
    {
        long seen;
        lock (gate)
        {
            if (active is not null && expiresAt > DateTimeOffset.UtcNow)
                return new HashSet<string>(active);
            // The lock is released before Load runs, so concurrent callers that miss the cache may
            // each run their own scan.
            seen = version;
        }
        var result = await Load(cancellationToken);
        lock (gate)
        {
            // An invalidation raised while this walk ran means its inputs are
            // gone; the next caller walks again.
            if (seen != version)
                return result;
            active = result;
            expiresAt = DateTimeOffset.UtcNow.Add(CacheDuration);
            return new HashSet<string>(active);
        }
    }

    async Task<HashSet<string>> Load(CancellationToken cancellationToken)
    {
        // Pairs each chain id with its store payment method id, so the store loop can skip chains
        // that are already found.
        var pairs = context.PaymentMethods.Select(pair => (pair.Chain.Id, pair.Chain.PaymentMethodId(pair.Method))).ToArray();
        var totalChains = context.Chains.Count;
        var activated = new HashSet<string>(StringComparer.Ordinal);
        var allStores = await stores.GetStores();
        foreach (var store in allStores.Where(store => !store.Archived))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var excluded = store.GetStoreBlob().GetExcludedPaymentMethods();
            var changed = false;
            foreach (var (chainId, storeMethod) in pairs)
            {
                // Chains already found are skipped, and methods with no registered handler are
                // ignored.
                if (activated.Contains(chainId) || !handlers.TryGetValue(storeMethod, out var handler))
                    continue;
                var configuration = store.GetPaymentMethodConfig<ChainPaymentMethodConfig>(storeMethod, handlers, false);
                // ActivatesChain is told whether the store's exclusion filter matches this method.
                if (configuration is null || !configuration.ActivatesChain(excluded.Match(storeMethod)))
                    continue;
                activated.Add(chainId);
                // The Activated flag is written only the first time, and the store is saved once
                // after its inner loop and only if something changed.
                if (!configuration.Activated)
                {
                    configuration.MarkActivated();
                    store.SetPaymentMethodConfig(handler, configuration);
                    changed = true;
                }
            }
            if (changed)
                await stores.UpdateStore(store);
            // The walk stops early once every chain is found; with 3 chains it ends at the first
            // store where the count reaches 3.
            if (activated.Count == totalChains)
                break;
        }
        return activated;
    }
}
