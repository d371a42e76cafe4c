/*
 * Turns a payment prompt for a token on a chain into links for checkout. The link extension reads
 * the prompt's "paymentLinkFormat" and "reference" details. It returns an absolute pay page URL
 * when a route exists, the format is Standard and a needed reference is present; otherwise it
 * returns a payment URI built from the due amount in base units, or the bare address. The checkout
 * extension picks the single link extension for its payment method. Its QR code shows
 * GetPaymentLink, and its wallet link prefers GetPayPageLink while something is still due.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BTCPayServer.Payments;
using BTCPayServer.Rating;
using BTCPayServer.Services.Invoices;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Payments;

public class ChainPaymentLinkExtension : IPaymentLinkExtension
{
    public ChainPaymentLinkExtension(PaymentMethodId paymentMethodId, ChainDefinition chain,
        PaymentMethodDefinition method, PayPageRoute? payPage = null)
    {
        PaymentMethodId = paymentMethodId;
        Chain = chain;
        Method = method;
        PayPage = payPage;
    }

    public PaymentMethodId PaymentMethodId { get; }
    public ChainDefinition Chain { get; }
    public PaymentMethodDefinition Method { get; }

    /// <summary>
    /// Where the pay page for this chain is, as an action route; or null, when this chain has none, and the
    /// bare <c> address </c> or <c> URI </c> is the only link given out.
    /// </summary>
    public PayPageRoute? PayPage { get; }

    /// <summary>
    /// The pay page link, when the pay page is not limited to the button and a link can be built; otherwise the
    /// payment URI or the bare address.
    /// </summary>
    public string? GetPaymentLink(PaymentPrompt prompt, IUrlHelper urlHelper)
    {
        var format = ReadFormat(prompt.Details);
        // With ButtonOnly set, the pay page is skipped here, but checkout still reaches it through
        // GetPayPageLink, which ignores ButtonOnly.
        if (PayPage is { ButtonOnly: false } && GetPayPageLink(prompt, urlHelper) is { } payPageLink)
            return payPageLink;
        return Build(Chain, Method, prompt.Destination, prompt.Calculate().Due, format, ReadReference(prompt.Details));
    }

    public string? GetPayPageLink(PaymentPrompt prompt, IUrlHelper urlHelper)
    {
        // A chain that matches transfers by reference gets no pay page link for a prompt whose
        // details carry no reference string.
        if (PayPage is null || urlHelper is null
            || prompt.ParentEntity?.Id is not { Length: > 0 } invoiceId
            || ReadFormat(prompt.Details) != PaymentLinkFormat.Standard
            || (Chain.MatchesByReference && ReadReference(prompt.Details) is null))
            return null;

        var request = urlHelper.ActionContext.HttpContext.Request;
        // The host and scheme of the current request make the URL absolute.
        var link = urlHelper.Action(PayPage.Action, PayPage.Controller,
            new { invoiceId, paymentMethodId = PaymentMethodId.ToString() },
            protocol: request.Scheme, host: request.Host.ToUriComponent());
        // Action returns null or empty when no route matches; both become null so the caller falls
        // back to the URI.
        return string.IsNullOrEmpty(link) ? null : link;
    }

    /// <summary>
    /// The reference stored in the prompt details, if there is a string value for it.
    /// </summary>
    public static string? ReadReference(JToken? details) =>
        details is JObject obj && obj["reference"] is JValue { Type: JTokenType.String } value ? value.Value<string>() : null;

    /// <summary>
    /// How this invoice is to be paid, or <see cref="PaymentLinkFormat.Standard"/> when the details say nothing
    /// or hold a value that cannot be read.
    /// </summary>
    public static PaymentLinkFormat ReadFormat(JToken? details)
    {
        try
        {
            // Bad JSON values throw and are caught below, but an undefined number such as 99
            // converts fine, so IsDefined turns it into Standard as well.
            var value = details?["paymentLinkFormat"]?.ToObject<PaymentLinkFormat?>();
            return value is { } f && Enum.IsDefined(f) ? f : PaymentLinkFormat.Standard;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException or OverflowException)
        {
            return PaymentLinkFormat.Standard;
        }
    }

    public static string? Build(ChainDefinition chain, PaymentMethodDefinition method, string? destination, decimal due, PaymentLinkFormat format, string? reference = null)
    {
        // With no destination there is no link, and the checkout's QR and wallet link both end up
        // null.
        if (string.IsNullOrEmpty(destination))
            return null;
        // NEAR, or an invoice that asks for the address only, gets the bare address.
        if (format == PaymentLinkFormat.AddressOnly || chain.IsNear)
            return destination;

        // The amount text uses the invariant culture, so 1.5 is written with a dot in every
        // locale.
        var amount = due.ToString(CultureInfo.InvariantCulture);
        var units = ToBaseUnits(due, method.Decimals);
        var info = new TokenInfo(method.TokenHash, method.Currency, method.Decimals);

        return PaymentUris.Build(chain.ToChainProfile(), destination, info, units, amount, reference);
    }

    /// <summary> The amount in the token's smallest unit, rounded down exactly. </summary>
    public static BigInteger ToBaseUnits(decimal due, int decimals)
    {
        // A due of zero or less gives zero units.
        if (due <= decimal.Zero)
            return BigInteger.Zero;
        // A decimal is a 96-bit integer in bits[0..2] divided by 10^scale, with the scale in bits
        // 16 to 23 of bits[3]; the sign bit can be ignored because due is positive here.
        var bits = decimal.GetBits(due);
        var mantissa = (BigInteger)(uint)bits[0] | (BigInteger)(uint)bits[1] << 32 | (BigInteger)(uint)bits[2] << 64;
        var scale = bits[3] >> 16 & 0xFF;
        // Due 1.2345678 has mantissa 12345678 and scale 7, so with 6 decimals the result is
        // 12345678·10^6/10^7 = 1234567. The integer division drops the last digit, and no floating
        // point is involved.
        return mantissa * BigInteger.Pow(10, decimals) / BigInteger.Pow(10, scale);
    }
}

public class ChainCheckoutModelExtension : ICheckoutModelExtension
{
    private readonly IPaymentLinkExtension paymentLink;

    public ChainCheckoutModelExtension(
        PaymentMethodId paymentMethodId,
        string image,
        string currencyDisplayName,
        IEnumerable<IPaymentLinkExtension> paymentLinkExtensions)
    {
        Image = image;
        this.currencyDisplayName = currencyDisplayName;
        // Single throws unless exactly one registered link extension has this payment method id.
        paymentLink = paymentLinkExtensions.Single(p => p.PaymentMethodId == paymentMethodId);
        PaymentMethodId = paymentMethodId;
    }

    public PaymentMethodId PaymentMethodId { get; }
    public string Image { get; }
    public string Badge => "";

    private string currencyDisplayName;

    public void ModifyCheckoutModel(CheckoutModelContext context)
    {
        // The checkout hook runs for other handlers too, and acts only on prompts for its own
        // method.
        if (context.Handler?.PaymentMethodId != PaymentMethodId)
            return;

        // The QR code shows the payment link; the wallet button opens the pay page when there is one.
        var qr = paymentLink.GetPaymentLink(context.Prompt, context.UrlHelper);
        // Only while something is still due.
        var link = context.Prompt.Calculate().Due > 0 ? (paymentLink as ChainPaymentLinkExtension)?.GetPayPageLink(context.Prompt, context.UrlHelper) : null;
        // When nothing is due or there is no pay page link, the wallet link falls back to the QR
        // content.
        link ??= qr;
        // The Bitcoin checkout body is reused, so its Bitcoin-named fields carry this chain's
        // links.
        context.Model.CheckoutBodyComponentName = "BitcoinCheckoutBody";
        context.Model.InvoiceBitcoinUrl = link;
        context.Model.InvoiceBitcoinUrlQR = qr;
        // The button appears for http and https pay page links and for solana: URIs; a bare
        // address or any other URI hides it.
        context.Model.ShowPayInWalletButton = link is not null &&
            (link.StartsWith("http", StringComparison.OrdinalIgnoreCase) || link.StartsWith("solana:", StringComparison.Ordinal));
        context.Model.PaymentMethodCurrency = currencyDisplayName;
    }
}
