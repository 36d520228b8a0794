/*
 * Produces a ChaCha20 keystream and XORs it with data, so the same call both encrypts and
 * decrypts. The constructor lays out a 16-word state from fixed words, the 32-byte key, a 32-bit
 * block counter and the 12-byte nonce. GenerateKeyStreamBlock mixes a copy of that state through
 * ten double rounds, adds the original back, serialises it to 64 keystream bytes and advances the
 * counter. TransformFinalBlock calls it once per 64-byte chunk, and the static helpers build a
 * fresh instance for one-shot use.
 */
using System;
using System.Security.Cryptography;

internal class ChaCha20Transform : ICryptoTransformEx, ICryptoTransform, IDisposable
{
    public const int KeySize = 32;

    public const int NonceSize = 12;

    /// <summary>
    /// The words are laid out as follows: 0-3 are fixed, 4-11 hold the key, 12 is the block counter
    /// and 13-15 hold the nonce; only word 12 changes between blocks.
    /// </summary>
    private readonly uint[] state;

    /// <summary>
    /// This is the scratch copy that the rounds mutate; after a block it holds the final output
    /// words, which DeriveOneTimeKey reads.
    /// </summary>
    private readonly uint[] workingState = new uint[16];

    private readonly byte[] keyStream = new byte[64];

    private const int StateSize = 16;

    public ChaCha20Transform(byte[] key, byte[] nonce, int counter)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException(StringLookup.GetString(23397), StringLookup.GetString(79745) + 32 + StringLookup.GetString(79794));
        }
        if (nonce.Length != 12)
        {
            throw new ArgumentException(StringLookup.GetString(73801), StringLookup.GetString(81021) + 12 + StringLookup.GetString(79794));
        }
        state = new uint[16]
        {
            1634760805u, 857760878u, 2036477234u, 1797285236u, 0u, 0u, 0u, 0u, 0u, 0u,
            0u, 0u, 0u, 0u, 0u, 0u
        };
        // Each key word comes from the next four key bytes, at offsets 0, 4, … 28.
        state[4] = ByteArrayUtilities.ReadUInt32(key, 0);
        state[5] = ByteArrayUtilities.ReadUInt32(key, 4);
        state[6] = ByteArrayUtilities.ReadUInt32(key, 8);
        state[7] = ByteArrayUtilities.ReadUInt32(key, 12);
        state[8] = ByteArrayUtilities.ReadUInt32(key, 16);
        state[9] = ByteArrayUtilities.ReadUInt32(key, 20);
        state[10] = ByteArrayUtilities.ReadUInt32(key, 24);
        state[11] = ByteArrayUtilities.ReadUInt32(key, 28);
        // A negative counter is reinterpreted as unsigned, so -1 becomes 0xFFFFFFFF.
        state[12] = (uint)counter;
        state[13] = ByteArrayUtilities.ReadUInt32(nonce, 0);
        state[14] = ByteArrayUtilities.ReadUInt32(nonce, 4);
        state[15] = ByteArrayUtilities.ReadUInt32(nonce, 8);
    }

    public void Dispose()
    {
        // Zeroes the key-bearing state and the last keystream block so they do not linger in these
        // arrays after use.
        Array.Clear(state, 0, 16);
        Array.Clear(workingState, 0, 16);
        Array.Clear(keyStream, 0, 64);
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // TransformBlock takes only whole 64-byte blocks; the final-block path accepts a short
        // tail as well.
        if (inputCount % InputBlockSize > 0)
        {
            throw new ArgumentException(StringLookup.GetString(81004) + InputBlockSize);
        }
        return TransformFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] array = new byte[inputCount];
        TransformFinalBlock(inputBuffer, inputOffset, inputCount, array, 0);
        return array;
    }

    public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Both ranges are checked before any keystream is generated, so a rejected call leaves the
        // block counter unchanged.
        CoreUtilities.ValidateBufferRangeDetailed(inputBuffer, StringLookup.GetString(88208), inputOffset, StringLookup.GetString(88196), inputCount, StringLookup.GetString(88248));
        CoreUtilities.ValidateBufferRange(outputBuffer, outputOffset, inputCount);
        int num = inputOffset;
        int num2 = outputOffset;
        while (num < inputOffset + inputCount)
        {
            GenerateKeyStreamBlock();
            // The last chunk may be shorter than 64 bytes: 100 bytes gives a 64-byte XOR and then
            // a 36-byte XOR, and the 28 unused keystream bytes are discarded, so the next call
            // starts on a fresh block.
            int num3 = Math.Min(InputBlockSize, inputOffset + inputCount - num);
            ByteArrayUtilities.XorBlock(inputBuffer, num, keyStream, 0, outputBuffer, num2, num3);
            num += InputBlockSize;
            num2 += InputBlockSize;
        }
        return inputCount;
    }

    public int InputBlockSize
    {
        get
        {
            return 64;
        }
    }

    public int OutputBlockSize
    {
        get
        {
            return 64;
        }
    }

    public bool CanTransformMultipleBlocks
    {
        get
        {
            return true;
        }
    }

    public bool CanReuseTransform
    {
        get
        {
            return false;
        }
    }

    public void SetNonce(byte[] iv)
    {
        throw new NotSupportedException();
    }

    public void SetAssociatedData(byte[] data)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Exposes the quarter round outside the class; the four arguments are updated in place.
    /// </summary>
    public static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        ApplyQuarterRound(ref a, ref b, ref c, ref d);
    }

    private static void ApplyQuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        // Add, XOR and rotate steps with rotations of 16, 12, 8 and 7 bits; every addition wraps
        // modulo 2^32.
        a += b;
        d ^= a;
        d = (d << 16) | (d >> 16);
        c += d;
        b ^= c;
        b = (b << 12) | (b >> 20);
        a += b;
        d ^= a;
        d = (d << 8) | (d >> 24);
        c += d;
        b ^= c;
        b = (b << 7) | (b >> 25);
    }

    private static void DoubleRound(uint[] s)
    {
        // Four column rounds on the words of each column of the 4x4 state come first, then four
        // diagonal rounds; ten calls give twenty rounds.
        ApplyQuarterRound(ref s[0], ref s[4], ref s[8], ref s[12]);
        ApplyQuarterRound(ref s[1], ref s[5], ref s[9], ref s[13]);
        ApplyQuarterRound(ref s[2], ref s[6], ref s[10], ref s[14]);
        ApplyQuarterRound(ref s[3], ref s[7], ref s[11], ref s[15]);
        ApplyQuarterRound(ref s[0], ref s[5], ref s[10], ref s[15]);
        ApplyQuarterRound(ref s[1], ref s[6], ref s[11], ref s[12]);
        ApplyQuarterRound(ref s[2], ref s[7], ref s[8], ref s[13]);
        ApplyQuarterRound(ref s[3], ref s[4], ref s[9], ref s[14]);
    }

    public static byte[] DeriveOneTimeKey(byte[] key, byte[] nonce)
    {
        // Counter 0 is used so that the key comes from block 0, whose output words are written
        // into the 32-byte buffer.
        ChaCha20Transform transform = new ChaCha20Transform(key, nonce, 0);
        transform.GenerateKeyStreamBlock();
        byte[] oneTimeKey = new byte[32];
        NatCodec.CopyWordsToBuffer(transform.workingState, 0, (Segment<byte>)oneTimeKey);
        return oneTimeKey;
    }

    public void GenerateKeyStreamBlock()
    {
        Array.Copy(state, workingState, 16);
        for (int i = 0; i < 10; i++)
        {
            DoubleRound(workingState);
        }
        // Adding the input state back after the rounds is part of the ChaCha20 block function;
        // leaving it out changes every output word.
        for (int j = 0; j < 16; j++)
        {
            workingState[j] += state[j];
        }
        for (int k = 0; k < 16; k++)
        {
            // Each word is written as four bytes at offset k*4, filling all 64 keystream bytes.
            ByteArrayUtilities.WriteInt32((int)workingState[k], keyStream, k * 4);
        }
        // Advances the block counter so the next call yields the next block; the nonce words stay
        // as they are.
        state[12]++;
    }

    public static byte[] EncryptWithCounter(byte[] key, int counter, byte[] nonce, byte[] data)
    {
        // A fresh instance starts at the given counter, so data is processed from that block
        // onward; for example, counter 1 skips block 0.
        ChaCha20Transform transform = new ChaCha20Transform(key, nonce, counter);
        byte[] outputBuffer;
        transform.TransformFinalBlock(data, 0, data.Length, outputBuffer = new byte[data.Length], 0);
        return outputBuffer;
    }
}
