/*
 * Returns the DNS server addresses reported by the Windows GetNetworkParams call. The first call
 * with no buffer only learns the required size; unmanaged memory of that size is then allocated
 * and filled by a second call. Entries are walked as a chain, and the buffer is freed in finally
 * even when reading throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

internal static class NativeNetworkInfo {
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetNetworkParams(IntPtr pFixedInfo, ref int pOutBufferLen);

    [SecuritySafeCritical]
    public static string[] GetDnsServerAddresses() {
        if (CoreUtilities.IsCompactPlatform)
            throw new NotSupportedException("Windows is the only supported operating system.");

        // first, we need to know the size of buffer needed
        int bufLen = 0;
        GetNetworkParams(IntPtr.Zero, ref bufLen);
        if (bufLen == 0)
            throw new Exception("GetNetworkParams should return an error");

        // next, allocate the buffer and get the data
        IntPtr pBuf = Marshal.AllocHGlobal(bufLen);
        try {
            if (GetNetworkParams(pBuf, ref bufLen) != 0)
                throw new Exception("GetNetworkParams should return an error");

            List<string> dnsServerList = new List<string>();

            IntPtr pCurrent = new IntPtr(pBuf.ToInt64() + 128 + 4 + 128 + 4 + IntPtr.Size);
            // Each entry holds its next pointer at offset zero and an ANSI address string one
            // pointer further on. Because the next pointer is read before adding, the entry whose
            // next pointer is null is still added.
            while (pCurrent != IntPtr.Zero) {
                var pIpAddr = new IntPtr(pCurrent.ToInt64() + IntPtr.Size);
                string dnsServer = NativeBuffer.ReadAnsiString(pIpAddr);

                pCurrent = NativeBuffer.ReadIntPtrAt(pCurrent, 0);

                dnsServerList.Add(dnsServer);
            }

            return dnsServerList.ToArray();
        }
        finally {
            Marshal.FreeHGlobal(pBuf);
        }
    }
}
