/*
 * Extracts incoming NEAR payments from a chunk's JSON and reads an account's balance history from
 * state-change JSON. FromChunk walks the chunk's transactions and receipts and passes each action
 * to Add, which unwraps one level of delegate actions and turns native transfers and
 * fungible-token transfer calls into candidates, using TryReadFungibleArguments for token call
 * arguments. BalanceSteps stands apart from that path, and every reader goes through Text, which
 * treats missing or non-string fields as null.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace BTCPayServer.Plugins.Chains.Near;

/// <summary>
/// One detected payment: Token is "native" for a plain transfer or else the token contract's
/// account id, and Amount is above zero because Add drops the rest.
/// </summary>
public sealed record NearCandidate(
    string Id,
    bool IsTransaction,
    string From,
    string To,
    string Token,
    BigInteger Amount,
    string? Memo);

public sealed record NearBalanceStep(string CauseType, string? CauseHash, BigInteger Balance);

public static class NearTransfers
{
    private const string Transfer = "Transfer";
    private const string FunctionCall = "FunctionCall";
    private const string Delegate = "Delegate";

    public static List<NearCandidate> FromChunk(
        JsonElement chunk,
        IReadOnlySet<string> watched,
        IReadOnlySet<string> tokens)
    {
        var candidates = new List<NearCandidate>();
        // Transactions use the signer as sender and may wrap delegate actions, so Add is told to
        // unwrap them; an entry missing hash, signer, receiver or actions is skipped whole.
        if (chunk.TryGetProperty("transactions", out var transactions) &&
            transactions.ValueKind == JsonValueKind.Array)
        {
            foreach (var transaction in transactions.EnumerateArray())
            {
                var id = Text(transaction, "hash");
                var from = Text(transaction, "signer_id");
                var to = Text(transaction, "receiver_id");
                if (id is null || from is null || to is null ||
                    !transaction.TryGetProperty("actions", out var actions))
                    continue;
                foreach (var action in actions.EnumerateArray())
                    Add(candidates, action, id, true, from, to, watched, tokens, true);
            }
        }

        // Receipts take the predecessor as sender, only Action receipts carry actions, and
        // delegate unwrapping is off here; IsTransaction records which list a candidate came from.
        if (chunk.TryGetProperty("receipts", out var receipts) &&
            receipts.ValueKind == JsonValueKind.Array)
        {
            foreach (var record in receipts.EnumerateArray())
            {
                var id = Text(record, "receipt_id");
                var from = Text(record, "predecessor_id");
                var to = Text(record, "receiver_id");
                if (id is null || from is null || to is null ||
                    !record.TryGetProperty("receipt", out var receipt) ||
                    !receipt.TryGetProperty("Action", out var action) ||
                    !action.TryGetProperty("actions", out var actions))
                    continue;
                foreach (var item in actions.EnumerateArray())
                    Add(candidates, item, id, false, from, to, watched, tokens, false);
            }
        }

        return candidates;
    }

    private static void Add(
        List<NearCandidate> candidates,
        JsonElement action,
        string id,
        bool isTransaction,
        string signer,
        string receiver,
        IReadOnlySet<string> watched,
        IReadOnlySet<string> tokens,
        bool allowDelegate)
    {
        if (action.ValueKind != JsonValueKind.Object)
            return;

        // A delegate action swaps in the inner sender_id and receiver_id as sender and receiver;
        // the recursive call passes false, so a delegate nested in a delegate is ignored, and the
        // candidate keeps the outer id.
        if (allowDelegate &&
            action.TryGetProperty(Delegate, out var delegateAction) &&
            delegateAction.TryGetProperty("delegate_action", out var inner))
        {
            var innerFrom = Text(inner, "sender_id");
            var innerTo = Text(inner, "receiver_id");
            if (innerFrom is null || innerTo is null ||
                !inner.TryGetProperty("actions", out var innerActions))
                return;
            foreach (var innerAction in innerActions.EnumerateArray())
                Add(candidates, innerAction, id, isTransaction, innerFrom, innerTo,
                    watched, tokens, false);
            return;
        }

        if (action.TryGetProperty(Transfer, out var transfer))
        {
            // Native deposits count only when "native" is requested, the receiver is watched, the
            // account is not paying itself and the signer is not "system"; a zero deposit adds
            // nothing.
            if (!tokens.Contains("native") || !watched.Contains(receiver) ||
                signer == receiver || signer == "system")
                return;
            var amount = NearRpc.ParseAmount(Text(transfer, "deposit"));
            if (amount.Sign > 0)
                candidates.Add(new NearCandidate(id, isTransaction, signer, receiver,
                    "native", amount, null));
            return;
        }

        // For a token call the receiver is the token contract, which becomes Token, and the real
        // recipient comes from the arguments: alice calling ft_transfer on tok.near with
        // receiver_id shop.near and amount "5" yields From alice, To shop.near, Token tok.near,
        // Amount 5.
        if (action.TryGetProperty(FunctionCall, out var call) &&
            tokens.Contains(receiver))
        {
            var method = Text(call, "method_name");
            if (method != "ft_transfer" && method != "ft_transfer_call")
                return;
            if (!TryReadFungibleArguments(Text(call, "args"), out var to,
                    out var amount, out var memo))
                return;
            if (!watched.Contains(to) || signer == to || amount.Sign <= 0)
                return;
            candidates.Add(new NearCandidate(id, isTransaction, signer, to, receiver,
                amount, memo));
        }
    }

    internal static bool TryReadFungibleArguments(
        string? argsBase64,
        out string receiver,
        out BigInteger amount,
        out string? memo)
    {
        receiver = "";
        amount = BigInteger.Zero;
        memo = null;
        if (string.IsNullOrEmpty(argsBase64))
            return false;
        // Bad base64 raises FormatException and malformed JSON raises JsonException; both are
        // reported as false, while other exceptions still propagate.
        try
        {
            using var document = JsonDocument.Parse(Convert.FromBase64String(argsBase64));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            var recipient = Text(root, "receiver_id");
            var amountText = Text(root, "amount");
            // The amount must be a JSON string of ASCII digits only: "1000" passes, while "",
            // "-5", "1e3" or a JSON number fail, the last because Text returns null for
            // non-strings.
            if (recipient is null || amountText is null ||
                !amountText.All(char.IsAsciiDigit) || amountText.Length == 0)
                return false;
            receiver = recipient;
            amount = NearRpc.ParseAmount(amountText);
            memo = Text(root, "memo");
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns one step per account_update entry for accountId, in response order; a response
    /// without a changes array gives an empty list.
    /// </summary>
    public static List<NearBalanceStep> BalanceSteps(JsonElement changes, string accountId)
    {
        var steps = new List<NearBalanceStep>();
        if (!changes.TryGetProperty("changes", out var values) ||
            values.ValueKind != JsonValueKind.Array)
            return steps;
        foreach (var value in values.EnumerateArray())
        {
            if (Text(value, "type") != "account_update" ||
                !value.TryGetProperty("change", out var change) ||
                Text(change, "account_id") != accountId)
                continue;
            var cause = value.GetProperty("cause");
            var type = Text(cause, "type") ?? "";
            // The hash comes from receipt_hash when the cause is receipt_processing and from
            // tx_hash otherwise; a missing cause type becomes "".
            var hash = type == "receipt_processing"
                ? Text(cause, "receipt_hash")
                : Text(cause, "tx_hash");
            steps.Add(new NearBalanceStep(type, hash, NearRpc.ParseAmount(Text(change, "amount"))));
        }

        return steps;
    }

    public static string? Predecessor(JsonElement receipt) => Text(receipt, "predecessor_id");

    /// <summary>
    /// Yields null unless element is an object whose named property is a JSON string, so callers
    /// test a single value for missing, wrong-typed or non-object input.
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
