/*
 * Turns JSON arrays from an EVM node into credits to watched addresses. NativeCandidates picks
 * transactions that carry value, and ParseTransferLogs picks token Transfer logs. ParseLogs and
 * Native turn both into TokenTransfer records placed at a caller-given block; native credits use
 * the token hash "native", the marker PaymentMethodDefinition.IsNative tests. Emitters and
 * recipients are normalized by EvmHex before the set lookups, so watchedKeys and tokenHashes only
 * match entries in that normalized form. Input of the wrong JSON shape is skipped silently, and
 * only Succeeded throws.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace NeoPaymentWatcher.Chains.Evm;

/// <summary>
/// What an EVM node reports about one block: native value sent to watched
/// addresses by transactions, and the <c>Transfer</c> logs of watched token
/// contracts.
/// </summary>
public static class EvmTransfers
{
    /// <summary><c>Transfer(address,address,uint256)</c>, ERC-20 and ERC-721 alike.</summary>
    public const string TransferTopic = "0xddf252ad1be2c89b69c2b068fc378daa952ba7f163c4a11628f55a4df523b3ef";

    /// <summary>
    /// Every transaction with a positive value whose recipient is watched, with
    /// its sender.
    /// </summary>
    public static List<NativeCandidate> NativeCandidates(JsonElement transactions, IReadOnlySet<string> watchedKeys)
    {
        // A non-array input, such as a null result from the node, gives an empty list rather than
        // an error.
        var candidates = new List<NativeCandidate>();
        if (transactions.ValueKind != JsonValueKind.Array)
        {
            return candidates;
        }

        // The recipient is tested against the watched set before the sender is parsed, so most
        // transactions of a block are dropped after one lookup.
        foreach (var transaction in transactions.EnumerateArray())
        {
            // Contract creation has no recipient, and a self-send produces nothing.
            if (transaction.ValueKind != JsonValueKind.Object ||
                !EvmHex.TryNormalizeAddress(Text(transaction, "to"), out var to) ||
                !watchedKeys.Contains(to) ||
                !EvmHex.TryNormalizeAddress(Text(transaction, "from"), out var from) ||
                from == to)
            {
                continue;
            }

            // A zero value such as "0x0" fails the sign test below, so a plain contract call to a
            // watched address yields no candidate.
            var value = EvmHex.ToBigInteger(Text(transaction, "value"));
            if (value.Sign <= 0)
            {
                continue;
            }
            // The hash is whatever Text returns, so a transaction without a string "hash" field is
            // added with a null TxId.
            candidates.Add(new NativeCandidate(Text(transaction, "hash"), from, to, value));
        }
        return candidates;
    }

    /// <summary>
    /// The <c>Transfer</c> logs of a block's receipts, kept where they concern the
    /// watched account, placed at the given block.
    /// </summary>
    public static List<TokenTransfer> ParseLogs(JsonElement logs, uint blockIndex, long blockTime, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes)
        => ParseTransferLogs(logs, watchedKeys, tokenHashes)
            .ConvertAll(log => new TokenTransfer(log.TxId, log.LogIndex, blockIndex, blockTime, log.TokenHash, log.From, log.To, log.Amount));

    /// <summary>
    /// The <c>Transfer</c> logs emitted by a watched contract to a watched address.
    /// A log only counts with exactly three topics, so ERC-721 transfers (four
    /// topics) are skipped, as are <c>removed</c> logs and amounts that are not
    /// positive. Logs emitted by <paramref name="nativeTransferLog"/> are read as
    /// transfers of the native currency.
    /// </summary>
    public static List<TransferLog> ParseTransferLogs(JsonElement logs, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, string? nativeTransferLog = null)
    {
        var parsed = new List<TransferLog>();
        if (logs.ValueKind != JsonValueKind.Array)
        {
            return parsed;
        }

        foreach (var log in logs.EnumerateArray())
        {
            // A log flagged removed belongs to a block the node has since dropped in a
            // reorganisation, so crediting it would count a transfer that no longer exists.
            if (log.TryGetProperty("removed", out var removed) && removed.ValueKind == JsonValueKind.True)
            {
                continue;
            }
            if (!EvmHex.TryNormalizeAddress(Text(log, "address"), out var emitter))
            {
                continue;
            }
            // The rename happens before the tokenHashes test, so these logs are kept only when
            // tokenHashes contains "native".
            if (nativeTransferLog is not null && emitter == nativeTransferLog)
            {
                emitter = "native";
            }
            // Three topics are the event signature plus the indexed sender and recipient, which
            // leaves the amount in the data field.
            if (!tokenHashes.Contains(emitter) || !log.TryGetProperty("topics", out var topics) ||
                topics.ValueKind != JsonValueKind.Array || topics.GetArrayLength() != 3)
            {
                continue;
            }

            var topic = topics[0].GetString();
            if (!string.Equals(topic, TransferTopic, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only the recipient has to be watched; the sender can be any address, and a transfer
            // from an address to itself is skipped.
            if (!EvmHex.TryAddressFromTopic(topics[1].GetString(), out var from) ||
                !EvmHex.TryAddressFromTopic(topics[2].GetString(), out var to) ||
                from == to || !watchedKeys.Contains(to))
            {
                continue;
            }

            var amount = EvmHex.ToBigInteger(Text(log, "data"));
            if (amount.Sign <= 0)
            {
                continue;
            }
            // logIndex and blockNumber are read as Int64 and narrowed by casts; ParseLogs later
            // discards this block number and uses the block index its caller passes.
            parsed.Add(new TransferLog(Text(log, "transactionHash"), (int)EvmHex.ToInt64(Text(log, "logIndex")), (uint)EvmHex.ToInt64(Text(log, "blockNumber")), emitter, from, to, amount));
        }
        return parsed;
    }

    /// <summary>
    /// The credit of one native candidate, under the token hash <c>native</c> and
    /// the log index -1.
    /// </summary>
    public static TokenTransfer Native(NativeCandidate candidate, uint blockIndex, long blockTime)
        => new(
            candidate.TxId,
            -1,
            blockIndex,
            blockTime,
            "native",
            candidate.From,
            candidate.To,
            candidate.Value);

    /// <summary>
    /// Whether an eth_getTransactionReceipt JSON reports a success. A missing
    /// status counts as failure, and a receipt pinned to another block means the
    /// chain has reorganised or the node is serving an inconsistent height: that
    /// receipt must not be used.
    /// </summary>
    public static bool Succeeded(JsonElement receipt, string txId, string blockHash)
    {
        // The node has no receipt for this transaction.
        if (receipt.ValueKind != JsonValueKind.Object)
        {
            // Throwing keeps an unavailable receipt distinct from a failed transaction, which
            // returns false.
            throw new InvalidOperationException($"The receipt of {txId} is not available from the node yet.");
        }

        var receiptBlock = Text(receipt, "blockHash");
        // A receipt without a string blockHash skips this check, and hex case is ignored so "0xAB"
        // and "0xab" match.
        if (receiptBlock is not null && !receiptBlock.Equals(blockHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The receipt of {txId} is in block {receiptBlock}, not {blockHash}: the chain reorganised or the node is inconsistent.");
        }

        // status 0x1 is success; an absent status is not.
        var status = Text(receipt, "status");
        // "0x1" parses to one and gives true, while "0x0" gives false.
        return status is not null && EvmHex.ToBigInteger(status).IsOne;
    }

    /// <summary>
    /// A missing property, or one holding a number, null or object, reads as null.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

/// <summary>
/// One watched EVM transfer.
/// <paramref name="LogIndex"/> is the index of the Transfer log within its block.
/// </summary>
public sealed record TransferLog(string TxId, int LogIndex, uint BlockIndex, string TokenHash, string From, string To, BigInteger Amount);
