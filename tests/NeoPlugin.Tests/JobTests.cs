// One test a job of ../shared/JOBS.md, each through the host stand-in as a user drives it.
using System.Numerics;
using BTCPayServer.Data;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains;
using BTCPayServer.Plugins.Chains.Payments;
using BTCPayServer.Plugins.Chains.Services;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Stores;
using Microsoft.Extensions.Configuration;
using NBitcoin;
using NeoPaymentWatcher.Chains;
using Xunit;
using Plugin = BTCPayServer.Plugins.Neo.NeoPlugin;

namespace NeoPlugin.Tests;

/// <summary>
/// Every test shares the one HostFixture, so they share its database and chains. xUnit does not run
/// tests of one collection in parallel. Each test makes its own store and fresh random addresses so
/// that no test sees another's data.
/// </summary>
[Collection("host")]
public sealed class JobTests(HostFixture host)
{
    /// <summary>
    /// The same path serves as the page that supplies the antiforgery token and as the form's
    /// action. For example, ("s1", "GAS-NEO") gives "stores/s1/neo/GAS-NEO".
    /// </summary>
    static string MethodPage(string storeId, string method) => $"stores/{storeId}/neo/{method}";

    /// <summary>
    /// The addresses text may hold several addresses. Later tests pass them separated by a newline
    /// or by a comma.
    /// </summary>
    async Task<string> AddAddresses(string storeId, string method, string addresses)
        => await host.Submit(MethodPage(storeId, method), MethodPage(storeId, method), ("Address", addresses), ("command", "add-addresses"));

    /// <summary>A new store watching one new address for the method, once the method's chain is available.</summary>
    async Task<(string StoreId, string Address)> StoreWatching(string method)
    {
        // The chain id is the text after the first '-': "GAS-NEO" gives "NEO" and "TOK-NEOX" gives
        // "NEOX". With no '-', IndexOf gives -1, so the whole method string is used.
        var chainId = method[(method.IndexOf('-') + 1)..];
        var storeId = await host.CreateStore();
        // Only the NEO chain takes a Neo N3 address; every other chain gets a lowercase
        // 0x-prefixed 20-byte hex address.
        var address = chainId == "NEO" ? HostFixture.NewNeoAddress() : HostFixture.NewEvmAddress();
        await AddAddresses(storeId, method, address);
        // The wait comes after the address is added. OnlyAStoreThatSetsUpAMethodActivatesItsChain
        // shows that a store's addresses are what activate a chain.
        await host.WaitAvailable(chainId);
        return (storeId, address);
    }

    [Fact]
    public async Task PluginStartsWithBothChainsAndTheirMethods()
    {
        var handlers = host.Get<PaymentMethodHandlerDictionary>();
        // All three method ids must have a handler registered in the host's dictionary.
        Assert.All(new[] { "GAS-NEO", "NEO-NEO", "GAS-NEOX" }, id => Assert.True(handlers.TryGetValue(new PaymentMethodId(id), out _)));
        var server = await host.Page("server");
        Assert.Contains("Neo N3 node", server);
        Assert.Contains("Neo X node", server);
        // A brand-new store's page already lists the Neo X GAS method by its display name, before
        // anything is set up.
        var store = await host.Page($"stores/{await host.CreateStore()}");
        Assert.Contains("GAS on Neo X (testnet)", store);
    }

    [Fact]
    public void ConfigurationReplacesUrisAndLeavesOutBadEntries()
    {
        // The in-memory settings hold one good node URI, one GAS contract that cannot parse, and
        // two token entries. The first token entry is well formed; the second has a one-byte
        // address.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["NEO_JSONRPC_URI"] = "http://127.0.0.1:1",
            ["NEO_GAS_CONTRACT"] = "not a contract",
            ["NEOX_TOKENS"] = "USDX:0x00000000000000000000000000000000000000aa:6:USD;BAD:0x01:6",
        }).Build();
        // Definition reads only the given configuration, not the environment, so these settings
        // are all it sees.
        var chains = BTCPayServer.Plugins.Neo.NeoChains.Definition(ChainName.Testnet, configuration).Chains;
        var neo = chains.Single(c => c.Id == "NEO");
        var neoX = chains.Single(c => c.Id == "NEOX");
        Assert.Equal(["http://127.0.0.1:1"], neo.JsonRpcUris);
        // The unreadable GAS contract removes GAS from the Neo N3 methods. The chain then reports
        // exactly one problem, which names the setting.
        Assert.DoesNotContain(neo.PaymentMethods, m => m.Currency == "GAS");
        Assert.Contains("NEO_GAS_CONTRACT", Assert.Single(neo.ConfigurationProblems));
        // The entry "USDX:0x…aa:6:USD" becomes a USDX method counted with 6 decimals.
        Assert.Contains(neoX.PaymentMethods, m => m.Currency == "USDX" && m.Decimals == 6);
        // The bad entry leaves out only its own token. It is quoted in the single Neo X problem,
        // while USDX from the same setting is still accepted.
        Assert.Contains("\"BAD:0x01:6\"", Assert.Single(neoX.ConfigurationProblems));
        // The running host took its node from the environment.
        Assert.Equal([Environment.GetEnvironmentVariable("NEO_JSONRPC_URI")], host.Get<ChainPluginContext<Plugin>>().Chains.Single(c => c.Id == "NEO").JsonRpcUris);
    }

    [Fact]
    public async Task ServerSettingsOverrideTheNodeAndADownNodeIsReported()
    {
        var rpc = host.Get<ChainRpcProvider<Plugin>>();
        // A signed-in user who is not the administrator cannot open or submit the form.
        await Assert.ThrowsAsync<HttpRequestException>(async () => await HostFixture.Submit(await host.SignIn("owner"), "server/neo/NEO", "server/neo/NEO", ("JsonRpcUri", "http://127.0.0.1:9")));
        // The admin's page still shows no override, so the refused attempt saved nothing.
        Assert.DoesNotContain("value=\"http://127.0.0.1:9\"", await host.Page("server/neo/NEO"));
        // The override is changed inside try/finally, so the shared host returns to the
        // environment's node for later tests even when an assertion fails.
        var page = await host.Submit("server/neo/NEO", "server/neo/NEO", ("JsonRpcUri", "http://127.0.0.1:9"));
        try
        {
            Assert.Contains("value=\"http://127.0.0.1:9\"", page);
            // The summary is refreshed explicitly rather than waited for, so the assertions below
            // see the overriding node.
            await rpc.UpdateSummary("NEO", default);
            Assert.False(rpc.Summaries["NEO"].RpcAvailable);
            Assert.NotNull(rpc.Summaries["NEO"].Error);
            // A non-http(s) scheme is refused with a validation message rather than saved.
            Assert.Contains("Enter an absolute http or https URL", await host.Submit("server/neo/NEO", "server/neo/NEO", ("JsonRpcUri", "ftp://node")));
        }
        finally
        {
            // Submitting an empty URI clears the override, so the node from the environment
            // applies again.
            page = await host.Submit("server/neo/NEO", "server/neo/NEO", ("JsonRpcUri", ""));
        }
        Assert.DoesNotContain("value=\"http://127.0.0.1:9\"", page);
        await rpc.UpdateSummary("NEO", default);
        // Back on the environment's node, the RPC answers and reports a block height above zero.
        Assert.True(rpc.Summaries["NEO"].RpcAvailable);
        Assert.True(rpc.Summaries["NEO"].LatestBlockOnNode > 0);
        // A node that answers but whose chain is not read up to its tip is not available.
        rpc.Summaries["NEO"].Synced = false;
        // Synced alone was forced false while the RPC stayed reachable. The plug-in's single sync
        // summary provider then reports not all available.
        Assert.False(host.Get<IEnumerable<BTCPayServer.Abstractions.Contracts.ISyncSummaryProvider>>().Single().AllAvailable());
        await rpc.UpdateSummary("NEO", default);
    }

    [Fact]
    public async Task StorePageShowsAddressesAndTheNode()
    {
        var (storeId, address) = await StoreWatching("GAS-NEO");
        var page = await host.Page(MethodPage(storeId, "GAS-NEO"));
        Assert.Contains(address, page);
        // No invoice exists yet for this store, so the page shows the watched address as free.
        Assert.Contains("free", page);
        Assert.Contains("The Neo N3 node is available", page);
    }

    [Fact]
    public async Task AddedAddressesAreNormalisedAndAnInvalidOneIsRefused()
    {
        var storeId = await host.CreateStore();
        var address = HostFixture.NewEvmAddress();
        // The address is sent in uppercase hex with a lowercase "0x" prefix. The confirmation and
        // the stored config show the lowercase form from NewEvmAddress, so the address is
        // normalised before it is saved.
        var page = await AddAddresses(storeId, "GAS-NEOX", address.ToUpperInvariant().Replace("0X", "0x"));
        Assert.Contains($"{address} is now watched for GAS on Neo X (testnet).", page);
        // This batch holds one valid address and "0x123". The bad one is named, no "is now
        // watched" message appears, and the stored list below still holds only the first address.
        // So the valid address in a refused batch is not added either.
        page = await AddAddresses(storeId, "GAS-NEOX", HostFixture.NewEvmAddress() + ", 0x123");
        Assert.Contains("0x123", page);
        Assert.DoesNotContain("is now watched", page);
        var config = await Config(storeId, "GAS-NEOX");
        Assert.Equal([address], config.Addresses);
    }

    [Fact]
    public async Task DeletedAddressLeavesTheConfig()
    {
        var storeId = await host.CreateStore();
        string a = HostFixture.NewNeoAddress(), b = HostFixture.NewNeoAddress();
        await AddAddresses(storeId, "NEO-NEO", $"{a}\n{b}");
        // The delete action takes no fields beyond the antiforgery token that Submit adds.
        var page = await host.Submit(MethodPage(storeId, "NEO-NEO"), $"{MethodPage(storeId, "NEO-NEO")}/addresses/{a}/delete");
        Assert.Contains($"The address {a} was removed.", page);
        // Only the deleted address leaves the list; its neighbour b remains.
        Assert.Equal([b], (await Config(storeId, "NEO-NEO")).Addresses);
    }

    [Fact]
    public async Task DisablingExcludesTheMethodAndTheLinkFormatIsSaved()
    {
        var storeId = await host.CreateStore();
        await AddAddresses(storeId, "GAS-NEOX", HostFixture.NewEvmAddress());
        // A single save sends both the enabled flag and the link format. The confirmation joins
        // one message for each change.
        var page = await host.Submit(MethodPage(storeId, "GAS-NEOX"), MethodPage(storeId, "GAS-NEOX"), ("Enabled", "false"), ("PaymentLinkFormat", "AddressOnly"), ("command", "save"));
        Assert.Contains("GAS on Neo X (testnet) is now disabled. Payment link format updated.", page);
        Assert.Equal(PaymentLinkFormat.AddressOnly, (await Config(storeId, "GAS-NEOX")).PaymentLinkFormat);
        var invoice = await host.Invoice(await host.CreateInvoice(storeId, 1, "GAS"));
        // This store has set up only GAS-NEOX, so with that method disabled a GAS invoice gets no
        // payment prompt at all.
        Assert.Empty(invoice.GetProperty("prompts").EnumerateArray());
        page = await host.Submit(MethodPage(storeId, "GAS-NEOX"), MethodPage(storeId, "GAS-NEOX"), ("Enabled", "true"), ("PaymentLinkFormat", "AddressOnly"), ("command", "save"));
        Assert.Contains("is now enabled.", page);
        // Re-enabling clears the method's exclusion in the store blob, not just the message shown.
        Assert.False((await host.Get<StoreRepository>().FindStore(storeId))!.GetStoreBlob().IsExcluded(new PaymentMethodId("GAS-NEOX")));
    }

    [Fact]
    public async Task InvoiceGetsAnUnclaimedAddressAndAPaymentLink()
    {
        var (storeId, address) = await StoreWatching("GAS-NEOX");
        var prompt = (await host.Invoice(await host.CreateInvoice(storeId, 2, "GAS"))).GetProperty("prompts")[0];
        Assert.Equal(address, prompt.GetProperty("destination").GetString());
        // This store never changed its link format, so the link uses the ethereum: form. An amount
        // of 2 GAS at 18 decimals gives value=2×10^18.
        Assert.Equal($"ethereum:{address}@12227332?value=2000000000000000000", prompt.GetProperty("paymentLink").GetString());
        // The checkout model's URL is set to the same payment link.
        Assert.Equal(prompt.GetProperty("paymentLink").GetString(), prompt.GetProperty("checkout").GetProperty("invoiceBitcoinUrl").GetString());
        // The only address is held by the open invoice.
        var second = (await host.Invoice(await host.CreateInvoice(storeId, 2, "GAS"))).GetProperty("prompts")[0];
        // A second open invoice finds no free address, so its prompt carries an error instead of a
        // destination.
        Assert.Contains("held by an open invoice", second.GetProperty("error").GetString());
    }

    [Fact]
    public async Task NeoN3TransferIsDetectedAndRecordedOnce()
    {
        var (storeId, address) = await StoreWatching("GAS-NEO");
        var invoiceId = await host.CreateInvoice(storeId, 1.5m, "GAS");
        Assert.Equal(address, (await host.Invoice(invoiceId)).GetProperty("prompts")[0].GetProperty("destination").GetString());
        // neoxp's printed transaction hash is later matched against the recorded payment.
        var tx = HostFixture.SendNeoGas("1.5", address);
        var invoice = await host.WaitSettled(invoiceId);
        Assert.Equal("Settled", invoice.GetProperty("status").GetString());
        var payment = Assert.Single(invoice.GetProperty("payments").EnumerateArray());
        // The payment id joins the transaction hash, the transfer's index within it (0, as in the
        // TokenTransfer rebuilt below) and the method id.
        Assert.Equal($"{tx}-0-GAS-NEO", payment.GetProperty("id").GetString());
        Assert.Equal(1.5m, payment.GetProperty("value").GetDecimal());
        Assert.Equal($"https://dora.coz.io/transaction/neo3/testnet/{tx}", payment.GetProperty("link").GetString());

        // The same transfer seen again adds nothing.
        var chain = host.Get<ChainPluginContext<Plugin>>().Chains.Single(c => c.Id == "NEO");
        // The GAS method of the running Neo N3 chain supplies the token hash for the rebuilt
        // transfer.
        var gas = chain.PaymentMethods.Single(m => m.Currency == "GAS");
        var details = System.Text.Json.JsonDocument.Parse(payment.GetProperty("details").GetString()!).RootElement;
        // This rebuilds the same transfer from the recorded details: 150,000,000 units is 1.5 GAS
        // at the 8 decimals that ConfiguredDecimalsAreCheckedAgainstTheContract reads from the
        // chain.
        var transfer = new TokenTransfer(tx, 0, details.GetProperty("blockIndex").GetUInt32(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            gas.TokenHash, details.GetProperty("from").GetString()!, address, new BigInteger(150_000_000));
        await host.Get<PaymentRecorder>().RecordAsync(chain, transfer, _ => Task.FromResult<int?>(8));
        // Recording the same transfer again leaves exactly one payment, so a repeat is recognised
        // and ignored.
        Assert.Single((await host.Invoice(invoiceId)).GetProperty("payments").EnumerateArray());
        await host.Get<ChainRpcProvider<Plugin>>().UpdateSummary("NEO", default);
        // The summary shows that the scanner has read at least up to the transfer's block.
        Assert.True(host.Get<ChainRpcProvider<Plugin>>().Summaries["NEO"].LatestBlockScanned >= transfer.BlockIndex);
    }

    [Fact]
    public async Task ShortAndWrongTokenTransfersLeaveTheInvoiceUnpaid()
    {
        var (storeId, address) = await StoreWatching("GAS-NEO");
        var invoiceId = await host.CreateInvoice(storeId, 1.5m, "GAS");
        // The NEO asset sent to a GAS address must not count toward the GAS invoice.
        HostFixture.SendNeoGas("1", address, "NEO");
        HostFixture.SendNeoGas("0.5", address);
        // The wait returns on the first payment rather than waiting for settlement, which would
        // never come and would use up the full wait.
        var invoice = await host.WaitSettled(invoiceId, anyPayment: true);
        Assert.Equal("New", invoice.GetProperty("status").GetString());
        Assert.Equal(0.5m, Assert.Single(invoice.GetProperty("payments").EnumerateArray()).GetProperty("value").GetDecimal());
        // The amount still due is 1.5 − 0.5 = 1, so the NEO transfer added nothing.
        Assert.Equal(1m, invoice.GetProperty("prompts")[0].GetProperty("due").GetDecimal());
    }

    [Fact]
    public async Task NeoXTransferIsDetectedAndLinkedToTheExplorer()
    {
        var (storeId, address) = await StoreWatching("GAS-NEOX");
        var invoiceId = await host.CreateInvoice(storeId, 2, "GAS");
        // 0x1bc16d674ec80000 wei is 2×10^18, which is 2 GAS at 18 decimals and matches the invoice
        // amount.
        var tx = await HostFixture.SendNeoXGas("0x1bc16d674ec80000", address);
        var invoice = await host.WaitSettled(invoiceId);
        Assert.Equal("Settled", invoice.GetProperty("status").GetString());
        var payment = Assert.Single(invoice.GetProperty("payments").EnumerateArray());
        Assert.Equal(2m, payment.GetProperty("value").GetDecimal());
        Assert.Equal($"https://xt4scan.ngd.network/tx/{tx}", payment.GetProperty("link").GetString());
    }

    [Fact]
    public async Task NeoXTokenTransferIsDetectedAndRecorded()
    {
        var (storeId, address) = await StoreWatching("TOK-NEOX");
        var invoiceId = await host.CreateInvoice(storeId, 2.5m, "TOK");
        Assert.Equal(address, (await host.Invoice(invoiceId)).GetProperty("prompts")[0].GetProperty("destination").GetString());
        // 2,500,000 units at the token's configured 6 decimals is 2.5 TOK, the invoice amount.
        var tx = await host.SendToken(2_500_000, address);
        var invoice = await host.WaitSettled(invoiceId);
        Assert.Equal("Settled", invoice.GetProperty("status").GetString());
        var payment = Assert.Single(invoice.GetProperty("payments").EnumerateArray());
        // The payment id only has to start with the transaction hash; the rest is not checked
        // here.
        Assert.StartsWith(tx, payment.GetProperty("id").GetString());
        Assert.Equal(2.5m, payment.GetProperty("value").GetDecimal());
    }

    [Fact]
    public async Task ConfiguredDecimalsAreCheckedAgainstTheContract()
    {
        var rpc = host.Get<ChainRpcProvider<Plugin>>();
        var chain = host.Get<ChainPluginContext<Plugin>>().Chains.Single(c => c.Id == "NEO");
        // The copy is marked as configured by NEO_GAS_CONTRACT, and its decimals are then varied
        // without touching the running chain's method.
        var gas = chain.PaymentMethods.Single(m => m.Currency == "GAS") with { ConfiguredBy = "NEO_GAS_CONTRACT" };
        // Claiming 6 decimals against the contract's 8 gives a Mismatch that reports the chain's
        // value and names the configured count.
        var check = await TokenChecks.CheckAsync(rpc.GetClient("NEO"), chain, gas with { Decimals = 6 }, default);
        Assert.Equal(TokenCheckState.Mismatch, check.State);
        Assert.Equal(8, check.ChainDecimals);
        Assert.Contains("counted with 6 decimals", check.Problem);
        // The unchanged copy, with the chain's own decimals, checks as verified.
        Assert.True((await TokenChecks.CheckAsync(rpc.GetClient("NEO"), chain, gas, default)).Verified);
    }

    [Fact]
    public async Task OnlyAStoreThatSetsUpAMethodActivatesItsChain()
    {
        // A database of its own, so that no other test's store activates a chain.
        var connection = new Npgsql.NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("POSTGRES"));
        // The database name gets a suffix, so "neoplugin" becomes "neoplugin_activation". It is
        // deleted and recreated, so each run starts with no stores.
        connection.Database += "_activation";
        var factory = new ApplicationDbContextFactory(connection.ConnectionString);
        await using (var db = factory.CreateContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
        }
        // This test has its own aggregator and repository, so only the activation service built
        // here hears these store events; the host's services are not involved.
        var events = new BTCPayServer.EventAggregator();
        var stores = new StoreRepository(factory, events);
        var handlers = host.Get<PaymentMethodHandlerDictionary>();
        var activation = new ChainActivationService<Plugin>(stores, handlers, host.Get<ChainPluginContext<Plugin>>(), events);
        // Excluded and never set up: no chain.
        var store = new StoreData { Id = "excluded", StoreName = "shop" };
        // This store excludes NEO-NEO and saves a config with no addresses. Neither should
        // activate the chain.
        var blob = store.GetStoreBlob();
        blob.SetExcluded(new PaymentMethodId("NEO-NEO"), true);
        store.SetStoreBlob(blob);
        store.SetPaymentMethodConfig(handlers[new PaymentMethodId("NEO-NEO")], new ChainPaymentMethodConfig());
        await stores.CreateStore(store);
        Assert.False(await activation.IsActivatedAsync("NEO", default));
        // A store event drops the cached answer; addresses activate the chain and mark the config.
        store = new StoreData { Id = "set-up", StoreName = "shop" };
        store.SetPaymentMethodConfig(handlers[new PaymentMethodId("NEO-NEO")], new ChainPaymentMethodConfig { Addresses = [HostFixture.NewNeoAddress()] });
        // CreateStore publishes a StoreEvent on this test's aggregator, which reaches the
        // activation service before it is asked again.
        await stores.CreateStore(store);
        Assert.True(await activation.IsActivatedAsync("NEO", default));
        // Only Neo N3 addresses were set up, so Neo X stays inactive.
        Assert.False(await activation.IsActivatedAsync("NEOX", default));
        // The stored config is read back to check that activation also marked it as Activated.
        Assert.True((await stores.FindStore("set-up"))!.GetPaymentMethodConfig<ChainPaymentMethodConfig>(new PaymentMethodId("NEO-NEO"), handlers)!.Activated);
    }

    /// <summary>
    /// The null-forgiving operators assume the store exists and has a config for the method. A
    /// store without one would fail in the caller rather than here.
    /// </summary>
    async Task<ChainPaymentMethodConfig> Config(string storeId, string method)
        => (await host.Get<StoreRepository>().FindStore(storeId))!.GetPaymentMethodConfig<ChainPaymentMethodConfig>(new PaymentMethodId(method), host.Get<PaymentMethodHandlerDictionary>())!;
}
