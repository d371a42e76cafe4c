/*
 * Builds each chain's effective definition from the compiled registry plus configuration.
 * ApplyConfiguration walks the chains in order and calls Apply, which resolves contract overrides
 * for non-native methods and adds setting-configured tokens for chains that allow them. Apply also
 * replaces the JSON-RPC URIs from the {Id}_JSONRPC_URI setting. A bad or conflicting setting
 * throws nothing: it adds a message to the chain's ConfigurationProblems and drops that method.
 * TryNormalizeContract picks the address parser by chain kind, and the remaining methods help
 * apply saved server settings and embedded logos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Configuration;
using BTCPayServer.Plugins.Chains.Near;
using BTCPayServer.Plugins.Chains.Solana;
using Microsoft.Extensions.Configuration;
using NeoPaymentWatcher.Neo;
using NeoPaymentWatcher.Chains.Evm;

namespace BTCPayServer.Plugins.Chains;

public static class ChainDefaults
{
    /// <summary>
    /// Applies the <c>{CHAIN}_*</c> configuration settings — node URIs and
    /// contract overrides — on top of the chain registry of this build.
    ///
    /// <list type="bullet">
    ///   <item>
    ///     A value that is not a contract address of the chain is <b>recorded as a
    ///     problem</b> and its payment method is left out.
    ///   </item>
    ///   <item>
    ///     The <b>native</b> method is never configurable.
    ///   </item>
    ///   <item>
    ///     A contract that is already another payment method of the same chain is
    ///     recorded as a problem and the method is left out.
    ///   </item>
    /// </list>
    /// </summary>
    public static ChainDefinition ApplyConfiguration(ChainDefinition chain, IConfiguration configuration)
        => ApplyConfiguration([chain], configuration)[0];

    /// <summary>
    /// <see cref="ApplyConfiguration(ChainDefinition, IConfiguration)"/> for a
    /// whole registry. The payment methods of the other chains are handed to the
    /// tokens configured by setting.
    /// </summary>
    public static ChainDefinition[] ApplyConfiguration(IReadOnlyList<ChainDefinition> chains, IConfiguration configuration)
    {
        var applied = new List<ChainDefinition>();
        for (var i = 0; i < chains.Count; i++)
        {
            // The already applied chains first, the chains still to come second.
            var elsewhere = applied.SelectMany(c => c.PaymentMethods).Concat(chains.Skip(i + 1).SelectMany(c => c.PaymentMethods)).ToArray();
            // For chains A, B and C, applying B gives elsewhere the methods of A as already
            // configured and C's methods as compiled, never B's own.
            applied.Add(Apply(chains[i], configuration, elsewhere));
        }
        return applied.ToArray();
    }

    private static ChainDefinition Apply(ChainDefinition chain, IConfiguration configuration, PaymentMethodDefinition[] elsewhere)
    {
        var problems = new List<string>();
        var methods = new List<PaymentMethodDefinition>();
        foreach (var method in chain.PaymentMethods)
        {
            var resolved = method;
            // The key is built for every method, but only non-native methods read it.
            var settingKey = $"{chain.Id}_{method.Currency}_CONTRACT";
            if (!method.IsNative)
            {
                var configured = configuration.GetOrDefault<string?>(settingKey, null);
                // A blank setting counts as absent, and the method keeps its compiled hash.
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    if (!TryNormalizeContract(chain, configured, out var contract))
                    {
                        problems.Add($"{settingKey} is not a {chain.DisplayName} contract address: \"{configured.Trim()}\". {method.DisplayName} was left out.");
                        // Continue drops the method from the chain entirely rather than falling
                        // back to its compiled contract.
                        continue;
                    }
                    // A contract already taken by another method would credit
                    // its transfers twice.
                    if (contract != method.TokenHash)
                    {
                        // The comparison ignores case and excludes the method itself, which covers
                        // another compiled method of this chain holding the contract.
                        if (chain.PaymentMethods.Any(other => other != method && string.Equals(other.TokenHash, contract, StringComparison.OrdinalIgnoreCase)))
                        {
                            problems.Add($"{settingKey} names the contract {contract}, which is already a payment method on {chain.DisplayName}. {method.DisplayName} was left out.");
                            continue;
                        }
                        // This covers methods already kept, including earlier overrides, so when
                        // two settings name one contract only the first method stays.
                        if (methods.Any(m => string.Equals(m.TokenHash, contract, StringComparison.OrdinalIgnoreCase)))
                        {
                            problems.Add($"{settingKey} names the contract {contract}, which is already a payment method on {chain.DisplayName}. {method.DisplayName} was left out.");
                            continue;
                        }
                        // A setting equal to the compiled hash skips this, so ConfiguredBy stays
                        // null and the method still counts as compiled in.
                        resolved = method with { TokenHash = contract, ConfiguredBy = settingKey };
                    }
                }
            }
            // A compiled method with an empty TokenHash stays only when a setting supplied its
            // contract; otherwise it is dropped without a problem being recorded.
            if (resolved.TokenHash.Length > 0)
                methods.Add(resolved);
        }

        if (chain.TokensBySetting)
        {
            // This runs after the loop so Parse receives every contract resolved above, along with
            // elsewhere and the same problems list.
            methods.AddRange(ConfiguredTokens.Parse(
                chain,
                configuration.GetOrDefault<string?>(ConfiguredTokens.SettingKey(chain), null),
                methods,
                elsewhere,
                problems));
        }

        // The with-expression keeps every other field of the chain unchanged.
        return chain with
        {
            JsonRpcUris = Override(configuration.GetOrDefault<string?>($"{chain.Id}_JSONRPC_URI", null), chain.JsonRpcUris),
            PaymentMethods = methods,
            ConfigurationProblems = problems,
        };
    }

    /// <summary>
    /// Whether a configured contract text names one of this chain's contracts:
    /// an EVM 0x-address, a NEAR account id, a Solana address or a NEO contract
    /// hash, depending on the chain.
    /// </summary>
    internal static bool TryNormalizeContract(ChainDefinition chain, string contract, out string hash)
    {
        // The flags are tested in this order, and a chain with none of them set is treated as NEO.
        if (chain.IsEvm)
        {
            return EvmHex.TryNormalizeAddress(contract, out hash);
        }
        if (chain.IsNear)
        {
            return NearAccountId.TryNormalize(contract, out hash);
        }
        if (chain.IsSolana)
        {
            return SolanaAddress.TryNormalize(contract, out hash);
        }
        return NeoAddress.TryNormalizeContractHash(contract, out hash);
    }

    /// <summary>A configured JSON-RPC URI replaces the chain's defaults outright; blank keeps them.</summary>
    public static string[] Override(string? uri, string[] defaults)
        => string.IsNullOrWhiteSpace(uri) ? defaults : [uri.Trim()];

    /// <summary>The settings key a chain's server settings are stored under.</summary>
    public static string ServerSettingsKey(ChainDefinition chain) => $"Chains.{chain.Id}.Server";

    /// <summary>
    /// Applies the saved server settings: a saved JSON-RPC URI replaces the
    /// chain's defaults outright; none keeps them.
    /// </summary>
    public static async Task<ChainDefinition> OverrideWithServerSettingsAsync(ChainDefinition chain, ISettingsRepository settings)
    {
        // A missing setting or a blank saved URI keeps the chain's current URIs.
        var server = await settings.GetSettingAsync<ChainServerSettings>(ServerSettingsKey(chain));
        return chain with { JsonRpcUris = Override(server?.JsonRpcUri, chain.JsonRpcUris) };
    }

    /// <summary>A chain logo embedded in the assembly, as an SVG data URI.</summary>
    public static string EmbeddedImage(Assembly assembly, string resourceName)
    {
        // A missing resource throws, and the bytes are labelled as SVG whatever they contain.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"The embedded resource {resourceName} is missing.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray());
    }
}
