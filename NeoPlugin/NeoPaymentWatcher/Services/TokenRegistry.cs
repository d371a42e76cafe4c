/*
 * Compile-time constant Neo 3 MainNet token hashes as 0x-prefixed hex strings, plus a separate
 * "native" keyword.
 */
namespace NeoPaymentWatcher.Services;

/// <summary>
/// Hard-coded MainNet Neo 3 native token hashes.
/// </summary>
public static class TokenRegistry
{
    public const string NeoHash = "0xef4073a0f2b305a38ec4050e4d3d28bc40ea63f5";
    public const string GasHash = "0xd2a4cff31913016155e38e474a2c06d08be276cf";

    /// <summary>
    /// A plain keyword, not a hash.
    /// </summary>
    public const string Native = "native";
}
