/*
 * Builds the link a wallet opens for one expected payment, with the chain kind choosing the
 * format: Solana is checked first, then any chain that is not EVM gets the Neo form, and the rest
 * get EIP-681. Solana and Neo links carry the readable amount text, EVM links the base units.
 */
using System.Globalization;
using System.Numerics;
using NeoPaymentWatcher.Services;

namespace NeoPaymentWatcher.Chains;

/// <summary>
/// Wallet payment URIs: Solana Pay for Solana (with `spl-token` for tokens), a `neo:` URI for Neo, and
/// EIP-681 for EVM chains with the chain id after `@` so the wallet picks the right network.
/// </summary>
public static class PaymentUris
{
    public static string Build(
        ChainProfile chain,
        string address,
        TokenInfo token,
        BigInteger units,
        string amount,
        string? reference = null)
    {
        if (chain.IsSolana)
        {
            // Solana Pay: a reference marks the payment in the ledger itself, otherwise it can only be
            // matched by the amount and the address.
            var uri = $"solana:{address}?amount={amount}";
            // "native" stands for the chain's own coin; any other hash is sent as the token's
            // mint.
            if (token.Hash != "native")
                uri += $"&spl-token={token.Hash}";
            return string.IsNullOrEmpty(reference) ? uri : $"{uri}&reference={reference}";
        }

        if (!chain.IsEvm)
            return $"neo:{address}?asset={TokenAsset(token)}&amount={amount}";

        // EIP-681: the value is given in base units.
        var chainSegment = chain.ChainId!.Value.ToString(CultureInfo.InvariantCulture);
        var value = units.ToString(CultureInfo.InvariantCulture);

        // A token link addresses the token contract and calls transfer on it; example: 1.5 of a
        // 6-decimal token gives uint256=1500000.
        return token.Hash == "native"
            ? $"ethereum:{address}@{chainSegment}?value={value}"
            : $"ethereum:{token.Hash}@{chainSegment}/transfer?address={address}&uint256={value}";
    }

    /// <summary>The Neo wallets' name for the asset: NEO and GAS by name, every other asset by its hash without the `0x`.</summary>
    private static string TokenAsset(TokenInfo token)
    {
        // The two listed hashes get the wallets' short names; any other hash only loses a leading
        // 0x.
        return token.Hash switch
        {
            TokenRegistry.NeoHash => "neo",
            TokenRegistry.GasHash => "gas",
            _ => token.Hash.StartsWith("0x", StringComparison.Ordinal) ? token.Hash[2..] : token.Hash
        };
    }
}
