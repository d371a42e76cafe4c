/*
 * Works out which native and token amounts a watched wallet received in one Solana transaction,
 * starting from its parsed RPC JSON. Parse checks the JSON shape and the failure marker, then
 * gathers account addresses from the message and from the loaded lookup tables. If the wallet is
 * one of the required signers, it returns the addresses with no transfers. Otherwise the native
 * credit comes from the balance arrays at the wallet's index, and each tracked mint is credited
 * with its net increase across the wallet's token accounts. The helpers mostly skip or zero
 * malformed entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace BTCPayServer.Plugins.Chains.Solana;

/// <summary>
/// Reads the incoming balance movements of a successful Solana transaction from its parsed
/// RPC representation.
/// </summary>
public static class SolanaTransfers
{
    /// <summary>
    /// Shared empty result with no addresses, no transfers and no block time, returned for
    /// malformed or failed transactions.
    /// </summary>
    private static readonly SolanaPayment Nothing = new([], [], null);

    /// <summary>
    /// Reads the transaction shape that is requested for Solana payment observation.
    /// </summary>
    /// <param name="transaction">The transaction returned by Solana RPC.</param>
    /// <param name="wallet">The base58 wallet address to credit.</param>
    /// <param name="tokenHashes">Mint addresses for tracked invoices.</param>
    /// <returns>Incoming movements, or no incoming movements when the transaction is unsuccessful or unrelated.</returns>
    public static SolanaPayment Parse(JsonElement transaction, string wallet, IReadOnlySet<string> tokenHashes)
    {
        if (transaction.ValueKind != JsonValueKind.Object ||
            !transaction.TryGetProperty("meta", out var meta) || meta.ValueKind != JsonValueKind.Object ||
            !transaction.TryGetProperty("transaction", out var envelope) || envelope.ValueKind != JsonValueKind.Object ||
            !envelope.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return Nothing;
        // A missing err counts as success; any non-null value means the transaction failed.
        if (meta.TryGetProperty("err", out var error) && error.ValueKind != JsonValueKind.Null)
            return Nothing;
        // The order is static keys, then writable, then readonly loaded addresses. Balance arrays
        // and token accountIndex values refer to positions in this combined list.
        var addresses = new List<string>();
        AddStrings(addresses, message, "accountKeys");
        if (meta.TryGetProperty("loadedAddresses", out var loaded) && loaded.ValueKind == JsonValueKind.Object)
        {
            AddStrings(addresses, loaded, "writable");
            AddStrings(addresses, loaded, "readonly");
        }
        // The block time is optional, and a JSON null or a missing field gives null.
        long? blockTime = transaction.TryGetProperty("blockTime", out var blockTimeElement) && blockTimeElement.ValueKind == JsonValueKind.Number
            ? blockTimeElement.GetInt64()
            : null;
        if (addresses.Count == 0)
            return Nothing;

        // Without a header, one signer is assumed. Signers are the first `required` addresses.
        var required = message.TryGetProperty("header", out var header) && header.ValueKind == JsonValueKind.Object &&
                       header.TryGetProperty("numRequiredSignatures", out var signatures) && signatures.ValueKind == JsonValueKind.Number
            ? signatures.GetInt32()
            : 1;
        var wallets = addresses.IndexOf(wallet);
        // When the wallet signed, the addresses and block time are still returned, but nothing is
        // credited.
        if (wallets >= 0 && wallets < required)
            return new SolanaPayment(addresses, [], blockTime);

        // The first account is the fee payer, which also serves as the fallback sender.
        var signer = addresses[0];
        var transfers = new List<SolanaIncoming>();
        // The key "native" in tokenHashes turns on lamport crediting.
        if (wallets >= 0 && tokenHashes.Contains("native"))
        {
            // For example, pre 1,000 and post 1,500 credit 500, while a decrease or no change
            // credits nothing.
            var amount = Number(meta, "postBalances", wallets) - Number(meta, "preBalances", wallets);
            if (amount.Sign > 0)
                transfers.Add(new SolanaIncoming("native", amount, signer, wallets));
        }

        var before = TokenBalances(meta, "preTokenBalances");
        var after = TokenBalances(meta, "postTokenBalances");
        // Each tracked mint the wallet holds after the transaction is processed once, using
        // ordinal comparison.
        foreach (var mint in after.Where(b => b.Owner == wallet && tokenHashes.Contains(b.Mint)).Select(b => b.Mint).Distinct(StringComparer.Ordinal))
        {
            var own = after.Where(b => b.Owner == wallet && b.Mint == mint).ToList();
            var amount = BigInteger.Zero;
            foreach (var balance in own)
                amount += balance.Amount - before.Where(b => b.AccountIndex == balance.AccountIndex && b.Mint == mint).Select(b => b.Amount).FirstOrDefault();
            if (amount.Sign > 0)
            {
                // The sender is the owner of the first non-wallet account of this mint whose
                // balance fell; otherwise the signer is used.
                var source = after
                    .Where(b => b.Mint == mint && b.Owner != wallet && before.Any(p => p.AccountIndex == b.AccountIndex && p.Amount > b.Amount))
                    .Select(b => b.Owner)
                    .FirstOrDefault() ?? signer;
                // The lowest index among the wallet's accounts for this mint is reported.
                transfers.Add(new SolanaIncoming(mint, amount, source, own.Min(b => b.AccountIndex)));
            }
        }
        return new SolanaPayment(addresses, transfers, blockTime);
    }

    private sealed record TokenBalance(int AccountIndex, string Mint, string Owner, BigInteger Amount);

    /// <summary>
    /// Builds the list from one token balance array. Entries are dropped if they lack an index,
    /// mint, owner, uiTokenAmount or a raw amount string of plain digits.
    /// </summary>
    private static List<TokenBalance> TokenBalances(JsonElement meta, string name)
    {
        var balances = new List<TokenBalance>();
        if (!meta.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return balances;
        foreach (var balance in array.EnumerateArray())
        {
            if (balance.ValueKind != JsonValueKind.Object ||
                !balance.TryGetProperty("accountIndex", out var index) || index.ValueKind != JsonValueKind.Number)
                continue;
            var mint = Text(balance, "mint");
            var owner = Text(balance, "owner");
            if (mint is null || owner is null ||
                !balance.TryGetProperty("uiTokenAmount", out var tokenAmount) || tokenAmount.ValueKind != JsonValueKind.Object)
                continue;
            var text = Text(tokenAmount, "amount");
            if (text is not null && BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
                balances.Add(new(index.GetInt32(), mint, owner, amount));
        }
        return balances;
    }

    private static void AddStrings(List<string> target, JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return;
        foreach (var item in array.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String)
                target.Add(item.GetString()!);
    }

    /// <summary>
    /// Returns zero if the array is missing, the index is out of range, or the value isn't a plain
    /// digit string, since NumberStyles.None rejects signs, decimal points and exponents.
    /// </summary>
    private static BigInteger Number(JsonElement meta, string name, int index)
    {
        return meta.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array &&
               index < array.GetArrayLength() && array[index].ValueKind == JsonValueKind.Number &&
               BigInteger.TryParse(array[index].GetRawText(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : BigInteger.Zero;
    }

    /// <summary>
    /// Returns null when the property is absent or isn't a string.
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
