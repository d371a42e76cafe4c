/*
 * Describes one chain a plugin settles on: its kind, network, native coin, RPC endpoints, explorer
 * pattern and the token payment methods accepted there. Derived members classify the kind, build
 * payment-method ids from currency and chain id, look up methods by token hash, and convert the
 * definition into a ChainProfile.
 */
using BTCPayServer.Payments;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains;

/// <summary>One chain a plugin can settle on.</summary>
public sealed record ChainDefinition
{
    /// <summary>Chain name; also the suffix of every payment-method id on this chain.</summary>
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string DisplayName { get; init; }
    public required string NetworkLabel { get; init; }
    public required string NativeSymbol { get; init; }
    public required int NativeDecimals { get; init; }
    public uint? NetworkMagic { get; init; }
    public long? ChainId { get; init; }
    /// <summary>JSON-RPC endpoints for the watcher.</summary>
    public required string[] JsonRpcUris { get; init; }
    /// <summary>Block explorer transaction-page pattern with "{0}" standing for the hash.</summary>
    public required string BlockExplorerLink { get; init; }
    public required string CryptoImagePath { get; init; }
    public double BlockTimeSeconds { get; init; } = 15.0;
    public int FinalityBlocks { get; init; }
    public string? NativeTransferLog { get; init; }
    public required IReadOnlyList<PaymentMethodDefinition> PaymentMethods { get; init; }
    public bool TokensBySetting { get; init; }
    /// <summary>Why this chain could not be loaded, one sentence per problem. Empty means configured.</summary>
    public IReadOnlyList<string> ConfigurationProblems { get; init; } = [];

    public bool IsEvm => Kind == "evm";
    public bool IsNear => Kind == "near";
    public bool IsSolana => Kind == "solana";
    /// <summary>
    /// This is true only for the "solana" kind.
    /// </summary>
    public bool MatchesByReference => IsSolana;

    /// <summary>
    /// Any kind other than evm, near or solana falls through to the "N..." placeholder.
    /// </summary>
    public string AddressPlaceholder => IsEvm ? "0x..."
        : IsNear ? "shop.near"
        : IsSolana ? "Wallet address"
        : "N...";

    /// <summary>
    /// This is the number of blocks in ten minutes plus the finality depth. For example, 15-second
    /// blocks give 600/15 = 40, and with FinalityBlocks 2 the result is 42. The cast truncates
    /// fractions, and Max keeps at least one block when blocks are slower than ten minutes.
    /// </summary>
    public long SyncTolerance => (long)Math.Max(1, TimeSpan.FromMinutes(10).TotalSeconds / BlockTimeSeconds) + FinalityBlocks;

    /// <summary>
    /// The id is the currency, a hyphen and the chain id, so currency "USDT" on chain "eth" gives
    /// "USDT-eth".
    /// </summary>
    public PaymentMethodId PaymentMethodId(PaymentMethodDefinition method) => new PaymentMethodId(method.Currency + "-" + Id);

    /// <summary>
    /// The lookup ignores case and returns the first match. The set below compares ordinally, so
    /// hashes differing only in case stay separate entries.
    /// </summary>
    public PaymentMethodDefinition? FindByToken(string tokenHash) =>
        PaymentMethods.FirstOrDefault(m => string.Equals(m.TokenHash, tokenHash, StringComparison.OrdinalIgnoreCase));

    public HashSet<string> TokenHashes() => PaymentMethods.Select(m => m.TokenHash).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The explorer pattern's "{0}" is rewritten to "{tx}", and NetworkLabel fills both the second
    /// and fourth constructor positions.
    /// </summary>
    public ChainProfile ToChainProfile() => new ChainProfile(Kind, NetworkLabel, DisplayName, NetworkLabel, ChainId, NetworkMagic,
        NativeSymbol, NativeDecimals, BlockExplorerLink.Replace("{0}", "{tx}"), FinalityBlocks, JsonRpcUris, NativeTransferLog);
}
