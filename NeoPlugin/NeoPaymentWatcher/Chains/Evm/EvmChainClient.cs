/*
 * Reads an EVM chain through the failover JSON-RPC client, whose nodes are only used after
 * reporting the configured chain id. A block scan fetches the block with full transactions, keeps
 * native transfers to watched addresses once their receipt confirms success, then asks for
 * Transfer logs of the watched token contracts in that same block, and returns both as one
 * ScannedBlock. Token metadata comes from eth_call reads of the contract. EvmHex holds the hex
 * quantity, address, checksum, topic and ABI decoding these calls share.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NeoPaymentWatcher.Chains.Evm;

/// <summary>
/// A chain reader for the Ethereum family over JSON-RPC: native transfers come from the block's transactions
/// and their receipts, token transfers from the ERC-20 Transfer logs.
/// </summary>
public class EvmChainClient : IChainClient
{
    // The ERC-20 symbol() and decimals() selectors.
    private const string SymbolSelector = "0x95d89b41";
    private const string DecimalsSelector = "0x313ce567";

    protected JsonRpcClient Rpc { get; }

    public EvmChainClient(ChainProfile chain, ILogger<EvmChainClient> logger)
    {
        // Every node is checked against the profile's chain id before its first use and again once
        // its pass is a minute old.
        this.Rpc = new JsonRpcClient(chain.RpcUrls, logger, NetworkCheck(chain));
        this.Chain = chain;
    }

    public ChainProfile Chain { get; }

    /// <summary>
    /// Throws when no node reports the expected chain, with the first mismatch message if any node
    /// answered.
    /// </summary>
    public Task VerifyNetworkAsync(CancellationToken ct) => this.Rpc.CheckNowAsync(ct);

    private static Func<JsonRpcClient, int, CancellationToken, Task<string?>> NetworkCheck(ChainProfile chain)
        => async (node, endpoint, ct) =>
        {
            // Goes through CallEndpointAsync so exactly the node being checked is asked, with no
            // failover and no nested check. Example: "0x1" reads as 1 and passes only if ChainId
            // is 1.
            var chainId = EvmHex.ToInt64((await node.CallEndpointAsync(endpoint, "eth_chainId", [], ct)).GetString());
            return chainId == chain.ChainId
                ? null
                : $"The RPC node is on chain {chainId}, but this server expects {chain.DisplayName} {chain.Network} (chain {chain.ChainId}).";
        };

    public async Task<uint> GetTipAsync(CancellationToken ct)
    {
        var result = await this.Rpc.CallAsync("eth_blockNumber", [], ct);
        return (uint)EvmHex.ToInt64(result.GetString());
    }

    public async Task<long?> GetBlockTimeAsync(uint index, CancellationToken ct)
    {
        // false asks for transaction hashes only, enough for the timestamp; a block not yet mined
        // comes back as JSON null and is refused.
        var block = await this.Rpc.CallAsync("eth_getBlockByNumber", [EvmHex.Quantity(index), false], ct);
        if (block.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"Block {index} is not available from the node yet.");

        // Block timestamps are seconds; example: 0x65 is 101 s, returned as 101,000 ms.
        return EvmHex.ToInt64(block.GetProperty("timestamp").GetString()) * 1000L;
    }

    /// <summary>
    /// Switches to the next configured node. Returns false when there is no other node.
    /// </summary>
    public bool UseAnotherNode() => this.Rpc.PreferNext();

    public virtual async Task<ScannedBlock> ScanBlockAsync(
        uint index,
        IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes,
        CancellationToken ct)
    {
        var number = EvmHex.Quantity(index);
        // true asks for full transaction objects, from which the native candidates' recipients and
        // values are read.
        var block = await this.Rpc.CallAsync("eth_getBlockByNumber", [number, true], ct);
        if (block.ValueKind != JsonValueKind.Object)
            // Not mined yet.
            throw new InvalidOperationException($"Block {index} is not available from the node yet.");

        // The hash ties both halves of the scan to this exact block: receipts are checked against
        // it and the log filter asks by blockHash, not by number.
        var hash = block.GetProperty("hash").GetString()!;
        var time = EvmHex.ToInt64(block.GetProperty("timestamp").GetString()) * 1000L;

        var transfers = new List<TokenTransfer>();

        // Native transfers count only when their receipt shows success: a reverted transfer is in the block
        // but has moved nothing.
        if (tokenHashes.Contains("native") && block.TryGetProperty("transactions", out var transactions))
            foreach (var candidate in EvmTransfers.NativeCandidates(transactions, watchedKeys))
            {
                // One receipt request per candidate, awaited in turn.
                var receipt = await this.Rpc.CallAsync("eth_getTransactionReceipt", [candidate.TxId], ct);
                if (EvmTransfers.Succeeded(receipt, candidate.TxId, hash))
                {
                    transfers.Add(EvmTransfers.Native(candidate, index, time));
                }
            }

        // The "native" marker is not a contract and is left out of the log filter.
        var contracts = tokenHashes.Where(t => t != "native").ToArray();
        // Without a watched contract or a watched address no log query is sent.
        if (contracts.Length > 0 && watchedKeys.Count > 0)
        {
            // The receiving address is a topic of its own, so the node filters the logs to the watched addresses.
            var filter = new
            {
                blockHash = hash,
                address = contracts,
                topics = TransferTopics(watchedKeys),
            };

            var logs = await this.Rpc.CallAsync("eth_getLogs", [filter], ct);
            transfers.AddRange(EvmTransfers.ParseLogs(logs, index, time, watchedKeys, tokenHashes));
        }

        return new ScannedBlock(index, time, transfers);
    }

    /// <summary>
    /// The topics of a log filter for Transfer events to any of the watched addresses: the event signature,
    /// any sender, and the receivers as 32-byte topic values.
    /// </summary>
    protected static object?[] TransferTopics(IReadOnlySet<string> watchedKeys)
        => new object?[]
        {
            EvmTransfers.TransferTopic,
            null,
            watchedKeys.Select(EvmHex.AddressTopic).ToArray()
        };

    /// <summary>
    /// A token's symbol and number of decimals, read from its contract; the native asset comes from the chain profile.
    /// </summary>
    public async Task<TokenInfo> GetTokenInfoAsync(string tokenHash, CancellationToken ct)
    {
        // The native asset has no contract to ask.
        if (tokenHash == "native")
            return new TokenInfo("native", this.Chain.NativeSymbol, this.Chain.NativeDecimals);

        // Two eth_call reads on the latest state; the symbol may come back as a bytes32 word or as
        // an ABI string.
        var symbol = EvmHex.DecodeString(await this.CallContractAsync(tokenHash, SymbolSelector, ct));
        var decimals = EvmHex.DecodeUInt8(await this.CallContractAsync(tokenHash, DecimalsSelector, ct));

        // An empty symbol is taken as a sign that the address is not an ERC-20 token.
        if (symbol.Length == 0)
            throw new InvalidOperationException($"{tokenHash} returned no symbol; is it an ERC-20 token?");

        return new TokenInfo(tokenHash, symbol, decimals);
    }

    public bool TryCanonicalizeAddress(string input, out string canonical, out string key)
    {
        var ok = EvmHex.TryNormalizeAddress(input, out canonical);
        // The watch key is the lowercase canonical form, the same form TryAddressFromTopic yields
        // for log topics, so both compare as plain strings.
        key = canonical;
        return ok;
    }

    private async Task<string> CallContractAsync(string contract, string selector, CancellationToken ct)
    {
        // Only to and data are sent; the call reads state and submits no transaction.
        var result = await this.Rpc.CallAsync(
            "eth_call",
            [new { to = contract, data = selector }, "latest"],
            ct);
        return result.GetString()!;
    }
}

/// <summary>
/// Hex helpers for JSON-RPC quantities, addresses, log topics and ABI-encoded return values.
/// </summary>
public static class EvmHex
{
    /// <summary>
    /// Lowercase hex without leading zeros: 255 gives "0xff", 0 gives "0x0".
    /// </summary>
    public static string Quantity(ulong value) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);

    public static BigInteger ToBigInteger(string? hex)
    {
        if (string.IsNullOrEmpty(hex))
            return BigInteger.Zero;

        // Null, empty and a bare "0x" give zero.
        var digits = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
        return digits.Length == 0
            ? BigInteger.Zero
            : BigInteger.Parse("0" + digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }

    public static long ToInt64(string? hex) => (long)ToBigInteger(hex);

    /// <summary>
    /// The canonical address form (lowercase 0x + 40 hex digits). A mixed-case address must match its
    /// EIP-55 checksum, so a mistyped address is rejected instead of being watched.
    /// </summary>
    public static bool TryNormalizeAddress(string? value, out string address)
    {
        address = "";
        if (value is null)
            return false;

        var trimmed = value.Trim();
        // 42 characters is "0x" plus 40 hex digits, i.e. 20 bytes.
        if (trimmed.Length != 42
            || !trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            || !trimmed[2..].All(Uri.IsHexDigit))
            return false;

        var digits = trimmed[2..];
        var lower = digits.ToLowerInvariant();

        // An all-lowercase or all-uppercase address carries no checksum and is taken as it is.
        if (digits.Any(char.IsLower) && digits.Any(char.IsUpper) && digits != Checksum(lower))
            return false;

        // The canonical form is lowercase whatever case was given.
        address = "0x" + lower;
        return true;
    }

    /// <summary>The checksummed (EIP-55) spelling of a lowercase hex address.</summary>
    public static string Checksum(string lowerHex)
    {
        // Hashes the 40 lowercase hex characters, without 0x, as ASCII.
        var hash = Keccak.Hash256(System.Text.Encoding.ASCII.GetBytes(lowerHex));
        var chars = lowerHex.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Character i uses hash nibble i, high nibble first: i = 0 reads the top half of byte
            // 0, i = 1 its bottom half. A letter is upper-cased when its nibble is 8 or more;
            // digits stay as they are.
            var nibble = i % 2 == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 0x0F;
            if (nibble >= 8)
                chars[i] = char.ToUpperInvariant(chars[i]);
        }

        return new string(chars);
    }

    /// <summary>A canonical address as a 32-byte topic value (sender and receiver are topics of a Transfer log).</summary>
    public static string AddressTopic(string address) => "0x" + new string('0', 24) + address[2..];

    /// <summary>The trailing 20 bytes of a 32-byte topic value as a canonical address.</summary>
    public static bool TryAddressFromTopic(string? topic, out string address)
    {
        address = "";
        // 66 characters is "0x" plus 64 hex digits; the address is the last 40, from index 26.
        if (topic is null || topic.Length != 66 || !topic.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return false;

        return TryNormalizeAddress("0x" + topic[26..], out address);
    }

    /// <summary>
    /// An ABI return value as text: either a static 32-byte word (an older `bytes32` symbol) or the dynamic
    /// string encoding (offset, length, data).
    /// </summary>
    public static string DecodeString(string? hex)
    {
        // A null or bare "0x" result decodes to no bytes and so to an empty string.
        var bytes = Convert.FromHexString(hex is { Length: > 2 } ? hex[2..] : "");
        // Exactly one word is read as a bytes32 symbol, with its NUL padding trimmed.
        if (bytes.Length == 32)
            return System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        if (bytes.Length < 64)
            return "";

        // Example: offset 32 and length 4 read bytes 64 to 67, after checking 32 + 32 + 4 against
        // the byte count.
        var offset = (int)Word(bytes, 0);
        var length = (int)Word(bytes, offset);
        if (offset + 32 + length > bytes.Length)
            return "";
        return System.Text.Encoding.UTF8.GetString(bytes, offset + 32, length);
    }

    /// <summary>
    /// Reads the whole returned word as one number.
    /// </summary>
    public static int DecodeUInt8(string? hex) => (int)ToBigInteger(hex);

    /// <summary>
    /// An out-of-range offset reads as zero; for the length word that makes DecodeString's bounds
    /// check fail, giving an empty string.
    /// </summary>
    private static BigInteger Word(byte[] bytes, int offset)
        => offset + 32 > bytes.Length
            ? BigInteger.Zero
            : new BigInteger(bytes.AsSpan(offset, 32), isUnsigned: true, isBigEndian: true);
}

/// <summary>
/// A native value transfer to a watched address whose success still has to be confirmed by its receipt.
/// </summary>
public sealed record NativeCandidate(string TxId, string From, string To, BigInteger Value);
