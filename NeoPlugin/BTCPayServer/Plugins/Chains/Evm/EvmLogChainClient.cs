/*
 * Scans EVM blocks for transfer logs to watched addresses and stamps each with its block time.
 * ScanBlockAsync and ScanRangeAsync both funnel into ScanAsync, which batches a fetch of the
 * range's end block with one eth_getLogs query and then looks up the times of other blocks. Those
 * times live in a cache shared across scans and filled through Remember.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using BTCPayServer.Plugins.Chains.Services;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;
using NeoPaymentWatcher.Chains.Evm;

namespace BTCPayServer.Plugins.Chains.Evm;

public sealed class EvmLogChainClient(ChainProfile chain, ILogger<EvmLogChainClient> logger)
    : EvmChainClient(chain, logger), IRangeScanner
{
    internal const uint Overlap = 16;
    /// <summary>
    /// Block number to time in milliseconds, shared by concurrent scans.
    /// </summary>
    private readonly ConcurrentDictionary<uint, long> blockTimes = [];
    public TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(1.5);
    public int MaxBlocksPerRange => 500;

    public override async Task<ScannedBlock> ScanBlockAsync(
        uint index,
        IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes,
        CancellationToken ct)
    {
        var range = await ScanAsync(index, index, watchedKeys, tokenHashes, ct);
        return new ScannedBlock(index, range.ToTime, range.Transfers);
    }

    /// <summary>
    /// Starts 16 blocks early, floored at zero: from 100 scans 84 up to to, from 10 scans 0 up to
    /// to.
    /// </summary>
    public Task<ScannedRange> ScanRangeAsync(
        uint from,
        uint to,
        IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes,
        CancellationToken ct) => ScanAsync(from > Overlap ? from - Overlap : 0, to, watchedKeys, tokenHashes, ct);

    private async Task<ScannedRange> ScanAsync(
        uint from,
        uint to,
        IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes,
        CancellationToken ct)
    {
        // Contracts to filter are every requested token except "native", plus the chain's
        // native-transfer log address when native is requested and the chain defines one.
        var addresses = tokenHashes.Where(t => t != "native").ToList();
        if (Chain.NativeTransferLog is { } nativeLog && tokenHashes.Contains("native"))
            addresses.Add(nativeLog);
        var hexTo = EvmHex.Quantity(to);
        // With nothing to filter on, only the end block's time is fetched and no transfers are
        // returned.
        if (addresses.Count == 0 || watchedKeys.Count == 0)
        {
            var endBlock = await Rpc.CallAsync("eth_getBlockByNumber", [hexTo, false], ct);
            return new ScannedRange(to, Time(endBlock, to), []);
        }
        var filter = new
        {
            fromBlock = EvmHex.Quantity(from),
            toBlock = hexTo,
            address = addresses,
            topics = TransferTopics(watchedKeys)
        };
        // Results come back in request order: responses[0] is the end block, responses[1] the
        // logs.
        var responses = await Rpc.CallBatchAsync(
            [("eth_getBlockByNumber", [hexTo, false]), ("eth_getLogs", [filter])],
            ct, false);
        var lastTime = Time(responses[0], to);
        Remember(to, lastTime);
        var transfers = new List<TokenTransfer>();
        foreach (var item in EvmTransfers.ParseTransferLogs(
                     responses[1], watchedKeys, tokenHashes, Chain.NativeTransferLog))
        {
            if (item.BlockIndex < from || item.BlockIndex > to)
                continue;
            // Uncached blocks cost one extra request each, and the result is cached for later logs
            // in the same block.
            if (!blockTimes.TryGetValue(item.BlockIndex, out var blockTime))
            {
                var block = await Rpc.CallAsync("eth_getBlockByNumber",
                    [EvmHex.Quantity(item.BlockIndex), false], ct);
                blockTime = Time(block, item.BlockIndex);
                Remember(item.BlockIndex, blockTime);
            }
            transfers.Add(new TokenTransfer(item.TxId, item.LogIndex, item.BlockIndex, blockTime,
                item.TokenHash, item.From, item.To, item.Amount));
        }
        return new ScannedRange(to, lastTime, transfers);
    }

    private void Remember(uint index, long time)
    {
        // Clearing the whole map caps it near 1025 entries without tracking age.
        if (blockTimes.Count > 1024)
            blockTimes.Clear();
        blockTimes[index] = time;
    }

    private static long Time(System.Text.Json.JsonElement block, uint index)
    {
        // Throws while the node has no such block; block timestamps are in seconds and are
        // multiplied by 1000 to give milliseconds.
        if (block.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidOperationException($"Block {index} is not available from the node yet.");
        return EvmHex.ToInt64(block.GetProperty("timestamp").GetString()) * 1000;
    }
}
