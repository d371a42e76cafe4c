/*
 * Pure helpers that compare a checkpoint with a node's newest block and judge whether a block time
 * is recent. The listener uses IsAhead and IsCurrent together to tell a lagging node from a
 * checkpoint that belongs to another chain.
 */
using System;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// The block arithmetic the listener's checkpoint is read with.
/// </summary>
public static class ChainPosition
{
    /// <summary>
    /// How far a block's time may be from now for the block to count as current.
    /// </summary>
    public static readonly TimeSpan CurrentWithin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Whether the checkpoint is further ahead of the node's newest block than the tolerance allows.
    /// </summary>
    public static bool IsAhead(long position, long tip, long tolerance) => position - tip > tolerance;

    /// <summary>
    /// Whether the checkpoint is within the tolerance of the node's newest block, in either direction.
    /// </summary>
    public static bool InStep(long position, long tip, long tolerance) =>
        tip - position <= tolerance && !IsAhead(position, tip, tolerance);

    /// <summary>
    /// Whether the block time, in Unix milliseconds, lies within <see cref="CurrentWithin"/> of now.
    /// </summary>
    public static bool IsCurrent(long? newestBlockTime, DateTimeOffset now)
    {
        // A missing, zero or negative time, or one beyond what DateTimeOffset can hold (which
        // FromUnixTimeMilliseconds would reject), never counts as current.
        if (newestBlockTime is not { } time || time <= 0 || time > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            return false;

        var age = now - DateTimeOffset.FromUnixTimeMilliseconds(time);
        // Duration makes the check symmetric, so a block time up to five minutes in the future
        // also counts as current.
        return age.Duration() <= CurrentWithin;
    }
}
