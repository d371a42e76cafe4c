/*
 * Runs one background loop per configured chain; StartAsync starts all the loops together and
 * StopAsync cancels them together. Each turn checks that the chain still exists and is activated
 * or already has a checkpoint. It then runs Scan under a PostgreSQL advisory lock for that chain.
 * Scan gets a verified client, watches the node's newest block for stalls, holds or resets a
 * checkpoint that stands past the node, reads final blocks for transfers to addresses with open
 * claims, hands each transfer to the payment recorder and saves the checkpoint. The Turn that Scan
 * returns sets the loop's wait, and each kind of exception sets its own wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Reads the chains for payments. Each chain is followed from its own checkpoint, either a range at
/// a time for clients that can scan ranges or up to <see cref="BlocksPerTurn"/> blocks a turn, and
/// the watched addresses are looked for in every scanned block.
///
/// Nothing is read on a chain until it has been activated or already has a checkpoint. The
/// checkpoint is started at the chain's final block at the first turn after activation.
/// </summary>
public sealed class ChainListener<TPlugin> : IHostedService where TPlugin : class
{
    /// <summary>
    /// How long a node may show the same newest block before it is taken to be standing still.
    /// </summary>
    internal static readonly TimeSpan StandsStillAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a warning about a standing or lagging node is held back before it is repeated.
    /// </summary>
    private static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(10);

    private ChainPluginContext<TPlugin> _context;
    private ChainRpcProvider<TPlugin> _rpc;
    private ChainStateStore _states;
    private ChainActivationService<TPlugin> _activation;
    private AddressAllocator _allocator;
    private PaymentRecorder _recorder;
    private ApplicationDbContextFactory _dbContextFactory;
    private ILogger<ChainListener<TPlugin>> _logger;
    /// <summary>
    /// Linked to the token passed to StartAsync, so either the host or StopAsync can end the loops;
    /// it stays null until StartAsync runs, which is why StopAsync checks for it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Combines every chain's loop into one task so that StopAsync can await them all.
    /// </summary>
    private Task _workers = Task.CompletedTask;

    public ChainListener(
        ChainPluginContext<TPlugin> context,
        ChainRpcProvider<TPlugin> rpc,
        ChainStateStore states,
        ChainActivationService<TPlugin> activation,
        AddressAllocator allocator,
        PaymentRecorder recorder,
        ApplicationDbContextFactory factory,
        ILogger<ChainListener<TPlugin>> logger)
    {
        _context = context;
        _rpc = rpc;
        _states = states;
        _activation = activation;
        _allocator = allocator;
        _recorder = recorder;
        _dbContextFactory = factory;
        _logger = logger;
    }

    /// <summary>
    /// The most blocks read one at a time in a single turn.
    /// </summary>
    internal const int BlocksPerTurn = 50;

    /// <summary>
    /// Backoff while the node throttles: it starts at 5 s and doubles after each throttled turn up
    /// to 60 s (5000, 10000, 20000, 40000, 60000). It is also the wait after any other failure.
    /// </summary>
    private const int InitialBackoffMs = 5000;
    private const int MaximumBackoffMs = 60000;

    /// <summary>
    /// How long to wait before the next turn when the node could not be verified or is behind its chain.
    /// </summary>
    private const int UnreadableNodeRetryMs = 15000;

    /// <summary>
    /// Added to a warning only when UseAnotherNode reports that another node was taken; the leading
    /// space separates it from the sentence before.
    /// </summary>
    private const string AnotherNodeIsAsked = " The chain's next node is tried.";

    /// <summary>
    /// How a turn turned out, for the loop that sets the next one: a turn that still left blocks
    /// behind is followed at once, the rest wait for the poll interval, and <see cref="WaitMs"/>
    /// sets a lower bound for the wait.
    /// </summary>
    private readonly record struct Turn(bool Advanced, bool AtTip, int WaitMs = 0);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One Loop per chain id, all started at once and not awaited, so host startup is not held
        // up by scanning.
        _workers = Task.WhenAll(_context.Chains.Select(chain => Loop(chain.Id, _cts.Token)));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is not null)
        {
            await _cts.CancelAsync();
            try
            {
                // Waits for the loops to end, but gives up when the host's stop token fires; any
                // exception from the loops is swallowed so that shutdown goes on.
                await _workers.WaitAsync(cancellationToken);
            }
            catch
            {
                // cancelled
            }
        }
    }

    /// <summary>
    /// Runs turns for one chain until cancelled or until the chain disappears from the context. The
    /// backoff and NodeWatch live only in this method, so they start fresh whenever the service
    /// starts.
    /// </summary>
    private async Task Loop(string chainId, CancellationToken token)
    {
        var backoff = InitialBackoffMs;
        var watch = new NodeWatch();
        while (!token.IsCancellationRequested)
        {
            // Default wait of 1 s. It becomes 30 s for a chain that is not yet readable, or is
            // replaced by a wait derived from the Turn or from the exception caught.
            var delay = 1000;
            try
            {
                // A chain missing from the context ends this loop for good rather than being
                // retried.
                if (!_context.TryGetChain(chainId, out var chain))
                    break;

                var key = ChainStateStore.ListenerStateKey(chain);
                // A stored checkpoint keeps the chain being read even when IsActivatedAsync
                // returns false.
                if (!await _activation.IsActivatedAsync(chainId, token) && await _states.Get(key) is null)
                {
                    // Not activated yet and no checkpoint: nothing is read.
                    delay = 30000;
                }
                else
                {
                    // Scanned under a per-chain database lock, so that two server instances sharing
                    // the database do not scan the same blocks and move the same checkpoint at once.
                    var turn = new Turn(false, false);
                    await WithChainLock(chainId, async () => turn = await Scan(chain, key, watch, token), token);

                    var scanner = _rpc.GetClient(chainId) as IRangeScanner;
                    // Only range-scanning clients give a poll interval; for any other client it
                    // counts as 0.
                    var interval = (int)(scanner?.PollInterval.TotalMilliseconds ?? 0);
                    // Example with a 3000 ms interval: a turn that advanced but left blocks behind
                    // gives 0, so the next turn starts at once; one that advanced to the tip gives
                    // 3000; one that did not advance gives max(1000, 3000) = 3000. Without a range
                    // scanner, a turn that advanced to the tip gives 0.
                    delay = turn.Advanced && !turn.AtTip
                        ? 0
                        : Math.Max(turn.Advanced ? 0 : delay, interval);
                    // WaitMs is a floor on the wait, for example 15000 when the node is taken to
                    // be behind.
                    delay = Math.Max(delay, turn.WaitMs);
                }

                // Any turn that completes without an exception, even one with nothing to read,
                // resets the throttling backoff.
                backoff = InitialBackoffMs;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (IsRateLimit(ex))
            {
                // The node is throttling: wait, doubling the wait up to a maximum, and read the
                // same blocks again afterwards.
                delay = backoff;
                // The current backoff is used for this wait before it is doubled, so the first
                // throttled turn waits 5 s and the next waits 10 s.
                backoff = Math.Min(backoff * 2, MaximumBackoffMs);
                _logger.LogWarning("{Chain}: node is throttling; retrying in {Delay} ms", chainId, delay);
            }
            catch (ChainNodeUnverifiedException ex)
            {
                // Nothing is read or written: the checkpoint stays where it was.
                delay = UnreadableNodeRetryMs;
                _logger.LogWarning("{Chain}: the node is not read and the checkpoint is kept: {Reason}", chainId, ex.Message);
            }
            catch (Exception ex)
            {
                delay = InitialBackoffMs;
                // Before the retry, the provider is told through AskNodeAgain; the checkpoint is
                // untouched because Scan saves only after a block or range has been recorded.
                _rpc.AskNodeAgain(chainId);
                _logger.LogError(ex, "{Chain}: scan interrupted; the checkpoint is kept and the block is retried", chainId);
            }

            try
            {
                // A zero delay skips Task.Delay, so the next turn starts straight away.
                if (delay > 0)
                    await Task.Delay(delay, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One pass over one chain: the node's newest block, a check that the node is still moving and
    /// that the checkpoint is not ahead of it, and the watched addresses read over the next blocks.
    /// When no address is watched, the checkpoint moves straight to the final block.
    /// </summary>
    private async Task<Turn> Scan(ChainDefinition chain, string key, NodeWatch watch, CancellationToken token)
    {
        // Any exception from fetching the verified client propagates to Loop before any state is
        // read or written.
        var client = await _rpc.GetVerifiedClientAsync(chain.Id, token);

        // Held as a long so that the ceiling and checkpoint arithmetic below is done on signed
        // 64-bit values.
        var height = (long)await client.GetTipAsync(token);
        _rpc.NoteNewestBlock(chain.Id, height);

        var now = DateTimeOffset.UtcNow;
        // StandsStill returns true only once the same tip has been seen for StandsStillAfter since
        // the last report, so a stalled node is acted on at most once per two minutes.
        if (watch.StandsStill(height, now))
        {
            // When UseAnotherNode returns false, there is no other node to switch to, and the
            // stalled node's blocks are still read in this turn.
            var onwards = _rpc.UseAnotherNode(chain.Id);
            if (watch.MaySayItStandsStill(now))
            {
                _logger.LogWarning(
                    "{Chain}: the node's newest block, {Tip}, has been the same for {Minutes:0} minutes. The node has stopped following its chain, unless the chain itself has stopped; payments made meanwhile are read once the blocks are there.{Next}",
                    chain.Id, height, watch.Still(now).TotalMinutes, onwards ? AnotherNodeIsAsked : "");
            }
            if (onwards)
                return new Turn(false, true);
        }

        // Only blocks at least FinalityBlocks below the tip are read; for example, tip 1000 with
        // FinalityBlocks 6 gives a ceiling of 994.
        var ceiling = height - chain.FinalityBlocks;
        var state = await _states.Get(key);
        if (state is null)
        {
            // A new checkpoint is set at ceiling - 1, so the first block read is the ceiling
            // itself (994 in the example above); older blocks are never read.
            state = new ListenerState { LastBlockIndex = ceiling - 1, UpdatedAt = DateTimeOffset.UtcNow };
            await _states.Save(key, state);
            _logger.LogInformation("{Chain}: starting at block {Block}", chain.Id, ceiling);
        }

        // Example: checkpoint 5000, tip 1000 and tolerance 10 give 4000 > 10, so the checkpoint
        // counts as ahead.
        if (ChainPosition.IsAhead(state.LastBlockIndex, height, chain.SyncTolerance))
        {
            // A checkpoint far past the node's newest block means either a node that is behind its
            // chain or a checkpoint written for another chain. The time of the node's newest block
            // tells the two apart.
            var time = await NewestBlockTime(client, height, token);
            // IsCurrent also returns false for a null time, so a node that cannot give its newest
            // block's time is treated as behind and the checkpoint is kept.
            if (!ChainPosition.IsCurrent(time, now))
            {
                var onwards = _rpc.UseAnotherNode(chain.Id);
                if (watch.MaySayItIsBehind(now))
                {
                    _logger.LogWarning(
                        "{Chain}: the checkpoint, block {Checkpoint}, stands far past the node's newest block, {Tip}, and that block is not shown to be of the last minutes: the node is taken to be behind its chain. Nothing is read until it gets there.{Next}",
                        chain.Id, state.LastBlockIndex, height, onwards ? AnotherNodeIsAsked : "");
                }
                return new Turn(false, true, UnreadableNodeRetryMs);
            }

            _logger.LogWarning(
                "{Chain}: the checkpoint, block {Checkpoint}, stands far past the newest block, {Tip}, of a node that is on the right network and up to date, so it was written for another chain: while a node of another network was set, or before this chain was started anew. Reading starts again at block {Start}. Whatever was paid while the checkpoint was wrong was not read: settle those invoices by hand.",
                chain.Id, state.LastBlockIndex, height, ceiling);
            // The node is up to date, so the checkpoint is replaced with a new one at ceiling - 1,
            // exactly as on first start.
            state = new ListenerState { LastBlockIndex = ceiling - 1, UpdatedAt = DateTimeOffset.UtcNow };
            await _states.Save(key, state);
        }

        // A checkpoint at or past the ceiling, including one ahead but within tolerance, leaves
        // nothing final to read.
        if (state.LastBlockIndex >= ceiling)
            return new Turn(false, true);

        // The addresses with open claims under every payment method of the chain, and the tokens
        // of the payment methods that have any.
        var watched = new HashSet<string>(StringComparer.Ordinal);
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        foreach (var method in chain.PaymentMethods)
        {
            // A method's token hash is collected only when that method has at least one open
            // claim, so the scan looks only for tokens that something is waiting on.
            var claims = await _allocator.OpenClaims(chain.PaymentMethodId(method));
            if (claims.Length > 0)
                tokens.Add(method.TokenHash);
            foreach (var claim in claims)
                watched.Add(claim.Key);
        }

        // With no address watched, the checkpoint jumps straight to the ceiling; the skipped
        // blocks are not read later.
        if (watched.Count == 0)
        {
            state.LastBlockIndex = ceiling;
            state.UpdatedAt = DateTimeOffset.UtcNow;
            await _states.Save(key, state);
            return new Turn(true, true);
        }

        if (client is IRangeScanner scanner)
        {
            // Example: checkpoint 900, MaxBlocksPerRange 500 and ceiling 994 give to = 994, so
            // blocks 901 to 994 are read in one request.
            var to = Math.Min(ceiling, state.LastBlockIndex + scanner.MaxBlocksPerRange);
            var range = await scanner.ScanRangeAsync(
                (uint)(state.LastBlockIndex + 1), (uint)to, watched, tokens, token);
            foreach (var transfer in range.Transfers)
            {
                await _recorder.RecordAsync(chain, transfer,
                    method => _rpc.DecimalsForRecordingAsync(chain, method, transfer, token));
            }

            // The checkpoint is saved only after the whole range is recorded, so a failure partway
            // through reads the entire range again on the next turn.
            state.LastBlockIndex = to;
            state.LastBlockTime = range.ToTime;
            state.UpdatedAt = DateTimeOffset.UtcNow;
            await _states.Save(key, state);
            return new Turn(true, to >= ceiling);
        }

        // Example: checkpoint 900 and ceiling 994 give end = 950; the Turn then reports that the
        // tip was not reached, and Loop starts the next turn at once.
        var end = Math.Min(ceiling, state.LastBlockIndex + BlocksPerTurn);
        for (var index = state.LastBlockIndex + 1; index <= end; index++)
        {
            // Cancellation is checked between blocks, so the checkpoint always stands at the last
            // block that was fully recorded.
            token.ThrowIfCancellationRequested();
            var block = await client.ScanBlockAsync((uint)index, watched, tokens, token);
            foreach (var transfer in block.Transfers)
            {
                await _recorder.RecordAsync(chain, transfer,
                    method => _rpc.DecimalsForRecordingAsync(chain, method, transfer, token));
            }

            // The checkpoint is saved after every block, together with the block's time.
            state.LastBlockIndex = index;
            state.LastBlockTime = block.Time;
            state.UpdatedAt = DateTimeOffset.UtcNow;
            // Saving after each block means a failure resumes at the block that failed, not at the
            // start of the batch.
            await _states.Save(key, state);
        }

        return new Turn(true, end >= ceiling);
    }

    /// <summary>
    /// The time of the node's newest block, or <c>null</c> when the node cannot give it.
    /// </summary>
    private static async Task<long?> NewestBlockTime(IChainClient client, long height, CancellationToken token)
    {
        try
        {
            // Rate-limit and cancellation exceptions still propagate, so Loop's backoff and
            // shutdown handling apply; any other failure becomes null.
            return await client.GetBlockTimeAsync((uint)height, token);
        }
        catch (Exception ex) when (!token.IsCancellationRequested && !IsRateLimit(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the action while holding a PostgreSQL transaction-scoped advisory lock for the chain,
    /// taken in a transaction of its own and released when that transaction ends.
    /// </summary>
    private async Task WithChainLock(string chainId, Func<Task> action, CancellationToken cancellationToken)
    {
        // A fresh context and transaction are used on each turn, so the lock lasts exactly one
        // Scan.
        await using var context = _dbContextFactory.CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var key = $"Chains.Listener.{chainId}";
        // The interpolated key is sent as a parameter. hashtextextended with seed 0 turns it into
        // the bigint that pg_advisory_xact_lock needs, and the call blocks until another
        // transaction holding the same key ends.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtextextended({key}, 0))", cancellationToken);
        // If the action throws, the transaction is disposed without a commit, and ending it
        // releases the lock as well.
        await action();
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Whether this exception, or any inner exception, is the node refusing a request because it
    /// has been asked too much: an HTTP 429 status, a message naming 429, or a message mentioning
    /// "Too Many Requests", "rate limit" or "request limit".
    /// </summary>
    internal static bool IsRateLimit(Exception exception)
    {
        // Walks the exception and its whole chain of inner exceptions; the first match wins.
        for (Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
                return true;

            var message = ex.Message;
            if (NamesStatus429(message) ||
                message.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("request limit", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether the message holds "429" on its own, not as part of a longer number or word.
    /// </summary>
    private static bool NamesStatus429(string message)
    {
        // Examples: "HTTP 429" and "(429)" match, while "14290" and "code429" do not, because a
        // letter or digit stands next to the digits.
        for (var i = message.IndexOf("429", StringComparison.Ordinal); i >= 0;
             i = message.IndexOf("429", i + 1, StringComparison.Ordinal))
        {
            var before = i > 0 && char.IsAsciiLetterOrDigit(message[i - 1]);
            var after = i + 3 < message.Length && char.IsAsciiLetterOrDigit(message[i + 3]);
            if (!before && !after)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The watch on a node's own progress: the newest block it last gave, when that block first
    /// appeared, and when the warnings about it were last written. The warnings are repeated at most
    /// once every <see cref="RepeatAfter"/>.
    /// </summary>
    internal sealed class NodeWatch
    {
        /// <summary>
        /// Starts at long.MinValue so that the first tip seen always counts as new.
        /// </summary>
        private long newest = long.MinValue;
        private DateTimeOffset since;
        private DateTimeOffset turnedAt;
        /// <summary>
        /// Both warning times start at DateTimeOffset.MinValue, so the first warning of each kind
        /// is due at once.
        /// </summary>
        private DateTimeOffset saidItStandsStill = DateTimeOffset.MinValue;
        private DateTimeOffset saidItIsBehind = DateTimeOffset.MinValue;

        public bool StandsStill(long newestBlock, DateTimeOffset now)
        {
            if (newestBlock != newest)
            {
                newest = newestBlock;
                // since marks when this tip first appeared and feeds the minutes in the warning;
                // turnedAt restarts the two-minute count on every report.
                since = turnedAt = now;
                return false;
            }

            // Example: a tip unchanged since t0 is reported at t0 + 2 min, not at t0 + 3 min, and
            // again at t0 + 4 min.
            if (now - turnedAt < StandsStillAfter)
                return false;

            turnedAt = now;
            return true;
        }

        public TimeSpan Still(DateTimeOffset now) => now - since;

        public bool MaySayItStandsStill(DateTimeOffset now) => Due(ref saidItStandsStill, now);

        public bool MaySayItIsBehind(DateTimeOffset now) => Due(ref saidItIsBehind, now);

        private static bool Due(ref DateTimeOffset saidAt, DateTimeOffset now)
        {
            if (now - saidAt < RepeatAfter)
                return false;

            // Each kind of warning keeps its own time, so a stall warning does not hold back a
            // behind-the-chain warning.
            saidAt = now;
            return true;
        }
    }
}
