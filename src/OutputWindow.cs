/*
 * Keeps the most recent output of a Deflate stream in a power-of-two ring buffer so that
 * back-references can be resolved against it. Position is the single write cursor shared by every
 * method, and each write goes just before the oldest byte. CopyMatchTo both hands a match to a
 * caller buffer and appends it to the ring. AppendMatch only appends. CopyOut reads back the
 * newest bytes. PrimeDictionary seeds the ring before any match is resolved.
 */
using System;

/// <summary>
/// The Deflate window is a circular buffer used for the Deflate (de)compression.
/// </summary>
internal class OutputWindow
{
    // Buffer.
    public readonly int WindowSize;
    public readonly byte[] Window; // circular buffer
    public readonly ILogSink Owner;
    // Pointer to next byte to be written in Window.
    public int Position;

    public OutputWindow(int size, ILogSink owner)
    {
        // size is a bit count, so a size of 15 gives a 32768-byte window.
        WindowSize = (1 << size);
        Window = new byte[WindowSize];
        Owner = owner;
    }

    // Basic writing to window and copying.
    public void WriteByte(byte b)
    {
        // Position may sit at WindowSize after a write that exactly filled the end, so the wrap
        // happens lazily before the next byte.
        if (Position == WindowSize)
            Position = 0;
        Window[Position++] = b;
    }

    public void PrimeDictionary(byte[] a, int start, int len)
    {
        int i = len;
        // The loop body always returns, so it acts as an if. When the input is at least a window
        // long, only its last WindowSize bytes are kept and the cursor restarts at 0.
        while (i >= WindowSize)
        {
            Position = 0;
            Array.Copy(a, start + len - WindowSize, Window, 0, WindowSize);
            return;
        }
        WriteArrayToWindow(a, start, len);
    }

    // Returns true when the written data wrapped around the end of the window.
    private bool WriteArrayToWindow(byte[] a, int start, int len)
    {
        // Callers must pass len no larger than WindowSize, since the second copy is not split
        // again. Example with WindowSize 8, Position 6 and len 5: 2 bytes go to 6..7, then 3 bytes
        // go to 0..2, and Position ends at 3.
        int bytesNeeded = WindowSize - Position;
        if (len > bytesNeeded)
        {
            Array.Copy(a, start, Window, Position, bytesNeeded);
            Position = len - bytesNeeded;
            Array.Copy(a, start + bytesNeeded, Window, 0, Position);
            return true;
        }
        Array.Copy(a, start, Window, Position, len);
        Position += len;
        return false;
    }

    // copy a match from the window to the destination buffer and append it to the window
    // Hot path
    public void CopyMatchTo(int distance, int len, byte[] destinationBuffer,
        int destinationBufferIndex)
    {
        // distance is taken to be at most WindowSize, so one addition of WindowSize is enough to
        // bring a negative start back into range.
        int start = Position - distance;
        if (start < 0)
            start += WindowSize;

        while (len > 0)
        {
            // When start is below Position, the bytes between start and the cursor are contiguous;
            // otherwise the source runs from start to the end of the window and then continues at
            // index 0.
            if (start < Position)
            {
                // source before the write pointer
                int bytesToCopy = Position - start;
                if (len <= bytesToCopy)
                {
                    Array.Copy(Window, start, destinationBuffer, destinationBufferIndex, len);
                    // The bytes are first copied out to the destination and then written back from
                    // there, so the window's own source and target ranges never alias during a
                    // copy.
                    WriteArrayToWindow(destinationBuffer, destinationBufferIndex, len);
                    return;
                }
                Array.Copy(Window, start, destinationBuffer, destinationBufferIndex, bytesToCopy);
                if (WriteArrayToWindow(destinationBuffer, destinationBufferIndex, bytesToCopy))
                {
                    start += bytesToCopy;
                }
                destinationBufferIndex += bytesToCopy;
                len -= bytesToCopy;
            }
            else
            {
                // source after the write pointer - copy up to the end of the window first
                int bytesToEnd = WindowSize - start;
                // Because start is at least Position, a len up to WindowSize - start also fits
                // between Position and the end, so Position can grow without wrapping.
                if (len <= bytesToEnd)
                {
                    Array.Copy(Window, start, destinationBuffer, destinationBufferIndex, len);
                    Array.Copy(destinationBuffer, destinationBufferIndex, Window, Position, len);
                    Position += len;
                    return;
                }
                Array.Copy(Window, start, destinationBuffer, destinationBufferIndex, bytesToEnd);
                Array.Copy(destinationBuffer, destinationBufferIndex, Window, Position, bytesToEnd);
                Position += bytesToEnd;
                destinationBufferIndex += bytesToEnd;
                len -= bytesToEnd;
                // After the tail is consumed, the source continues at index 0, and Position bytes
                // are available there.
                if (len <= Position)
                {
                    Array.Copy(Window, 0, destinationBuffer, destinationBufferIndex, len);
                    WriteArrayToWindow(destinationBuffer, destinationBufferIndex, len);
                    return;
                }
                int count = Position;
                Array.Copy(Window, 0, destinationBuffer, destinationBufferIndex, count);
                if (WriteArrayToWindow(destinationBuffer, destinationBufferIndex, count))
                {
                    start = count;
                }
                else
                {
                    start = 0;
                }
                destinationBufferIndex += count;
                len -= count;
            }
        }
    }

    // Hot path
    public void AppendMatch(int distance, int len)
    {
        int start = Position - distance;
        // Matches with a distance or length under 3 copy their first one or two bytes singly,
        // which handles the case where source and target are a byte or two apart. Position is
        // never wrapped here, so the caller must leave len bytes of room before the end.
        if (distance < 3 || len < 3)
        {
            if (len == 1)
            {
                if (start >= 0)
                {
                    Window[Position++] = Window[start];
                }
                else
                {
                    Window[Position++] = Window[start + WindowSize];
                }
                return;
            }
            if (start >= 0)
            {
                Window[Position++] = Window[start];
                Window[Position++] = Window[start + 1];
            }
            else
            {
                Window[Position++] = Window[start + WindowSize];
                // With start == -1, the first byte is the last byte of the window and the next one
                // wraps to index 0.
                if (start == -1)
                {
                    Window[Position++] = Window[0];
                }
                else
                {
                    Window[Position++] = Window[start + 1 + WindowSize];
                }
            }
            if (len == 2)
            {
                return;
            }
            // start stays put while Position moved ahead by 2, so the gap between them, and with
            // it the usable distance, grew by 2.
            distance += 2;
            len -= 2;
        }

        // Array.Copy won't work as the source and destination overlap,
        // so copy in chunks that never exceed the current distance
        while (true)
        {
            if (start >= 0)
            {
                if (len <= distance)
                {
                    Array.Copy(Window, start, Window, Position, len);
                    Position += len;
                    return;
                }
                Array.Copy(Window, start, Window, Position, distance);
                Position += distance;
                len -= distance;
                // The copied chunk repeats the pattern, so the gap doubles. Example with distance
                // 3 and len 10: copy 3, then 6, then the final 1.
                distance <<= 1;
                continue;
            }
            // A negative start means the source begins in the window's tail. The tail piece is
            // copied first, and then start moves to 0 with distance unchanged.
            if (start + len <= 0)
            {
                Array.Copy(Window, start + WindowSize, Window, Position, len);
                Position += len;
                return;
            }
            Array.Copy(Window, start + WindowSize, Window, Position, -start);
            Position -= start;
            len += start;
            start = 0;
        }
    }

    // Basic copying out machinery
    public void CopyOut(byte[] output, int index, int length)
    {
        if (length == 0)
        {
            return;
        }

        // The newest length bytes end just before Position. length must not exceed WindowSize.
        int start = Position - length;
        if (start >= 0)
        {
            Array.Copy(Window, start, output, index, length);
        }
        else
        {
            // Example with WindowSize 8, Position 2 and length 5: start is -3, so Window[5..8)
            // fills output[index..index+3) and Window[0..2) fills the next 2 bytes.
            Array.Copy(Window, WindowSize + start, output, index, -start);
            Array.Copy(Window, 0, output, index - start, Position);
        }
    }
}
