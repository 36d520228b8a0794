/*
 * Holds two things: SubjectPublicKeyInfo, an obsolete subclass of PublicKeyInfo whose constructors
 * only forward to it, and ByteArrayUtilities, a set of static byte-array helpers. The helpers read
 * and write integers at an offset in host, big-endian or little-endian order. They also resize
 * big-endian magnitudes to minimal, signed or fixed lengths, and compare, slice, join and XOR
 * array ranges. Several helpers build on others: ReadULongOfLength dispatches to the fixed-length
 * readers, GetSegment falls back to Slice, and XorBlock uses OverlapsRange to pick a copy
 * direction. The only shared state is the lazily created default exception factory used by
 * ToFixedLength.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Rebex;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// The public constructors are marked Obsolete with the error flag set, so any code that calls
    /// them fails to compile; the instance is still usable wherever a PublicKeyInfo is expected.
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    internal class SubjectPublicKeyInfo : PublicKeyInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubjectPublicKeyInfo" /> class.
        /// </summary>
        /// <remarks>
        /// This constructor has been deprecated and will be removed. Use the <see cref="PublicKeyInfo"/> class instead.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
        [Browsable(false)]
        public SubjectPublicKeyInfo()
        { }

        /// <summary>
        /// Internal code can use this overload because the parameterless one is a compile error;
        /// the flag is never read.
        /// </summary>
        internal SubjectPublicKeyInfo(bool fake)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubjectPublicKeyInfo" /> class.
        /// </summary>
        /// <remarks>
        /// This constructor has been deprecated and will be removed. Use the <see cref="PublicKeyInfo"/> class instead.
        /// </remarks>
        /// <param name="parameters">An <b>RSAParameters</b> structure containing the data to build the <B>SubjectPublicKeyInfo</B>.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
        [Browsable(false)]
        public SubjectPublicKeyInfo(RSAParameters parameters)
            : base(parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubjectPublicKeyInfo" /> class.
        /// </summary>
        /// <remarks>
        /// This constructor has been deprecated and will be removed. Use the <see cref="PublicKeyInfo"/> class instead.
        /// </remarks>
        /// <param name="parameters">An <b>DSAParameters</b> structure containing the data to build the <B>SubjectPublicKeyInfo</B>.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This class has been deprecated and will be removed. Use PublicKeyInfo class instead.", true)]
        [Browsable(false)]
        public SubjectPublicKeyInfo(DSAParameters parameters)
            : base(parameters)
        {
        }
    }
}

/// <summary>
/// Offsets are not checked except where CoreUtilities.ValidateBufferRange is called; elsewhere a
/// bad offset fails at the array access or inside BitConverter.
/// </summary>
internal static class ByteArrayUtilities
{
    /// <summary>
    /// Set by ToFixedLength the first time it must throw without a caller-supplied factory, then
    /// reused; it wraps the message in an InvalidOperationException.
    /// </summary>
    private static Func<string, Exception> defaultExceptionFactory;

    /// <summary>
    /// Returns the four bytes in the machine's own byte order. On big-endian hosts the bytes are
    /// assembled most significant first, which is what that host's BitConverter would give. Example
    /// on little-endian: 01 00 00 00 gives 1.
    /// </summary>
    public static int ReadInt32HostOrder(byte[] data, int off)
    {
        if (!BitConverter.IsLittleEndian)
        {
            return (data[off++] << 24) | (data[off++] << 16) | (data[off++] << 8) | data[off];
        }
        return BitConverter.ToInt32(data, off);
    }

    /// <summary>
    /// Combines len bytes least significant first. Length 0 returns 0 without touching the array,
    /// and any length outside 0..4 throws ArgumentException. Example: 34 12 with len 2 gives
    /// 0x1234.
    /// </summary>
    public static uint ReadUIntOfLength(byte[] octets, int off, int len)
    {
        switch (len)
        {
            case 0:
                return 0u;
            case 1:
                return octets[off];
            case 2:
                return octets[off] + ((uint)octets[off + 1] << 8);
            case 3:
                return octets[off] + ((uint)octets[off + 1] << 8) + ((uint)octets[off + 2] << 16);
            case 4:
                return ReadUInt32(octets, off);
            default:
                throw new ArgumentException();
        }
    }

    /// <summary>
    /// Reinterprets the bits, so FF FF FF FF gives 4294967295 instead of -1.
    /// </summary>
    public static uint ReadUInt32(byte[] bs, int off)
    {
        return (uint)ReadInt32HostOrder(bs, off);
    }

    /// <summary>
    /// On big-endian hosts the value is built from two four-byte halves, with the half at off
    /// forming the low 32 bits; other hosts use BitConverter.ToInt64.
    /// </summary>
    public static long ReadInt64(byte[] bs, int off)
    {
        if (!BitConverter.IsLittleEndian)
        {
            long num = bs[off] | (bs[off + 1] << 8) | (bs[off + 2] << 16) | (bs[off + 3] << 24);
            long num2 = bs[off + 4] | (bs[off + 5] << 8) | (bs[off + 6] << 16) | (bs[off + 7] << 24);
            return (num2 << 32) | num;
        }
        return BitConverter.ToInt64(bs, off);
    }

    public static ulong ReadUInt64(byte[] bs, int off)
    {
        return (ulong)ReadInt64(bs, off);
    }

    /// <summary>
    /// Dispatches by length. Below 4 goes to ReadUIntOfLength, exactly 4 and 8 or more go to the
    /// fixed readers, and 5 to 7 read a 32-bit low word plus a shorter high part. Example len 6:
    /// the bytes at off..off+3 form bits 0-31 and the bytes at off+4..off+5 form bits 32-47. A
    /// negative len throws in ReadUIntOfLength, and a len above 8 reads only eight bytes.
    /// </summary>
    public static ulong ReadULongOfLength(byte[] bs, int off, int len)
    {
        if (len < 4)
        {
            return ReadUIntOfLength(bs, off, len);
        }
        if (len == 4)
        {
            return ReadUInt32(bs, off);
        }
        if (len < 8)
        {
            return ReadUInt32(bs, off) | ((ulong)ReadUIntOfLength(bs, off + 4, len - 4) << 32);
        }
        return ReadUInt64(bs, off);
    }

    /// <summary>
    /// Writes in host order, mirroring ReadInt32HostOrder, so a value written and read on the same
    /// machine round-trips.
    /// </summary>
    public static void WriteInt32(int value, byte[] bytes, int offset)
    {
        if (BitConverter.IsLittleEndian)
        {
            bytes[offset++] = (byte)value;
            bytes[offset++] = (byte)(value >> 8);
            bytes[offset++] = (byte)(value >> 16);
            bytes[offset] = (byte)(value >> 24);
        }
        else
        {
            bytes[offset++] = (byte)(value >> 24);
            bytes[offset++] = (byte)(value >> 16);
            bytes[offset++] = (byte)(value >> 8);
            bytes[offset] = (byte)value;
        }
    }

    /// <summary>
    /// Returns the very same array when its first byte is nonzero, so callers may get a shared
    /// reference; otherwise it copies from the first nonzero byte. Example: 00 00 12 34 becomes 12
    /// 34. Empty or all-zero input gives a new single zero byte, so the result is never empty.
    /// </summary>
    public static byte[] TrimLeadingZeros(byte[] d)
    {
        if (d == null)
        {
            throw new ArgumentNullException("d");
        }
        if (d.Length == 0)
        {
            return new byte[1];
        }
        if (d[0] != 0)
        {
            return d;
        }
        for (int i = 0; i < d.Length; i++)
        {
            if (d[i] != 0)
            {
                int num = Math.Max(1, d.Length - i);
                byte[] array = new byte[num];
                Array.Copy(d, i, array, 0, num);
                return array;
            }
        }
        return new byte[1];
    }

    /// <summary>
    /// Yields a big-endian magnitude of exactly size bytes by left-padding with zeros or dropping
    /// leading zeros. If the significant part is longer than size but not longer than maxSize, the
    /// result takes that longer length instead. Example with size 4 and maxSize 5: 00 AB CD becomes
    /// 00 00 AB CD, 01 02 03 04 05 becomes a five-byte copy, and six significant bytes throw.
    /// </summary>
    public static byte[] ToFixedLength(byte[] d, int size, int maxSize, Func<string, Exception> exceptionToThrow)
    {
        if (d == null)
        {
            throw new ArgumentNullException("d");
        }
        // Input that already has size bytes is returned uncopied and skips the maxSize check.
        if (d.Length == size)
        {
            return d;
        }
        for (int i = 0; i < d.Length; i++)
        {
            if (d[i] != 0)
            {
                int num = Math.Max(1, d.Length - i);
                if (num > size)
                {
                    if (num > maxSize)
                    {
                        // The caller's factory takes precedence; otherwise the shared default
                        // builds an InvalidOperationException.
                        Func<string, Exception> func = exceptionToThrow;
                        if (exceptionToThrow == null)
                        {
                            if (defaultExceptionFactory == null)
                            {
                                defaultExceptionFactory = CreateInvalidOperationException;
                            }
                            func = defaultExceptionFactory;
                        }
                        exceptionToThrow = func;
                        throw exceptionToThrow(StringUtilities.Format("Couldn't fix size: size of input ({0}b) is bigger that desired output ({1}b)", new object[] { num, maxSize }));
                    }
                    size = num;
                }
                byte[] array = new byte[size];
                // Right-aligns the significant bytes so the zero padding lands on the left and the
                // numeric value is kept.
                Array.Copy(d, i, array, size - num, num);
                return array;
            }
        }
        // Empty or all-zero input becomes size zero bytes.
        return new byte[size];
    }

    /// <summary>
    /// Counts bytes from the first nonzero one. Null gives 0, while empty and all-zero arrays give
    /// 1, matching the single zero byte that TrimLeadingZeros returns for them.
    /// </summary>
    public static int GetUnsignedLength(byte[] octets)
    {
        if (octets == null)
        {
            return 0;
        }
        for (int i = 0; i < octets.Length; i++)
        {
            if (octets[i] != 0)
            {
                return Math.Max(1, octets.Length - i);
            }
        }
        return 1;
    }

    /// <summary>
    /// If the top bit of the first byte is set, one zero byte is prepended so a two's-complement
    /// reader sees a non-negative value; otherwise the same array is returned. Example: 80 01
    /// becomes 00 80 01.
    /// </summary>
    public static byte[] ToPositiveInteger(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException("bytes");
        }
        if (bytes.Length == 0)
        {
            return new byte[1];
        }
        if (bytes[0] >= 128)
        {
            bytes = PadLeft(bytes, bytes.Length + 1);
        }
        return bytes;
    }

    /// <summary>
    /// Right-aligns b in a zero-filled array. An array already at least length long is returned
    /// itself and is never truncated.
    /// </summary>
    public static byte[] PadLeft(byte[] b, int length)
    {
        int num = b.Length;
        if (num >= length)
        {
            return b;
        }
        byte[] array = new byte[length];
        b.CopyTo(array, length - b.Length);
        return array;
    }

    /// <summary>
    /// Gives the shortest two's-complement encoding of an unsigned big-endian magnitude. A first
    /// byte of 0x80 or more gets a zero prefix, and surplus leading zeros are dropped. Examples: 00
    /// 00 7F becomes 7F, 00 00 80 becomes 00 80, and 00 80 is returned unchanged. Empty or all-zero
    /// input gives a single zero byte.
    /// </summary>
    public static byte[] ToMinimalSigned(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return new byte[1];
        }
        byte b = bytes[0];
        byte b2 = 128;
        if (b >= b2)
        {
            byte[] array = new byte[bytes.Length + 1];
            bytes.CopyTo(array, 1);
            return array;
        }
        // A first byte from 1 to 0x7F is already minimal.
        if (b > 0)
        {
            return bytes;
        }
        int num = 1;
        while (num < bytes.Length)
        {
            b = bytes[num];
            if (b == 0)
            {
                num++;
                continue;
            }
            if (b >= b2)
            {
                if (num == 1)
                {
                    return bytes;
                }
                // Steps back one byte so a single zero stays in front of a byte whose top bit is
                // set, and the value does not read as negative.
                num--;
            }
            byte[] array2 = new byte[bytes.Length - num];
            Array.Copy(bytes, num, array2, 0, array2.Length);
            return array2;
        }
        return new byte[1];
    }

    /// <summary>
    /// Forces exactly size bytes. Extra leading bytes must all be zero and are cut; a shorter array
    /// is left-padded with zeros; an array of the right length is returned itself. Example with
    /// size 2: 00 00 12 34 gives 12 34, while 01 12 34 throws ArgumentException.
    /// </summary>
    public static byte[] ToSignedLength(byte[] bytes, int size)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException("bytes");
        }
        if (size < 0)
        {
            throw new ArgumentOutOfRangeException("bytes");
        }
        int num = bytes.Length - size;
        if (num > 0)
        {
            for (int i = 0; i < num; i++)
            {
                if (bytes[i] != 0)
                {
                    string message = StringUtilities.Format("Array can't be truncated; size: {0}, array: {1}", new object[] { size, bytes.Length });
                    throw new ArgumentException(message);
                }
            }
            byte[] array = new byte[size];
            Array.Copy(bytes, num, array, 0, array.Length);
            return array;
        }
        if (num < 0)
        {
            byte[] array2 = new byte[size];
            Array.Copy(bytes, 0, array2, -num, bytes.Length);
            return array2;
        }
        return bytes;
    }

    /// <summary>
    /// Sums all lengths first so one buffer is allocated, then copies each array in argument order.
    /// A null element throws at its Length access.
    /// </summary>
    public static byte[] ConcatenateArrays(params byte[][] arrays)
    {
        int num = 0;
        byte[][] array = arrays;
        foreach (byte[] array2 in array)
        {
            num += array2.Length;
        }
        byte[] array3 = new byte[num];
        num = 0;
        byte[][] array4 = arrays;
        foreach (byte[] array5 in array4)
        {
            if (array5.Length != 0)
            {
                Array.Copy(array5, 0, array3, num, array5.Length);
                num += array5.Length;
            }
        }
        return array3;
    }

    /// <summary>
    /// Two-array version of ConcatenateArrays, with op1 placed first.
    /// </summary>
    public static byte[] Concat(byte[] op1, byte[] op2)
    {
        int num = op1.Length;
        int num2 = op2.Length;
        byte[] array = new byte[num + num2];
        op1.CopyTo(array, 0);
        op2.CopyTo(array, num);
        return array;
    }

    /// <summary>
    /// The same reference, including two nulls, counts as equal. Otherwise the lengths are
    /// compared, then the bytes, stopping at the first difference, so the running time depends on
    /// where the arrays differ.
    /// </summary>
    public static bool ArrayEquals(byte[] op1, byte[] op2)
    {
        if (op1 == op2)
        {
            return true;
        }
        if (op1 == null || op2 == null)
        {
            return false;
        }
        if (op1.Length != op2.Length)
        {
            return false;
        }
        for (int i = 0; i < op1.Length; i++)
        {
            if (op1[i] != op2[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Two nulls are equal and a single null is not, decided before any range validation; otherwise
    /// the comparison exits at the first mismatching byte.
    /// </summary>
    public static bool RangeEquals(byte[] data1, int start1, byte[] data2, int start2, int length)
    {
        if (data1 == null && data2 == null)
        {
            return true;
        }
        if (data1 == null || data2 == null)
        {
            return false;
        }
        CoreUtilities.ValidateBufferRange(data1, start1, length);
        CoreUtilities.ValidateBufferRange(data2, start2, length);
        for (int i = 0; i < length; i++)
        {
            if (data1[start1++] != data2[start2++])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses the same null rules and validation as RangeEquals, but visits every byte pair and ORs
    /// each difference into a flag. The loop therefore always runs length times, and its timing
    /// does not show how long the matching prefix is.
    /// </summary>
    public static bool RangeEqualsConstantTime(byte[] data1, int start1, byte[] data2, int start2, int length)
    {
        if (data1 == null && data2 == null)
        {
            return true;
        }
        if (data1 == null || data2 == null)
        {
            return false;
        }
        CoreUtilities.ValidateBufferRange(data1, start1, length);
        CoreUtilities.ValidateBufferRange(data2, start2, length);
        bool flag = false;
        for (int i = 0; i < length; i++)
        {
            byte b = data1[start1++];
            byte b2 = data2[start2++];
            flag |= b != b2;
        }
        return !flag;
    }

    /// <summary>
    /// Array.Clone on a byte array gives an independent copy of its contents.
    /// </summary>
    public static byte[] CloneArray(this byte[] o)
    {
        if (o == null)
        {
            throw new ArgumentNullException("o");
        }
        return (byte[])o.Clone();
    }

    /// <summary>
    /// Always allocates a new array after validation, even when the range covers the whole input.
    /// </summary>
    public static byte[] Slice(this byte[] data, int offset, int length)
    {
        if (data == null)
        {
            throw new ArgumentNullException("data");
        }
        CoreUtilities.ValidateBufferRange(data, offset, length);
        byte[] array = new byte[length];
        Array.Copy(data, offset, array, 0, length);
        return array;
    }

    /// <summary>
    /// Skips the copy only when the range is the whole array (offset 0 and the full length) and
    /// returns data itself, so the result may be shared with the caller. Every other case goes
    /// through Slice, which does the null check and the validation.
    /// </summary>
    public static byte[] GetSegment(byte[] data, int offset, int length)
    {
        if (offset == 0)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length == length)
            {
                return data;
            }
        }
        return data.Slice(offset, length);
    }

    /// <summary>
    /// Reports overlap only when both arguments are the same array and the first range starts
    /// earlier and reaches into the second. Example: start1 2, start2 4 and length 4 overlap
    /// because 2+4 &gt; 4; equal starts return false.
    /// </summary>
    public static bool OverlapsRange(byte[] op1, int start1, byte[] op2, int start2, int length)
    {
        bool flag = object.ReferenceEquals(op1, op2);
        if (flag && start1 < start2)
        {
            return start1 + length > start2;
        }
        return false;
    }

    /// <summary>
    /// When dst starts inside an earlier source range of the same array, a forward pass would
    /// overwrite source bytes before reading them, so such cases run backward. The overlapping
    /// source is passed first, which is harmless because XOR is symmetric. Identical or separate
    /// ranges run forward.
    /// </summary>
    public static void XorBlock(byte[] src1, int src1offset, byte[] src2, int src2offset, byte[] dst, int dstOffset, int length)
    {
        if (OverlapsRange(src1, src1offset, dst, dstOffset, length))
        {
            XorBackward(src1, src1offset, src2, src2offset, dst, dstOffset, length);
        }
        else if (OverlapsRange(src2, src2offset, dst, dstOffset, length))
        {
            XorBackward(src2, src2offset, src1, src1offset, dst, dstOffset, length);
        }
        else
        {
            XorForward(src1, src1offset, src2, src2offset, dst, dstOffset, length);
        }
    }

    /// <summary>
    /// Packs four bytes little-endian into an int, XORs the two ints, and unpacks in the same
    /// order, so each byte equals the byte-wise XOR. All four source bytes are read before any are
    /// written, and the trailing loop handles the last 0 to 3 bytes.
    /// </summary>
    private static void XorForward(byte[] src1, int src1offset, byte[] src2, int src2offset, byte[] dst, int dstOffset, int length)
    {
        while (length >= 4)
        {
            int num = src1[src1offset++] | (src1[src1offset++] << 8) | (src1[src1offset++] << 16) | (src1[src1offset++] << 24);
            int num2 = src2[src2offset++] | (src2[src2offset++] << 8) | (src2[src2offset++] << 16) | (src2[src2offset++] << 24);
            int num3 = num ^ num2;
            dst[dstOffset++] = (byte)num3;
            dst[dstOffset++] = (byte)(num3 >> 8);
            dst[dstOffset++] = (byte)(num3 >> 16);
            dst[dstOffset++] = (byte)(num3 >> 24);
            length -= 4;
        }
        for (; length > 0; length--)
        {
            dst[dstOffset++] = (byte)(src1[src1offset++] ^ src2[src2offset++]);
        }
    }

    /// <summary>
    /// Walks down from the last byte of each range. The packing order is reversed relative to
    /// XorForward, but unpacking mirrors it, so dst[k] still receives src1 XOR src2 at k.
    /// </summary>
    private static void XorBackward(byte[] src1, int src1offset, byte[] src2, int src2offset, byte[] dst, int dstOffset, int length)
    {
        int num = src1offset + (length - 1);
        int num2 = src2offset + (length - 1);
        dstOffset += length - 1;
        while (length >= 4)
        {
            int num3 = src1[num--] | (src1[num--] << 8) | (src1[num--] << 16) | (src1[num--] << 24);
            int num4 = src2[num2--] | (src2[num2--] << 8) | (src2[num2--] << 16) | (src2[num2--] << 24);
            int num5 = num3 ^ num4;
            dst[dstOffset--] = (byte)num5;
            dst[dstOffset--] = (byte)(num5 >> 8);
            dst[dstOffset--] = (byte)(num5 >> 16);
            dst[dstOffset--] = (byte)(num5 >> 24);
            length -= 4;
        }
        for (; length > 0; length--)
        {
            dst[dstOffset--] = (byte)(src1[num--] ^ src2[num2--]);
        }
    }

    /// <summary>
    /// Big-endian, high byte first, whatever the host order; the same holds for WriteUInt16 and
    /// WriteInt32BigEndian.
    /// </summary>
    public static void WriteInt16(byte[] buf, int off, short value)
    {
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 0) & 0xFF);
    }

    public static void WriteUInt16(byte[] buf, int off, ushort value)
    {
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 0) & 0xFF);
    }

    public static void WriteInt32BigEndian(byte[] buf, int off, int value)
    {
        buf[off++] = (byte)((value >> 24) & 0xFF);
        buf[off++] = (byte)((value >> 16) & 0xFF);
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 0) & 0xFF);
    }

    /// <summary>
    /// Little-endian, low byte first, whatever the host order.
    /// </summary>
    public static void WriteUInt32LittleEndian(byte[] buf, int off, uint value)
    {
        buf[off++] = (byte)((value >> 0) & 0xFF);
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 16) & 0xFF);
        buf[off++] = (byte)((value >> 24) & 0xFF);
    }

    public static void WriteInt64BigEndian(byte[] buf, int off, long value)
    {
        buf[off++] = (byte)((value >> 56) & 0xFF);
        buf[off++] = (byte)((value >> 48) & 0xFF);
        buf[off++] = (byte)((value >> 40) & 0xFF);
        buf[off++] = (byte)((value >> 32) & 0xFF);
        buf[off++] = (byte)((value >> 24) & 0xFF);
        buf[off++] = (byte)((value >> 16) & 0xFF);
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 0) & 0xFF);
    }

    public static void WriteUInt64LittleEndian(byte[] buf, int off, ulong value)
    {
        buf[off++] = (byte)((value >> 0) & 0xFF);
        buf[off++] = (byte)((value >> 8) & 0xFF);
        buf[off++] = (byte)((value >> 16) & 0xFF);
        buf[off++] = (byte)((value >> 24) & 0xFF);
        buf[off++] = (byte)((value >> 32) & 0xFF);
        buf[off++] = (byte)((value >> 40) & 0xFF);
        buf[off++] = (byte)((value >> 48) & 0xFF);
        buf[off++] = (byte)((value >> 56) & 0xFF);
    }

    /// <summary>
    /// Accumulates bytes most significant first, with the loop bound setting the byte count. The
    /// cast keeps the low 16 bits, so FF FE gives -2.
    /// </summary>
    public static short ReadInt16BigEndian(byte[] buf, int off)
    {
        uint num = buf[off];
        for (int i = 1; i < 2; i++)
        {
            num = (num << 8) + buf[++off];
        }
        return (short)num;
    }

    public static ushort ReadUInt16BigEndian(byte[] buf, int off)
    {
        uint num = buf[off];
        for (int i = 1; i < 2; i++)
        {
            num = (num << 8) + buf[++off];
        }
        return (ushort)num;
    }

    /// <summary>
    /// Reinterprets the unsigned accumulator, so 80 00 00 00 gives int.MinValue.
    /// </summary>
    public static int ReadInt32BigEndian(byte[] buf, int off)
    {
        uint num = buf[off];
        for (int i = 1; i < 4; i++)
        {
            num = (num << 8) + buf[++off];
        }
        return (int)num;
    }

    /// <summary>
    /// Same scheme over eight bytes, using a ulong accumulator reinterpreted as long.
    /// </summary>
    public static long ReadInt64BigEndian(byte[] buf, int off)
    {
        ulong num = buf[off];
        for (int i = 1; i < 8; i++)
        {
            num = (num << 8) + buf[++off];
        }
        return (long)num;
    }

    /// <summary>
    /// Treats null and zero-length alike.
    /// </summary>
    public static bool IsNullOrEmpty(byte[] data)
    {
        if (data != null)
        {
            return data.Length == 0;
        }
        return true;
    }

    /// <summary>
    /// Default factory for ToFixedLength when the caller passes none.
    /// </summary>
    private static Exception CreateInvalidOperationException(string message)
    {
        return new InvalidOperationException(message);
    }
}
