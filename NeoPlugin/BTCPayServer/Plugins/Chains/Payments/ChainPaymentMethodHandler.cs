/*
 * Builds the checkout prompt for one chain payment method and validates the store's settings for
 * it. ConfigurePrompt first requires the node to be available and the token check to pass within a
 * bounded time, and only then picks a destination. Chains that match by reference, used with the
 * standard link format, get a shared store address plus a fresh reference; all other cases get an
 * address reserved for the invoice. ValidatePaymentMethodConfig normalizes and checks the
 * addresses, carries activation forward from the previous config, and writes the result back.
 * Every config, prompt detail and payment record is read and written with the one serializer made
 * in the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Payments;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Plugins.Chains.Services;
using BTCPayServer.Plugins.Chains.Solana;
using BTCPayServer.Services.Rates;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Plugins.Chains.Payments;

/// <summary>
/// Creates and validates the payment prompt of one payment method on a chain.
/// </summary>
public class ChainPaymentMethodHandler<TPlugin> : IChainPaymentMethodHandler where TPlugin : class
{
    /// <summary>
    /// Shared by the checkout token check and the save-time token check.
    /// </summary>
    private static readonly TimeSpan TokenCheckDeadline = TimeSpan.FromSeconds(10);

    private readonly ChainRpcProvider<TPlugin> _rpc;
    private readonly AddressAllocator _allocator;

    public ChainPaymentMethodHandler(
        ChainPluginContext<TPlugin> pluginContext,
        ChainDefinition chain,
        PaymentMethodDefinition method,
        ChainRpcProvider<TPlugin> rpc,
        AddressAllocator allocator)
    {
        _rpc = rpc;
        _allocator = allocator;
        // Using one serializer for reading and writing keeps the stored JSON of configs, details
        // and payments in a single shape.
        Serializer = BlobSerializer.CreateSerializer().Serializer;
        PaymentMethodId = chain.PaymentMethodId(method);
        PluginId = pluginContext.PluginId;
        Chain = chain;
        Method = method;
    }

    public JsonSerializer Serializer { get; }

    public PaymentMethodId PaymentMethodId { get; }

    public string PluginId { get; }

    public ChainDefinition Chain { get; }
    public PaymentMethodDefinition Method { get; }

    public Task BeforeFetchingRates(PaymentMethodContext context)
    {
        // The currency and divisibility are the ones declared with the method.
        context.Prompt.Currency = Method.Currency;
        context.Prompt.Divisibility = Method.Divisibility;
        context.Prompt.RateDivisibility = null;
        return Task.CompletedTask;
    }

    public async Task ConfigurePrompt(PaymentMethodContext context)
    {
        // Runs before any allocation, so an unavailable node does not reserve an address.
        if (!_rpc.IsAvailable(Chain.Id))
            throw new PaymentMethodUnavailableException($"The {Chain.DisplayName} node is not available or the listener is behind.");

        // Bounded: this sits on the checkout path, so an unresponsive node must not hold the prompt.
        var tokenState = await _rpc.CheckTokenAsync(Chain, Method, TokenCheckDeadline);
        // The null-forgiving operator relies on Problem being set whenever Verified is false; that
        // text becomes the unavailability message.
        if (!tokenState.Verified)
            throw new PaymentMethodUnavailableException(tokenState.Problem!);

        var config = ParsePaymentMethodConfig(context.PaymentMethodConfig);
        string? correlationRef = null;
        string destination;
        if (SharesAddresses(Chain, config.PaymentLinkFormat))
        {
            // The factory is called for a new reference, and the allocator hands back the address
            // together with it; a null result is reported as the store having no address.
            var shared = await _allocator.AllocateShared(Chain, PaymentMethodId,
                context.Store.Id, context.InvoiceEntity.Id, config.Addresses,
                () => SolanaAddress.NewReference(),
                context.InvoiceEntity.InvoiceTime, context.InvoiceEntity.MonitoringExpiration);
            if (shared is null)
                throw new PaymentMethodUnavailableException($"This store has no {Method.DisplayName} address.");
            (destination, correlationRef) = shared.Value;
        }
        else
        {
            // A null result means no address could be reserved for this invoice, and checkout
            // fails with the message below.
            destination = await _allocator.Allocate(Chain, PaymentMethodId, context.Store.Id, context.InvoiceEntity.Id, config.Addresses,
                context.InvoiceEntity.InvoiceTime, context.InvoiceEntity.MonitoringExpiration,
                _rpc.NewestBlockSeen(Chain.Id))
                ?? throw new PaymentMethodUnavailableException($"Every {Method.DisplayName} address of this store is held by an open invoice or rests after a payment. Add addresses, or wait for one to free up.");
        }

        context.Prompt.Destination = destination;
        // No extra fee is added on top of the invoice amount for this method.
        context.Prompt.PaymentMethodFee = 0.0m;
        // Reference stays null on the per-invoice path, so the stored details show whether the
        // prompt uses a shared address.
        context.Prompt.Details = JObject.FromObject(new ChainPaymentPromptDetails
        {
            PaymentLinkFormat = config.PaymentLinkFormat,
            Reference = correlationRef
        }, Serializer);
    }

    // Chains that match payments by reference share the store's addresses for the standard link format.
    public static bool SharesAddresses(ChainDefinition chain, PaymentLinkFormat format) =>
        chain.MatchesByReference && format == PaymentLinkFormat.Standard;

    /// <summary>
    /// Problems are added to ModelState instead of thrown. The address checks run in sequence:
    /// normalize, then the node checks, then the token check, each only if the one before passed.
    /// The link format is checked on its own, and the config is rewritten even when errors were
    /// added.
    /// </summary>
    public async Task ValidatePaymentMethodConfig(PaymentMethodConfigValidationContext validationContext)
    {
        var config = ParsePaymentMethodConfig(validationContext.Config);
        if (!AddressRules.TryNormalizeAll(Chain, config.Addresses, out var normalized, out var error))
            validationContext.ModelState.AddModelError(nameof(ChainPaymentMethodConfig.Addresses), error!);
        else
        {
            // Replacing the input means the saved config holds the normalized form of each
            // address.
            config.Addresses = normalized;
            var problem = await DestinationChecks.FirstProblemAsync(_rpc.GetClient(Chain.Id), normalized, Method, CancellationToken.None);
            if (problem is not null)
                validationContext.ModelState.AddModelError(nameof(ChainPaymentMethodConfig.Addresses), problem);
            else
            {
                // Bounded: a slow node must not stall the save.
                var mismatch = normalized.Length == 0
                    ? null
                    : await _rpc.CheckTokenAsync(Chain, Method, TokenCheckDeadline) is { State: TokenCheckState.Mismatch } state ? state.Problem : null;
                // Only a Mismatch state produces an error here; any other token state lets the
                // save go on, and the check is skipped when there are no addresses.
                if (mismatch != null)
                    validationContext.ModelState.AddModelError(nameof(ChainPaymentMethodConfig.Addresses), mismatch);
            }
        }
        // Catches numeric values in the JSON that match no named member of the enum.
        if (!Enum.IsDefined(config.PaymentLinkFormat))
            validationContext.ModelState.AddModelError(nameof(ChainPaymentMethodConfig.PaymentLinkFormat), "Unknown payment link format.");
        var previous = validationContext.PreviousConfig is null ? null : ParsePaymentMethodConfig(validationContext.PreviousConfig);
        // Example: the previous config had two addresses and the new one has none and is not
        // activated; the new config still ends up activated.
        config.PreserveActivationFrom(previous);
        // Written back so the caller stores the normalized addresses and the carried activation.
        validationContext.Config = JToken.FromObject(config, Serializer);
    }

    object IPaymentMethodHandler.ParsePaymentMethodConfig(JToken config) =>
        ParsePaymentMethodConfig(config);

    object IPaymentMethodHandler.ParsePaymentPromptDetails(JToken details) =>
        ParsePaymentPromptDetails(details);

    object IPaymentMethodHandler.ParsePaymentDetails(JToken details) =>
        ParsePaymentDetails(details);

    /// <summary>
    /// Throws when the token yields null, for example a JSON null.
    /// </summary>
    public ChainPaymentMethodConfig ParsePaymentMethodConfig(JToken config) =>
        config.ToObject<ChainPaymentMethodConfig>(Serializer) ?? throw new FormatException("Invalid ChainPaymentMethodConfig");

    /// <summary>
    /// Unlike the other parsers, a null result gives default details rather than an error.
    /// </summary>
    public ChainPaymentPromptDetails ParsePaymentPromptDetails(JToken details) =>
        details.ToObject<ChainPaymentPromptDetails>(Serializer) ?? new ChainPaymentPromptDetails();

    public ChainPaymentData ParsePaymentDetails(JToken details) =>
        details.ToObject<ChainPaymentData>(Serializer) ?? throw new FormatException("Invalid ChainPaymentData");
}

public class ChainPaymentMethodConfig
{
    public string[] Addresses { get; set; } = Array.Empty<string>();
    public PaymentLinkFormat PaymentLinkFormat { get; set; }

    /// <summary>
    /// Whether the owner has turned this method on.
    /// </summary>
    public bool Activated { get; set; }

    public void MarkActivated() => Activated = true;

    // A config stays activated once it, or the config it replaces, was set up or switched on.
    public void PreserveActivationFrom(ChainPaymentMethodConfig? previous)
    {
        // Once a config counts as set up, each later config built from it stays activated, even
        // after its addresses are cleared.
        if (WasConfiguredOrActivated() || previous?.WasConfiguredOrActivated() is true)
            MarkActivated();
    }

    // A chain counts once its rule was set up or switched on, or when it is not excluded.
    public bool ActivatesChain(bool excluded) => WasConfiguredOrActivated() || !excluded;

    /// <summary>
    /// A null address array counts as not configured, the same as an empty one.
    /// </summary>
    private bool WasConfiguredOrActivated() => Activated || (Addresses is { Length: > 0 });
}

public class ChainPaymentPromptDetails
{
    /// <summary>Carried from the config.</summary>
    public PaymentLinkFormat PaymentLinkFormat { get; set; }

    /// <summary>Set only when the store's addresses are shared between invoices.</summary>
    public string? Reference { get; set; }
}

public class ChainPaymentData
{
    /// <summary>
    /// Stays 1 when the stored JSON has no value for it.
    /// </summary>
    public int ConfirmationCount { get; set; } = 1;
    public required string TransactionId { get; init; }
    public int NotifyIndex { get; init; }
    public uint BlockIndex { get; init; }

    public required string From { get; init; }

    public required string To { get; init; }
}
