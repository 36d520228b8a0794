/*
 * Builds a native array of entries, each a 32-bit size, a 32-bit flags word and a data pointer,
 * behind a header of the same size holding zero, the count and a pointer to the first entry.
 * SetEntry copies a byte array into its own NativeBuffer and records its size, flags and address.
 * GetEntry copies the bytes back out. The Empty table has no native memory and reports a zero
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class NativeBufferTable
{
    private readonly NativeBuffer m_table;
    private readonly NativeBuffer[] m_items;

    private int m_elementSize;
    private NativeBufferTable()
    {
        m_table = null;
        // With no items, SetEntry and GetEntry throw for any index.
        m_items = new NativeBuffer[0];
    }

    public static NativeBufferTable Empty
    {
        get { return new NativeBufferTable(); }
    }

    public NativeBufferTable(int count)
    {
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(35954));
        }

        // An entry is 8 bytes plus the pointer size, so fields sit at offsets 0, 4 and 8. Example:
        // on 64-bit an entry is 16 bytes, so count 3 allocates 16 + 48 = 64 bytes.
        m_elementSize = (2 * sizeof(uint)) + IntPtr.Size;

        m_table = new NativeBuffer(m_elementSize + count * m_elementSize);
        m_table.WriteInt32(0, 0);
        m_table.WriteInt32(4, count);
        // The header's pointer field points just past the header, at the first entry.
        m_table.WriteIntPtr(8, new IntPtr(m_table.GetPointer().ToInt64() + m_elementSize));
        m_items = new NativeBuffer[count];
        for (int i = 0; i < count; i++)
        {
            int offset = m_elementSize + m_elementSize * i;
            m_table.WriteInt32(offset, 0);
            m_table.WriteInt32(offset + 4, 0);
            m_table.WriteIntPtr(offset + 8, IntPtr.Zero);
        }
    }

    public IntPtr GetPointer()
    {
        if(m_table == null)
        {
            return IntPtr.Zero;
        }
        return m_table.GetPointer();
    }
    public void SetEntry(int index, int flags, byte[] item)
    {
        if (index < 0|| index >= m_items.Length)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(35960));
        }

        IntPtr ptrValue;
        int size;
        if (item != null)
        {
            size = item.Length;
            NativeBuffer buf = NativeBuffer.FromBytes(item);
            // Keeping the buffer in m_items holds a reference to it as long as the table exists,
            // so the recorded pointer stays valid.
            m_items[index] = buf;
            ptrValue = buf.GetPointer();
        }
        else
        {
            size = 0;
            m_items[index] = null;
            ptrValue = IntPtr.Zero;
        }

        int offset = m_elementSize + m_elementSize * index;
        m_table.WriteInt32(offset, size);
        m_table.WriteInt32(offset + 4, flags);
        m_table.WriteIntPtr(offset + 8, ptrValue);
    }

    [SecuritySafeCritical]       
    public byte[] GetEntry(int index)
    {
        if (index < 0 || index >= m_items.Length)
        {
            throw new ArgumentOutOfRangeException(StringLookup.GetString(35960));
        }

        int offset = m_elementSize + m_elementSize * index;
        int length = m_table.ReadInt32(offset);
        IntPtr bufferPtr = m_table.ReadIntPtr(offset + 8);


        // A zero pointer, from a null item or an entry never set, gives null rather than an empty
        // array.
        if (bufferPtr == IntPtr.Zero)
        {
            return null;
        }

        byte[] buffer = new byte[length];
        Marshal.Copy(bufferPtr, buffer, 0, length);
        return buffer;
    }
}
