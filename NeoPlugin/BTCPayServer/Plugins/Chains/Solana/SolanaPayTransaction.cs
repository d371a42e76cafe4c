/*
 * Builds an unsigned legacy Solana message behind one zero-filled signature slot. Transfer and
 * TokenTransfer encode their instruction data and account order, then call Serialize. Serialize
 * refuses repeated accounts and writes the header, keys, blockhash and one instruction, using
 * AddLength for lengths and Key to check Base58.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Solana;

public static class SolanaPayTransaction
{
    const int KeyLength = 32;
    const int SignatureLength = 64;
    const uint SystemTransfer = 2;
    const byte TokenTransferChecked = 12;

    /// <summary>
    /// Data is the little-endian u32 value 2 followed by the u64 amount, 12 bytes in all; program
    /// index 3 selects the fourth key, and the count of 2 marks the reference and that program
    /// read-only.
    /// </summary>
    public static byte[] Transfer(string payer, string recipient, ulong lamports, string reference, string recentBlockhash)
    {
        byte[] data = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(data, SystemTransfer);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(4), lamports);
        return Serialize([payer, recipient, reference, SolanaAddress.SystemProgram], 2, recentBlockhash, 3, [0, 1, 2], data);
    }

    /// <summary>
    /// Data is tag 12, the u64 amount and the decimals byte, 10 bytes in all; the instruction takes
    /// source, mint, destination, payer and reference, and the last three keys are read-only.
    /// </summary>
    public static byte[] TokenTransfer(string payer, string source, string mint, string destination, string tokenProgram, ulong amount, byte decimals, string reference, string recentBlockhash)
    {
        byte[] data = new byte[10];
        data[0] = TokenTransferChecked;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(1), amount);
        data[9] = decimals;
        return Serialize([payer, source, destination, mint, reference, tokenProgram], 3, recentBlockhash, 5, [1, 3, 2, 0, 4], data);
    }

    static byte[] Serialize(string[] accounts, byte readOnlyUnsigned, string recentBlockhash, byte program, byte[] instructionAccounts, byte[] data)
    {
        // The comparison is ordinal, so the same Base58 text given twice, such as a payer that is
        // also the reference, is refused.
        if (new HashSet<string>(accounts, StringComparer.Ordinal).Count != accounts.Length)
            throw new ArgumentException("The accounts of a transfer must all differ: the payer, the receiver and the reference cannot be the same account.", nameof(accounts));
        List<byte> bytes = new(1 + SignatureLength + 3 + 1 + accounts.Length * KeyLength + KeyLength + 1 + 1 + 1 + instructionAccounts.Length + 1 + data.Length);
        AddLength(bytes, 1);
        bytes.AddRange(new byte[SignatureLength]);
        // One required signer, no read-only signers, then the number of trailing keys that are
        // read-only and unsigned.
        bytes.AddRange([1, 0, readOnlyUnsigned]);
        AddLength(bytes, accounts.Length);
        foreach (string account in accounts)
            bytes.AddRange(Key(account));
        bytes.AddRange(Key(recentBlockhash));
        AddLength(bytes, 1);
        bytes.Add(program);
        AddLength(bytes, instructionAccounts.Length);
        bytes.AddRange(instructionAccounts);
        AddLength(bytes, data.Length);
        bytes.AddRange(data);
        return bytes.ToArray();
    }

    /// <summary>
    /// Writes 7 bits per byte and sets the high bit while more bytes follow, so 300 becomes 0xAC
    /// and then 0x02.
    /// </summary>
    static void AddLength(List<byte> bytes, int length)
    {
        uint value = (uint)length;
        do
        {
            byte part = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value == 0 ? part : (byte)(part | 0x80));
        }
        while (value != 0);
    }

    static byte[] Key(string text)
    {
        if (!Base58.TryDecode(text, out byte[]? bytes) || bytes.Length != KeyLength)
            throw new FormatException(text + " is not 32 bytes of Base58.");
        return bytes;
    }
}
