using BTCPayServer.Payments;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Plugins.Chains.Payments;

/// <summary>
/// Per-(chain, method) payment handler.
/// </summary>
public interface IChainPaymentMethodHandler : IPaymentMethodHandler
{
    /// <summary>Identifier of the plugin that provides this handler.</summary>
    string PluginId { get; }

    /// <summary>The chain this handler serves.</summary>
    ChainDefinition Chain { get; }

    /// <summary>The payment method this handler serves.</summary>
    PaymentMethodDefinition Method { get; }

    /// <summary>
    /// Parses persisted payment details into a <see cref="ChainPaymentData"/>.
    /// </summary>
    new ChainPaymentData ParsePaymentDetails(JToken details);
}
