/*
 * Computes the Ethereum Keccak-256 digest of a byte span in one call. Hash256 cuts the input into
 * 136-byte blocks, and Absorb XORs each block into the first 17 lanes of a 25-lane state before
 * Permute scrambles the whole state. The short tail is padded into one last block, and the digest
 * is read from the first four lanes. The state is a new local array on each call and the tables
 * are only read, so calls share no mutable state.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace NeoPaymentWatcher.Chains.Evm;

/// <summary>
/// Keccak-256 with <b>original</b> padding — the 0x01 domain bit and a run of
/// zeros to the next rate boundary, as Ethereum uses it, not the 0x06 of FIPS 202
/// SHA3-256. The two produce different hashes for the same input.
/// </summary>
public static class Keccak
{
    /// Round constants of Keccak-f[1600].
    private static readonly ulong[] RoundConstants =
    [
        0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808AUL, 0x8000000080008000UL,
        0x000000000000808BUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL,
        0x000000000000008AUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000AUL,
        0x000000008000808BUL, 0x800000000000008BUL, 0x8000000000008089UL, 0x8000000000008003UL,
        0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800AUL, 0x800000008000000AUL,
        0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL,
    ];

    /// <summary>
    /// Rotations[i] is applied at step i of the rho-pi walk to the lane that moves into Lanes[i],
    /// so the two tables are read in step and must stay aligned.
    /// </summary>
    private static readonly int[] Rotations =
    [
        1, 3, 6, 10, 15, 21, 28, 36, 45, 55, 2, 14, 27, 41, 56, 8, 25, 43, 62, 18, 39, 61, 20, 44,
    ];

    /// <summary>
    /// Destination lanes of the rho-pi cycle in visiting order; the walk starts from lane 1 and
    /// never touches lane 0.
    /// </summary>
    private static readonly int[] Lanes =
    [
        10, 7, 11, 17, 18, 3, 5, 16, 8, 21, 24, 4, 15, 23, 19, 13, 12, 2, 20, 14, 22, 9, 6, 1,
    ];

    /// <summary>The rate of a 256-bit hash: 1600 - 2*256 = 1088 bits.</summary>
    private const int Rate = 136;

    /// <summary>
    /// Returns a new 32-byte array; an empty span still absorbs one padding block.
    /// </summary>
    public static byte[] Hash256(ReadOnlySpan<byte> data)
    {
        var state = new ulong[25];
        // Only whole blocks are consumed here, so an input of exactly 136 bytes is followed by a
        // final block that holds nothing but padding.
        while (data.Length >= Rate)
        {
            Absorb(state, data[..Rate]);
            data = data[Rate..];
        }

        // a single 0x01 ... 0x80 block; the two marks coincide into 0x81 when the
        // rate has exactly one byte to spare.
        Span<byte> block = stackalloc byte[Rate];
        // Example: with 5 bytes left, they fill block[0] to block[4], 0x01 goes at block[5] and
        // 0x80 is ORed into block[135].
        data.CopyTo(block);
        block[data.Length] = 0x01;
        block[Rate - 1] |= 0x80;
        Absorb(state, block);

        // the first 256 bits of the state — four lanes, little-endian
        var hash = new byte[32];
        for (var i = 0; i < 4; i++)
        {
            // Lane i supplies digest bytes 8i to 8i+7, lowest byte first.
            BinaryPrimitives.WriteUInt64LittleEndian(hash.AsSpan(i * 8), state[i]);
        }
        return hash;
    }

    private static void Absorb(ulong[] state, ReadOnlySpan<byte> block)
    {
        // Only the 17 rate lanes take input; the other 8 lanes are capacity that input never
        // reaches directly.
        for (var i = 0; i < Rate / 8; i++)
        {
            state[i] ^= BinaryPrimitives.ReadUInt64LittleEndian(block[(i * 8)..]);
        }
        Permute(state);
    }

    /// <summary>Keccak-f[1600]: twenty-four rounds of theta, rho and pi, chi, iota.</summary>
    private static void Permute(ulong[] a)
    {
        Span<ulong> column = stackalloc ulong[5];
        for (var round = 0; round < 24; round++)
        {
            // theta — every lane takes the parity of its two neighbouring columns
            for (var x = 0; x < 5; x++)
            {
                column[x] = a[x] ^ a[x + 5] ^ a[x + 10] ^ a[x + 15] ^ a[x + 20];
            }
            for (var x = 0; x < 5; x++)
            {
                // The modulo wraps the neighbours, so for x = 0 the left column is 4 and the right
                // column is 1.
                var t = column[(x + 4) % 5] ^ BitOperations.RotateLeft(column[(x + 1) % 5], 1);
                for (var y = 0; y < 25; y += 5)
                {
                    a[y + x] ^= t;
                }
            }

            // rho and pi — every lane rotates by its own distance and moves along a cycle
            var moving = a[1];
            // Each step stores the lane it overwrites in moving, which lets all 24 lanes other
            // than lane 0 shift one place along the cycle in place without a second array.
            for (var i = 0; i < 24; i++)
            {
                var lane = Lanes[i];
                (moving, a[lane]) = (a[lane], BitOperations.RotateLeft(moving, Rotations[i]));
            }

            // chi — within each row, every lane is xored with the complement of the
            // next lane anded with the one after that
            for (var y = 0; y < 25; y += 5)
            {
                for (var x = 0; x < 5; x++)
                {
                    // The row is copied first because each new lane reads the next two original
                    // lanes, and the loop would otherwise already have overwritten them.
                    column[x] = a[y + x];
                }
                for (var x = 0; x < 5; x++)
                {
                    a[y + x] = column[x] ^ ((~column[(x + 1) % 5]) & column[(x + 2) % 5]);
                }
            }

            // iota — the round constant breaks symmetry between rounds
            a[0] ^= RoundConstants[round];
        }
    }
}
