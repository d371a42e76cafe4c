/*
 * Reads Neo N3 addresses and contract hashes with Neo's own encoding: an address is the Base58Check
 * form of a 20-byte script hash behind the address version, a contract hash is the script hash
 * written as 0x and 40 hex digits.
 */
using Neo;
using Neo.Wallets;

namespace NeoPaymentWatcher.Neo;

/// <summary>
/// Neo N3 address and contract-hash parsing.
/// </summary>
public static class NeoAddress
{
    /// <summary>The N3 address version, the byte that makes addresses start with N.</summary>
    public static readonly byte Version = ProtocolSettings.Default.AddressVersion;

    /// <summary>A contract hash as 0x and 40 lowercase hex digits; the 0x may be left off.</summary>
    public static bool TryNormalizeContractHash(string text, out string hash)
    {
        hash = "";
        var candidate = text?.Trim() ?? "";
        if (candidate.Length != 42 && candidate.Length != 40 || !UInt160.TryParse(candidate, out var parsed))
            return false;
        hash = parsed.ToString();
        return true;
    }

    /// <summary>The script hash an address stands for, as Neo stores it (little-endian).</summary>
    public static bool TryGetScriptHash(string address, out byte[] hash)
    {
        hash = [];
        try
        {
            hash = address.ToScriptHash(Version).GetSpan().ToArray();
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The address of a script hash given as Neo stores it.</summary>
    public static string FromScriptHash(ReadOnlySpan<byte> hash) => new UInt160(hash).ToAddress(Version);
}
