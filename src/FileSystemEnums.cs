using System;

internal enum StoreMode
{
    Default = 0,
    Buffered = 1,
    Unbuffered = 2,
}

internal enum FileMode2
{
    Binary = 0,
    Ascii = 1,
}

/// <summary>
/// Transfer request codes in protocol order, 1 to 20; values are fixed and must not be renumbered.
/// </summary>
internal enum TransferStep
{
    Init = 1,
    Version = 2,
    Open = 3,
    Close = 4,
    Read = 5,
    Write = 6,
    LStat = 7,
    FStat = 8,
    SetStat = 9,
    FSetStat = 10,
    OpenDir = 11,
    ReadDir = 12,
    Remove = 13,
    MkDir = 14,
    RmDir = 15,
    RealPath = 16,
    Stat = 17,
    Rename = 18,
    ReadLink = 19,
    Symlink = 20,

    // Transfer engine progress steps, mapped to the public progress states by OperationCodes.
    Nothing = 0,
    hierarchyRetrieving = 21,
    hierarchyRetrieved,
    directoryRetrieving,
    directoryRetrieved,
    directoryProcessing,
    fileProcessing,
    fileTransferred,
    fileDeleted,
    directoryDeleted,
    dataBlockProcessed,
    Completed,

    // The transfer engine's names for the steps above, and the steps it reports only to itself.
    HierarchyRetrieving = hierarchyRetrieving,
    HierarchyRetrieved = hierarchyRetrieved,
    DirectoryListing = directoryRetrieving,
    DirectoryListed = directoryRetrieved,
    DirectoryProcessing = directoryProcessing,
    FileProcessing = fileProcessing,
    FileTransferred = fileTransferred,
    FileDeleted = fileDeleted,
    DirectoryDeleted = directoryDeleted,
    BatchCompleted = Completed,
    HierarchyRetrievalFailed = 40,
    TransferringFile,
    FileSkipped,
    FileFailed,
    DirectoryCreated,
    DirectorySkipped,
    DirectoryFailed,
    DirectoryListingFailed,
    DirectoryListingAborted,
    Unsupported,
}

/// <summary>
/// File transfer status codes; the numbers are fixed and must match what peers send.
/// </summary>
internal enum ErrorCode
{
    Eof = 1,
    NoSuchFile = 2,
    PermissionDenied = 3,
    Failure = 4,
    BadMessage = 5,
    NoConnection = 6,
    ConnectionLost = 7,
    OperationUnsupported = 8,
    InvalidHandle = 9,
    NoSuchPath = 10,
    FileAlreadyExists = 11,
    WriteProtect = 12,
    NoMedia = 13,
    NoSpaceOnFileSystem = 14,
    QuotaExceeded = 15,
    UnknownPrincipal = 16,
    LockConflict = 17,
    DirectoryNotEmpty = 18,
    NotADirectory = 19,
    InvalidFileName = 20,
    LinkLoop = 21,
    CannotDelete = 22,
    InvalidParameter = 23,
    FileIsADirectory = 24,
    ByteRangeLockConflict = 25,
    ByteRangeLockRefused = 26,
    DeletePending = 27,
}

/// <summary>
/// Values are not in declaration order; VeryLow is 2, between Idle and Low.
/// </summary>
internal enum Priority
{
    Idle = 1,
    Low = 3,
    Normal = 4,
    High = 5,
    Urgent = 7,
    VeryLow = 2,
    Critical = 9,
}

/// <summary>
/// Windows-style error numbers, e.g. 2 for file not found and 5 for access denied.
/// </summary>
internal enum Port
{
    FileNotFound = 2,
    PathNotFound = 3,
    AccessDenied = 5,
    InvalidHandle = 6,
    NoMoreFiles = 18,
    Seek = 25,
    WriteFault = 29,
    ReadFault = 30,
    SharingViolation = 32,
    HandleDiskFull = 39,
    FileExists = 80,
    InvalidParameter = 87,
    OpenFailed = 110,
    DiskFull = 112,
    InvalidName = 123,
    DirectoryNotEmpty = 145,
    AlreadyExists = 183,
    FileNameExceedsRange = 206,
    Directory = 267,
    /// <summary>
    /// No error; it still gets its own message when passed as an error code.
    /// </summary>
    Success = 0,
}

internal enum ItemKind
{
    File = 1,
    Directory = 2,
    Link = 3,
    /// <summary>
    /// Path matching's name for the third kind: a directory whose contents are walked.
    /// </summary>
    TraversedDirectory = 3,
}

internal enum LinkType
{
    Symbolic = 1,
    Hard = 2,
}

[Flags]
internal enum Usage
{
    Read = 1,
    Write = 2,
    ReadWrite = 3,
}

/// <summary>
/// All is -1 so every present or future flag matches.
/// </summary>
[Flags]
internal enum MatchFlags
{
    None = 0,
    Files = 2,
    Directories = 4,
    Hidden = 8,
    All = -1,
}

/// <summary>
/// The values are those of System.IO.FileMode; None marks an open request that names no valid mode.
/// </summary>
internal enum Operation
{
    None = 0,
    CreateNew = 1,
    CreateTruncate = 2,
    OpenExisting = 3,
    OpenOrCreate = 4,
    TruncateExisting = 5,
    Append = 6,
}

[Flags]
internal enum OpenFlags2
{
    None = 0,
    Read = 1,
    Write = 2,
    ReadWrite = 3,
}

internal enum Origin
{
    Begin = 0,
    Current = 1,
    End = 2,
}

[Flags]
internal enum Permission
{
    ReadOnly = 1,
    Hidden = 2,
    System = 4,
    Archive = 32,
    SparseFile = 512,
    ReparsePoint = 1024,
    /// <summary>
    /// All is the sum of every listed permission: 1+2+4+32+512+1024 = 1575.
    /// </summary>
    All = 1575,
}

[Flags]
internal enum Flags2
{
    Size = 1,
    Flags = 2,
    Permissions = 4,
    ModificationTime = 8,
    CreationTime = 16,
    AccessTime = 32,
    Owner = 64,
    ItemType = 128,
    Name = 256,
    /// <summary>
    /// Default is 111 = 1+2+4+8+32+64: every flag but CreationTime.
    /// </summary>
    Default = 111,
}

internal enum ErrorKind
{
    None = 0,
    NotFound = 1,
    AccessDenied = 2,
    AlreadyExists = 3,
    NotEmpty = 4,
    InvalidPath = 5,
    InvalidHandle = 6,
    Unsupported = 7,
    EndOfFile = 8,
    DiskFull = 9,
    SharingViolation = 10,
    Locked = 11,
    NotADirectory = 12,
    IsADirectory = 13,
    InvalidParameter = 14,
    Failure = 15,
    Unknown = 16,
    PathNotFound = 17,
    ReadOnly = 18,
    InputOutputError = 19,
    PathTooLong = 20,
    ConnectionClosed = 21,
    ConnectionAborted = 22,
    SocketTimeout = 23,
    ConnectionFailed = 24,
    AuthenticationFailed = 25,
    InvalidData = 26,
    CommandExecutionFailed = 27,
}

internal enum Status
{
    None = 0,
    Pending = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5,
}

/// <summary>
/// How a path pattern walks the tree: with its subdirectories, in one directory only, or matching
/// files alone, in one directory or in all.
/// </summary>
internal enum ItemInfo2
{
    Recursive = 0,
    NonRecursive = 1,
    MatchFilesShallow = 2,
    MatchFilesDeep = 3,
}

internal enum Mode
{
    None = 0,
    Read = 1,
    Write = 2,
    Append = 3,
    Create = 4,
    Truncate = 5,
    Exclusive = 6,
    Text = 7,
}

internal enum Level2
{
    Low = 0,
    Medium = 1,
    High = 2,
}

internal enum Direction
{
    Inbound = 0,
    Outbound = 1,
}

internal enum Result
{
    Success = 0,
    Failure = 1,
}

internal enum Phase
{
    Start = 0,
    End = 1,
}

[Flags]
internal enum Options
{
    None = 0,
    Recursive = 1,
    Overwrite = 2,
    PreserveTimes = 4,
    /// <summary>
    /// All combines the three options: 1+2+4 = 7.
    /// </summary>
    All = 7,
}

internal enum Kind
{
    None = 0,
    Text = 2,
    Binary = 3,
}

[Flags]
internal enum Feature
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Bit11 = 2048,
    Bit12 = 4096,
    Bit13 = 8192,
    Bit14 = 16384,
    /// <summary>
    /// The licence feature of the SFTP products; it takes the value between Bit14 and Bit16.
    /// </summary>
    Sftp = 32768,
    /// <summary>
    /// There is no Bit15; the values jump from 16384 to 65536.
    /// </summary>
    Bit16 = 65536,
    Bit17 = 131072,
    Bit18 = 262144,
    Bit19 = 524288,
    Bit20 = 1048576,
    Bit21 = 2097152,
    Bit22 = 4194304,
    Bit23 = 8388608,
    Bit24 = 16777216,
    Bit25 = 33554432,
}

internal enum Choice
{
    Default = 0,
    Alternate = 1,
    // The licence check's names for the same two values.
    Licensed = 0,
    Trial = 1,
}

internal enum Stage
{
    Initial = 0,
    Running = 1,
    Finished = 2,
    // The licence check's names for the same three values.
    None = 0,
    Release = 1,
    Embedded = 2,
}

internal enum Mask
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 16,
    Bit5 = 32,
    Bit6 = 64,
    Bit7 = 128,
    Bit8 = 256,
    Bit9 = 512,
    Bit10 = 1024,
    Group1 = 15728816,
    Group2 = 251658296,
    All = 2147483647,
}
