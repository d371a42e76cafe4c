// The host stand-in with the plug-in, started once for all tests on a free port, and a signed-in
// browser for it. Database and node settings come from the environment (.ci/env).
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BTCPayServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Neo;
using Neo.Wallets;
using Xunit;

namespace NeoPlugin.Tests;

public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// A token contract for the tests, hand-assembled: decimals() returns 6, symbol() "TOK", and
    /// transfer(to, value) logs Transfer(caller, to, value) and returns true (it keeps no balances).
    /// </summary>
    const string TokenCode = "0x6100a561000f6000396100a56000f360003560e01c8063313ce5671461002b57806395d89b4114610036578063a9059cbb1461006a57600080fd5b600660005260206000f35b602060005260036020527f544f4b000000000000000000000000000000000000000000000000000000000060405260606000f35b602435600052600435337fddf252ad1be2c89b69c2b068fc378daa952ba7f163c4a11628f55a4df523b3ef60206000a3600160005260206000f3";

    public WebApplication App { get; private set; }
    public HttpClient Browser { get; private set; }
    /// <summary>The test token on the Neo X chain, configured as TOK through NEOX_TOKENS.</summary>
    public string Token { get; private set; }

    public async Task InitializeAsync()
    {
        using (var http = new HttpClient())
        {
            var deploy = (await Rpc(http, "eth_sendTransaction", $"[{{\"from\":\"{await Funded(http)}\",\"data\":\"{TokenCode}\",\"gas\":\"0x100000\"}}]")).GetProperty("result").GetString();
            for (var receipt = default(JsonElement); Token is null; await Task.Delay(500))
                if ((receipt = (await Rpc(http, "eth_getTransactionReceipt", $"[\"{deploy}\"]")).GetProperty("result")).ValueKind == JsonValueKind.Object)
                    Token = receipt.GetProperty("contractAddress").GetString();
        }
        App = Program.CreateApp(["--urls=http://127.0.0.1:0", $"--NEOX_TOKENS=TOK:{Token}:6"], typeof(BTCPayServer.Plugins.Neo.NeoPlugin).Assembly);
        await App.StartAsync();
        Browser = await SignIn("admin");
    }

    /// <summary>A browser signed in to the host as <paramref name="user"/>.</summary>
    public async Task<HttpClient> SignIn(string user)
    {
        var url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
        (await browser.PostAsync("login", new FormUrlEncodedContent([new("user", user)]))).EnsureSuccessStatusCode();
        return browser;
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public async Task<string> Page(string path) => await Browser.GetStringAsync(path);

    /// <summary>Submits a form of the page at <paramref name="path"/> with its antiforgery token; returns the page shown after.</summary>
    public Task<string> Submit(string path, string action, params (string, string)[] fields) => Submit(Browser, path, action, fields);

    public static async Task<string> Submit(HttpClient browser, string path, string action, params (string, string)[] fields)
    {
        var token = Regex.Match(await browser.GetStringAsync(path), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await browser.PostAsync(action, new FormUrlEncodedContent(
            fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)).Append(new("__RequestVerificationToken", token))));
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    public async Task<string> CreateStore() => await PostForId("stores", ("name", "shop"));

    public async Task<string> CreateInvoice(string storeId, decimal amount, string currency)
        => await PostForId($"stores/{storeId}/invoices", ("amount", amount.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("currency", currency));

    /// <summary>Posts a form to one of the stand-in's create actions and returns the id it answers with.</summary>
    async Task<string> PostForId(string path, params (string, string)[] fields)
    {
        var response = await Browser.PostAsync(path, new FormUrlEncodedContent(
            fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }

    public async Task<JsonElement> Invoice(string invoiceId)
        => JsonDocument.Parse(await Browser.GetStringAsync($"api/invoices/{invoiceId}")).RootElement;

    /// <summary>Reads the invoice until it is settled (or has a payment) or the time is up.</summary>
    public async Task<JsonElement> WaitSettled(string invoiceId, bool anyPayment = false)
    {
        var invoice = await Invoice(invoiceId);
        for (var i = 0; i < 90 && invoice.GetProperty("status").GetString() != "Settled"
            && !(anyPayment && invoice.GetProperty("payments").GetArrayLength() > 0); i++)
        {
            await Task.Delay(1000);
            invoice = await Invoice(invoiceId);
        }
        return invoice;
    }

    /// <summary>Asks the node until the chain counts as available: reachable, with the listener in step.</summary>
    public async Task WaitAvailable(string chainId)
    {
        var rpc = Get<BTCPayServer.Plugins.Chains.Services.ChainRpcProvider<BTCPayServer.Plugins.Neo.NeoPlugin>>();
        for (var i = 0; i < 120; i++, await Task.Delay(1000))
        {
            await rpc.UpdateSummary(chainId, default);
            if (rpc.Summaries[chainId].Available)
                return;
        }
        Assert.Fail($"{chainId}: {rpc.Summaries[chainId].Error ?? "the listener is not in step"}");
    }

    public static string NewNeoAddress() => new UInt160(RandomNumberGenerator.GetBytes(20)).ToAddress(ProtocolSettings.Default.AddressVersion);

    public static string NewEvmAddress() => "0x" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    /// <summary>Sends GAS (or another asset) on the neo-express chain from its genesis account.</summary>
    public static string SendNeoGas(string amount, string to, string asset = "GAS")
    {
        var tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet/tools/neoxp");
        var start = new ProcessStartInfo(File.Exists(tool) ? tool : "neoxp", ["transfer", "--input", Environment.GetEnvironmentVariable("NEOEXPRESS_FILE")!, amount, asset, "genesis", to])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DOTNET_ROLL_FORWARD"] = "Major";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return Regex.Match(output, "0x[0-9a-f]{64}").Value is { Length: > 0 } tx ? tx : throw new InvalidOperationException(output);
    }

    /// <summary>Sends native GAS on the ganache chain from its first funded account, or calls a contract with data.</summary>
    public static async Task<string> SendNeoXGas(string weiHex, string to, string data = "0x")
    {
        using var http = new HttpClient();
        var sent = await Rpc(http, "eth_sendTransaction", $"[{{\"from\":\"{await Funded(http)}\",\"to\":\"{to}\",\"value\":\"{weiHex}\",\"data\":\"{data}\"}}]");
        return sent.GetProperty("result").GetString()!;
    }

    /// <summary>Sends units of the test token to an address.</summary>
    public async Task<string> SendToken(long units, string to)
        => await SendNeoXGas("0x0", Token, "0xa9059cbb" + to[2..].PadLeft(64, '0') + units.ToString("x").PadLeft(64, '0'));

    static async Task<string> Funded(HttpClient http) => (await Rpc(http, "eth_accounts", "[]")).GetProperty("result")[0].GetString()!;

    static async Task<JsonElement> Rpc(HttpClient http, string method, string parameters)
    {
        var body = new StringContent($"{{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"{method}\",\"params\":{parameters}}}", System.Text.Encoding.UTF8, "application/json");
        var response = await http.PostAsync(Environment.GetEnvironmentVariable("NEOX_JSONRPC_URI"), body);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;
