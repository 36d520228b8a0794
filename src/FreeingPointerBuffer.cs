/*
 * Holds a two-pointer native credentials handle. On disposal it passes the buffer's address to
 * SspiContext.FreeCredentialsHandle if the memory is still allocated and either pointer is
 * nonzero, then zeroes both before the base frees the block.
 */
using System;
using System.Security;
using System.Security.Permissions;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class FreeingPointerBuffer : PointerPairBuffer
{
    #region IDispose

    [SecuritySafeCritical]
    protected override void Dispose(bool disposing)
    {
        if (GetPointer() != IntPtr.Zero)
        {
            bool empty = IsEmpty;
            if (!empty)
            {
                SspiContext.FreeCredentialsHandle(GetPointer());
                Reset();
            }
        }
        base.Dispose(disposing);
    }
    #endregion
}
