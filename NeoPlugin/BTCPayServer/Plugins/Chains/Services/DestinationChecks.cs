/*
 * Asks a chain client whether addresses a shopper chose can receive payments, but only when that
 * client implements IDestinationChecker. Any failure other than cancellation is treated as no
 * answer and yields null, so an unreachable node never blocks a choice. ScannedRange holds the
 * bounds of one listener step together with the transfers decoded from it.
 */
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>The answer to whether an address chosen by a shopper is one its chain accepts a payment at.</summary>
/// <param name="Usable">Whether the chain accepts the address, as far as the chain can say it.</param>
/// <param name="Note">What the chain said about the address, for the one who chose it.</param>
public sealed record DestinationCheck(bool Usable, string? Note)
{
    /// <summary>
    /// Usable with no note to show.
    /// </summary>
    public static readonly DestinationCheck Fine = new(true, null);
}

/// <summary>
/// Asks about addresses through their chain client, and says nothing when they cannot be asked at all.
/// </summary>
public static class DestinationChecks
{
    /// <summary>
    /// The note of the first address the chain's client rejects, or null when the client
    /// cannot check addresses, none is rejected or the node does not answer.
    /// </summary>
    public static async Task<string?> FirstProblemAsync(
        IChainClient client, IEnumerable<string> addresses, PaymentMethodDefinition method, CancellationToken ct)
    {
        // Clients that cannot check addresses raise no objection.
        if (client is not IDestinationChecker checker)
            return null;
        foreach (var address in addresses)
        {
            DestinationCheck check;
            try
            {
                check = await checker.CheckAsync(address, method, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return null;
            }
            // Checking stops at the first rejected address, so later ones are never asked. A
            // rejection that carries a null note also yields null.
            if (!check.Usable)
                return check.Note;
        }
        return null;
    }

    /// <summary>
    /// Returns the note whether or not the address is usable, so an accepted address can still
    /// carry a remark.
    /// </summary>
    public static async Task<string?> NoteAsync(IChainClient client, string address, PaymentMethodDefinition method, CancellationToken ct)
    {
        if (client is not IDestinationChecker checker)
            return null;
        try
        {
            return (await checker.CheckAsync(address, method, ct)).Note;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// <summary>
/// What the listener scanned one step at: the bounds it read to, and the transfers it decoded
/// out of those blocks - so a transfer can be read from the place it already has been.
/// </summary>
/// <param name="To">The newest block the range covers.</param>
/// <param name="ToTime">The time of that block.</param>
/// <param name="Transfers">Every transfer of the wallet's tokens in the range.</param>
public sealed record ScannedRange(uint To, long ToTime, IReadOnlyList<TokenTransfer> Transfers);
