namespace BTCPayServer.Plugins.Chains;

/// <summary>Rate rules built from a dollar quote.</summary>
public static class DefaultRateRules
{
    /// <summary>Dollar, bitcoin and invoice-currency rules behind one bitcoin quote.</summary>
    public static string[] ThroughBitcoin(string currency, string inDollars, string bitcoinInDollars = "kraken(BTC_USD)") =>
    [
        $"{currency}_USD = {inDollars}",
        $"{currency}_BTC = {currency}_USD / {bitcoinInDollars}",
        $"{currency}_X = {currency}_BTC * BTC_X"
    ];
}
