/*
 * Holds a prepared transaction with its last valid block height, or a refusal text with no
 * transaction and height 0, plus the accounts and incoming transfers of an observed payment.
 */
#nullable enable
using System.Collections.Generic;
using System.Numerics;

namespace BTCPayServer.Plugins.Chains.Solana;

/// <summary>Serialized transaction, or the refusal.</summary>
public sealed record SolanaPreparedPayment(byte[]? Transaction, string? Refusal, ulong LastValidBlockHeight = 0)
{
    public static SolanaPreparedPayment Refused(string reason) => new(null, reason);
}

public sealed record SolanaIncoming(string TokenHash, BigInteger Amount, string From, int AccountIndex);

public sealed record SolanaPayment(IReadOnlyList<string> Accounts, IReadOnlyList<SolanaIncoming> Incoming, long? BlockTime);
