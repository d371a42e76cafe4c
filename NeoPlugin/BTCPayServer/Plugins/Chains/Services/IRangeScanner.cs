/*
 * Declares a cancellable scanner that takes a block range plus sets of watched keys and token
 * hashes and returns a ScannedRange.
 */

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Scanning primitive used by the watcher.
/// </summary>
public interface IRangeScanner
{
    /// <summary>
    /// Largest number of blocks one range should cover.
    /// </summary>
    int MaxBlocksPerRange { get; }
    /// <summary>
    /// Delay between scanning passes.
    /// </summary>
    TimeSpan PollInterval { get; }

    /// <summary>
    /// Scan a range of blocks for activity touching our watched keys.
    /// </summary>
    Task<ScannedRange> ScanRangeAsync(
        uint from,
        uint to,
        IReadOnlySet<string> watchedKeys,
        IReadOnlySet<string> tokenHashes,
        CancellationToken ct);
}
