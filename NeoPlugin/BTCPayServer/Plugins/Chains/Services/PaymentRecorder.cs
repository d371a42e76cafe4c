/*
 * Records token transfers that a watcher reports as payments on the open invoice that holds the
 * receiving address. RecordAsync finds the token's payment method and handler and parses the
 * receiver. It asks ResolveInvoice for the invoice, skips a transfer whose derived payment id is
 * already on that invoice, and counts the amount with the decimals the caller supplies. It then
 * adds the payment and publishes the invoice events. ResolveInvoice, InPaymentWindow and WhyNot
 * share one window rule: InPaymentWindow decides whether the transfer counts, and WhyNot puts the
 * failed test into words for the log. Any failed step returns without recording anything.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Events;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains.Payments;
using BTCPayServer.Services.Invoices;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Records the transfers a watcher reports as invoice payments. It finds the open invoice that the transfer
/// pays, records a payment for it, and publishes the invoice events that carry the payment.
/// </summary>
public sealed class PaymentRecorder
{
    public PaymentRecorder(
        AddressAllocator allocator,
        InvoiceRepository invoices,
        PaymentMethodHandlerDictionary handlers,
        PaymentService payments,
        EventAggregator events,
        ILogger<PaymentRecorder> logger)
    {
        _allocator = allocator;
        _invoices = invoices;
        _handlers = handlers;
        _payments = payments;
        _events = events;
        _logger = logger;
    }

    /// <param name="decimalsFor"> Gives the decimals that the <em> contract on the chain </em> reports. The
    /// amount is counted with these. <c> null </c> records nothing. </param>
    public async Task RecordAsync(ChainDefinition chain, TokenTransfer transfer, Func<PaymentMethodDefinition, Task<int?>> decimalsFor)
    {
        // A token the chain does not define is not a payment here, so the method returns without a
        // log line.
        var method = chain.FindByToken(transfer.TokenHash);
        if (method is null)
            return;
        var paymentMethodId = chain.PaymentMethodId(method);
        if (!_handlers.TryGetValue(paymentMethodId, out var handler))
            return;

        var when = DateTimeOffset.FromUnixTimeMilliseconds(transfer.BlockTime);
        // The receiver is split into the address the prompt's destination must equal and a key
        // that selects the allocator's claim; an unparsable receiver is dropped silently.
        if (!AddressRules.TryParseReceiver(chain, transfer.To, out var address, out var key))
            return;

        // A null result means either no matching invoice or a transfer outside the window;
        // ResolveInvoice has already logged which.
        var invoice = await ResolveInvoice(paymentMethodId, address, key, when, transfer);
        if (invoice is null)
            return;
        // The id depends only on the transaction, notify index and method, so a transfer reported
        // again finds its earlier payment here and is skipped.
        var id = PaymentId(paymentMethodId, transfer);
        if (invoice.GetPayments(false).Any(p => p.Id == id))
            return;

        // Decimals are fetched only after the invoice matched and the payment proved new, so
        // transfers that will be dropped cost no contract query.
        var decimals = await decimalsFor(method);
        if (decimals is not { } places)
            return;

        // The confirmation count is one more than the chain's finality depth, so with
        // FinalityBlocks 12 the payment carries 13 confirmations and is stored as Settled straight
        // away.
        var details = new ChainPaymentData
        {
            TransactionId = transfer.TxId,
            NotifyIndex = transfer.NotifyIndex,
            BlockIndex = transfer.BlockIndex,
            From = transfer.From,
            To = address,
            ConfirmationCount = chain.FinalityBlocks + 1
        };
        var data = new Data.PaymentData
        {
            Id = id,
            InvoiceDataId = invoice.Id,
            Amount = ToDecimal(transfer.Amount, places),
            Currency = method.Currency,
            Created = when,
            Status = PaymentStatus.Settled
        }.Set(invoice, handler, details);

        // A null entity means the payment was not added, and in that case nothing is logged or
        // published.
        var entity = await _payments.AddPayment(data, [transfer.TxId]);
        if (entity is null)
            return;

        _logger.LogInformation("{Chain}: {Amount} {Currency} for invoice {Invoice} in block {Block} ({Tx})",
            paymentMethodId, data.Amount, method.Currency, invoice.Id, transfer.BlockIndex, transfer.TxId);

        // The first event carries the new payment entity; the second asks for the invoice itself
        // to be updated.
        _events.Publish(new InvoiceEvent(invoice, InvoiceEvent.ReceivedPayment) { Payment = entity });
        _events.Publish(new InvoiceNeedUpdateEvent(invoice.Id));
    }

    /// <summary> The slack added to the clock check, so the block's clock and the invoice's clock can disagree a little. </summary>
    internal static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The invoice this transfer pays, if there is one. Without a reference, a transfer counts only in a block
    /// newer than the one the chain had when the invoice took the address. With a reference, it counts at any
    /// time until the invoice expires, plus the reuse grace.
    /// </summary>
    private async Task<InvoiceEntity?> ResolveInvoice(PaymentMethodId paymentMethodId, string address, string? key, DateTimeOffset when, TokenTransfer transfer)
    {
        // The claim links the address key to an invoice; it also supplies AfterBlock, the block
        // mark, and Reference, which picks the window rule.
        var claim = await _allocator.CurrentClaim(paymentMethodId, key);
        var invoice = claim is null ? null : await _invoices.GetInvoice(claim.InvoiceId);
        var prompt = invoice?.GetPaymentPrompt(paymentMethodId);

        // The invoice's prompt must still show exactly this address, compared ordinally, so a
        // claim whose invoice now shows another destination attributes nothing.
        if (claim is null || invoice is null || prompt?.Destination is null ||
            !string.Equals(prompt.Destination, address, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "{Chain}: transfer {Tx} to {Address} in block {Block} matches no open invoice; ignored",
                paymentMethodId, transfer.TxId, address, transfer.BlockIndex);
            return null;
        }

        (long After, long Block)? mark = claim.AfterBlock is { } after ? (after, transfer.BlockIndex) : null;
        // Without AfterBlock the mark is null and the check falls back to comparing times; a
        // non-null Reference selects the looser rule that checks only the monitoring window.
        if (InPaymentWindow(invoice.Status, invoice.InvoiceTime, invoice.MonitoringExpiration, when, claim.Reference != null, mark))
            return invoice;

        // With a reference, the window can fail only through ShouldReserve, which is WhyNot's
        // first test, so WhyNot needs no byReference flag.
        _logger.LogInformation("{Chain}: transfer {Tx} to {Address} in block {Block} is not counted for invoice {Invoice}, which holds the address: {Reason}",
            paymentMethodId, transfer.TxId, address, transfer.BlockIndex, invoice.Id, WhyNot(invoice.Status, invoice.MonitoringExpiration, when, mark));
        return null;
    }

    /// <summary>
    /// Whether a transfer counts against an invoice that holds its address. The invoice must still be watched,
    /// counting the reuse grace after monitoring ends. With a reference, that is all. Without a reference, the
    /// transfer must be in a block newer than the mark and at most <see cref="ClockTolerance"/> older than the
    /// invoice.
    ///
    /// <para>
    /// The mark is the newest block the chain had when the invoice took the address. When
    /// <paramref name="mark"/> is null, the transfer's time must not be earlier than the invoice's time.
    /// </para>
    /// </summary>
    internal static bool InPaymentWindow(InvoiceStatus status, DateTimeOffset invoiceTime, DateTimeOffset monitoringExpiration,
        DateTimeOffset when, bool byReference,
        (long After, long Block)? mark = null)
    {
        // Lateness is judged by the block's time rather than the arrival time, against the
        // monitoring expiration extended by ReuseGrace.
        if (!AddressAllocator.ShouldReserve(status, monitoringExpiration + AddressAllocator.ReuseGrace, when))
            return false;
        if (!byReference)
        {
            // Both times are cut to whole seconds, so a transfer in the same second as the invoice
            // counts even if its milliseconds are earlier.
            if (mark is not (var after, var block))
                return when.ToUnixTimeSeconds() >= invoiceTime.ToUnixTimeSeconds();
            // The block test is strict: with mark (100, 100) the transfer never counts, while
            // (100, 101) counts even if its block time is up to five minutes before the invoice.
            return block > after && (when + ClockTolerance).ToUnixTimeSeconds() >= invoiceTime.ToUnixTimeSeconds();
        }
        return true;
    }

    /// <summary> Why a transfer was not counted against a held invoice. Only for the log. </summary>
    internal static string WhyNot(InvoiceStatus status, DateTimeOffset monitoringExpiration, DateTimeOffset when, (long After, long Block)? mark)
    {
        // The tests run in the same order as in InPaymentWindow, so the first test that fails is
        // the one reported; the last message covers the time test with or without a mark.
        if (!AddressAllocator.ShouldReserve(status, monitoringExpiration + AddressAllocator.ReuseGrace, when))
            return status == InvoiceStatus.Expired ? "the invoice expired and is no longer watched" : $"the invoice is {status} and takes no further payment";
        if (mark is (var after, var block) && block <= after)
            return $"it was on the chain before the invoice took the address, when block {after} was the newest";
        return mark is not null
            ? $"its block is more than {ClockTolerance.TotalMinutes:0} minutes older than the invoice"
            : "its block is older than the invoice";
    }

    /// <summary>
    /// Derived from the transfer instead of stored, so reporting the same transfer again gives the same id
    /// rather than a second payment.
    /// </summary>
    public static string PaymentId(PaymentMethodId paymentMethodId, TokenTransfer transfer) =>
        $"{transfer.TxId}-{transfer.NotifyIndex.ToString(CultureInfo.InvariantCulture)}-{paymentMethodId}";

    /// <summary>
    /// Parsing allows only digits and a decimal point, so a sign or group separator in the
    /// formatted text, or a value beyond decimal's range, makes Parse throw.
    /// </summary>
    public static decimal ToDecimal(BigInteger units, int decimals) =>
        decimal.Parse(TokenAmount.Format(units, decimals), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    private readonly AddressAllocator _allocator;
    private readonly InvoiceRepository _invoices;
    private readonly PaymentMethodHandlerDictionary _handlers;
    private readonly PaymentService _payments;
    private readonly EventAggregator _events;
    private readonly ILogger<PaymentRecorder> _logger;
}
