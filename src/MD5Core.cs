using System;

/// <summary>
/// The MD5 message digest (RFC 1321), computed on the four words of an <see cref="ABCDStruct"/>.
/// </summary>
public static class MD5Core
{
    /// <summary>
    /// The left-rotation amounts: four per round, repeated for each of the round's 16 steps.
    /// </summary>
    private static readonly int[] Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

    /// <summary>
    /// The sine table: T[i] is the integer part of 4294967296 * abs(sin(i + 1)), i in radians.
    /// </summary>
    private static readonly uint[] T = BuildSineTable();

    /// <summary>
    /// Computes the MD5 digest of the input.
    /// </summary>
    /// <param name="input">The message.</param>
    /// <returns>The 16-byte digest (A, B, C, D, each low byte first).</returns>
    public static byte[] GetHash(byte[] input)
    {
        if (input == null)
        {
            throw new ArgumentNullException("input");
        }

        // Padding: a 1 bit (0x80), zeros up to 56 bytes mod 64, then the bit length as 64 bits,
        // low byte first.
        int paddedLength = (((input.Length + 8) / 64) + 1) * 64;
        var message = new byte[paddedLength];
        Buffer.BlockCopy(input, 0, message, 0, input.Length);
        message[input.Length] = 0x80;
        ulong bitLength = (ulong)input.Length * 8;
        for (int i = 0; i < 8; i++)
        {
            message[paddedLength - 8 + i] = (byte)(bitLength >> (8 * i));
        }

        var abcd = new ABCDStruct { A = 0x67452301, B = 0xefcdab89, C = 0x98badcfe, D = 0x10325476 };
        for (int offset = 0; offset < paddedLength; offset += 64)
        {
            ProcessBlock(ref abcd, message, offset);
        }

        var digest = new byte[16];
        uint[] words = { abcd.A, abcd.B, abcd.C, abcd.D };
        for (int i = 0; i < 16; i++)
        {
            digest[i] = (byte)(words[i / 4] >> (8 * (i % 4)));
        }

        return digest;
    }

    /// <summary>
    /// Runs the four rounds of 16 steps over one 64-byte block and adds the result to the state.
    /// </summary>
    /// <param name="abcd">The state.</param>
    /// <param name="message">The padded message.</param>
    /// <param name="offset">The block's start in the message.</param>
    private static void ProcessBlock(ref ABCDStruct abcd, byte[] message, int offset)
    {
        var x = new uint[16];
        for (int i = 0; i < 16; i++)
        {
            int p = offset + (i * 4);
            x[i] = message[p] | ((uint)message[p + 1] << 8) | ((uint)message[p + 2] << 16) | ((uint)message[p + 3] << 24);
        }

        uint a = abcd.A, b = abcd.B, c = abcd.C, d = abcd.D;
        for (int i = 0; i < 64; i++)
        {
            uint f;
            int k;
            switch (i / 16)
            {
                case 0: // F(X,Y,Z) = XY v not(X) Z
                    f = (b & c) | (~b & d);
                    k = i;
                    break;
                case 1: // G(X,Y,Z) = XZ v Y not(Z)
                    f = (b & d) | (c & ~d);
                    k = ((5 * i) + 1) % 16;
                    break;
                case 2: // H(X,Y,Z) = X xor Y xor Z
                    f = b ^ c ^ d;
                    k = ((3 * i) + 5) % 16;
                    break;
                default: // I(X,Y,Z) = Y xor (X v not(Z))
                    f = c ^ (b | ~d);
                    k = (7 * i) % 16;
                    break;
            }

            // a = b + ((a + f(b,c,d) + X[k] + T[i]) <<< s), then the words move round one place.
            uint sum = a + f + x[k] + T[i];
            int s = Shifts[((i / 16) * 4) + (i % 4)];
            a = d;
            d = c;
            c = b;
            b += (sum << s) | (sum >> (32 - s));
        }

        abcd.A += a;
        abcd.B += b;
        abcd.C += c;
        abcd.D += d;
    }

    /// <summary>
    /// Builds the 64-entry sine table.
    /// </summary>
    /// <returns>The table.</returns>
    private static uint[] BuildSineTable()
    {
        var table = new uint[64];
        for (int i = 0; i < 64; i++)
        {
            table[i] = (uint)(long)(4294967296.0 * Math.Abs(Math.Sin(i + 1)));
        }

        return table;
    }
}
