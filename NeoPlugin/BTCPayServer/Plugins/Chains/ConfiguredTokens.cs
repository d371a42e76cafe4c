/*
 * Turns the operator's token setting for one chain into payment method definitions. Parse splits
 * the setting into entries and hands each to Read, which checks the code, contract, decimals and
 * optional peg. Read also rejects clashes with methods already on this chain and with tokens of
 * the same code on other chains, and either returns a reason or builds the definition. Rejected
 * entries become messages in the caller's problems collection while the rest still load. PegRules
 * supplies the price rules, and the server's currency list is read once, lazily, and shared by
 * both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BTCPayServer.Rating;
using BTCPayServer.Services.Rates;

namespace BTCPayServer.Plugins.Chains;

/// <summary>
/// The tokens an operator configured in the chain's own settings.
/// One entry per token.
/// </summary>
public static class ConfiguredTokens
{
    /// <summary>
    /// Decimals above this are rejected, though a token may keep up to this many on chain even when
    /// its amounts are shown with fewer.
    /// </summary>
    internal const int MaxDecimals = 24;

    // Amounts are shown with at most this many decimals.
    private const int MaxDivisibility = 8;

    private static readonly char[] EntrySeparators = ['\n', '\r', ',', ';'];

    // The currencies bitcoin's price is taken from Kraken in.
    private static readonly HashSet<string> KrakenQuotesBitcoinIn = new(StringComparer.Ordinal)
    {
        "USD", "EUR", "GBP", "CAD", "CHF", "JPY", "AUD"
    };

    // Every currency code the server's own currency list carries, and the fiat ones among them.
    // When the list cannot be read, only the Kraken currencies and bitcoin are known.
    private static readonly Lazy<(HashSet<string> All, HashSet<string> Fiat)> ServerCurrencies = new(() =>
    {
        // Both sets start from the Kraken currencies, so code checks and fiat pegs still work if
        // the embedded list fails to load.
        var fiat = new HashSet<string>(KrakenQuotesBitcoinIn, StringComparer.Ordinal);
        var all = new HashSet<string>(KrakenQuotesBitcoinIn, StringComparer.Ordinal) { "BTC", "SATS" };
        try
        {
            // Loads the embedded currency list synchronously; Lazy runs this once and every later
            // access reuses the result.
            foreach (var currency in new AssemblyCurrencyDataProvider(typeof(BidAsk).Assembly, "BTCPayServer.Rating.Currencies.json")
                         .LoadCurrencyData(CancellationToken.None).GetAwaiter().GetResult())
            {
                if (string.IsNullOrEmpty(currency.Code))
                    continue;
                var code = currency.Code.ToUpperInvariant();
                all.Add(code);
                if (!currency.Crypto)
                    fiat.Add(code);
            }
        }
        catch (InvalidOperationException)
        {
        }
        return (all, fiat);
    });

    /// <summary>The setting that holds the chain's token list.</summary>
    public static string SettingKey(ChainDefinition chain) => $"{chain.Id}_TOKENS";

    /// <summary>
    /// Reads the chain's token list. An entry that cannot be used is left out and reported;
    /// the rest load, so one bad line does not take a deployment's tokens down.
    ///
    /// An entry is CODE:contract:decimals or CODE:contract:decimals:PEG. With a PEG the token
    /// is priced like that currency; without one it gets no rate rules of its own.
    /// </summary>
    public static IReadOnlyList<PaymentMethodDefinition> Parse(ChainDefinition chain, string setting,
        IReadOnlyCollection<PaymentMethodDefinition> existing,
        IReadOnlyCollection<PaymentMethodDefinition> earlier, ICollection<string> problems)
    {
        var key = SettingKey(chain);
        var tokens = new List<PaymentMethodDefinition>();
        // A null setting reads as empty and yields no tokens; blank entries and surrounding spaces
        // are dropped.
        foreach (var entry in (setting ?? "").Split(EntrySeparators,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Tokens accepted so far join the chain's existing methods, so of two entries with the
            // same code or contract the first loads and the second is reported.
            var problem = Read(chain, key, entry, [.. existing, .. tokens], earlier, out var token);
            if (problem is not null)
                problems.Add($"{key} has an entry that cannot be used, \"{entry}\": {problem}. It was left out.");
            else
                tokens.Add(token);
        }
        return tokens;
    }

    private static string Read(ChainDefinition chain, string key, string entry, PaymentMethodDefinition[] onChain,
        IReadOnlyCollection<PaymentMethodDefinition> earlier, out PaymentMethodDefinition token)
    {
        token = null;
        var parts = entry.Split(':', StringSplitOptions.TrimEntries);
        if (parts.Length is not (3 or 4))
            return "write a token as CODE:contract:decimals, or CODE:contract:decimals:PEG to price it like another currency";
        var name = parts[0];
        var code = name.ToUpperInvariant();
        if (!IsCurrencyCode(code))
            return "the code must be 2 to 10 letters and digits and start with a letter";
        // The server's own codes, such as USD, BTC or SATS, are refused even as token codes.
        if (ServerCurrencies.Value.All.Contains(code))
            return $"{code} is a currency BTCPay Server already has, and the token would be priced as that currency; give the token another code";
        if (!ChainDefaults.TryNormalizeContract(chain, parts[1], out var hash))
            return $"{parts[1]} is not a {chain.DisplayName} contract address";
        // NumberStyles.None allows digits only, so a sign or a decimal point fails; with no minus
        // sign possible the accepted range is 0 to 24.
        if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var decimals) || decimals > MaxDecimals)
            return $"the decimals must be a number from 0 to {MaxDecimals}";
        string peg = null;
        if (parts.Length == 4)
        {
            peg = parts[3].ToUpperInvariant();
            // Any well-formed code other than the token's own and SATS is accepted as a peg,
            // whether or not the server knows it.
            if (!IsCurrencyCode(peg) || peg == code || peg == "SATS")
                return "the currency to price it like must be another currency code, such as USD";
        }
        if (onChain.Any(m => m.Currency == code))
            return $"{code} is already a currency on {chain.DisplayName}; give the token another code";
        // Contracts are compared ignoring case, so the same address in another letter case still
        // counts as a duplicate.
        if (onChain.Any(m => string.Equals(m.TokenHash, hash, StringComparison.OrdinalIgnoreCase)))
            return $"the contract {hash} is already a payment method on {chain.DisplayName}";
        // For example, 18 decimals are shown as 8 and 6 decimals as 6.
        var divisibility = Math.Min(decimals, MaxDivisibility);
        string[] rules = peg is null ? [] : PegRules(code, peg);
        // The same code on another chain shares one currency entry, so it must be shown and
        // priced the same way there.
        var shared = earlier.FirstOrDefault(m => m.Currency == code);
        // Earlier holds tokens from other chains parsed before this one; a match must agree on
        // divisibility and, in order, on every rate rule, since the currency is registered once.
        if (shared is not null)
        {
            if (shared.Divisibility != divisibility)
                return $"{code} is already a currency of this plugin, shown with {shared.Divisibility} decimals where this token would be shown with {divisibility}; give the token another code";
            if (!shared.RateRules.SequenceEqual(rules, StringComparer.Ordinal))
                return $"{code} is already a currency of this plugin and is priced differently there; give the token another code";
        }
        token = new PaymentMethodDefinition
        {
            Currency = code,
            CurrencyName = name,
            // The chain goes in the name, with the network when it is not mainnet.
            DisplayName = chain.NetworkLabel == "mainnet"
                ? $"{name} on {chain.DisplayName}"
                : $"{name} on {chain.DisplayName} ({chain.NetworkLabel})",
            TokenHash = hash,
            Decimals = decimals,
            Divisibility = divisibility,
            RateRules = rules,
            ConfiguredBy = key
        };
        return null;
    }

    internal static string[] PegRules(string code, string peg)
    {
        // Pegged to bitcoin: one token is one bitcoin.
        if (peg == "BTC")
            return [$"{code}_BTC = 1", $"{code}_X = BTC_X"];
        // A fiat peg goes through bitcoin's price in that currency, taken from Kraken where it quotes one.
        if (ServerCurrencies.Value.Fiat.Contains(peg))
        {
            // For MYUSD pegged to USD this yields MYUSD_USD = 1, MYUSD_BTC = 1 / kraken(BTC_USD)
            // and MYUSD_X = MYUSD_BTC * BTC_X; a fiat peg Kraken does not quote uses plain
            // BTC_{peg} without naming an exchange.
            var bitcoin = KrakenQuotesBitcoinIn.Contains(peg) ? $"kraken(BTC_{peg})" : $"BTC_{peg}";
            return [$"{code}_{peg} = 1", $"{code}_BTC = 1 / {bitcoin}", $"{code}_X = {code}_BTC * BTC_X"];
        }
        // Any other peg, such as a crypto code like ETH, gives the token that currency's price
        // everywhere: XYZ_ETH = 1 and XYZ_X = ETH_X.
        return [$"{code}_{peg} = 1", $"{code}_X = {peg}_X"];
    }

    // 2 to 10 upper-case letters and digits, starting with a letter.
    private static bool IsCurrencyCode(string value) =>
        value.Length is >= 2 and <= 10 && char.IsAsciiLetterUpper(value[0])
        && value.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c));
}
