/*
 * Turns a block cipher transform into a counter-mode keystream. Each TransformBlock call writes
 * successive counter values into a scratch buffer, runs the buffer through the wrapped transform
 * in place, and XORs the result with the input. The counter array passed to the constructor is
 * stored and advanced in place, so later calls continue the stream. Dispose also disposes the
 * wrapped transform.
 */
using System;
using System.Security.Cryptography;

internal class BufferedKeystreamTransform : ICryptoTransform, IDisposable
{
    private readonly int blockSize;

    private readonly ICryptoTransform transform;

    private readonly byte[] counter;

    private readonly byte[] keyStreamBuffer;

    public BufferedKeystreamTransform(ICryptoTransform transform, byte[] counter)
    {
        blockSize = counter.Length;
        this.counter = counter;
        this.transform = transform;
        // This is the largest multiple of the block size not above 4096 bytes, so a chunk always
        // holds whole counter blocks: 16-byte blocks give 4096, and 12-byte blocks give 341*12 =
        // 4092.
        keyStreamBuffer = new byte[4096 / blockSize * blockSize];
    }

    public bool CanReuseTransform => transform.CanReuseTransform;

    public bool CanTransformMultipleBlocks => transform.CanTransformMultipleBlocks;

    public int InputBlockSize => transform.InputBlockSize;

    public int OutputBlockSize => transform.OutputBlockSize;

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Only whole blocks are accepted, because each keystream block comes from exactly one
        // counter value.
        if (inputCount % blockSize != 0)
        {
            throw new ArgumentException(StringLookup.GetString(80907));
        }
        int result = inputCount;
        while (inputCount > 0)
        {
            int num = Math.Min(keyStreamBuffer.Length, inputCount);
            int remaining = num;
            for (int i = 0; remaining > 0; remaining -= blockSize)
            {
                Array.Copy(counter, 0, keyStreamBuffer, i, blockSize);
                i += blockSize;
                int num2 = blockSize;
                // This is a big-endian increment: it bumps the last byte and carries leftward only
                // while a byte wraps to zero, so 00 FF becomes 01 00, and an all-FF counter
                // becomes all zeros.
                while (num2-- != 0 && ++counter[num2] == 0)
                {
                }
            }
            transform.TransformBlock(keyStreamBuffer, 0, num, keyStreamBuffer, 0);
            for (int j = 0; j < num; j++)
            {
                outputBuffer[outputOffset++] = (byte)(inputBuffer[inputOffset++] ^ keyStreamBuffer[j]);
            }
            inputCount -= num;
        }
        return result;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        throw new NotSupportedException();
    }

    public void Dispose()
    {
        if (transform != null)
        {
            transform.Dispose();
        }
    }
}
