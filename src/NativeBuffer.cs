/*
 * Owns a block of unmanaged memory from AllocHGlobal and reads or writes it at byte offsets
 * through Marshal, with static helpers that work on any pointer. Factory methods copy a byte
 * array, or a UTF-16 string plus a two-byte zero terminator, into a new block. ToBytes and Slice
 * copy data back out. Dispose frees the block once and zeroes the pointer, and the finalizer does
 * the same if Dispose was never called, so a pointer taken from GetPointer is invalid after
 * disposal. Of the members here, only Slice checks its offsets against the size.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class NativeBuffer : IDisposable
{
    private int m_size;
    private IntPtr m_memory;
    /// <summary>
    /// Dispose frees the block only while this is true.
    /// </summary>
    private bool m_owned = true;
    public int Size
    {
        get { return m_size; }
    }

    #region Buffer construction and initialization
    [SecuritySafeCritical]
    public NativeBuffer(int size)
    {
        m_size = size;
        // AllocHGlobal memory is not zeroed, so callers must write every byte before they read it.
        m_memory = Marshal.AllocHGlobal(size);
    }

    #endregion

    #region Public members

    [SecuritySafeCritical]
    public IntPtr GetPointer()
    {
        return m_memory;
    }

    [SecuritySafeCritical]
    public void WriteByte(int offset, byte value)
    {
        Marshal.WriteByte(m_memory, offset, value);
    }
    [SecuritySafeCritical]
    public byte ReadByte(int offset)
    {
        return Marshal.ReadByte(m_memory, offset);
    }

    [SecuritySafeCriticalAttribute]
    internal static void WriteInt64At(IntPtr memory, int offset, long value)
    {
        Marshal.WriteInt64(memory, offset, value);
    }
    [SecuritySafeCritical]
    internal static long ReadInt64At(IntPtr memory, int offset)
    {
        return Marshal.ReadInt64(memory, offset);
    }

    [SecuritySafeCritical]
    public void WriteInt64(int offset, long value)
    {
        Marshal.WriteInt64(m_memory, offset, value);
    }
    [SecuritySafeCritical]
    public long ReadInt64(int offset)
    {
        return Marshal.ReadInt64(m_memory, offset);
    }

    [SecuritySafeCritical]
    public void WriteInt32(int offset, int value)
    {
        Marshal.WriteInt32(m_memory, offset, value);
    }
    [SecuritySafeCritical]
    public int ReadInt32(int offset)
    {
        return Marshal.ReadInt32(m_memory, offset);
    }

    [SecuritySafeCritical]
    public void WriteInt16(int offset, short value)
    {
        Marshal.WriteInt16(m_memory, offset, value);
    }
    [SecuritySafeCritical]
    public short ReadInt16(int offset)
    {
        return Marshal.ReadInt16(m_memory, offset);
    }

    [SecuritySafeCriticalAttribute]
    internal static void WriteIntPtrAt(IntPtr memory, int offset, IntPtr value)
    {
        Marshal.WriteIntPtr(memory, offset, value);
    }
    [SecuritySafeCritical]
    internal static IntPtr ReadIntPtrAt(IntPtr memory, int offset)
    {
        return Marshal.ReadIntPtr(memory, offset);
    }

    [SecuritySafeCritical]
    public void WriteIntPtr(int offset, IntPtr value)
    {
        Marshal.WriteIntPtr(m_memory, offset, value);
    }
    [SecuritySafeCritical]
    public IntPtr ReadIntPtr(int offset)
    {
        return Marshal.ReadIntPtr(m_memory, offset);
    }
    [SecuritySafeCritical]
    internal byte[] ReadByteArray(int offset)
    {
        // Reads a length-then-pointer pair: an Int32 count at offset and a data pointer
        // IntPtr.Size bytes later. Example: on 64-bit with offset 0, the pointer is read at 8. A
        // length of 0 returns an empty array without reading the pointer.
        int length = Marshal.ReadInt32(m_memory, offset);

        byte[] buffer = new byte[length];
        if (length > 0)
        {
            IntPtr bufferPtr = ReadIntPtr(offset + IntPtr.Size);
            Marshal.Copy(bufferPtr, buffer, 0, length);
        }
        return buffer;
    }

    [SecuritySafeCritical]
    public static string ReadAnsiString(IntPtr pointer)
    {
        return Marshal.PtrToStringAnsi(pointer);
    }
    [SecuritySafeCritical]
    public static string ReadAnsiStringWithLength(IntPtr pointer, int length)
    {
        return Marshal.PtrToStringAnsi(pointer, length);
    }

    [SecuritySafeCriticalAttribute]
    internal void CopyFrom(byte[] source, int sourceOffset, int count, int destinationOffset)
    {
        // Adds the offset to the block's address. Nothing checks destinationOffset + count against
        // m_size, so callers must stay within the block.
        IntPtr destination = new IntPtr(m_memory.ToInt64() + destinationOffset);
        Marshal.Copy(source, sourceOffset, destination, count);
    }
    [SecuritySafeCriticalAttribute]
    internal void CopyTo(int sourceOffset, int count, byte[] destination, int destinationOffset)
    {
        IntPtr source = new IntPtr(m_memory.ToInt64() + sourceOffset);
        Marshal.Copy(source, destination, destinationOffset, count);
    }        
    #endregion

    #region Static initializators

    public static NativeBuffer FromBytes(byte[] data)
    {
        NativeBuffer buf = new NativeBuffer(data.Length);
        buf.CopyFrom(data, 0, data.Length, 0);
        return buf;
    }

    public static NativeBuffer FromUnicodeString(string data)
    {
        byte[] dataBuffer = Encoding.Unicode.GetBytes(data);
        // The two extra bytes hold a UTF-16 null terminator after the text. Example: "ab" encodes
        // to 4 bytes, so the block is 6 bytes and the zero Int16 sits at offset 4.
        NativeBuffer buf = new NativeBuffer(dataBuffer.Length + 2);
        buf.CopyFrom(dataBuffer, 0, dataBuffer.Length, 0);
        buf.WriteInt16(dataBuffer.Length, 0);
        return buf;
    }
    #endregion

    #region Native interop
    [SecuritySafeCritical]        
    public byte[] ToBytes()
    {
        byte[] buffer = new byte[m_size];
        Marshal.Copy(m_memory, buffer, 0, m_size);
        return buffer;
    }
    /// <summary>
    /// Copies a portion of the native buffer to a byte array.
    /// </summary>
    /// <param name="offset">Zero-based index of starting byte.</param>
    /// <param name="count">Number of bytes to copy.</param>
    /// <returns>Byte array with copied data.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> was less than zero or not less than buffer size.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> plus <paramref name="count"/> exceedes buffer size.</exception>
    public byte[] Slice(int offset, int count)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(7007));
        }
        if (offset >= m_size)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(7007));
        }
        // Example: with size 10, offset 8 and count 2 pass, but count 3 throws.
        if (offset + count > m_size)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(90528));
        }
        byte[] buffer = new byte[count];
        CopyTo(offset, count, buffer, 0);
        return buffer;
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppressing finalization keeps the finalizer from calling Dispose(false) later.
        GC.SuppressFinalize(this);
    }
    [SecuritySafeCritical]
    protected virtual void Dispose(bool disposing)
    {
        // Zeroing the pointer after freeing makes repeated calls do nothing, so Dispose and the
        // finalizer never free the block twice; derived classes do their own release first and
        // then call this.
        if (m_memory != IntPtr.Zero)
        {
            if (m_owned)
            {
                Marshal.FreeHGlobal(m_memory);
            }
            m_memory = IntPtr.Zero;
        }
    }
    ~NativeBuffer()
    {
        Dispose(false);
    }
    #endregion

}
