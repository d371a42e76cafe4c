/*
 * Splits the block range in half, asks for the balance at the midpoint, and skips any half whose
 * boundary balances are equal. A range narrowed to one block records its net delta. The left half
 * is searched first, so changes come out in ascending block order. Example: from 10 to 13, before
 * 5, after 8; the balance at 11 is 5, so [10,11] is skipped; in [12,13] the balance at 12 is 8,
 * giving (12, +3), and [13,13] is skipped.
 */
using System.Numerics;

namespace BTCPayServer.Plugins.Chains.Near;

/// <summary>
/// Finds the blocks at which a balance changed by bisecting a block range.
/// </summary>
public static class BalanceBisection
{
    /// <summary>
    /// Changes in [from, to] for a balance that was <paramref name="before"/> before
    /// <paramref name="from"/> and <paramref name="after"/> at <paramref name="to"/>. A range
    /// whose boundary balances are equal is taken as unchanged and is not searched further.
    /// Each change is the net over its block and is reported at that block.
    /// </summary>
    public static async Task<List<(uint Block, BigInteger Delta)>> FindChangesAsync(
        uint from, uint to, BigInteger before, BigInteger after, Func<uint, Task<BigInteger>> balanceAt,
        CancellationToken ct)
    {
        // from equal to to is allowed and checks that single block.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(from, to);
        var changes = new List<(uint Block, BigInteger Delta)>();
        async Task Bisect(uint lo, uint hi, BigInteger balanceBeforeLo, BigInteger balanceAtHi)
        {
            ct.ThrowIfCancellationRequested();
            // This is also why a rise and an equal fall inside one range are not reported.
            if (balanceBeforeLo == balanceAtHi)
                return;
            if (lo == hi)
            {
                changes.Add((lo, balanceAtHi - balanceBeforeLo));
                return;
            }
            // Written as lo plus half the span so the sum cannot overflow uint.
            var mid = lo + (hi - lo) / 2;
            var balanceAtMid = await balanceAt(mid);
            await Bisect(lo, mid, balanceBeforeLo, balanceAtMid);
            // mid is below hi here, so mid + 1 cannot overflow.
            await Bisect(mid + 1, hi, balanceAtMid, balanceAtHi);
        }
        await Bisect(from, to, before, after);
        return changes;
    }
}
