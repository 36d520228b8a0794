/*
 * Declares kernel32 entry points for file handles, reading and writing, directory listing,
 * attributes, deletion, directory creation, moves and copies, together with the numeric flags they
 * take. Calls that work on an open file use the SafeFileHandle from CreateFile. FindFirstFile
 * instead returns a raw IntPtr, which a caller checks with IsValidHandle and releases with
 * FindClose once FindNextFile stops. The FileTime helpers convert between DateTime and the 64-bit
 * count of 100-nanosecond intervals since 1601 UTC, which the native structures store as two
 * 32-bit halves.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class NativeFile
{
    /// <summary>
    /// The Win32 prefix that lifts the usual path length limit when placed before an absolute path.
    /// </summary>
    public const string LongPathPrefix = "\\\\?\\";
    /// <summary>
    /// Access rights for the desired-access argument of CreateFile; they match the Win32 GENERIC_*
    /// bits.
    /// </summary>
    public const uint GenericRead = 2147483648;
    public const uint GenericWrite = 1073741824;
    public const uint GenericExecute = 536870912;
    public const uint GenericAll = 268435456;
    /// <summary>
    /// Share-mode bits, combinable with OR, that decide which other opens may exist alongside this
    /// handle.
    /// </summary>
    public const uint ShareRead = 1;
    public const uint ShareWrite = 2;
    public const uint ShareDelete = 4;
    /// <summary>
    /// Creation dispositions are single values, not flags, for the disposition argument of
    /// CreateFile.
    /// </summary>
    public const int CreateNew = 1;
    public const int CreateAlways = 2;
    public const int OpenExisting = 3;
    public const int OpenAlways = 4;
    public const int TruncateExisting = 5;
    /// <summary>
    /// File attribute bits, as reported in FileAttributes of FindData and FileAttributeData; they
    /// can also go in the flags argument of CreateFile.
    /// </summary>
    public const uint AttributeReadOnly = 1;
    public const uint AttributeHidden = 2;
    public const uint AttributeSystem = 4;
    public const uint AttributeDirectory = 16;
    public const uint AttributeArchive = 32;
    public const uint AttributeDevice = 64;
    public const uint AttributeNormal = 128;
    public const uint AttributeTemporary = 256;
    public const uint AttributeSparseFile = 512;
    public const uint AttributeReparsePoint = 1024;
    public const uint AttributeCompressed = 2048;
    public const uint AttributeOffline = 4096;
    public const uint AttributeNotContentIndexed = 8192;
    public const uint AttributeEncrypted = 16384;
    /// <summary>
    /// These flags take the high bits of the same CreateFile argument as the attributes and are
    /// ORed with them.
    /// </summary>
    public const uint FlagWriteThrough = 2147483648;
    public const uint FlagOverlapped = 1073741824;
    public const uint FlagNoBuffering = 536870912;
    public const uint FlagRandomAccess = 268435456;
    public const uint FlagSequentialScan = 134217728;
    public const uint FlagDeleteOnClose = 67108864;
    /// <summary>
    /// CreateFile needs BackupSemantics to open a handle to a directory.
    /// </summary>
    public const uint FlagBackupSemantics = 33554432;
    public const uint FlagPosixSemantics = 16777216;
    public const uint FlagOpenReparsePoint = 2097152;
    public const uint FlagOpenNoRecall = 1048576;
    public const uint FlagFirstPipeInstance = 524288;
    public const uint FlagNone = 0;
    /// <summary>
    /// Security quality-of-service bits, which take effect only when SecurityQosPresent is also
    /// set.
    /// </summary>
    public const uint SecurityIdentification = 65536;
    public const uint SecurityImpersonation = 131072;
    public const uint SecurityDelegation = 196608;
    public const uint SecurityContextTracking = 262144;
    public const uint SecurityEffectiveOnly = 524288;
    public const uint SecurityQosPresent = 1048576;
    public const uint StandardRightsAll = 2031616;
    /// <summary>
    /// Start of the FILETIME scale. .NET ticks and FILETIME units are both 100 nanoseconds, so a
    /// tick difference converts directly.
    /// </summary>
    private static readonly DateTime FileTimeEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// -1 is INVALID_HANDLE_VALUE, which FindFirstFile returns on failure.
    /// </summary>
    public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string p0, uint p1, uint p2, IntPtr p3, uint p4, uint p5, IntPtr p6);

    /// <summary>
    /// The array parameters let a caller pass null for a time to leave unchanged, or a one-element
    /// array for a time to set.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetFileTime", SetLastError = true)]
    public static extern bool SetFileTime(SafeFileHandle p0, NativeFile.FileTime[] p1, NativeFile.FileTime[] p2, NativeFile.FileTime[] p3);

    [DllImport("kernel32.dll", EntryPoint = "SetEndOfFile", SetLastError = true)]
    public static extern bool SetEndOfFile(SafeFileHandle p0);

    [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
    public static extern bool SetFilePointerEx(SafeFileHandle p0, long p1, out long p2, Origin p3);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    public static extern bool ReadFile(SafeFileHandle p0, IntPtr p1, uint p2, out uint p3, IntPtr p4);

    [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
    public static extern bool WriteFile(SafeFileHandle p0, IntPtr p1, uint p2, out uint p3, IntPtr p4);

    [DllImport("kernel32.dll", EntryPoint = "FlushFileBuffers", SetLastError = true)]
    public static extern bool FlushFileBuffers(SafeFileHandle p0);

    /// <summary>
    /// Returns a raw IntPtr that must be checked with IsValidHandle and closed with FindClose.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr FindFirstFile(string p0, ref NativeFile.FindData p1);

    [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool FindNextFile(IntPtr p0, ref NativeFile.FindData p1);

    [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
    public static extern bool FindClose(IntPtr p0);

    [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesEx", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetFileAttributesEx(string p0, NativeFile.GetFileExInfoLevel p1, out NativeFile.FileAttributeData p2);

    [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DeleteFile(string p0);

    [DllImport("kernel32.dll", EntryPoint = "RemoveDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool RemoveDirectory(string p0);

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateDirectory(string p0, IntPtr p1);

    [DllImport("kernel32.dll", EntryPoint = "MoveFileWithProgress", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFileWithProgress(string p0, string p1, IntPtr p2, IntPtr p3, int p4);

    [DllImport("kernel32.dll", EntryPoint = "CopyFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CopyFileEx(string p0, string p1, IntPtr p2, IntPtr p3, IntPtr p4, int p5);

    public static NativeFile.FileTime ToFileTime(DateTime value)
    {
        // Local and unspecified times are converted to UTC first, because FILETIME values are UTC.
        DateTime universalTime = value.ToUniversalTime();
        long ticks = universalTime.Ticks - FileTimeEpoch.Ticks;
        // Dates before 1601 cannot be represented, so they are clamped to the epoch itself.
        if (ticks < 0L)
            ticks = 0L;
        NativeFile.FileTime fileTime;
        // Splits the 64-bit count; for example, 0x100000005 ticks give HighDateTime 1 and
        // LowDateTime 5.
        fileTime.HighDateTime = (uint)(ticks >> 32);
        fileTime.LowDateTime = (uint)(ticks & (long)uint.MaxValue);
        return fileTime;
    }

    public static DateTime FromFileTime(NativeFile.FileTime value)
    {
        long ticks = (long)value.HighDateTime;
        // LowDateTime is widened from uint, so a value with its top bit set is zero-extended
        // rather than sign-extended.
        ticks = (ticks << 32) + (long)value.LowDateTime;
        // The result has DateTimeKind.Utc, which it takes from the epoch.
        return FileTimeEpoch.AddTicks(ticks);
    }

    public static bool IsValidHandle(IntPtr handle)
    {
        long value = handle.ToInt64();
        // Rejects both zero and -1, which covers APIs that report failure with either a null
        // handle or INVALID_HANDLE_VALUE.
        if (value == 0L || value == -1L)
            return false;
        return true;
    }

    /// <summary>
    /// Only InfoStandard is a valid request level; InfoMaxLevel marks the end of the range.
    /// </summary>
    public enum GetFileExInfoLevel : int
    {
        InfoStandard = 0,
        InfoMaxLevel = 1,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>
    /// Mirrors WIN32_FIND_DATAW field by field. The sequential layout and Unicode strings keep the
    /// marshaled size equal to the native size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FindData
    {
        public uint FileAttributes;
        public NativeFile.FileTime CreationTime;
        public NativeFile.FileTime LastAccessTime;
        public NativeFile.FileTime LastWriteTime;
        /// <summary>
        /// The size arrives split in two; a caller combines FileSizeHigh shifted left by 32 with
        /// FileSizeLow.
        /// </summary>
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        /// <summary>
        /// 260 wide characters stored inline, the classic MAX_PATH; the 14-character field below
        /// holds the short 8.3 name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    /// <summary>
    /// Has the same leading fields as FindData and is filled by GetFileAttributesEx at level
    /// InfoStandard.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileAttributeData
    {
        public uint FileAttributes;
        public NativeFile.FileTime CreationTime;
        public NativeFile.FileTime LastAccessTime;
        public NativeFile.FileTime LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
    }
}
