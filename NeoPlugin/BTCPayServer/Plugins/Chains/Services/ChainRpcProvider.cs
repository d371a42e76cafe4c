/*
 * Keeps one chain client per configured chain and rebuilds the whole set whenever a
 * settings-changed event for this plugin arrives. Callers reach a node through
 * GetVerifiedClientAsync, which re-checks the node's network once the last confirmation is older
 * than VerifyNetworkEvery. Token contract answers and the time each payment started waiting for
 * decimals are cached in memory. UpdateSummary combines the verified client, the node's tip and
 * the stored listener position into a summary, and publishes an event when availability changes.
 * ChainStateStore reads and upserts that position as JSON in the Settings table.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using BTCPayServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;
using NeoPaymentWatcher.Chains.Evm;
using NeoPaymentWatcher.Neo;
using Newtonsoft.Json;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Keeps one chain client per configured chain, warm, and the answers the storefront
/// needs without waiting for a watcher cycle: is the node's network the one the chain
/// is configured to (asked again once the last answer is older than a set time), is a token contract
/// deployed to the chain the payments belong to (asked at most once per chain and
/// token), and where does the listener stand against the node's newest block.
/// </summary>
public sealed class ChainRpcProvider<TPlugin> where TPlugin : class
{
    /// <summary>
    /// Keyed by chain and token hash. Known answers stay for the process lifetime, while Unknown
    /// answers are asked again after RetryUnknownAfter.
    /// </summary>
    readonly ConcurrentDictionary<(string Chain, string TokenHash), (TokenCheck Answer, DateTimeOffset At)> tokenChecks = new();
    /// <summary>
    /// Records the first time each transfer, identified by chain, transaction and notify index, was
    /// found without confirmed decimals. GiveUpAfter is measured from this time.
    /// </summary>
    readonly ConcurrentDictionary<(string Chain, string TxId, int NotifyIndex), DateTimeOffset> waitingPayments = new();
    /// <summary>
    /// Holds the client instance that passed verification and when it passed. Entries are matched
    /// by reference, so a client replaced by LoadClients counts as unverified.
    /// </summary>
    readonly ConcurrentDictionary<string, (IChainClient Client, DateTimeOffset At)> verified = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, long> newestBlocks = new(StringComparer.Ordinal);
    readonly ChainPluginContext<TPlugin> context;
    readonly EventAggregator events;
    readonly ChainStateStore states;
    readonly ILoggerFactory loggers;
    /// <summary>
    /// Replaced as a whole rather than mutated, so readers see either the old set or the new one
    /// without taking a lock.
    /// </summary>
    ImmutableDictionary<string, IChainClient> clients = ImmutableDictionary<string, IChainClient>.Empty;

    public ConcurrentDictionary<string, ChainRpcSummary> Summaries { get; } = new();
    /// <summary>How long a confirmed node identity and genesis stay trusted.</summary>
    internal TimeSpan VerifyNetworkEvery { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>How long a cached unknown answer stands before the node is asked again.</summary>
    internal TimeSpan RetryUnknownAfter { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>How long a payment in a block whose contract answer cannot be read waits before its block is given up on.</summary>
    internal TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromMinutes(3);

    public ChainRpcProvider(
        ChainPluginContext<TPlugin> context, EventAggregator events, ChainStateStore states, ILoggerFactory loggers)
    {
        this.context = context;
        this.events = events;
        this.states = states;
        this.loggers = loggers;
        // Events from other plugins are ignored. The subscription is made before the first load so
        // a change arriving during construction still triggers a reload.
        events.Subscribe<ChainSettingsChanged>(e =>
        {
            if (e.PluginId == context.PluginId) LoadClients();
        });
        LoadClients();
    }

    /// <summary>
    /// The immutable dictionary indexer throws KeyNotFoundException for a chain id that is not
    /// configured.
    /// </summary>
    public IChainClient GetClient(string chainId)
        => clients[chainId];

    public async Task<IChainClient> GetVerifiedClientAsync(string chainId, CancellationToken cancellationToken)
    {
        var client = GetClient(chainId);
        // With the default of one minute, a client verified 40 seconds ago is returned at once,
        // while one verified 70 seconds ago is asked again.
        if (verified.TryGetValue(chainId, out var tested) && tested.Client == client &&
            DateTimeOffset.UtcNow - tested.At < VerifyNetworkEvery)
            return client;

        try
        {
            await client.VerifyNetworkAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A node that failed to verify verifies again on the next call, not minutes later.
            verified.TryRemove(chainId, out _);
            throw new ChainNodeUnverifiedException(ex.Message, ex);
        }

        // The timestamp is written only after verification succeeds, so the window starts from the
        // last successful check.
        verified[chainId] = (client, DateTimeOffset.UtcNow);
        return client;
    }

    /// <summary>
    /// Asks the node's identity and genesis again at its next call instead of trusting an
    /// answer it might never have given: after the node was changed, or after its data
    /// was destroyed without the node's address changing.
    /// </summary>
    public void AskNodeAgain(string chainId)
        => verified.TryRemove(chainId, out _);

    /// <summary>
    /// Moves the chain's client to another of its configured nodes, or reports there is none.
    /// </summary>
    public bool UseAnotherNode(string chainId)
    {
        if (!GetClient(chainId).UseAnotherNode())
            return false;
        // Another node is about to answer: its network is verified again.
        verified.TryRemove(chainId, out _);
        return true;
    }

    /// <summary>
    /// Remembers the newest block one chain's node has been seen to report.
    /// </summary>
    public void NoteNewestBlock(string chainId, long newestBlock)
    {
        newestBlocks[chainId] = newestBlock;
    }

    /// <summary>The newest block one chain's node has been seen to report, if it has been asked.</summary>
    public long? NewestBlockSeen(string chainId)
        => newestBlocks.TryGetValue(chainId, out var newest) ? newest : null;

    /// <summary>
    /// Returns false until UpdateSummary has written a summary for the chain.
    /// </summary>
    public bool IsAvailable(string chainId)
        => Summaries.TryGetValue(chainId, out var summary) && summary.Available;

    /// <summary>
    /// Answers whether the chain confirms a method's token contract, asking
    /// the chain's node once per answer and answering from memory after.
    /// </summary>
    public async Task<TokenCheck> CheckTokenAsync(ChainDefinition chain, PaymentMethodDefinition method, CancellationToken cancellationToken)
    {
        // An unconfigured method never reaches the node.
        if (!method.Configured)
            return TokenCheck.Fine;

        var key = (chain.Id, method.TokenHash);
        // With the default of 30 seconds, an Unknown cached 20 seconds ago is returned, while one
        // cached 31 seconds ago is asked again.
        if (tokenChecks.TryGetValue(key, out var cached) &&
            (cached.Answer.State != TokenCheckState.Unknown || DateTimeOffset.UtcNow - cached.At < RetryUnknownAfter))
            return cached.Answer;

        var answer = await TokenChecks.CheckAsync(GetClient(chain.Id), chain, method, cancellationToken);
        // No lock is held here, so two simultaneous callers can both ask the node; the later write
        // stands.
        tokenChecks[key] = (answer, DateTimeOffset.UtcNow);
        // The warning is logged only when the node is actually asked, never when the answer comes
        // from the cache.
        if (!answer.Verified)
            loggers.CreateLogger<ChainRpcProvider<TPlugin>>().LogWarning("{Chain}: {Problem}", chain.Id, answer.Problem);
        return answer;
    }

    /// <summary>
    /// The same answer, given up on when the node does not answer within the deadline:
    /// the method is then reported as unknown with the reason.
    /// </summary>
    public async Task<TokenCheck> CheckTokenAsync(ChainDefinition chain, PaymentMethodDefinition method, TimeSpan deadline)
    {
        using var limit = new CancellationTokenSource(deadline);
        try
        {
            // When the deadline cancels the call, the inner method throws before caching, so the
            // next call asks the node again.
            return await CheckTokenAsync(chain, method, limit.Token);
        }
        catch (OperationCanceledException)
        {
            return TokenCheck.Unknown(
                $"{method.DisplayName} is off until {chain.DisplayName} confirms the decimals of the contract {method.TokenHash}: the node did not answer within {deadline.TotalSeconds:0} seconds.");
        }
    }

    /// <summary>
    /// What the recorded amount of a payment is to be written with: the decimals the contract
    /// confirms. While the node does not answer, the block is read again; once it has not
    /// answered for long enough, null, and the payment is logged as not recorded.
    /// </summary>
    public async Task<int?> DecimalsForRecordingAsync(
        ChainDefinition chain, PaymentMethodDefinition method, TokenTransfer transfer, CancellationToken cancellationToken)
    {
        // Unconfigured methods record with the method's own decimals, without a node check.
        if (!method.Configured)
            return method.Decimals;

        // Including the notify index lets two transfers in one transaction wait independently.
        var waiting = (chain.Id, transfer.TxId, transfer.NotifyIndex);
        var answer = await CheckTokenAsync(chain, method, cancellationToken);
        if (answer.ChainDecimals is { } confirmedDecimals)
        {
            // Clearing the entry on success means any later wait for the same transfer starts a
            // fresh timer.
            waitingPayments.TryRemove(waiting, out _);
            return confirmedDecimals;
        }

        // GetOrAdd keeps the first time seen. With the default of three minutes, a call two
        // minutes after first sight throws again, and a call at three minutes or later gives up.
        var waitingSince = waitingPayments.GetOrAdd(waiting, DateTimeOffset.UtcNow);
        // Throwing, rather than returning, means that while within GiveUpAfter this method never
        // yields a value without confirmed decimals.
        if (DateTimeOffset.UtcNow - waitingSince < GiveUpAfter)
            throw new InvalidOperationException(
                $"{answer.Problem} A payment in it waits in block {transfer.BlockIndex}, transaction {transfer.TxId}; the block is read again.");

        // The entry is removed before logging, so if the same transfer is seen again it waits anew
        // instead of being dropped at once.
        waitingPayments.TryRemove(waiting, out _);
        loggers.CreateLogger<ChainRpcProvider<TPlugin>>().LogError(
            "{Chain}: {Problem} The payment of {Units} base units in transaction {Tx} (block {Block}) to {Address} is NOT recorded: settle its invoice by hand.",
            chain.Id, answer.Problem, transfer.Amount, transfer.TxId, transfer.BlockIndex, transfer.To);
        // Null tells the caller the transfer has no decimals to record it with.
        return null;
    }

    void LoadClients()
    {
        // The lock only serialises concurrent reloads. Each reload creates new client instances,
        // which invalidates every entry in verified by reference.
        lock (this)
            clients = context.Chains.ToImmutableDictionary(
                c => c.Id, Create, StringComparer.Ordinal);
    }

    IChainClient Create(ChainDefinition chain)
    {
        // An "evm" chain with a native transfer log configured gets the log-based client. Any kind
        // not listed, including null, gets the Neo client.
        return chain.Kind switch
        {
            "evm" => chain.NativeTransferLog is null
                ? new EvmChainClient(chain.ToChainProfile(), loggers.CreateLogger<EvmChainClient>())
                : new Chains.Evm.EvmLogChainClient(chain.ToChainProfile(), loggers.CreateLogger<Chains.Evm.EvmLogChainClient>()),
            "near" => new Chains.Near.NearChainClient(chain.ToChainProfile(), loggers.CreateLogger<Chains.Near.NearChainClient>()),
            "solana" => new Chains.Solana.SolanaChainClient(chain.ToChainProfile(), loggers.CreateLogger<Chains.Solana.SolanaChainClient>()),
            _ => new NeoChainClient(chain.ToChainProfile(), loggers.CreateLogger<NeoChainClient>())
        };
    }

    public async Task UpdateSummary(string chainId, CancellationToken cancellationToken)
    {
        // An unknown chain id leaves Summaries untouched and publishes nothing.
        if (!context.TryGetChain(chainId, out var chain))
            return;

        var summary = new ChainRpcSummary
        {
            ChainId = chain.Id,
            DisplayName = chain.DisplayName,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        try
        {
            // A verification failure lands in the catch below, which marks the node unavailable
            // with the failure's message.
            var client = await GetVerifiedClientAsync(chainId, cancellationToken);
            long tip = await client.GetTipAsync(cancellationToken);
            NoteNewestBlock(chainId, tip);
            // Returns null when the listener has never saved a position for this chain.
            var state = await states.Get(ChainStateStore.ListenerStateKey(chain));
            summary.LatestBlockOnNode = tip;
            summary.LatestBlockScanned = state?.LastBlockIndex;
            summary.RpcAvailable = true;
            // Without a stored position the chain is never reported as synced.
            summary.Synced = state != null && ChainPosition.InStep(state.LastBlockIndex, tip, chain.SyncTolerance);
            // Ahead of the node is never a green synced: the listener stands past the tip
            // it is compared with - behind its own chain, or written while a node of
            // another network was set - and the summary says so, every time it looks.
            if (state != null && ChainPosition.IsAhead(state.LastBlockIndex, tip, chain.SyncTolerance))
                summary.Error = AheadMessage(state.LastBlockIndex, tip);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Leaves LatestBlockOnNode and LatestBlockScanned unset.
            summary.RpcAvailable = false;
            summary.Error = ex.Message;
        }

        // An event is raised for a chain's first summary and whenever Available differs from the
        // previous summary's. Updates that change only block numbers are stored silently.
        var wentUpOrDown = !Summaries.TryGetValue(chainId, out var previous) || previous.Available != summary.Available;
        Summaries[chainId] = summary;
        if (wentUpOrDown)
            events.Publish(new ChainNodeStateChanged { PluginId = context.PluginId, ChainId = chainId, Summary = summary });
    }

    /// <summary>
    /// Also exposed as a static member, so the same wording can be produced outside UpdateSummary.
    /// </summary>
    internal static string AheadMessage(long position, long tip)
        => $"The listener stands at block {position}, past the node's newest block, {tip}. Nothing is read until the node gets there: it is behind its chain, or the position was written while a node of another network was set.";
}

/// <summary>
/// Serialised with Newtonsoft.Json into the Settings table under ListenerStateKey.
/// </summary>
public sealed class ListenerState
{
    public long LastBlockIndex { get; set; }
    public long? LastBlockTime { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class ChainStateStore
{
    readonly ApplicationDbContextFactory factory;

    public ChainStateStore(ApplicationDbContextFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// A chain with id X is stored under "Chains.X.Listener".
    /// </summary>
    public static string ListenerStateKey(ChainDefinition chain)
        => $"Chains.{chain.Id}.Listener";

    public async Task<ListenerState?> Get(string key)
    {
        await using var context = factory.CreateContext();
        // The query is read-only, so nothing is tracked. SingleOrDefaultAsync returns null when no
        // row exists and throws if the key matches more than one row.
        var setting = await context.Settings.AsNoTracking().SingleOrDefaultAsync(s => s.Id == key);
        return setting is null ? null : JsonConvert.DeserializeObject<ListenerState>(setting.Value);
    }

    public async Task Save(string key, ListenerState state)
    {
        await using var context = factory.CreateContext();
        var value = JsonConvert.SerializeObject(state);
        // Upserts on Id using PostgreSQL's ON CONFLICT and a jsonb cast. Interpolated values are
        // sent as parameters, and the later of two concurrent saves stands.
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO "Settings" ("Id", "Value") VALUES ({key}, CAST({value} AS jsonb))
            ON CONFLICT ("Id") DO UPDATE SET "Value" = EXCLUDED."Value"
            """);
    }
}

/// <summary>
/// Published to make ChainRpcProvider rebuild its clients for the matching plugin.
/// </summary>
public sealed class ChainSettingsChanged
{
    public required string PluginId { get; init; }
}

/// <summary>Raised for the extension's dashboard when the node of a chain goes down or comes back.</summary>
public sealed class ChainNodeStateChanged
{
    public required string PluginId { get; init; }
    public required string ChainId { get; init; }
    public required ChainRpcSummary Summary { get; init; }
}
