/*
 * Finds incoming payments to watched NEAR accounts by comparing balances instead of reading every
 * block. ScanRangeAsync reads each account and token balance at the block before the range and at
 * the range's end, reusing the previous end reading when ranges follow on. Only when the two
 * readings differ does BalanceBisection narrow the change to single heights. AttributeAsync then
 * turns each positive change into transfers, using chunk candidates from that block and the one
 * before, and, for the native coin, the account's balance steps traced back to receipts. The same
 * client also checks the node's network, reads token metadata and checks whether a payout account
 * exists and is registered with a token contract.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Near;

/// <summary>
/// One NEAR network, reached through a node's JSON-RPC.
///
/// NEAR has no server-side address watch, so every watched account and token is counted at both
/// ends of a range, with the end reading remembered as the next range's start. Equal counts mean
/// nothing arrived in the range; otherwise the change is bisected down to the blocks that made it.
/// Each inflowing block is then attributed: for the native coin through the receipts behind the
/// account's balance changes in that block, otherwise through the transfers found in the block's
/// chunks (and the previous block's). What neither explains is recorded whole under the key
/// "{accountId}@{blockHash}".
/// </summary>
public sealed class NearChainClient : IChainClient, Services.IRangeScanner, Services.IDestinationChecker
{
    /// <summary>
    /// Largest span, in blocks, of one range; exposed as MaxBlocksPerRange.
    /// </summary>
    internal const int RangeLimit = 2000;
    /// <summary>Missing heights to step back over before a block lookup gives up.</summary>
    private const int SkippedHeightsTolerated = 25;

    /// <summary>Cause type of a balance change made by a receipt.</summary>
    private const string ReceiptProcessing = "receipt_processing";

    /// <summary>The protocol's own account, which issues refunds and rewards.</summary>
    private const string System = "system";

    private readonly NearRpc rpc;
    private readonly ILogger logger;
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan ChunkPause = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Final head from the latest GetTipAsync; EndOfRangeAsync uses it when a range ends at exactly
    /// that height, which saves one block fetch.
    /// </summary>
    private NearBlockHeader? lastFinal;
    /// <summary>
    /// Last balance read per (token, account), stored with the range end it closed. It is reused as
    /// a start only when the next range begins one block after that end, so a gap or an overlap
    /// forces a fresh read.
    /// </summary>
    private readonly global::System.Collections.Concurrent.ConcurrentDictionary<(string Token, string Account), (uint Height, BigInteger Balance)>
        lastBalances = new();

    public NearChainClient(ChainProfile chain, ILogger<NearChainClient> logger)
    {
        Chain = chain;
        this.logger = logger;
        rpc = new NearRpc(new JsonRpcClient(chain.RpcUrls, logger));
    }

    public ChainProfile Chain { get; }
    public int MaxBlocksPerRange => RangeLimit;
    public TimeSpan PollInterval => Poll;

    public async Task VerifyNetworkAsync(CancellationToken ct)
    {
        var status = await rpc.StatusAsync(ct);
        var chainId = status.GetProperty("chain_id").GetString();
        // The comparison is ordinal, so a chain id that differs only in letter case also fails.
        if (!string.Equals(chainId, Chain.Network, StringComparison.Ordinal))
            throw new InvalidOperationException($"The RPC node is on NEAR {chainId}, but this server expects {Chain.Network}.");
    }

    public async Task<uint> GetTipAsync(CancellationToken ct)
    {
        var final = await rpc.FinalBlockAsync(ct);
        // Kept so that a scan ending at this height can take its header without fetching the block
        // again.
        lastFinal = final;
        return final.Height;
    }

    /// <summary>A single block is scanned as a range of one.</summary>
    public async Task<ScannedBlock> ScanBlockAsync(uint index, IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes, CancellationToken ct)
    {
        // The starting balance is read at index - 1, so index 0 is rejected by ScanRangeAsync.
        var range = await ScanRangeAsync(index, index, watchedKeys, tokenHashes, ct);
        return new ScannedBlock(index, range.ToTime, range.Transfers);
    }

    public async Task<Services.ScannedRange> ScanRangeAsync(uint from, uint to, IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes, CancellationToken ct)
    {
        // from must be at least 1 because the opening balance is read at from - 1; from may equal
        // to.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(from, to);
        ArgumentOutOfRangeException.ThrowIfZero(from);
        // Blocks fetched during this scan, stored under the fetched height and under every
        // requested height that resolved to it; shared by all accounts and tokens in the range.
        var blocks = new Dictionary<uint, JsonElement>();

        // end.Height can be below to when to has no block; closing balances are read at
        // end.Height, while the range still reports to.
        var end = await EndOfRangeAsync(to, blocks, ct);
        var transfers = new List<TokenTransfer>();

        // Every watched account is checked against every token, "native" included, so the RPC cost
        // grows with accounts times tokens.
        foreach (var account in watchedKeys)
        foreach (var token in tokenHashes)
        {
            // Balances for this pair only, memoised by requested height, so that bisection and
            // attribution do not read the same height twice.
            var balances = new Dictionary<uint, BigInteger>();
            Task<BigInteger> BalanceAt(uint height) => BalanceAtAsync(token, account, height, balances, ct);

            BigInteger before;
            // Example: the previous range ended at 100 and stored (100, b). A range from 101
            // starts from b, while a range from 150 reads height 149 afresh.
            if (lastBalances.TryGetValue((token, account), out var last) && last.Height == from - 1)
                before = last.Balance;
            else
            {
                try { before = await BalanceAt(from - 1); }
                catch (Exception exception) when (NearRpc.IsCause(exception, NearRpc.GarbageCollectedBlock))
                {
                    // The node no longer holds the start of the range, so the account is counted
                    // from the end of this range on.
                    logger.LogWarning(
                        "NEAR: block {Block} is no longer on the node; {Account} is watched from block {End} on",
                        from - 1, account, end.Height);
                    // No transfers are looked for in this range for the pair; storing the end
                    // reading lets the next range start normally.
                    lastBalances[(token, account)] = (to, await BalanceAt(end.Height));
                    continue;
                }
            }
            var after = await BalanceAt(end.Height);
            // Stored under to even when end.Height is lower, so a next range starting at to + 1
            // reuses it.
            lastBalances[(token, account)] = (to, after);
            // Only net change is compared; when the readings are equal the pair makes no further
            // calls.
            if (after == before) continue;

            // Each yielded pair is a height and the balance change there, found by probing through
            // BalanceAt and so sharing its memo.
            foreach (var (height, delta) in await BalanceBisection.FindChangesAsync(from, end.Height, before, after, BalanceAt, ct))
            {
                if (delta.Sign <= 0) continue;   // outflows are not payments
                // Attribution starts from the balance just below the block.
                var block = await BlockAtOrBeforeAsync(height, blocks, ct);
                // The balance below the block is read at height - 1, often already memoised by
                // bisection.
                transfers.AddRange(await AttributeAsync(token, account, block, delta, await BalanceAt(height - 1), blocks, ct));
            }
        }
        // The reported time is the end header's, in milliseconds.
        return new Services.ScannedRange(to, end.TimeMs, transfers);
    }

    public async Task<TokenInfo> GetTokenInfoAsync(string tokenHash, CancellationToken ct)
    {
        // "native" names the chain's own coin, which is described from the profile instead of a
        // contract.
        if (tokenHash == "native")
            return new TokenInfo("native", Chain.NativeSymbol, Chain.NativeDecimals);
        // ft_metadata is called with empty arguments at the final block. Symbol and decimals must
        // be present or GetProperty throws, and a null symbol becomes an empty string.
        using var metadata = JsonDocument.Parse(await rpc.CallFunctionAsync(tokenHash, "ft_metadata", new { }, null, ct));
        var root = metadata.RootElement;
        return new TokenInfo(tokenHash, root.GetProperty("symbol").GetString() ?? "", root.GetProperty("decimals").GetInt32());
    }

    public bool TryCanonicalizeAddress(string input, out string canonical, out string key)
    {
        // The normalised account id serves as both the canonical form and the watch key.
        var valid = NearAccountId.TryNormalize(input, out canonical);
        key = canonical;
        return valid;
    }

    public async Task<Services.DestinationCheck> CheckAsync(string address, PaymentMethodDefinition method, CancellationToken ct)
    {
        // Only named accounts are looked up, through view_account at the final block; any error
        // other than UNKNOWN_ACCOUNT propagates.
        if (!NearAccountId.IsImplicit(address))
        {
            try { await rpc.ViewAccountAsync(address, null, ct); }
            catch (Exception exception) when (NearRpc.IsCause(exception, NearRpc.UnknownAccount))
            {
                return new Services.DestinationCheck(false,
                    $"{address} does not exist on NEAR {Chain.Network}. Create it in a wallet first, or use the implicit account of a key you control.");
            }
        }
        // For a native payout, knowing the account is enough.
        if (method.IsNative) return Services.DestinationCheck.Fine;

        // A JSON null from storage_balance_of means the contract has not registered the account;
        // the check still passes (true) but carries the warning text.
        var storage = await rpc.CallFunctionAsync(method.TokenHash, "storage_balance_of",
            new { account_id = address }, null, ct);
        return storage.Trim() == "null"
            ? new Services.DestinationCheck(true,
                $"{address} is not registered with the {method.Currency} contract yet. The pay page registers it with the first payment; a transfer from a wallet that does not register receivers fails until then. To be safe, register it once yourself (storage_deposit, about 0.00125 NEAR).")
            : Services.DestinationCheck.Fine;
    }

    /// <summary>
    /// The header at the end of a range: the last final head read when it is that height,
    /// otherwise the block at or just before it.
    /// </summary>
    private async Task<NearBlockHeader> EndOfRangeAsync(uint to, Dictionary<uint, JsonElement> blocks, CancellationToken ct)
    {
        if (lastFinal is { } final && final.Height == to) return final;
        return NearRpc.Header(await BlockAtOrBeforeAsync(to, blocks, ct));
    }

    /// <summary>
    /// The block at a height, or the nearest one before it when the height has no block.
    /// </summary>
    private async Task<JsonElement> BlockAtOrBeforeAsync(uint height, Dictionary<uint, JsonElement> cache, CancellationToken ct)
    {
        // Steps down one height per UNKNOWN_BLOCK error while h > 0 and fewer than
        // SkippedHeightsTolerated heights have been skipped; any other error, or one past the
        // limit, propagates. Example: with no blocks at 500 and 499, a request for 500 returns
        // block 498 and caches it under 498 and 500.
        for (var h = height; ; h--)
        {
            if (cache.TryGetValue(h, out var cached))
            {
                // A hit stored under a lower height is copied under the requested one, so the next
                // lookup stops at once.
                cache[height] = cached;
                return cached;
            }
            try
            {
                var block = await rpc.BlockAsync(h, ct);
                cache[h] = block;
                cache[height] = block;
                return block;
            }
            catch (Exception exception) when (NearRpc.IsCause(exception, NearRpc.UnknownBlock) && h > 0 && height - h < SkippedHeightsTolerated) { }
        }
    }

    /// <summary>
    /// A balance at a height, read at the nearest earlier block when the height has none;
    /// memoised by the requested height.
    /// </summary>
    private async Task<BigInteger> BalanceAtAsync(string token, string account, uint height,
        Dictionary<uint, BigInteger> memo, CancellationToken ct)
    {
        if (memo.TryGetValue(height, out var cached)) return cached;
        // Same step-down rule as BlockAtOrBeforeAsync; the memo key is the requested height, not
        // the height actually read.
        for (var h = height; ; h--)
        {
            try
            {
                var balance = token == "native"
                    ? await NativeBalanceAsync(account, h, ct)
                    : await TokenBalanceAsync(token, account, h, ct);
                memo[height] = balance;
                return balance;
            }
            catch (Exception exception) when (NearRpc.IsCause(exception, NearRpc.UnknownBlock) && h > 0 && height - h < SkippedHeightsTolerated) { }
        }
    }

    private async Task<BigInteger> NativeBalanceAsync(string account, uint height, CancellationToken ct)
    {
        try
        {
            var view = await rpc.ViewAccountAsync(account, height, ct);
            return NearRpc.ParseAmount(view.GetProperty("amount").GetString());
        }
        catch (Exception exception) when (NearRpc.IsCause(exception, NearRpc.UnknownAccount))
        {
            // An account missing at that height counts as zero, so a transfer that creates it
            // shows up as an inflow.
            return BigInteger.Zero;
        }
    }

    private async Task<BigInteger> TokenBalanceAsync(string token, string account, uint height, CancellationToken ct)
    {
        // ft_balance_of returns a JSON string, which ParseQuotedAmount unwraps and parses.
        var result = await rpc.CallFunctionAsync(token, "ft_balance_of",
            new { account_id = account }, height, ct);
        return NearRpc.ParseQuotedAmount(result);
    }

    /// <summary>
    /// Splits a block's inflow into transfers. For the native coin, each rise in the account's
    /// balance caused by a receipt is attributed to the receipt's predecessor (protocol receipts
    /// are skipped), under the id of a matching chunk transaction when there is one. Otherwise a
    /// chunk transfer of exactly the delta, or several that sum to it, is taken; failing that the
    /// whole inflow is recorded under the block.
    /// </summary>
    private async Task<List<TokenTransfer>> AttributeAsync(string token, string account, JsonElement block,
        BigInteger delta, BigInteger before, Dictionary<uint, JsonElement> blocks, CancellationToken ct)
    {
        var header = NearRpc.Header(block);
        var candidates = await CandidatesAsync(block, account, token, blocks, ct);
        var transfers = new List<TokenTransfer>();

        if (token == "native")
        {
            // The running balance starts at the reading just below the block. Example: before 10,
            // with steps 15 (receipt), 12 (other cause) and 20 (receipt), gives parts 5, -3 and 8.
            // The -3 is skipped, and 5 and 8 become transfers if their payers are not the protocol
            // account.
            var balance = before;
            var changes = await rpc.AccountChangesAsync(account, header.Hash, ct);
            var steps = NearTransfers.BalanceSteps(changes, account);
            foreach (var step in steps)
            {
                var part = step.Balance - balance;
                balance = step.Balance;
                // Only rises caused by a receipt with a known hash are attributed, yet every step
                // still moves the running balance.
                if (part.Sign <= 0 || step.CauseType != ReceiptProcessing || step.CauseHash is null) continue;
                var receipt = await rpc.ReceiptAsync(step.CauseHash, ct);
                var from = NearTransfers.Predecessor(receipt);
                // Rises paid by the protocol account are folded into the running balance but
                // produce no transfer.
                if (from is null || from == NearChainClient.System) continue;
                // A chunk transaction with the same amount and sender lends its id; removing it
                // stops one transaction from naming two steps.
                var matchedCandidate = candidates.FirstOrDefault(c => c.IsTransaction && c.Amount == part && c.From == from);
                if (matchedCandidate is not null) candidates.Remove(matchedCandidate);
                // The transfer index is its position within this block's list.
                transfers.Add(new TokenTransfer(matchedCandidate?.Id ?? step.CauseHash, transfers.Count,
                    header.Height, header.TimeMs, token, from, account, part));
            }
            // Once the account has any balance steps, the receipt result stands even if it is
            // empty; the chunk matching below is reached for the native coin only when no steps
            // came back.
            if (steps.Count > 0) return transfers;
        }

        // When both a transaction and another candidate carry the exact delta, the transaction
        // wins.
        var match = candidates.Where(c => c.Amount == delta)
            .OrderByDescending(c => c.IsTransaction).FirstOrDefault();
        if (match is not null) return [Transfer(match, header, 0)];

        // Several transfers in one block summing to the observed delta: record each of them.
        if (candidates.Count > 1 && candidates.Aggregate(BigInteger.Zero, (sum, c) => sum + c.Amount) == delta)
            return candidates.Select((c, i) => Transfer(c, header, i)).ToList();

        logger.LogWarning(
            "NEAR: {Account} received {Amount} units of {Token} in block {Block} by a path the chunks do not show; recorded under the block",
            account, delta, token, header.Height);
        // Index -1 and an empty sender mark the whole-block record.
        return [new TokenTransfer($"{account}@{header.Hash}", -1, header.Height, header.TimeMs, token, "", account, delta)];
    }

    private static TokenTransfer Transfer(NearCandidate candidate, NearBlockHeader header, int index) =>
        new(candidate.Id, index, header.Height, header.TimeMs, candidate.Token, candidate.From, candidate.To, candidate.Amount);

    private async Task<List<NearCandidate>> CandidatesAsync(JsonElement block, string account, string token,
        Dictionary<uint, JsonElement> blocks, CancellationToken ct)
    {
        // Both sets hold only the pair being attributed, so FromChunk keeps just its transfers.
        var watched = new HashSet<string>(StringComparer.Ordinal) { account };
        var tokens = new HashSet<string>(StringComparer.Ordinal) { token };
        var found = new List<NearCandidate>();
        var header = NearRpc.Header(block);
        await AddChunkCandidatesAsync(block, found, watched, tokens, ct);
        // A transfer included in the previous block may take effect in this one, so that block's
        // chunks are read too; duplicates collapse into one, preferring the transaction.
        if (header.Height > 1)
        {
            // Goes through the shared cache, so a block already fetched for another pair is not
            // read again.
            var previous = await BlockAtOrBeforeAsync(header.Height - 1, blocks, ct);
            await AddChunkCandidatesAsync(previous, found, watched, tokens, ct);
        }
        // The grouping key leaves out the id, so candidates that agree on sender, receiver, token,
        // amount and memo count once.
        return found.GroupBy(c => (c.From, c.To, c.Token, c.Amount, c.Memo))
            .Select(g => g.OrderByDescending(c => c.IsTransaction).First()).ToList();
    }

    private async Task AddChunkCandidatesAsync(JsonElement block, List<NearCandidate> found,
        IReadOnlySet<string> watched, IReadOnlySet<string> tokens, CancellationToken ct)
    {
        // A block result without a chunks array yields no candidates.
        if (!block.TryGetProperty("chunks", out var chunks) || chunks.ValueKind != JsonValueKind.Array) return;
        foreach (var chunkHeader in chunks.EnumerateArray())
        {
            // A chunk with neither transactions nor outgoing receipts has nothing to read.
            if (chunkHeader.GetProperty("tx_root").GetString() == NearRpc.EmptyRoot &&
                chunkHeader.GetProperty("outgoing_receipts_root").GetString() == NearRpc.EmptyRoot) continue;
            // Chunks are fetched one at a time, by hash.
            var chunk = await rpc.ChunkAsync(chunkHeader.GetProperty("chunk_hash").GetString()!, ct);
            found.AddRange(NearTransfers.FromChunk(chunk, watched, tokens));
            // A small pause per chunk keeps a block with many full chunks from monopolising a public node.
            await Task.Delay(ChunkPause, ct);
        }
    }
}
