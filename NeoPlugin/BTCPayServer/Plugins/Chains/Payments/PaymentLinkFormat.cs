/*
 * Defines how a chain's wallet-link URL is built.
 */
namespace BTCPayServer.Plugins.Chains.Payments;

/// <summary>
/// How a chain's handler should format the wallet-link URL for its payment methods.
/// </summary>
public enum PaymentLinkFormat
{
    /// <summary>
    /// Standard is zero, so an unset enum value means Standard.
    /// </summary>
    Standard = 0,

    /// <summary>Just the bare address with no amount or scheme params.</summary>
    AddressOnly = 2,
}
