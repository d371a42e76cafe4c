/*
 * Describes the Neo payment setup as data: two chain definitions, Neo N3 and the EVM-style Neo X,
 * each with RPC endpoints, explorer link templates, block timing and the payment methods a store
 * can enable. Definition takes one mainnet flag from the network name and uses it for both chains,
 * then passes them through ChainDefaults.ApplyConfiguration with the server configuration. The
 * rate rule arrays are shared, so GAS on either chain is priced by the same rules, and bNEO
 * follows NEO.
 */
using BTCPayServer.Plugins.Chains;
using Microsoft.Extensions.Configuration;
using NBitcoin;
using NeoPaymentWatcher.Services;

namespace BTCPayServer.Plugins.Neo;

public static class NeoChains
{
    /// <summary>
    /// A direct Binance GAS_USDT rule comes first, and the spread appends whatever strings
    /// ThroughBitcoin returns for GAS. The USD expression it receives multiplies GAS/USDT by
    /// USDT/USD, so GAS_USDT 3 and USDT_USD 1.001 give 3.003.
    /// </summary>
    internal static readonly string[] GasRateRules =
    [
        "GAS_USDT = binance(GAS_USDT)",
        .. DefaultRateRules.ThroughBitcoin("GAS", "binance(GAS_USDT) * kraken(USDT_USD)", "kraken(BTC_USD)")
    ];

    internal static readonly string[] NeoRateRules =
    [
        "NEO_USDT = binance(NEO_USDT)",
        .. DefaultRateRules.ThroughBitcoin("NEO", "binance(NEO_USDT) * kraken(USDT_USD)", "kraken(BTC_USD)")
    ];

    /// <summary>
    /// Pegs bNEO one to one to NEO, and the X wildcard makes every bNEO pair equal the matching NEO
    /// pair, so BNEO_USD takes the NEO_USD rate.
    /// </summary>
    internal static readonly string[] BneoRateRules = ["BNEO_NEO = 1", "BNEO_X = NEO_X"];

    internal const string MainnetBneo = "0x48c40d4666f93408be1bef038b6722404d9a4c2a";

    /// <summary>
    /// Any network name other than Mainnet, such as a test or regtest network, gives testnet values
    /// to both chains.
    /// </summary>
    public static ChainPluginDefinition Definition(ChainName network, IConfiguration configuration) => new()
    {
        Id = "Neo",
        DisplayName = "Neo",
        NavKey = NeoPlugin.PluginNavKey,
        ViewPrefix = "Neo",
        Chains = ChainDefaults.ApplyConfiguration([NeoN3(network == ChainName.Mainnet), NeoX(network == ChainName.Mainnet)], configuration)
    };

    /// <summary>
    /// The resource name has to match the embedded file's manifest name exactly. One image is
    /// shared by both chains.
    /// </summary>
    private static readonly string Image = ChainDefaults.EmbeddedImage(typeof(NeoChains).Assembly, "BTCPayServer.Plugins.Neo.neo.svg");

    internal static ChainDefinition NeoN3(bool mainnet) => new()
    {
        Id = "NEO",
        Kind = "neo-n3",
        DisplayName = "Neo N3",
        NetworkLabel = mainnet ? "mainnet" : "testnet",
        NativeSymbol = "GAS",
        NativeDecimals = 8,
        NetworkMagic = (uint)(mainnet ? 860833102 : 894710606),
        JsonRpcUris = mainnet
            ? ["https://mainnet1.neo.coz.io:443", "https://n3seed1.ngd.network:10332"]
            : ["https://testnet1.neo.coz.io:443", "https://n3seed1.ngd.network:20332"],
        BlockExplorerLink = mainnet
            ? "https://dora.coz.io/transaction/neo3/mainnet/{0}"
            : "https://dora.coz.io/transaction/neo3/testnet/{0}",
        CryptoImagePath = Image,
        BlockTimeSeconds = 3,
        FinalityBlocks = 0,
        TokensBySetting = true,
        PaymentMethods =
        [
            new PaymentMethodDefinition
            {
                // Neo N3 offers three methods. NEO has 0 decimals and divisibility, so only whole
                // units are handled, and bNEO gets its contract hash only on mainnet.
                Currency = "GAS",
                CurrencyName = "Neo GAS",
                DisplayName = Name("GAS", "Neo N3", mainnet),
                TokenHash = TokenRegistry.GasHash,
                Decimals = 8,
                Divisibility = 8,
                RateRules = GasRateRules
            },
            new PaymentMethodDefinition
            {
                Currency = "NEO",
                CurrencyName = "Neo",
                DisplayName = Name("NEO", "Neo N3", mainnet),
                TokenHash = TokenRegistry.NeoHash,
                Decimals = 0,
                Divisibility = 0,
                RateRules = NeoRateRules
            },
            new PaymentMethodDefinition
            {
                Currency = "BNEO",
                CurrencyName = "BurgerNEO",
                DisplayName = Name("bNEO", "Neo N3", mainnet),
                TokenHash = mainnet ? MainnetBneo : "",
                Decimals = 8,
                Divisibility = 8,
                RateRules = BneoRateRules
            }
        ]
    };

    /// <summary>
    /// As an EVM chain, Neo X is identified by ChainId rather than the network magic that Neo N3
    /// uses. Its block time is 9 seconds on mainnet and 5 seconds on testnet.
    /// </summary>
    internal static ChainDefinition NeoX(bool mainnet) => new()
    {
        Id = "NEOX",
        Kind = "evm",
        DisplayName = "Neo X",
        NetworkLabel = mainnet ? "mainnet" : "testnet",
        NativeSymbol = "GAS",
        NativeDecimals = 18,
        ChainId = mainnet ? 47763 : 12227332,
        JsonRpcUris = mainnet
            ? ["https://mainnet-1.rpc.banelabs.org", "https://mainnet-2.rpc.banelabs.org"]
            : ["https://neoxt4seed1.ngd.network", "https://neoxt4seed2.ngd.network"],
        BlockExplorerLink = mainnet
            ? "https://xexplorer.neo.org/tx/{0}"
            : "https://xt4scan.ngd.network/tx/{0}",
        CryptoImagePath = Image,
        BlockTimeSeconds = mainnet ? 9 : 5,
        FinalityBlocks = 0,
        TokensBySetting = true,
        PaymentMethods =
        [
            new PaymentMethodDefinition
            {
                // Decimals follows NativeDecimals at 18 while Divisibility stays at 8, so one GAS
                // is 10^18 base units but is handled to 8 places.
                Currency = "GAS",
                CurrencyName = "Neo GAS",
                DisplayName = Name("GAS", "Neo X", mainnet),
                TokenHash = "native",
                Decimals = 18,
                Divisibility = 8,
                RateRules = GasRateRules
            }
        ]
    };

    /// <summary>
    /// For example, Name("bNEO", "Neo N3", false) returns "bNEO on Neo N3 (testnet)".
    /// </summary>
    private static string Name(string currency, string chain, bool mainnet) => mainnet
        ? $"{currency} on {chain}"
        : $"{currency} on {chain} (testnet)";
}
