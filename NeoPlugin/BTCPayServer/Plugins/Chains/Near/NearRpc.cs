/*
 * Wraps the NEAR JSON-RPC methods the scanner needs on top of JsonRpcClient, returning raw
 * JsonElement results unless a header, a decoded view-call string or an amount is wanted. Static
 * helpers turn block results into NearBlockHeader, match RPC error causes by name and parse
 * amounts as BigInteger. BlockQuery builds the query requests, filling in either a block id or
 * final finality.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Near;

/// <summary>A NEAR block header: height, hash links, time in milliseconds.</summary>
public sealed record NearBlockHeader(uint Height, string Hash, string PrevHash, long TimeMs);

/// <summary>
/// The NEAR RPC calls the scanner uses. Calls that name no block read at finality "final".
/// </summary>
public sealed class NearRpc
{
    /// <summary>
    /// A chunk whose tx_root and outgoing_receipts_root both equal this value is skipped by the
    /// scanner without being fetched.
    /// </summary>
    public const string EmptyRoot = "11111111111111111111111111111111";

    /// <summary>The node has no block at the requested height or does not know it.</summary>
    public const string UnknownBlock = "UNKNOWN_BLOCK";
    /// <summary>
    /// The viewed account does not exist at the queried block; the scanner reads this as a zero
    /// balance or as a missing payout account.
    /// </summary>
    public const string UnknownAccount = "UNKNOWN_ACCOUNT";

    /// <summary>The node no longer holds the requested block's state.</summary>
    public const string GarbageCollectedBlock = "GARBAGE_COLLECTED_BLOCK";

    private readonly JsonRpcClient rpc;

    public NearRpc(JsonRpcClient rpc) => this.rpc = rpc;

    /// <summary>
    /// status takes no parameters, so an empty positional array is sent.
    /// </summary>
    public Task<JsonElement> StatusAsync(CancellationToken ct) =>
        rpc.CallAsync("status", Array.Empty<object>(), ct);

    public async Task<NearBlockHeader> FinalBlockAsync(CancellationToken ct)
    {
        var block = await rpc.CallAsync("block", new { finality = "final" }, ct);
        return Header(block);
    }

    /// <summary>
    /// blockId is serialised as given; the scanner passes heights.
    /// </summary>
    public Task<JsonElement> BlockAsync(object blockId, CancellationToken ct) =>
        rpc.CallAsync("block", new { block_id = blockId }, ct);

    public Task<JsonElement> ChunkAsync(string chunkHash, CancellationToken ct) =>
        rpc.CallAsync("chunk", new { chunk_id = chunkHash }, ct);

    public Task<JsonElement> ViewAccountAsync(string accountId, object? blockId, CancellationToken ct) =>
        rpc.CallAsync("query", BlockQuery("view_account", accountId, blockId), ct);

    /// <summary>
    /// A view call, returning the contract's result bytes. Fungible-token results are small JSON;
    /// callers parse what they expect.
    /// </summary>
    public async Task<string> CallFunctionAsync(string contractId, string method, object args, object? blockId, CancellationToken ct)
    {
        var query = BlockQuery("call_function", contractId, blockId);
        query["method_name"] = method;
        // Arguments go as base64 of their JSON; { account_id = "x.near" } is sent as the base64 of
        // {"account_id":"x.near"}.
        query["args_base64"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(args));
        var result = await rpc.CallAsync("query", query, ct);
        // The result is a JSON array of byte values, rebuilt and read as UTF-8 text; this throws
        // if "result" is missing or not an array.
        var bytes = result.GetProperty("result").EnumerateArray().Select(b => b.GetByte()).ToArray();
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Every change the block applies to the account, in order; each entry names its cause by
    /// type and receipt hash.
    /// </summary>
    public Task<JsonElement> AccountChangesAsync(string accountId, string blockHash, CancellationToken ct) =>
        rpc.CallAsync("EXPERIMENTAL_changes", new
        {
            block_id = blockHash,
            changes_type = "account_changes",
            account_ids = new[] { accountId },
        }, ct);

    /// <summary>The receipt a balance change was caused by; its predecessor is its payer.</summary>
    public Task<JsonElement> ReceiptAsync(string receiptId, CancellationToken ct) =>
        rpc.CallAsync("EXPERIMENTAL_receipt", new { receipt_id = receiptId }, ct);

    /// <summary>Builds a block header out of a block RPC result.</summary>
    public static NearBlockHeader Header(JsonElement block)
    {
        var header = block.GetProperty("header");
        // The header timestamp is in nanoseconds, and dividing by 1,000,000 gives milliseconds,
        // for example 1,700,000,000,123,456,789 becomes 1,700,000,000,123. Hash and prev_hash must
        // be present or GetProperty throws.
        return new NearBlockHeader(header.GetProperty("height").GetUInt32(),
            header.GetProperty("hash").GetString()!,
            header.GetProperty("prev_hash").GetString()!,
            header.GetProperty("timestamp").GetInt64() / 1_000_000);
    }

    /// <summary>True when the RPC error carries the given machine-readable cause.</summary>
    public static bool IsCause(Exception exception, string cause) =>
        JsonRpcClient.RpcError(exception)?.Cause == cause;

    /// <summary>A plain decimal amount (too large for ulong); a missing one is zero.</summary>
    public static BigInteger ParseAmount(string? text) =>
        BigInteger.Parse(text ?? "0", NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>A double-quoted decimal (how fungible tokens return balances) to a value.</summary>
    public static BigInteger ParseQuotedAmount(string json) => ParseAmount(JsonSerializer.Deserialize<string>(json));

    /// <summary>
    /// The dictionary is mutable so that CallFunctionAsync can add method_name and args_base64
    /// after it is built.
    /// </summary>
    private static Dictionary<string, object?> BlockQuery(string requestType, string accountId, object? blockId) => new()
    {
        ["request_type"] = requestType,
        ["account_id"] = accountId,
        // The query names either a block id or the "final" finality, never both.
        [blockId is null ? "finality" : "block_id"] = blockId ?? "final",
    };
}
