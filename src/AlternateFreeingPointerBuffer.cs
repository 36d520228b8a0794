/*
 * Holds a two-pointer native handle. On disposal it passes the buffer's address to
 * SspiContext.DeleteSecurityContext if the memory is still allocated and either pointer is
 * nonzero, then zeroes both before the base class frees the block.
 */
using System;
using System.Security;
using System.Security.Permissions;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class AlternateFreeingPointerBuffer : PointerPairBuffer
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
                SspiContext.DeleteSecurityContext(GetPointer());
                Reset();
            }
        }
        base.Dispose(disposing);
    }
    #endregion
}
