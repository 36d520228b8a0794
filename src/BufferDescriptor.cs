/*
 * Holds two ints and a handle for native interop; the constructor zeroes the first int and stores
 * empty1 in the second.
 */
using System;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal struct BufferDescriptor
{
    int m_empty1;
    int m_empty2;
    IntPtr m_handle;

    public BufferDescriptor(IntPtr handle, int empty1)
    {
        m_empty1 = 0;
        m_empty2 = empty1;
        m_handle = handle;
    }
}
