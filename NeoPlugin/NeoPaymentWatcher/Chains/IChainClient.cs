/*
 * Describes each supported network with a ChainProfile and defines the record shapes for tokens,
 * transfers and scanned blocks. IChainClient is the contract a chain implementation follows:
 * confirm its network, read the tip height, scan blocks by index for transfers, look up token
 * details and canonicalize addresses. JsonRpcException carries the details of an error answer from
 * a node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace NeoPaymentWatcher.Chains
{
    /// <summary>
    /// Kind is compared with the four constants below. An "evm" profile needs ChainId, and any kind
    /// other than evm, near or solana needs NetworkMagic. NetworkKey reads these through .Value and
    /// throws when they are null. For example, chain id 1 gives "evm:1" and a near network
    /// "mainnet" gives "near:mainnet".
    /// </summary>
    public sealed record ChainProfile(
        string Kind,
        string Network,
        string DisplayName,
        string NetworkLabel,
        long? ChainId,
        uint? NetworkMagic,
        string NativeSymbol,
        int NativeDecimals,
        string ExplorerTx,
        int Confirmations,
        string[] RpcUrls,
        string? NativeTransferLog = null)
    {
        public const string NeoN3 = "neo-n3";
        public const string Evm = "evm";
        public const string Near = "near";
        public const string Solana = "solana";

        public bool IsEvm => Kind == Evm;
        public bool IsNear => Kind == Near;
        public bool IsSolana => Kind == Solana;

        /// <summary>Stable per-network key used for actor ids, ban scores and "by chain" lookups.</summary>
        public string NetworkKey => IsEvm
            ? "evm:" + ChainId!.Value.ToString(CultureInfo.InvariantCulture)
            : IsNear
                ? "near:" + Network
                : IsSolana
                    ? "solana:" + Network
                    : NetworkMagic!.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Joins the two names with a middle dot, e.g. "Neo · Mainnet".
        /// </summary>
        public string Label => $"{DisplayName} · {NetworkLabel}";

        /// <summary>
        /// Returns null when either the transaction id or the template is missing. Otherwise every
        /// "{tx}" in the template is replaced, and a template without the placeholder comes back
        /// unchanged.
        /// </summary>
        public string? ExplorerUrl(string? txId)
            => txId is null || ExplorerTx is null ? null : ExplorerTx.Replace("{tx}", txId);
    }

    public sealed record TokenInfo(string Hash, string Symbol, int Decimals);

    /// <summary>
    /// NotifyIndex separates several transfers emitted by the same transaction. Amount is a
    /// BigInteger, so large token values cannot overflow.
    /// </summary>
    public sealed record TokenTransfer(string TxId, int NotifyIndex, uint BlockIndex, long BlockTime, string TokenHash, string From, string To, BigInteger Amount);

    /// <summary>
    /// Time uses the same unit as each transfer's BlockTime.
    /// </summary>
    public sealed record ScannedBlock(uint Index, long Time, IReadOnlyList<TokenTransfer> Transfers);

    public interface IChainClient
    {
        ChainProfile Chain { get; }

        Task VerifyNetworkAsync(CancellationToken ct);
        /// <summary>
        /// The tip is a uint, the same type as the index ScanBlockAsync takes and the BlockIndex on
        /// each transfer.
        /// </summary>
        Task<uint> GetTipAsync(CancellationToken ct);

        /// <summary>
        /// Scan one block for token transfers (NEP-17 / ERC-20). <paramref name="watchedKeys"/> are the
        /// chain's own address keys (for both ends), <paramref name="tokenHashes"/> the tracked contracts.
        /// Either set empty means "don't filter".
        /// </summary>
        Task<ScannedBlock> ScanBlockAsync(uint index, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, CancellationToken ct);

        /// <summary>
        /// The hash is passed as text, matching TokenTransfer.TokenHash and the tokenHashes set
        /// used by ScanBlockAsync.
        /// </summary>
        Task<TokenInfo> GetTokenInfoAsync(string tokenHash, CancellationToken ct);

        /// <summary>Parse user input into a canonical address + key, or false.</summary>
        bool TryCanonicalizeAddress(string input, out string canonical, out string key);

        /// <summary>Block time (unix seconds) for the block at <paramref name="index"/>, if known. Lets a chain make its
        /// delayed <em>native</em> scan credit the same block-time carrier as its token transfers. The default says "not
        /// known", which just leaves the carrier alone.</summary>
        Task<long?> GetBlockTimeAsync(uint index, CancellationToken ct) => Task.FromResult<long?>(null);

        /// <summary>Moves the client on to another of the configured nodes, when the node in use stands still or is
        /// behind its chain; <see langword="false"/> when there is no other node. A failed call already moves on inside the
        /// client, and a <see cref="JsonRpcException"/>, the node's own answer, is not retried. Default
        /// <see langword="false"/>: a chain with no other node keeps the one it has.</summary>
        bool UseAnotherNode() => false;
    }

    /// <summary>Chain RPC fault — the node answered, but with an error or a reverted execution.</summary>
    public sealed class JsonRpcException : Exception
    {
        public JsonRpcException(string method, int code, string? message, string? name, string? cause)
            : base($"{method} failed: {message ?? name ?? "error " + code.ToString(CultureInfo.InvariantCulture)}")
        {
            Method = method;
            Code = code;
            Name = name;
            Cause = cause;
        }

        /// <summary>
        /// All four properties are get-only, so their values can only be set within this class.
        /// </summary>
        public string Method { get; }
        public int Code { get; }
        public string Name { get; }
        public string Cause { get; }
    }
}
