/*
 * Describes one payable asset on a chain, keyed by its TokenHash, with flags for the native
 * currency and for whether a setting supplied its contract.
 */
namespace BTCPayServer.Plugins.Chains;

public sealed record PaymentMethodDefinition
{
    public required string Currency { get; init; }
    public required string CurrencyName { get; init; }
    /// <summary>
    /// When 2 assets or more are on a chain. We need to be able to disambiguate them.
    /// If none, just use the currency
    /// </summary>
    public required string DisplayName { get; init; }
    /// <summary>
    /// Holds the chain's normalized contract form or "native"; ChainDefaults may replace it from a
    /// setting and drops a method whose hash stays empty.
    /// </summary>
    public required string TokenHash { get; init; }
    /// <summary>The token's decimals.</summary>
    public required int Decimals { get; init; }
    public required int Divisibility { get; init; }
    public string[] RateRules { get; init; } = [];

    /// <summary>The setting the method's contract was taken from. Null for a compiled-in method.</summary>
    public string? ConfiguredBy { get; init; }
    /// <summary>Whether this method is one the operator configured rather than one the build compiled in.</summary>
    public bool Configured => ConfiguredBy is not null;

    /// <summary>Native currency (ether, OKB, bnb), not an ERC20/BEP20 token.</summary>
    public bool IsNative => TokenHash == "native";
}
