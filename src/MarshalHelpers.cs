using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Helper methods for various string conversions.
/// </summary>
internal static class MarshalHelpers {
    /// <summary>
    /// Converts a string to a newly allocated block of memory containing a contiguous sequence of Unicode characters.
    /// </summary>
    [SecuritySafeCritical]
    public static IntPtr ToUnicodeHandle(string value) {
        // Null gives IntPtr.Zero. Any other value gives unmanaged memory that the caller must free
        // with Marshal.FreeHGlobal.
        if (value == null)
            return IntPtr.Zero;

        return Marshal.StringToHGlobalUni(value);
    }
}
