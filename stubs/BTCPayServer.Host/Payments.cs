// Stand-in for the host's payment-method plumbing: ids, handlers and their contexts, prompts and the
// checkout extension points. Only what the plug-in calls; not the real host.
using BTCPayServer.Data;
using BTCPayServer.Services.Invoices;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Payments;

public sealed class PaymentMethodId : IEquatable<PaymentMethodId>
{
    private readonly string value;

    public PaymentMethodId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        this.value = value;
    }

    // Lets MVC bind a route value such as "GAS-NEO".
    public static bool TryParse(string? text, out PaymentMethodId? id)
    {
        id = string.IsNullOrWhiteSpace(text) ? null : new PaymentMethodId(text);
        return id is not null;
    }

    public bool Equals(PaymentMethodId? other) => other is not null && other.value == value;
    public override bool Equals(object? obj) => Equals(obj as PaymentMethodId);
    public override int GetHashCode() => value.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => value;
    public static bool operator ==(PaymentMethodId? a, PaymentMethodId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PaymentMethodId? a, PaymentMethodId? b) => !(a == b);
}

public interface IPaymentMethodHandler
{
    PaymentMethodId PaymentMethodId { get; }
    JsonSerializer Serializer { get; }
    Task BeforeFetchingRates(PaymentMethodContext context);
    Task ConfigurePrompt(PaymentMethodContext context);
    Task ValidatePaymentMethodConfig(PaymentMethodConfigValidationContext validationContext);
    object ParsePaymentMethodConfig(JToken config);
    object ParsePaymentPromptDetails(JToken details);
    object ParsePaymentDetails(JToken details);
}

public sealed class PaymentMethodContext(StoreData store, InvoiceEntity invoiceEntity, PaymentPrompt prompt, JToken paymentMethodConfig)
{
    public StoreData Store { get; } = store;
    public InvoiceEntity InvoiceEntity { get; } = invoiceEntity;
    public PaymentPrompt Prompt { get; } = prompt;
    public JToken PaymentMethodConfig { get; } = paymentMethodConfig;
}

public sealed class PaymentMethodConfigValidationContext(JToken config, JToken? previousConfig, ModelStateDictionary modelState)
{
    public JToken Config { get; set; } = config;
    public JToken? PreviousConfig { get; } = previousConfig;
    public ModelStateDictionary ModelState { get; } = modelState;
}

public sealed class PaymentMethodUnavailableException(string message) : Exception(message);

public interface IPaymentLinkExtension
{
    PaymentMethodId PaymentMethodId { get; }
    string? GetPaymentLink(PaymentPrompt prompt, IUrlHelper urlHelper);
}

public interface ICheckoutModelExtension
{
    PaymentMethodId PaymentMethodId { get; }
    string Image { get; }
    string Badge { get; }
    void ModifyCheckoutModel(CheckoutModelContext context);
}

/// <summary>The part of the checkout page's model that extensions fill in.</summary>
public sealed class CheckoutModel
{
    public string? CheckoutBodyComponentName { get; set; }
    public string? InvoiceBitcoinUrl { get; set; }
    public string? InvoiceBitcoinUrlQR { get; set; }
    public bool ShowPayInWalletButton { get; set; }
    public string? PaymentMethodCurrency { get; set; }
}

public sealed class CheckoutModelContext(CheckoutModel model, PaymentPrompt prompt, IPaymentMethodHandler? handler, IUrlHelper urlHelper)
{
    public CheckoutModel Model { get; } = model;
    public PaymentPrompt Prompt { get; } = prompt;
    public IPaymentMethodHandler? Handler { get; } = handler;
    public IUrlHelper UrlHelper { get; } = urlHelper;
}
