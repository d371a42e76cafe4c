/*
 * Reads a Neo N3 chain through the failover JSON-RPC client, whose nodes are only used after
 * reporting the configured network magic. A block scan reads each transaction's application log
 * and keeps the NEP-17 Transfer notifications of watched tokens to watched addresses from
 * executions that halted. Token metadata comes from read-only invocations of the contract.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;

namespace NeoPaymentWatcher.Neo;

/// <summary>
/// A chain reader for Neo N3 over JSON-RPC: NEP-17 transfers come from the Transfer notifications in
/// the application logs of a block's transactions.
/// </summary>
public class NeoChainClient : IChainClient
{
    protected JsonRpcClient Rpc { get; }

    public NeoChainClient(ChainProfile chain, ILogger<NeoChainClient> logger)
    {
        Rpc = new JsonRpcClient(chain.RpcUrls, logger, NetworkCheck(chain));
        Chain = chain;
    }

    public ChainProfile Chain { get; }

    public Task VerifyNetworkAsync(CancellationToken ct) => Rpc.CheckNowAsync(ct);

    private static Func<JsonRpcClient, int, CancellationToken, Task<string?>> NetworkCheck(ChainProfile chain)
        => async (node, endpoint, ct) =>
        {
            var version = await node.CallEndpointAsync(endpoint, "getversion", [], ct);
            var network = version.GetProperty("protocol").GetProperty("network").GetUInt32();
            return network == chain.NetworkMagic
                ? null
                : $"The RPC node is on network {network}, but this server expects {chain.DisplayName} {chain.Network} (network {chain.NetworkMagic}).";
        };

    public async Task<uint> GetTipAsync(CancellationToken ct)
        => (await Rpc.CallAsync("getblockcount", [], ct)).GetUInt32() - 1;

    /// <summary>Neo block times are Unix milliseconds already.</summary>
    public async Task<long?> GetBlockTimeAsync(uint index, CancellationToken ct)
        => (await Rpc.CallAsync("getblock", [index, true], ct)).GetProperty("time").GetInt64();

    public bool UseAnotherNode() => Rpc.PreferNext();

    public async Task<ScannedBlock> ScanBlockAsync(uint index, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, CancellationToken ct)
    {
        var block = await Rpc.CallAsync("getblock", [index, true], ct);
        var time = block.GetProperty("time").GetInt64();
        var transfers = new List<TokenTransfer>();
        foreach (var tx in block.GetProperty("tx").EnumerateArray())
        {
            var txId = tx.GetProperty("hash").GetString()!;
            var log = await Rpc.CallAsync("getapplicationlog", [txId], ct);
            foreach (var execution in log.GetProperty("executions").EnumerateArray())
            {
                // A faulted execution has moved nothing.
                if (execution.GetProperty("vmstate").GetString() != "HALT")
                    continue;
                var notifyIndex = -1;
                foreach (var notification in execution.GetProperty("notifications").EnumerateArray())
                {
                    notifyIndex++;
                    if (ReadTransfer(notification, watchedKeys, tokenHashes) is { } t)
                        transfers.Add(new TokenTransfer(txId, notifyIndex, index, time, t.Token, t.From, t.To, t.Amount));
                }
            }
        }
        return new ScannedBlock(index, time, transfers);
    }

    /// <summary>
    /// A NEP-17 Transfer notification of a watched token to a watched script hash (either set empty
    /// watches everything); mints and burns, whose other end is null, are left out.
    /// </summary>
    internal static (string Token, string From, string To, BigInteger Amount)? ReadTransfer(
        JsonElement notification, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes)
    {
        var contract = notification.GetProperty("contract").GetString()!.ToLowerInvariant();
        if (notification.GetProperty("eventname").GetString() != "Transfer" || tokenHashes.Count > 0 && !tokenHashes.Contains(contract))
            return null;
        var state = notification.GetProperty("state");
        if (state.GetProperty("type").GetString() != "Array")
            return null;
        var values = state.GetProperty("value").EnumerateArray().ToArray();
        if (values.Length != 3 || Bytes(values[0]) is not { Length: 20 } from || Bytes(values[1]) is not { Length: 20 } to
            || values[2].GetProperty("type").GetString() != "Integer")
            return null;
        if (watchedKeys.Count > 0 && !watchedKeys.Contains(Convert.ToHexStringLower(to)))
            return null;
        var amount = BigInteger.Parse(values[2].GetProperty("value").GetString()!, CultureInfo.InvariantCulture);
        return (contract, NeoAddress.FromScriptHash(from), NeoAddress.FromScriptHash(to), amount);
    }

    private static byte[]? Bytes(JsonElement item) =>
        item.GetProperty("type").GetString() == "ByteString" ? Convert.FromBase64String(item.GetProperty("value").GetString()!) : null;

    public async Task<TokenInfo> GetTokenInfoAsync(string tokenHash, CancellationToken ct)
    {
        var symbol = Encoding.UTF8.GetString(Convert.FromBase64String((await InvokeAsync(tokenHash, "symbol", ct)).GetProperty("value").GetString()!));
        var decimals = int.Parse((await InvokeAsync(tokenHash, "decimals", ct)).GetProperty("value").GetString()!, CultureInfo.InvariantCulture);
        return new TokenInfo(tokenHash, symbol, decimals);
    }

    /// <summary>The first stack item of a read-only call to the contract; a faulted call throws.</summary>
    private async Task<JsonElement> InvokeAsync(string contract, string method, CancellationToken ct)
    {
        var result = await Rpc.CallAsync("invokefunction", [contract, method, Array.Empty<object>()], ct);
        if (result.GetProperty("state").GetString() != "HALT")
            throw new InvalidOperationException($"{contract}.{method} faulted: {(result.TryGetProperty("exception", out var e) ? e.GetString() : null)}; is it a NEP-17 token?");
        return result.GetProperty("stack")[0];
    }

    public bool TryCanonicalizeAddress(string input, out string canonical, out string key)
    {
        canonical = input?.Trim() ?? "";
        key = NeoAddress.TryGetScriptHash(canonical, out var hash) ? Convert.ToHexStringLower(hash) : "";
        return key.Length > 0;
    }
}
