/*
 * Turns a merchant-entered receiving address into two strings: a canonical form to store and show,
 * and a lookup key used to compare addresses. TryNormalize picks the address family from the
 * chain's IsEvm, IsNear and IsSolana flags, in that order, and treats every other chain as NEO.
 * TryParseReceiver and TryNormalizeAll both delegate to it. TryParseReceiver first accepts a
 * shared key on reference-matched chains, and TryNormalizeAll checks a whole list and rejects
 * duplicates.
 */
using System;
using System.Collections.Generic;

namespace BTCPayServer.Plugins.Chains.Services;

public static class AddressRules
{
    const string ZeroAddress = "0x0000000000000000000000000000000000000000";

    public static bool TryNormalize(ChainDefinition chain, string input, out string canonical, out string key)
    {
        // On every failing return both outputs are empty strings, so callers must check the result
        // before using them.
        canonical = "";
        key = "";
        // Null input becomes an empty string, and surrounding whitespace is removed before any
        // parser sees it.
        var candidate = input?.Trim() ?? "";
        if (chain.IsEvm)
        {
            // The zero address is never a payee.
            if (!NeoPaymentWatcher.Chains.Evm.EvmHex.TryNormalizeAddress(candidate, out canonical) ||
                canonical == ZeroAddress)
                return false;
            key = canonical;
            return true;
        }
        if (chain.IsNear)
        {
            if (!Near.NearAccountId.TryNormalize(candidate, out canonical))
                return false;
            key = canonical;
            return true;
        }
        if (chain.IsSolana)
        {
            if (!Solana.SolanaAddress.TryNormalize(candidate, out canonical))
                return false;
            key = canonical;
            return true;
        }
        if (!NeoPaymentWatcher.Neo.NeoAddress.TryGetScriptHash(candidate, out var hash))
            return false;
        // For NEO the stored form is the trimmed input, but the key is the lowercase hex of the
        // decoded script hash, so addresses are compared by decoded value and not by text.
        canonical = candidate;
        key = Convert.ToHexStringLower(hash);
        return true;
    }

    // A receiver exactly as a buy carries it: a reference-matched chain's
    // shared key, or an ordinary address.
    public static bool TryParseReceiver(ChainDefinition chain, string receiver, out string canonical, out string key)
    {
        // A shared key is kept whole as the lookup key, and canonical gets the first part that
        // TrySplitSharedKey yields. Anything else is parsed as a plain address.
        if (chain.MatchesByReference && Solana.SolanaAddress.TrySplitSharedKey(receiver, out canonical, out _))
        {
            key = receiver;
            return true;
        }
        return TryNormalize(chain, receiver, out canonical, out key);
    }

    // Canonical addresses for storage; duplicates are found by their lookup
    // keys. NEO addresses are case-sensitive, so their canonical form is
    // stored as entered.
    public static bool TryNormalizeAll(ChainDefinition chain, IEnumerable<string> addresses,
        out string[] normalized, out string error)
    {
        normalized = Array.Empty<string>();
        error = null;
        if (addresses is null)
        {
            error = "Addresses must be a list.";
            return false;
        }
        var canonical = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var address in addresses)
        {
            if (!TryNormalize(chain, address, out var printable, out var key))
            {
                // canonical.Count + 1 is the 1-based position of the failing entry, because every
                // earlier entry was added before it; a failure on the third address reads "Address
                // 3".
                error = chain.IsEvm
                    ? $"Address {canonical.Count + 1} is not a valid {chain.DisplayName} address. A mixed-case address must have a correct checksum, so check it for typing errors."
                    : chain.IsNear
                        ? $"Address {canonical.Count + 1} is not a NEAR account id: 2 to 64 characters of lowercase letters, digits, - and _ in parts separated by dots (shop.near), or the 64 hex digits of an implicit account."
                        : chain.IsSolana
                            ? $"Address {canonical.Count + 1} is not a Solana address: 32 to 44 characters of Base58, as a wallet shows its own address."
                            : $"Address {canonical.Count + 1} is not a valid {chain.DisplayName} address.";
                return false;
            }
            // Keys are compared ordinally, and the first duplicate stops the whole list, leaving
            // normalized empty.
            if (!seen.Add(key))
            {
                error = $"Duplicate address: {printable}.";
                return false;
            }
            canonical.Add(printable);
        }
        normalized = canonical.ToArray();
        return true;
    }
}
