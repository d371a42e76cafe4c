/*
 * Declares an asynchronous, cancellable check of one address against a payment method, returning a
 * DestinationCheck.
 */
namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Checks a payment destination address for a payment method.
/// </summary>
public interface IDestinationChecker
{
    Task<DestinationCheck> CheckAsync(string address, PaymentMethodDefinition method, CancellationToken ct);
}
