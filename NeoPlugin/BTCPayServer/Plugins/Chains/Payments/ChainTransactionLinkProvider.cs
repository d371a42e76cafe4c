/*
 * Builds block-explorer links for payments by putting a transaction id taken from the payment id
 * into the configured explorer format string. The general provider takes everything before the
 * first dash. The NEAR provider accepts only ids that end in its payment method's suffix, strips
 * that suffix and the notify index before it, and rejects an empty result or one containing '@'.
 * Both return null when no explorer link is configured.
 */
using System;
using System.Globalization;
using BTCPayServer.Services;

namespace BTCPayServer.Plugins.Chains.Payments;

/// <summary> Links a payment to the explorer by the transaction id, the part of the payment id before the first dash. </summary>
public class ChainTransactionLinkProvider : DefaultTransactionLinkProvider
{
    public ChainTransactionLinkProvider(string? blockExplorerLink) : base(blockExplorerLink)
    {
    }

    public override string? GetTransactionLink(string paymentId)
    {
        if (string.IsNullOrEmpty(BlockExplorerLink))
            return null;
        // For "abc-3-M" this gives "abc"; an id with no dash is used whole.
        var transactionId = paymentId.Split('-')[0];
        // The explorer link is a composite format string, and the transaction id fills its {0}.
        return string.Format(CultureInfo.InvariantCulture, BlockExplorerLink, transactionId);
    }
}

/// <summary>
/// Links a NEAR payment to the explorer. Only payment ids recorded under this payment method get a link; the
/// transaction id is read from the end of the payment id.
/// </summary>
public class NearTransactionLinkProvider : DefaultTransactionLinkProvider
{
    private readonly BTCPayServer.Payments.PaymentMethodId paymentMethodId;

    public NearTransactionLinkProvider(string? blockExplorerLink,
        BTCPayServer.Payments.PaymentMethodId paymentMethodId) : base(blockExplorerLink)
    {
        this.paymentMethodId = paymentMethodId;
    }

    public override string? GetTransactionLink(string paymentId)
    {
        if (string.IsNullOrEmpty(BlockExplorerLink))
            return null;
        // A payment id is the transaction id, the notify index and the payment method id, in that order.
        var suffix = "-" + paymentMethodId?.ToString();
        if (!paymentId.EndsWith(suffix, StringComparison.Ordinal))
            return null;
        // For "Tx1-4-M" with suffix "-M", before is "Tx1-4"; the last dash separates the notify
        // index, which leaves "Tx1" and lets a transaction id contain dashes.
        var before = paymentId[..^suffix.Length];
        var dash = before.LastIndexOf('-');
        // A dash at index 0 or no dash means there is no transaction id before the notify index.
        if (dash <= 0)
            return null;
        var transactionId = before[..dash].TrimEnd('-');
        if (transactionId.Length == 0 || transactionId.Contains('@'))
            return null;
        return string.Format(CultureInfo.InvariantCulture, BlockExplorerLink, transactionId);
    }
}
