/*
 * Allocates room for two pointers of native memory and zeroes both at construction. The pair
 * counts as empty only when both are zero, and Reset clears them again after a handle is released.
 */
using System;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal abstract class PointerPairBuffer : NativeBuffer
{
    public PointerPairBuffer() : base(IntPtr.Size*2)
    {
        Reset();
    }
    public bool IsEmpty
    {
        get
        {
            IntPtr field1 = ReadIntPtr(0);
            IntPtr field2 = ReadIntPtr(IntPtr.Size);
            return field1 == IntPtr.Zero && field2 == IntPtr.Zero;
        }
    }

    public void Reset()
    {
        WriteIntPtr(0, IntPtr.Zero);
        WriteIntPtr(IntPtr.Size, IntPtr.Zero);
    }
}
