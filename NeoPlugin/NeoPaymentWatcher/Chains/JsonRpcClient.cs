/*
 * Sends JSON-RPC 2.0 requests, one call or a batch, to a ring of node URLs and moves on to the
 * next node when one fails. Every public call reads the preferred index once and walks the nodes
 * from there. Before a node is used, an optional caller-supplied check must have passed within the
 * last minute, and the pass times live in one array shared by all calls. A node that answers after
 * an earlier one failed becomes preferred through a compare-exchange against the captured start,
 * so a switch another caller made meanwhile is not overwritten. Error objects from a node are
 * raised as JsonRpcException, and RpcError finds one again under the exceptions the failover loops
 * wrap around it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NeoPaymentWatcher.Chains;

/// <summary>
/// A small JSON-RPC 2.0 client with failover. The first configured node is the preferred one; the others step
/// in when it is down or answers with a malformed response. A JSON-RPC error answer means the node was
/// reachable and decided the request, so it is returned as an error instead of being retried on another node.
/// </summary>
/// <param name="endpointCheck">
/// An optional check a node has to pass before it is used. It returns null when the node passes, otherwise the
/// reason it is refused. A passed check stays valid for a minute.
/// </param>
public sealed class JsonRpcClient(string[] urls, ILogger logger, Func<JsonRpcClient, int, CancellationToken, Task<string?>>? endpointCheck = null)
{
    private string[] urls = urls;
    private ILogger logger = logger;
    private Func<JsonRpcClient, int, CancellationToken, Task<string?>>? endpointCheck = endpointCheck;

    /// <summary>
    /// Pooled connections are replaced after five minutes, so a node whose DNS name moves is
    /// reached at its new address.
    /// </summary>
    private readonly HttpClient http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        // A hanging node fails after 20 seconds with a cancellation exception that the failover
        // loops catch, because the caller's token is not the one that fired.
        Timeout = TimeSpan.FromSeconds(20)
    };

    // When each configured node last passed its check (TickCount64); 0 when it has not passed.
    private readonly long[] passedAt = new long[urls.Length];
    /// <summary>
    /// 60,000 ms, compared against differences of Environment.TickCount64.
    /// </summary>
    private static readonly long CheckStandsMs = (long)TimeSpan.FromMinutes(1).TotalMilliseconds;

    /// <summary>
    /// Index into urls of the node tried first; read and written through Volatile and Interlocked
    /// because calls may run concurrently.
    /// </summary>
    private int preferred;

    /// <summary>
    /// Moves the preference to the next node in the configured order. Returns false when fewer than two nodes
    /// are configured, so there is no other node to use.
    /// </summary>
    public bool PreferNext()
    {
        // With one node the modulo below would always give index 0, so the caller is told there is
        // nothing to switch to.
        if (urls.Length < 2)
            return false;
        // Wraps around the ring: with 3 nodes and preferred 2, (2 + 1) % 3 gives 0.
        Volatile.Write(ref this.preferred, (Volatile.Read(ref this.preferred) + 1) % this.urls.Length);
        return true;
    }

    /// <summary>
    /// Calls a method on exactly the node at this position, without failover and without its check.
    /// </summary>
    public Task<JsonElement> CallEndpointAsync(int endpoint, string method, object?[] parameters, CancellationToken ct)
        => this.CallOnceAsync(this.urls[endpoint], method, parameters, ct);

    /// <summary>
    /// Runs the endpoint check now, starting with the preferred node, until one node passes; a node that passes
    /// after the preferred one failed becomes the preferred node. When no node passes, throws with the first
    /// refusal if any node answered its check, otherwise with the first error.
    /// </summary>
    public async Task CheckNowAsync(CancellationToken ct)
    {
        // Without a check there is nothing to verify, and no node is contacted.
        if (this.endpointCheck is null)
            return;

        string? refusal = null;
        Exception? unanswered = null;

        var start = Volatile.Read(ref this.preferred);
        for (var attempt = 0; attempt < this.urls.Length; attempt++)
        {
            // With 3 nodes and start 1 the order is 1, 2, 0.
            var index = (start + attempt) % this.urls.Length;

            try
            {
                var reason = await this.RunCheckAsync(index, ct);

                if (reason is null)
                {
                    // Only replaces a value still equal to start, so a preference another caller
                    // changed meanwhile stays.
                    if (attempt > 0)
                        Interlocked.CompareExchange(ref this.preferred, index, start);
                    return;
                }

                // The node answered, but was refused by the check.
                refusal ??= reason;
                this.logger.LogWarning(
                    "RPC endpoint {Host} is not used: {Reason}", Host(this.urls[index]), reason);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // Cancellation of the caller's token is not caught, so it ends the loop at once
                // instead of trying the remaining nodes.
                unanswered ??= e;
                this.logger.LogWarning(
                    "RPC endpoint {Host} did not answer its check: {Error}", Host(this.urls[index]), e.Message);
            }
        }

        // A refusal is reported before any exception, so the message states what a reachable node
        // answered rather than which node was down.
        throw refusal is not null
            ? new InvalidOperationException(refusal)
            : new InvalidOperationException($"No RPC endpoint answered its check: {unanswered?.GetBaseException().Message}", unanswered);
    }

    /// <summary>
    /// The cast to object? selects the other overload; without it this method would call itself.
    /// The array is sent as positional params.
    /// </summary>
    public Task<JsonElement> CallAsync(string method, object?[] parameters, CancellationToken ct)
        => this.CallAsync(method, (object?)parameters, ct);

    /// <summary>
    /// Any exception other than the caller's cancellation, including a refused check and a
    /// JsonRpcException from the node, is logged and the next node is tried; only after every node
    /// failed does the last exception surface, wrapped.
    /// </summary>
    public async Task<JsonElement> CallAsync(string method, object? parameters, CancellationToken ct)
    {
        Exception? last = null;
        var start = Volatile.Read(ref this.preferred);

        for (var attempt = 0; attempt < this.urls.Length; attempt++)
        {
            var index = (start + attempt) % this.urls.Length;

            try
            {
                await this.EnsureCheckedAsync(index, ct);
                var result = await this.CallOnceAsync(this.urls[index], method, parameters, ct);
                this.Prefer(index, attempt, start);
                return result;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                last = e;
                this.logger.LogWarning("RPC {Method} on {Host} failed: {Error}", method, Host(this.urls[index]), e.Message);
            }
        }

        // The node's own error ends up as InnerException here, which is why RpcError walks the
        // inner chain.
        throw new InvalidOperationException($"All RPC endpoints failed for {method}.", last);
    }

    /// <summary>
    /// Sends several calls in one JSON-RPC batch request and returns each result in the order the calls were
    /// given. With <paramref name="tolerant"/>, a call the node answers with an error leaves a default element
    /// instead of failing the whole batch, so the caller can retry that call on its own.
    /// </summary>
    public async Task<JsonElement[]> CallBatchAsync(
        IReadOnlyList<(string Method, object?[] Params)> calls,
        CancellationToken ct,
        bool tolerant = false)
    {
        Exception? last = null;
        var start = Volatile.Read(ref this.preferred);

        for (var attempt = 0; attempt < this.urls.Length; attempt++)
        {
            var index = (start + attempt) % this.urls.Length;

            try
            {
                // Same failover as CallAsync: the whole batch is resent to the next node when any
                // part of it fails.
                await this.EnsureCheckedAsync(index, ct);
                var answers = await this.BatchOnceAsync(this.urls[index], calls, tolerant, ct);
                this.Prefer(index, attempt, start);
                return answers;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                last = e;
                this.logger.LogWarning(
                    "RPC batch of {Method} on {Host} failed: {Error}", calls[^1].Method, Host(this.urls[index]), e.Message);
            }
        }

        throw new InvalidOperationException($"All RPC endpoints failed for a batch of {calls[^1].Method}.", last);
    }

    /// <summary>A node that answered after the preferred one was down becomes the preferred node.</summary>
    private void Prefer(int index, int attempt, int start)
    {
        // Attempt 0 means the preferred node answered, so there is nothing to change.
        if (attempt > 0)
            Interlocked.CompareExchange(ref this.preferred, index, start);
    }

    private async Task EnsureCheckedAsync(int index, CancellationToken ct)
    {
        if (this.endpointCheck is null)
            return;

        // 0 means never passed or last check failed; a pass is always stored as at least 1.
        var passed = Volatile.Read(ref this.passedAt[index]);
        // Example: passed at tick 1,000,000, a call at 1,045,000 skips the check (45,000 <
        // 60,000), one at 1,070,000 runs it again.
        if (passed != 0 && Environment.TickCount64 - passed < CheckStandsMs)
            return;

        var error = await this.RunCheckAsync(index, ct);

        // The refusal becomes an exception so the failover loop treats a refused node like one
        // that is down.
        if (error is not null)
            throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Runs the check of one node, records when it passed and returns null when it passed, otherwise the
    /// reason it was refused.
    /// </summary>
    private async Task<string?> RunCheckAsync(int index, CancellationToken ct)
    {
        string? result;

        try
        {
            // Both callers return early when endpointCheck is null. The check receives this client
            // and the index, so it can query that one node through CallEndpointAsync, which does
            // not run the check again.
            result = await this.endpointCheck!(this, index, ct);
        }
        catch
        {
            // A check that failed leaves the node unchecked.
            Volatile.Write(ref this.passedAt[index], 0);
            throw;
        }

        // Math.Max keeps a real pass from being stored as 0, the value meaning not passed.
        Volatile.Write(ref this.passedAt[index], result is null ? Math.Max(1, Environment.TickCount64) : 0);
        return result;
    }

    /// <summary>The RPC error behind this exception, which may arrive wrapped in other exceptions.</summary>
    public static JsonRpcException? RpcError(Exception exception)
    {
        // Returns the outermost JsonRpcException in the InnerException chain, or null when there
        // is none.
        for (var e = exception; e is not null; e = e.InnerException)
            if (e is JsonRpcException rpc)
                return rpc;
        return null;
    }

    /// <summary>
    /// Only used in log messages; a string that is not an absolute URI is logged whole.
    /// </summary>
    private static string Host(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;

    private async Task<JsonElement> CallOnceAsync(string url, string method, object? parameters, CancellationToken ct)
    {
        // One request per POST, so the id is fixed at 1; @params escapes the C# keyword so the
        // JSON member is named params.
        using var response = await this.http.PostAsJsonAsync(url, new { jsonrpc = "2.0", id = 1, method, @params = parameters }, ct);

        // The content is parsed from the stream instead of being read into one string first.
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using JsonDocument document = await ParseBodyAsync(stream, response, ct);

        // The error member is checked before the status code, so a node answering with an error
        // object under an HTTP failure status still raises a JsonRpcException with its code and
        // message.
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            throw Error(method, error);

        response.EnsureSuccessStatusCode();

        // Clone copies the element out of the document, which is disposed when this method
        // returns; a reply without result throws KeyNotFoundException here, which the failover
        // loop catches.
        return root.GetProperty("result").Clone();
    }

    /// <summary>An unparseable body under a failure status is reported as that failure status.</summary>
    private static async Task<JsonDocument> ParseBodyAsync(Stream stream, HttpResponseMessage response, CancellationToken ct)
    {
        // A body that fails to parse under a success status is rethrown as the JsonException
        // itself.
        try
        {
            return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).", null, response.StatusCode);
        }
    }

    private async Task<JsonElement[]> BatchOnceAsync(
        string url,
        IReadOnlyList<(string Method, object?[] Params)> calls,
        bool tolerant,
        CancellationToken ct)
    {
        // Each request's id is its position in calls, so answers are put back in order whatever
        // order the node returns them in.
        var requests = calls.Select((call, id) => new
        {
            jsonrpc = "2.0",
            id,
            method = call.Method,
            @params = call.Params
        }).ToArray();

        using var response = await this.http.PostAsJsonAsync(url, requests, ct);

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using JsonDocument document = await ParseBodyAsync(stream, response, ct);
        var root = document.RootElement;

        // An object with an error in place of an array means the node rejected the batch as a
        // whole; it is raised under the last call's method name.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            throw Error(calls[^1].Method, error);

        response.EnsureSuccessStatusCode();

        // Example: three calls need an array of exactly three answers.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != calls.Count)
            throw new InvalidOperationException("The node did not answer every call of the batch.");

        var answers = new JsonElement[calls.Count];
        var seen = new bool[calls.Count];
        foreach (var element in root.EnumerateArray())
        {
            var id = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.Number
                ? idElement.GetInt32()
                : -1;

            // With the count already equal, rejecting unknown and repeated ids means each position
            // is filled exactly once.
            if (id < 0 || id >= calls.Count || seen[id])
                throw new InvalidOperationException("The node answered the batch with an id that was not asked.");

            seen[id] = true;

            // In tolerant mode the slot keeps default(JsonElement), whose ValueKind is Undefined,
            // which is how the caller spots calls to retry.
            if (element.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                if (!tolerant)
                    throw Error(calls[id].Method, err);
            }
            else
            {
                answers[id] = element.GetProperty("result").Clone();
            }
        }

        return answers;
    }

    /// <summary>
    /// The code falls back to 0 when absent or not a number; name and cause.name are taken only
    /// when they are strings.
    /// </summary>
    private static JsonRpcException Error(string method, JsonElement error)
    {
        return new JsonRpcException(
            method,
            error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number ? code.GetInt32() : 0,
            Text(error, "message"),
            Text(error, "name"),
            error.TryGetProperty("cause", out var cause) && cause.ValueKind == JsonValueKind.Object ? Text(cause, "name") : null);
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
