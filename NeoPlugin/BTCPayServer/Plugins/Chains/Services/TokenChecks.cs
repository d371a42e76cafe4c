/*
 * Checks the decimals configured for a token payment method against what its contract reports
 * through the chain's node, and wraps the outcome in a TokenCheck. A method that is not configured
 * gets the shared Fine result. Otherwise the node's network is verified first, then the token info
 * is read, and equal decimals give a confirmed result while different ones give a mismatch that
 * names both numbers. A failure while the token is not cancelled becomes an Unknown result that
 * carries the innermost exception's message; once cancellation is requested, the exception is
 * rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Checks the decimals configured for a payment method against the contract on the chain. A mis-typed number
/// in the configuration would make payments be counted at the wrong scale.
/// </summary>
public static class TokenChecks
{
    /// <summary>
    /// Asks the chain's node for the contract's decimals and compares them with the configuration. If the node
    /// cannot be asked, the result is unknown rather than an error.
    /// </summary>
    public static async Task<TokenCheck> CheckAsync(IChainClient client, ChainDefinition chain, PaymentMethodDefinition method, CancellationToken ct)
    {
        // Fine has State Verified but no ChainDecimals, so Verified alone does not tell an
        // unchecked method from a confirmed one.
        if (!method.Configured)
            return TokenCheck.Fine;
        try
        {
            // Make sure the node serves the configured network before trusting its answer.
            await client.VerifyNetworkAsync(ct);
            // An exception from either this call or VerifyNetworkAsync lands in the catch below.
            var info = await client.GetTokenInfoAsync(method.TokenHash, ct);

            // For example, a method configured with 8 while the contract reports 6 gives Mismatch
            // with ChainDecimals 6 and both numbers in the message.
            return info.Decimals == method.Decimals
                ? TokenCheck.Confirmed(info.Decimals)
                : TokenCheck.Mismatch($"{method.DisplayName} is off: it is counted with {method.Decimals} decimals, but the contract {method.TokenHash} named in {method.ConfiguredBy} has {info.Decimals}. Correct the setting and restart BTCPay Server.",
                    info.Decimals);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // The filter rethrows any exception once ct is cancelled, so cancellation is never
            // reported as an Unknown result; GetBaseException gives the innermost cause.
            return TokenCheck.Unknown($"{method.DisplayName} is off until {chain.DisplayName} confirms the decimals of the contract {method.TokenHash}: {e.GetBaseException().Message}");
        }
    }
}

/// <summary>
/// Unavailable is the first member, so it is the value a default TokenCheckState holds.
/// </summary>
public enum TokenCheckState
{
    /// <summary> No answer is available. </summary>
    Unavailable,
    /// <summary> The contract reports the decimals the method is configured with. </summary>
    Verified,
    /// <summary> The contract reports other decimals than the configuration. </summary>
    Mismatch,
    /// <summary>
    /// The node could not be asked, so the decimals are not confirmed by the contract.
    /// </summary>
    Unknown
}

/// <summary> The result of checking a method's decimals against its contract. </summary>
public sealed class TokenCheck
{
    /// <summary>
    /// The constructor is private, so every instance comes from Fine or one of the three factories
    /// below, which fix the combination of state, problem and decimals.
    /// </summary>
    private TokenCheck(TokenCheckState state, string? problem, int? chainDecimals)
    {
        State = state;
        Problem = problem;
        ChainDecimals = chainDecimals;
    }

    /// <summary> For a method that is not configured: nothing to check. </summary>
    public static readonly TokenCheck Fine = new(TokenCheckState.Verified, null, null);

    /// <summary>
    /// Confirmed shares Fine's state but records the decimals the contract reported.
    /// </summary>
    public static TokenCheck Confirmed(int chainDecimals) => new(TokenCheckState.Verified, null, chainDecimals);
    public static TokenCheck Mismatch(string problem, int chainDecimals) => new(TokenCheckState.Mismatch, problem, chainDecimals);
    public static TokenCheck Unknown(string problem) => new(TokenCheckState.Unknown, problem, null);

    public TokenCheckState State { get; }

    /// <summary> The decimals the contract reported, if the node answered. </summary>
    public int? ChainDecimals { get; }

    /// <summary> The message that describes what is wrong. Null when nothing is wrong. </summary>
    public string? Problem { get; }

    /// <summary>
    /// The attribute promises nullable analysis that Problem is set whenever Verified is false; the
    /// two factories for non-verified states both take a problem string.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(false, nameof(Problem))]
    public bool Verified => State == TokenCheckState.Verified;
}
