/*
 * Holds a plugin's chain list as an array that readers fetch through a volatile read and that
 * Replace swaps whole under a lock. The constructor validates the definition: chain ids must be
 * unique, and a currency code used on several chains must keep the same divisibility and rate
 * rules, otherwise it throws ArgumentException. Lookups by chain id or payment-method id scan the
 * current array, while Default reads the definition as loaded.
 */
using BTCPayServer.Payments;

namespace BTCPayServer.Plugins.Chains;

/// <summary>Loaded once per plugin type. The chain list starts from the plugin's definition and single
/// chains can be swapped through <see cref="Replace"/>.</summary>
public sealed class ChainPluginContext<TPlugin> where TPlugin : class
{
    /// <summary>
    /// The array is never changed in place, so any array a reader already holds stays consistent
    /// after a Replace.
    /// </summary>
    private ChainDefinition[] chains;
    /// <summary>Serialises the copy-and-assign in <see cref="Replace"/> so two concurrent replacements
    /// cannot each copy the array and lose the other's change.</summary>
    private readonly object gate = new();

    public ChainPluginContext(ChainPluginDefinition definition)
    {
        Definition = definition;
        chains = definition.Chains.ToArray();
        // Ids are compared ordinally. Ids "eth" and "eth" give a distinct count of 1 against a
        // length of 2 and throw, while "ETH" and "eth" both pass.
        if (chains.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != chains.Length)
            throw new ArgumentException("Chain ids must be unique within a plugin.", nameof(definition));
        var byCurrency = new Dictionary<string, PaymentMethodDefinition>(StringComparer.Ordinal);
        foreach (var method in chains.SelectMany(c => c.PaymentMethods))
        {
            // The first method for a currency is recorded, and a later one with the same code
            // passes only if it agrees with it.
            if (byCurrency.TryAdd(method.Currency, method))
                continue;
            var existing = byCurrency[method.Currency];
            if (existing.Divisibility != method.Divisibility)
                throw new ArgumentException($"{method.Currency} is shown with {existing.Divisibility} decimals on one chain and {method.Divisibility} on another. Give one of them another currency code.", nameof(definition));
            // The rule lists are compared element by element in order, so the same rules in a
            // different order are rejected.
            if (!existing.RateRules.AsSpan().SequenceEqual(method.RateRules, StringComparer.Ordinal))
                throw new ArgumentException(method.Currency + " is priced by different rules on two chains. Give one of them another currency code.", nameof(definition));
        }
    }

    public ChainPluginDefinition Definition { get; }
    public string PluginId => Definition.Id;
    /// <summary>Re-read per use on purpose, so a caller always sees the latest replacement.</summary>
    public IReadOnlyList<ChainDefinition> Chains => Volatile.Read(ref chains);
    public IEnumerable<(ChainDefinition Chain, PaymentMethodDefinition Method)> PaymentMethods =>
        Chains.SelectMany(chain => chain.PaymentMethods.Select(method => (chain, method)));

    public bool TryGetChain(string id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChainDefinition? chain)
    {
        chain = Chains.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
        return chain is not null;
    }

    public bool TryGetPaymentMethod(PaymentMethodId paymentMethodId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ChainDefinition? chain,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PaymentMethodDefinition? method)
    {
        // The scan is linear and returns the first match in chain order, building each candidate
        // id through ChainDefinition.PaymentMethodId.
        foreach (var (definition, candidate) in PaymentMethods)
            if (definition.PaymentMethodId(candidate) == paymentMethodId)
            {
                chain = definition;
                method = candidate;
                return true;
            }
        chain = null;
        method = null;
        return false;
    }

    /// <summary>
    /// This reads Definition.Chains rather than the replaced list, so it returns the chain as
    /// loaded. First throws InvalidOperationException when no id matches.
    /// </summary>
    public ChainDefinition Default(string chainId) => Definition.Chains.First(c => string.Equals(c.Id, chainId, StringComparison.Ordinal));

    /// <summary>Swaps one chain by id, copying the chain list on write. The volatile store pairs with
    /// the volatile read in <see cref="Chains"/>, so a reader sees a complete array and never a half-copied one.</summary>
    public void Replace(ChainDefinition chain)
    {
        lock (gate)
        {
            // An id that no chain has produces an unchanged copy, so Replace never adds a chain.
            var updated = chains.Select(c => string.Equals(c.Id, chain.Id, StringComparison.Ordinal) ? chain : c).ToArray();
            Volatile.Write(ref chains, updated);
        }
    }
}
