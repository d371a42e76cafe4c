/*
 * Converts decimal text to integer base units and back with string and BigInteger work alone:
 * parsing pads the fraction to the token's decimals and reads all digits as one integer,
 * formatting pads the digits and cuts them at the same place.
 */
using System.Globalization;
using System.Numerics;

namespace NeoPaymentWatcher.Chains;

/// <summary>
/// Amounts as integer base units, the texts people read and the other way round. No floating point
/// anywhere, so no amount is rounded.
/// </summary>
public static class TokenAmount
{
    /// <summary>
    /// Human text as base units, with at most <paramref name="decimals"/> decimals and the `.` as the point.
    /// A comma is not accepted, so an amount cannot be mistaken for a different one.
    /// </summary>
    public static bool TryParse(string? text, int decimals, out BigInteger units)
    {
        units = BigInteger.Zero;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Example: "12.5" with 8 decimals gives "12" + "50000000", so 1,250,000,000 units.
        var parts = text.Trim().Split('.');
        if (parts.Length > 2)
            return false;

        var whole = parts[0];
        var fraction = parts.Length == 2 ? parts[1] : "";
        // "." alone is rejected, while ".5" and "5." are read as 0.5 and 5.
        if (whole.Length == 0 && fraction.Length == 0)
            return false;

        // Signs, inner spaces and exponents fail the digit test; more decimals than the token has
        // are rejected rather than rounded.
        if (!whole.All(char.IsAsciiDigit)
            || !fraction.All(char.IsAsciiDigit)
            || fraction.Length > decimals)
            return false;

        var digits = (whole.Length == 0 ? "0" : whole) + fraction.PadRight(decimals, '0');
        units = BigInteger.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Base units as wallet text with the chain's decimals, trailing zeros removed.</summary>
    public static string Format(BigInteger units, int decimals)
    {
        var text = BigInteger.Abs(units).ToString(CultureInfo.InvariantCulture);
        if (decimals > 0)
        {
            // Padding gives small amounts their leading zero: 5 units with 8 decimals become
            // "000000005", then "0.00000005".
            text = text.PadLeft(decimals + 1, '0');
            var fraction = text[^decimals..].TrimEnd('0');
            // Example: 1,250,000,000 units with 8 decimals split into "12" and "50000000", trimmed
            // to "12.5".
            text = text[..^decimals] + (fraction.Length > 0 ? "." + fraction : "");
        }

        return units.Sign < 0 ? "-" + text : text;
    }
}
