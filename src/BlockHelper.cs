using System;

/// <summary>
/// Builds per-record blocks from a key and a sequence counter.
/// </summary>
internal static class BlockHelper
{
    /// <summary>
    /// Writes the counter big-endian into the last 8 bytes of the buffer, zeroes the rest and XORs it with the key.
    /// </summary>
    /// <param name="key">Key of at least 8 bytes.</param>
    /// <param name="buffer">Target buffer; a new one of the key's length is created if not set.</param>
    /// <param name="counter">Sequence counter.</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not set or shorter than 8 bytes.</exception>
    public static Segment<byte> BuildBlock(Segment<byte> key, Segment<byte> buffer, ulong counter)
    {
        // The counter needs 8 bytes; shorter keys would leave no room for it.
        if (key.IsNull || key.Count < 8)
        {
            throw new ArgumentException(StringLookup.GetString(61131));
        }
        // A caller-supplied buffer is reused and overwritten.
        if (buffer.IsNull)
        {
            buffer = (Segment<byte>)new byte[key.Count];
        }
        // The last 8 bytes of the buffer hold the counter; the head before them is cleared.
        Segment<byte> tail = buffer.Slice(buffer.Count - 8);
        int headLength = buffer.Count - tail.Count;
        WriteUInt64(counter, tail);
        SegmentExtensions.ClearBytes(buffer.Slice(0, headLength));
        // Example: a 12-byte key with counter 1 gives bytes 0..10 equal to the key and byte 11
        // equal to key[11] XOR 1.
        SegmentXor.Xor(key, buffer, buffer);
        return buffer;
    }

    /// <summary>
    /// Writes most significant byte first (big-endian).
    /// </summary>
    private static void WriteUInt64(ulong value, Segment<byte> target)
    {
        target[0] = (byte)(value >> 56);
        target[1] = (byte)(value >> 48);
        target[2] = (byte)(value >> 40);
        target[3] = (byte)(value >> 32);
        target[4] = (byte)(value >> 24);
        target[5] = (byte)(value >> 16);
        target[6] = (byte)(value >> 8);
        target[7] = (byte)value;
    }
}
