/*
 * Converts bytes to and from Base58 text by treating the whole buffer as one unsigned big-endian
 * integer. Each leading zero byte is written as a leading '1' and restored on decode.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;

namespace NeoPaymentWatcher.Chains
{
    public static class Base58
    {
        private const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

        public static string Encode(ReadOnlySpan<byte> data)
        {
            var value = new BigInteger(data, isUnsigned: true, isBigEndian: true);
            var sb = new StringBuilder();
            while (value > 0)
            {
                // Each remainder is prepended, so the most significant digit ends up first; for
                // bytes {0x00, 0x3A}, 58 gives "21", then the zero byte adds '1' for "121".
                value = BigInteger.DivRem(value, 58, out var rem);
                sb.Insert(0, Alphabet[(int)rem]);
            }
            for (var i = 0; i < data.Length && data[i] == 0; i++)
            {
                sb.Insert(0, '1');
            }
            return sb.ToString();
        }

        public static bool TryDecode(string text, out byte[] data)
        {
            data = Array.Empty<byte>();
            if (string.IsNullOrEmpty(text))
                return false;
            var value = BigInteger.Zero;
            foreach (var c in text)
            {
                // IndexOf is case-sensitive, and any character outside the alphabet, such as '0',
                // 'O', 'I' or 'l', makes decoding fail.
                var digit = Alphabet.IndexOf(c);
                if (digit < 0)
                    return false;
                value = value * 58 + digit;
            }
            // An all-'1' string gives a zero value and an empty body, so "111" decodes to three
            // zero bytes.
            var big = value.IsZero ? Array.Empty<byte>() : value.ToByteArray(isUnsigned: true, isBigEndian: true);
            var leadingZeros = text.TakeWhile(c => c == '1').Count();
            data = new byte[leadingZeros + big.Length];
            big.CopyTo(data, leadingZeros);
            return true;
        }
    }
}
