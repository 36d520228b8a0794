/*
 * Static byte helpers: a big-endian 32-bit read, a buffered random source, a length that ignores
 * leading zeros, and an element-wise array comparison. FillRandom shares one generator and one
 * 1024-byte pool across all callers, refilling the pool when it is used up.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Provides helper functions.
/// </summary>
internal abstract class ByteUtils
{
    private const int BufferSize = 1024;
    private static RandomNumberGenerator rng;
    private static byte[] randomPool;
    private static int available;

    private ByteUtils()
    {
    }

    /// <summary>
    /// Converts big-endian data into 32-bit unsigned value.
    /// </summary>
    public static uint ReadUInt32BigEndian(byte[] data, int startIndex)
    {
        // Bytes 01 02 03 04 at startIndex give 0x01020304; four bytes from startIndex must exist.
        uint ret = (uint)(data[startIndex] << 24)
            + (uint)(data[startIndex + 1] << 16)
            + (uint)(data[startIndex + 2] << 8)
            + (uint)(data[startIndex + 3]);
        return ret;
    }

    /// <summary>
    /// Generate really random data.
    /// </summary>
    public static void FillRandom(byte[] array, int index, int count)
    {
        if (rng == null)
        {
            lock (typeof(ByteUtils))
            {
                // The second check under the lock keeps two racing threads from each creating a
                // generator and pool.
                if (rng == null)
                {
                    rng = FeatureFlags2.CreateRandomGenerator();
                    randomPool = new byte[1024];
                }
            }
        }

        lock (rng)
        {
            while (count > 0)
            {
                if (available == 0)
                {
                    rng.GetBytes(randomPool);
                    available = 1024;
                }
                int av = count;
                if (av > available)
                    av = available;

                // Bytes are taken from the front of the pool: after a 100-byte request available
                // is 924, so the next copy starts at offset 100.
                Array.Copy(randomPool, 1024 - available, array, index, av);
                count -= av;
                index += av;
                available -= av;
            }
        }
    }

    public static int GetSignificantLength(byte[] input)
    {
        if (input == null)
            return 0;

        // Counts down once per leading zero byte: {0,0,5,0} gives 2, and null, empty or all-zero
        // input gives 0.
        int num = input.Length;
        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] != 0x00)
                break;
            num--;
        }

        return num;
    }

    public static bool ByteArrayEquals(byte[] a1, byte[] a2)
    {
        // Null on either side, even on both, compares as unequal.
        if (a1 == null)
            return false;

        if (a2 == null)
            return false;

        if (a1.Length != a2.Length)
            return false;

        for (int i = 0; i < a1.Length; i++)
        {
            if (a1[i] != a2[i])
                return false;
        }

        return true;
    }
}
