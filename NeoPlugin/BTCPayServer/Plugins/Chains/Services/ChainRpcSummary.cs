/*
 * Plain data holders that describe a chain's node reachability, its sync state and how far the
 * listener has scanned. They come with a per-payment-method status view that reads one chain
 * summary, and with the exception type that Loop catches to treat a node as unverified.
 */
using System;
using BTCPayServer.Abstractions.Contracts;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// The state of a chain's node and of its listener.
/// </summary>
public sealed class ChainRpcSummary
{
    public required string ChainId { get; init; }

    public required string DisplayName { get; init; }

    public bool RpcAvailable { get; set; }

    public bool Synced { get; set; }

    public long? LatestBlockOnNode { get; set; }

    public long? LatestBlockScanned { get; set; }

    public string Error { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// True only when the node is both reachable and synced.
    /// </summary>
    public bool Available => RpcAvailable && Synced;
}

/// <summary>
/// A payment method's sync status, taken from its chain's summary.
/// </summary>
public sealed class ChainSyncStatus : ISyncStatus
{
    public required string PaymentMethodId { get; set; }

    public required ChainRpcSummary Summary { get; init; }

    /// <summary>
    /// Reads through the shared summary, so any change to that summary is seen by every status that
    /// holds it.
    /// </summary>
    public bool Available => Summary.Available;
}

/// <summary>
/// Raised when a chain's node could not be verified, so that nothing is read from it.
/// </summary>
public sealed class ChainNodeUnverifiedException : Exception
{
    /// <summary>
    /// Loop catches this type, logs its message, and waits UnreadableNodeRetryMs with the
    /// checkpoint unchanged.
    /// </summary>
    public ChainNodeUnverifiedException(string message, Exception inner) : base(message, inner) { }
}
