/*
 * Accepts an account id only when, after trimming and lower-casing, its length and shape fit the
 * rules, and recognizes the 64-hex-character implicit form.
 */
using System.Text.RegularExpressions;

namespace BTCPayServer.Plugins.Chains.Near;

/// <summary>
/// The shape of a Near account id.
/// </summary>
public static partial class NearAccountId
{
    public const int MinLength = 2;
    /// <summary>
    /// Also the exact length of an implicit id.
    /// </summary>
    public const int MaxLength = 64;

    // Lower-case alphanumeric runs separated by '.', '-', or '_', never repeated, and no
    // separator at either end.
    [GeneratedRegex(@"^(([a-z\d]+[\-_])*[a-z\d]+\.)*([a-z\d]+[\-_])*[a-z\d]+$")]
    private static partial Regex Pattern();

    /// <summary>
    /// Trims and lower-cases the input and accepts it when its length and shape are those of
    /// an account id.
    /// </summary>
    public static bool TryNormalize(string? input, out string accountId)
    {
        // Set first so the out value is empty on every failure path.
        accountId = "";
        // Null input gives a null candidate, which the check below rejects.
        var candidate = input?.Trim().ToLowerInvariant();
        // Example: "a" fits the pattern but fails MinLength, while "a..b" and "-ab" fail the
        // pattern.
        if (string.IsNullOrEmpty(candidate) || candidate.Length < MinLength || candidate.Length > MaxLength
            || !Pattern().IsMatch(candidate))
            return false;
        accountId = candidate;
        return true;
    }

    /// <summary>
    /// Whether the id has the implicit form: exactly 64 hex characters.
    /// </summary>
    public static bool IsImplicit(string accountId) =>
        accountId.Length == MaxLength && accountId.All(Uri.IsHexDigit);
}
