/*
 * Handles Solana addresses as 32-byte keys written in base58: it validates and normalizes them,
 * tests whether a key is a point on the Ed25519 curve, and derives program addresses. Derivation
 * hashes seeds, a bump byte, the program and a fixed marker until the digest falls off the curve.
 * AssociatedTokenAddress decodes its three inputs and feeds them to FindProgramAddress as seeds
 * under the associated token program. It also makes random references and joins or splits the
 * address#reference keys used for referenced payments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Solana;

/// <summary>
/// Solana addresses are base58 of a 32 byte Ed25519 public key, and a *program
/// derived address* is a point the curve does not contain.
/// </summary>
public static class SolanaAddress
{
    /// <summary>
    /// Only AssociatedTokenProgram is used inside this class; the others are for callers, such as
    /// the tokenProgram argument of AssociatedTokenAddress.
    /// </summary>
    public const string SystemProgram = "11111111111111111111111111111111";
    public const string TokenProgram = "TokenkegQfeZyiNwAJbNbGKPFXCWuBvf9Ss623VQ5DA";
    public const string Token2022Program = "TokenzQdBNbLqP5VEhdkAS6EPFLC1PHnBqCXEpPxuEb";
    public const string AssociatedTokenProgram = "ATokenGPvbdGVxr1b2hvZbsiqW5xWH25efTNsLJA8knL";

    /// <summary>
    /// ShortestAddress also serves as the byte length of a key and of a reference.
    /// </summary>
    private const int ShortestAddress = 32;
    private const int LongestAddress = 44;

    /// <summary>
    /// The prime of Curve25519's field, 2^255 - 19, computed rather than written out so
    /// no 77 digits of it sit in the source.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;

    /// <summary>d, the Ed25519 curve constant.</summary>
    private static readonly BigInteger D = BigInteger.Parse(
        "37095705934669439343138083508754565189542113879843219016388785533085940283555", CultureInfo.InvariantCulture);

    private static readonly byte[] DerivationMarker = Encoding.ASCII.GetBytes("ProgramDerivedAddress");

    /// <summary>
    /// The separator in a shared key between the address and the reference.
    /// </summary>
    public const char ReferenceSeparator = '#';

    /// <summary>
    /// Accepts a trimmed base58 string that decodes to 32 bytes and encodes back to itself.
    /// </summary>
    public static bool TryNormalize(string input, out string address)
    {
        address = "";
        var trimmed = input?.Trim();
        if (trimmed is null || trimmed.Length < ShortestAddress || trimmed.Length > LongestAddress)
            return false;
        // The round trip rejects text that decodes to 32 bytes but is not the exact form Encode
        // writes, so each key has one accepted spelling.
        if (!Base58.TryDecode(trimmed, out var bytes) || bytes.Length != ShortestAddress || Base58.Encode(bytes) != trimmed)
            return false;
        address = trimmed;
        return true;
    }

    /// <summary>
    /// Reports true when the 32 bytes decompress to a point on the Ed25519 curve.
    /// </summary>
    public static bool IsOnCurve(ReadOnlySpan<byte> key)
    {
        if (key.Length != ShortestAddress)
            return false;
        // Ed25519 decompression: the sign bit is stripped, then a point exists only when
        // ((y^2 - 1) * inv(d * y^2 + 1)) has a square root.
        Span<byte> buffer = stackalloc byte[ShortestAddress];
        key.CopyTo(buffer);
        // Bit 255 carries the sign of x and is not part of y.
        buffer[31] = (byte)(buffer[31] & 0x7F);
        // Little-endian, as Ed25519 encodes y; a value of P or more is reduced rather than
        // rejected.
        var y = new BigInteger(buffer, isUnsigned: true, isBigEndian: false) % P;
        var ySquared = y * y % P;
        // Adding P keeps the result non-negative, since BigInteger's remainder takes the
        // dividend's sign: for y = 0 the numerator becomes P - 1.
        var numerator = (ySquared - 1 + P) % P;
        var denominator = (D * ySquared + 1) % P;
        if (denominator.IsZero)
            return false;
        // Divides through Fermat's little theorem: the denominator's inverse is denominator^(P-2)
        // mod P.
        var xSquared = numerator * BigInteger.ModPow(denominator, P - 2, P) % P;
        // x = 0 is a valid root, so such a y is on the curve.
        if (xSquared.IsZero)
            return true;
        // Euler's criterion: a non-zero value is a square mod P exactly when raising it to (P-1)/2
        // gives 1.
        return BigInteger.ModPow(xSquared, (P - 1) / 2, P).IsOne;
    }

    /// <summary>
    /// Derives the program's address from the seeds, trying bumps from 255 downwards until
    /// the hash is off the curve.
    /// </summary>
    public static string FindProgramAddress(IReadOnlyList<byte[]> seeds, byte[] program, out byte bump)
    {
        for (var b = 255; b >= 0; b--)
        {
            // A fresh hash for each bump, so each candidate is SHA-256 of the seeds, bump, program
            // and marker in that order.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var seed in seeds)
                hash.AppendData(seed);
            byte currentBump = (byte)b;
            hash.AppendData(new ReadOnlySpan<byte>(in currentBump));
            hash.AppendData(program);
            hash.AppendData(DerivationMarker);
            var digest = hash.GetHashAndReset();
            // An on-curve digest is skipped and the next lower bump is tried.
            if (IsOnCurve(digest))
                continue;
            bump = (byte)b;
            return Base58.Encode(digest);
        }
        throw new InvalidOperationException("No program address exists for these seeds.");
    }

    /// <summary>
    /// The associated token account of an owner for a mint under the given token program.
    /// </summary>
    public static string AssociatedTokenAddress(string owner, string mint, string tokenProgram) =>
        FindProgramAddress(
            [Decode(owner), Decode(tokenProgram), Decode(mint)],
            Decode(AssociatedTokenProgram),
            out _);

    /// <summary>
    /// Reports a fresh reference made of 32 random bytes.
    /// </summary>
    public static string NewReference() =>
        Base58.Encode(RandomNumberGenerator.GetBytes(ShortestAddress));

    /// <summary>The shared address key the watcher takes for a referenced payment.</summary>
    public static string SharedKey(string address, string reference) =>
        $"{address}{ReferenceSeparator}{reference}";

    public static bool TrySplitSharedKey(string key, [NotNullWhen(true)] out string address, [NotNullWhen(true)] out string reference)
    {
        address = null;
        reference = null;
        var separator = key?.IndexOf(ReferenceSeparator) ?? -1;
        // IndexOf finds the first separator and separator > 0 needs a non-empty address; both
        // halves must normalize before either out value is set, so on failure both stay null.
        return separator > 0
            && TryNormalize(key[..separator], out var normalizedAddress)
            && TryNormalize(key[(separator + 1)..], out var normalizedReference)
            && (address = normalizedAddress) is not null
            && (reference = normalizedReference) is not null;
    }

    /// <summary>
    /// Decodes an address the caller knows is well formed; a plugin derives these
    /// from a normalized deposit address rather than from arbitrary input, so a
    /// failed decode is a programming error and not a rejected address.
    /// </summary>
    private static byte[] Decode(string address)
    {
        // Throws FormatException rather than returning false; callers of AssociatedTokenAddress
        // see it for a malformed owner, mint or program.
        if (!Base58.TryDecode(address, out var bytes) || bytes.Length != ShortestAddress)
            throw new FormatException($"{address} is not a Solana address.");
        return bytes;
    }
}
