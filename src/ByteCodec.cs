/*
 * Reads and writes little-endian integers and strings against streams and byte arrays. The stream
 * readers first fill the caller's buffer at the given offset through ReadBlock and ReadExact, then
 * decode those bytes with the FromBytes helpers, so the buffer must have room for the value at
 * that offset. The array helpers take offset by ref and move it past what they read or write, so a
 * caller can chain several fields through one cursor. The Tracked variants also subtract the bytes
 * they consume from a running remaining total.
 */
using System;
using System.IO;
using System.Text;

internal static class ByteCodec
{
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for. It stops early when Read
    /// returns zero or less, so the result can be below count at the end of the stream.
    /// </summary>
    public static int ReadBlock(Stream stream, byte[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int read = stream.Read(buffer, offset + total, count - total);
            if (read <= 0)
                break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Discards the tracked count by passing a local that nothing reads afterwards.
    /// </summary>
    public static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        long remaining = 0L;
        ByteCodec.ReadExactTracked(stream, buffer, offset, count, ref remaining);
    }

    public static void ReadExactTracked(Stream stream, byte[] buffer, int offset, int count, ref long remaining)
    {
        int read = ByteCodec.ReadBlock(stream, buffer, offset, count);
        // Subtracts the bytes actually read, even on a short read, before the exception below.
        remaining -= (long)read;
        if (read < count)
            throw new InvalidOperationException(StringLookup.GetString(39832));
    }

    public static ushort ReadUInt16(Stream stream, byte[] buffer, int offset)
    {
        ByteCodec.ReadExact(stream, buffer, offset, 2);
        // offset is a value parameter here, so the ref advance inside the decoder never reaches
        // the caller.
        return ByteCodec.ReadUInt16FromBytes(buffer, ref offset);
    }

    public static ushort ReadUInt16Tracked(Stream stream, byte[] buffer, int offset, ref long remaining)
    {
        ByteCodec.ReadExact(stream, buffer, offset, 2);
        remaining -= 2L;
        return ByteCodec.ReadUInt16FromBytes(buffer, ref offset);
    }

    public static uint ReadUInt32(Stream stream, byte[] buffer, int offset)
    {
        ByteCodec.ReadExact(stream, buffer, offset, 4);
        return ByteCodec.ReadUInt32FromBytes(buffer, ref offset);
    }

    public static uint ReadUInt32Tracked(Stream stream, byte[] buffer, int offset, ref long remaining)
    {
        ByteCodec.ReadExact(stream, buffer, offset, 4);
        remaining -= 4L;
        return ByteCodec.ReadUInt32FromBytes(buffer, ref offset);
    }

    public static ushort ReadUInt16FromBytes(byte[] buffer, ref int offset)
    {
        int low = buffer[offset++];
        int high = buffer[offset++] << 8;
        return (ushort)(low | high);
    }

    public static uint ReadUInt32FromBytes(byte[] buffer, ref int offset)
    {
        int value = buffer[offset++];
        value |= buffer[offset++] << 8;
        value |= buffer[offset++] << 16;
        // Byte 0 is least significant, so bytes 01 02 03 04 decode to 0x04030201; the top byte is
        // shifted as a uint.
        return (uint)value | (uint)buffer[offset++] << 24;
    }

    public static long ReadInt64FromBytes(byte[] buffer, ref int offset)
    {
        uint low = ByteCodec.ReadUInt32FromBytes(buffer, ref offset);
        uint high = ByteCodec.ReadUInt32FromBytes(buffer, ref offset);
        // The first four bytes form the low half, which matches the byte order WriteInt64 writes.
        return (long)((ulong)low | (ulong)high << 32);
    }

    public static void WriteUInt16(ushort value, byte[] buffer, ref int offset)
    {
        buffer[offset++] = (byte)value;
        buffer[offset++] = (byte)(value >> 8);
    }

    public static void WriteUInt32(uint value, byte[] buffer, ref int offset)
    {
        buffer[offset++] = (byte)value;
        buffer[offset++] = (byte)(value >> 8);
        buffer[offset++] = (byte)(value >> 16);
        buffer[offset++] = (byte)(value >> 24);
    }

    public static void WriteInt64(long value, byte[] buffer, ref int offset)
    {
        buffer[offset++] = (byte)value;
        buffer[offset++] = (byte)(value >> 8);
        buffer[offset++] = (byte)(value >> 16);
        buffer[offset++] = (byte)(value >> 24);
        buffer[offset++] = (byte)(value >> 32);
        buffer[offset++] = (byte)(value >> 40);
        buffer[offset++] = (byte)(value >> 48);
        buffer[offset++] = (byte)(value >> 56);
    }

    public static string ReadString(byte[] buffer, ref int offset, int length, Encoding encoding)
    {
        string @string = encoding.GetString(buffer, offset, length);
        // Advances by the byte length, not by the character count of the decoded string.
        offset += length;
        return @string;
    }

    public static void FillPattern(byte[] buffer, int offset, int count, byte value)
    {
        if (count < 4)
        {
            while (count-- > 0)
                buffer[offset++] = value;
        }
        else
        {
            byte[] pattern = new byte[4]
            {
                value,
                value,
                value,
                value
            };
            Array.Copy((Array)pattern, 0, (Array)buffer, offset, 4);
            // Each pass copies the already filled prefix onto the bytes that follow, doubling the
            // filled span. For count 10 the copies are 4, then 4, then 2 bytes, and filled grows
            // 4, 8, 16.
            int filled = 4;
            while (filled < count)
            {
                Array.Copy((Array)buffer, offset, (Array)buffer, offset + filled, Math.Min(filled, count - filled));
                filled <<= 1;
            }
        }
    }
}
